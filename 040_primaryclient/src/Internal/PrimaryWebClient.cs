/*
 * Talks to the primary service over HTTP on top of JsonAwareWebClient, covering packages, agents,
 * batch jobs and logs under fixed api paths relative to the base address. The constructor puts a
 * Basic Authorization header on the client's Headers and sets a default timeout. Each public
 * method logs its key parameters and makes one request. It wraps any failure in a new Exception
 * that names this class and the original type and message, and keeps the original as the inner
 * exception. List methods turn a null response into an empty list.
 */
using obdetia_model;
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.job_management;
using garretec.system.net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace primary_client.Internal
{
    class PrimaryWebClient : JsonAwareWebClient
    {
        const string PackageRelativeUrl = "api/package";
        const string BatchJobRelativeUrl = "api/batchjob";
        const string AgentRelativeUrl = "api/agent";
        const string LogRelativeUrl = "api/log";


        public PrimaryWebClient(string address, string username, string password) : base(address)
        {
            // Basic credentials are the UTF-8 bytes of username:password encoded as Base64; for
            // example, user "a" and password "b" give "a:b", and the header value is "Basic YTpi".
            string authString = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            Headers[HttpRequestHeader.Authorization] = "Basic " + authString;
            // ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
            // every connection in the process, not only to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            
            // This is the default timeout for requests; ListAgent scales it up for its own call.
            Timeout = 10000;
        }                    


        /// <summary>
        /// Create packages …
        /// </summary>
        /// <returns> Returns the BatchJob </returns>
        public BatchJob CreatePackages(CreatePackagesParams createPackagesParams)
        {
            try
            {
                // Only the package names are logged, not the whole parameter object.
                Log.MethodParams(createPackagesParams.CreatePackages.Select(x => x.Name).ToList());
                return Post<BatchJob>(PackageRelativeUrl, createPackagesParams)!;
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        /// <summary>
        /// Adds an agent
        /// </summary>
        public void AddAgent(Agent agent)
        {
            try
            {
                Log.MethodParams(agent.AgentAddress);
                Put(AgentRelativeUrl, agent, null);
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        /// <summary>
        /// Deletes an agent 
        /// </summary>
        public void DeleteAgent(Agent agent)
        {
            try
            {
                Log.MethodParams(agent.AgentAddress);
                Delete(AgentRelativeUrl, agent);
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        /// <summary>
        /// Deletes all agents 
        /// </summary>
        public void ClearAgent()
        {
            try
            {
                Log.MethodParams();
                // This is the same path as AgentRelativeUrl followed by /clear, written out as a
                // literal.
                Delete("api/agent/clear");
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        /// <summary>
        /// Returns the agents configured at the primary.
        /// </summary>
        public List<AgentForList> ListAgent()
        {
            try
            {
                Log.MethodParams();
                // The original timeout is saved so the finally block can restore it even if the
                // request throws; without that, the instance would keep the larger value for later
                // calls.
                var timeout = Timeout;
                try
                {
                    // Only a positive timeout is scaled, so zero or negative values pass through
                    // unchanged; with the constructor's 10000, this request uses 100000.
                    if (Timeout > 0)
                    {
                        Timeout *= 10;
                    }

                    var res = Get<List<AgentForList>>(AgentRelativeUrl, true);
                    Log.Debug($"   Result : {res?.Count}");
                    return res ?? new();
                }
                finally
                {
                    Timeout = timeout;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        /// <summary>
        /// Posts the whole batch job to the batch job path, but logs only its Id.
        /// </summary>
        public void AddBatchJob(BatchJob batchJob)
        {
            try
            {
                Log.MethodParams(batchJob.Id);
                Post(BatchJobRelativeUrl, batchJob);
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        public void DeleteBatchJob(string id)
        {
            try
            {
                Log.MethodParams(id);
                // The id is appended to the batch job path as a path segment; for example, id "42"
                // gives api/batchjob/42.
                Delete($"{BatchJobRelativeUrl}/{id}");
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        public void ClearBatchJob()
        {
            try
            {
                Log.MethodParams();
                // This is a single request to api/batchjob/clear and carries no id.
                Delete($"{BatchJobRelativeUrl}/clear");
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        public List<BatchJob> ListBatchJob()
        {
            try
            {
                Log.MethodParams();

                var res = Get<List<BatchJob>>(BatchJobRelativeUrl, true);
                Log.Debug($"   Result : {res?.Count}");
                return res ?? new();
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        public BatchJob? GetBatchJob(string id)
        {
            try
            {
                Log.MethodParams(id);

                // Unlike the list methods, this returns a null response as it is, so callers must
                // handle null.
                var res = Get<BatchJob>($"{BatchJobRelativeUrl}/{id}", true);
                Log.Debug($"   Result : {res?.Id}");
                return res;
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }


        public string? GetLog(string id)
        {
            try
            {
                Log.MethodParams(id);
                // Reads the log as a string under api/log/{id}; the second Get argument is false
                // here, while the other Get calls pass true.
                return Get<string>($"{LogRelativeUrl}/{id}", false);
            }
            catch (Exception ex)
            {
                throw new Exception($"'{nameof(PrimaryWebClient)}' error, '{ex.GetType().Name}' '{ex.Message}'", ex);
            }
        }
    }
}
