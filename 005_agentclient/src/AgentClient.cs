/*
 * Wraps every call to the agent's REST service in a static method that builds a fresh
 * AgentWebClient from the given address and credentials, forwards one request, and disposes the
 * client. Nothing is shared between calls, so callers pass connection details every time. Before
 * connecting, each method logs its parameters with the password replaced by a fixed mask. Most
 * methods also reject an empty address before connecting. The client's error wrapping passes
 * straight through, so callers see exceptions whose message names AgentWebClient.
 */
using obdetia_model;

using garretec.log;
using garretec.system.job_management;
using garretec.system.text.json;

using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using agent_client.Internal;
using garretec.log;
using garretec.system.net;
using garretec.system.validation;
using System.Net.Security;
using System.Text.Json;

namespace agent_client
{
	public static class AgentClient
	{
		/// <summary>
		/// Logged in place of the real password, so the password never reaches the log through
		/// MethodParams.
		/// </summary>
		private const string MaskedPassword = "***";

		public static Job CreatePackage(
			PackageCreateArgs packageCreateArgs,
			string address, string username, string password)
		{
			Log.MethodParams(packageCreateArgs, address, username, MaskedPassword);
			// The using block disposes the client when the call returns or throws, so no client
			// outlives a single request.
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				return agentWebClient.CreatePackage(packageCreateArgs);
			}
		}
		public static void AddJob(
			Guid id,
			DateTime? start, DateTime? end,
			JobStatus status, string message,
			string address, string username, string password)
		{
			Log.MethodParams(id, start, end, status, message, address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				// Start and End may be null, so a job can be registered before it has run or
				// finished.
				Job job = new Job
				{
					Id = id,
					Start = start,
					End = end,
					JobStatus = status,
					Message = message,
				};

				agentWebClient.AddJob(job);
			}
		}
		public static void DeleteJob(string id, string address, string username, string password)
		{
			Log.MethodParams(id, address, username, MaskedPassword);
			// The id is checked too, because an empty id would turn the request path into just the
			// job route with a trailing slash.
			Validate.IsNotNullOrEmpty(id, nameof(id));
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				agentWebClient.DeleteJob(id);
			}
		}
		public static void ClearJob(string address, string username, string password)
		{
			Log.MethodParams(address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				agentWebClient.ClearJob();
			}
		}
		public static List<Job> ListJob(string address, string username, string password)
		{
			Log.MethodParams(address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				return agentWebClient.ListJob();
			}
		}
		public static Job GetJob(string id, string address, string username, string password)
		{
			Log.MethodParams(id, address, username, MaskedPassword);
			// Only the address is checked here; the id is passed through as given, so an empty id
			// requests the bare job route.
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				return agentWebClient.GetJob(id);
			}
		}
		public static bool GetStatus(string address, string username, string password)
		{
			Log.MethodParams(address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				// The result is the busy flag parsed from the agent's status text.
				return agentWebClient.GetStatus();
			}
		}
		public static void SetStatus(bool busy, string address, string username, string password)
		{
			Log.MethodParams(busy, address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				agentWebClient.SetStatus(busy);
			}
		}
		public static string GetLog(string id, string address, string username, string password)
		{
			Log.MethodParams(id, address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				return agentWebClient.GetLog(id);
			}
		}
		public static string GetVersion(string address, string username, string password)
		{
			Log.MethodParams(address, username, MaskedPassword);
			Validate.IsNotNullOrEmpty(address, nameof(address));
			using (AgentWebClient agentWebClient = new AgentWebClient(address, username, password))
			{
				return agentWebClient.GetVersion();
			}
		}
	}
}
