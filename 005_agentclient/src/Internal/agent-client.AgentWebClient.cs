/*
 * Sends the agent's REST requests over a JSON-aware web client, with Basic authentication and a 10
 * second timeout set once in the constructor. Each public method logs, issues one GET, POST, PUT
 * or DELETE against a fixed relative route, and rewraps any failure in an Exception that keeps the
 * original as its inner exception. Jobs read back pass through FinishDeserialization, which turns
 * the loosely typed InputData of each job and its nested inner jobs into CreatePackageArgs.
 */
using obdetia_model;

using garretec.log;
using garretec.system.job_management;
using garretec.system.net;
using garretec.system.text.json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace agent_client.Internal
{
	internal class AgentWebClient : JsonAwareWebClient
	{
		private const string PackageRelativeUrl = "api/package";
		private const string JobRelativeUrl = "api/job";
		private const string StatusRelativeUrl = "api/status";
		private const string LogRelativeUrl = "api/log";
		private const string VersionRelativeUrl = "api/version";

		public AgentWebClient(string address, string username, string password)
			: base(address)
		{
			// The header value is the Base64 form of "username:password" in UTF-8; for example "u"
			// and "p" give "u:p", which encodes to "dTpw". A null username or password
			// concatenates as an empty string.
			string base64Encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
			Headers[HttpRequestHeader.Authorization] = "Basic " + base64Encoded;

			// ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
			// every connection in the process, not just this client, and is reapplied each time a
			// client is constructed.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
			// 10 seconds converted to 10000 milliseconds.
			Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
		}

		public Job CreatePackage(PackageCreateArgs packageCreateArgs)
		{
			try
			{
				Log.MethodParams(packageCreateArgs.Name);
				Job job = Post<Job>(PackageRelativeUrl, packageCreateArgs);
				// Converts the returned job's InputData before it reaches callers.
				FinishDeserialization(job);
				Log.Debug($"   job : {job?.Id} {job?.JobStatus} {job?.Start}");
				return job;
			}
			catch (Exception ex)
			{
				// Wrapping puts the client name, the original exception type and its message into
				// one text, so the console shows which layer failed; the original stays available
				// as the inner exception.
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public void AddJob(Job job)
		{
			try
			{
				Log.MethodParams(job.Id);
				Post(JobRelativeUrl, job);
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public void DeleteJob(string id)
		{
			try
			{
				Log.MethodParams(id);
				// The id is inserted into the path as is, without escaping.
				Delete($"api/job/{id}");
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public void ClearJob()
		{
			try
			{
				Log.MethodParams();
				// Clearing uses a fixed path under the same job route rather than an id.
				Delete($"api/job/clear");
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public List<Job> ListJob()
		{
			try
			{
				Log.MethodParams();
				List<Job> result = Get<List<Job>>(JobRelativeUrl, true);
				Log.Debug($"   Result : {result?.Count}");
				if (result != null)
					foreach (Job job in result)
						FinishDeserialization(job);
				// Callers get an empty list rather than null when the agent returns nothing.
				return result ?? new List<Job>();
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public Job GetJob(string id)
		{
			try
			{
				Log.MethodParams(id);
				Job result = Get<Job>($"api/job/{id}", true);
				FinishDeserialization(result);
				Log.Debug($"   Result : {result?.Id}");
				return result;
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		/// <summary>
		/// When InputData arrives as a raw JsonElement, its JSON text is deserialized again as
		/// CreatePackageArgs. A failure only logs a warning and leaves the JsonElement in place.
		/// The method then recurses into InnerJob and stops at the first null job.
		/// </summary>
		private static void FinishDeserialization(Job job)
		{
			const string method = nameof(FinishDeserialization);
			if (job == null)
				return;

			JsonElement element;
			if (job.InputData is JsonElement)
			{
				element = (JsonElement)job.InputData;
				try
				{
					job.InputData = JsonSerializerUtil.DeserializeString(element.ToString(), typeof(CreatePackageArgs));
				}
				catch (Exception ex)
				{
					Log.Warn($"{nameof(AgentWebClient)}.{method} exception {ex.GetType().Name} {ex.Message}");
				}
			}

			FinishDeserialization(job.InnerJob);
		}

		public bool GetStatus()
		{
			try
			{
				Log.MethodParams();
				// bool.Parse accepts only "true" or "false", ignoring case and surrounding white
				// space; any other response text throws a FormatException, which is wrapped below.
				return bool.Parse(Get(StatusRelativeUrl, true));
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public void SetStatus(bool busy)
		{
			try
			{
				Log.MethodParams(busy);
				// The busy flag is the request body sent to the status route.
				Put(StatusRelativeUrl, busy, null);
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public string GetLog(string id)
		{
			try
			{
				Log.MethodParams(id);
				string result = Get<string>($"api/log/{id}", false);
				return result;
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}

		public string GetVersion()
		{
			try
			{
				Log.MethodParams();
				return Get(VersionRelativeUrl, true);
			}
			catch (Exception ex)
			{
				throw new Exception($"'{nameof(AgentWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
			}
		}
	}
}
