/*
 * Exposes the shared job store over HTTP. Create, delete and clear are rejected unless the program
 * runs in mock mode. Reads return a JSON deep copy of each job with its secrets masked, so masking
 * never touches the stored jobs. The round trip leaves the untyped InputData as a JsonElement, so
 * each copy is converted back to PackageCreateArgs down its chain of inner jobs.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_client;
using garretec.system.reflection;
using obdetia_model;
using garretec.system.job_management;
using garretec.system.text.json;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class JobController : ControllerBase
    {
        #region mock mode crud ops

        [HttpPost]
        public void Post([FromBody] Job job)
        {
            Log.MethodParams(job.Id);

            // Outside mock mode the exception fails the request and the store is untouched.
            if (!Program.Mock)
            {
                throw new Exception("   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Add(job);
        }

        [HttpDelete("{id}")]
        public void Delete(string id)
        {
            Log.MethodParams(id);

            if (!Program.Mock)
            {
                throw new Exception("   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Delete(id);
        }

        [HttpDelete("clear")]
        public void Clear()
        {
            Log.MethodParams();

            if (!Program.Mock)
            {
                throw new Exception("   crud ops are only allowed on jobs in mock mode");
            }

            JobDb.Clear();
        }

        #endregion

        [HttpGet]
        public List<Job> Get()
        {
            Log.MethodParams();

            // A null result from the store gives an empty list, not null.
            var jobs = DeepCopy(JobDb.Get());

            if (jobs == null)
            {
                return new List<Job>();
            }

            foreach (var job in jobs)
            {
                Masker.Mask(job);
            }

            return jobs;
        }

        [HttpGet("{id}")]
        public Job Get(string id)
        {
            Log.MethodParams(id);

            // DeepCopy returns null for an unknown id, and that null is logged and returned.
            var job = DeepCopy(JobDb.Get(id));
            Log.Debug(job?.Report(0));
            Masker.Mask(job);

            return job;
        }

        #region json deep copy

        /// <summary>
        /// A null input or a null deserialization result gives null; otherwise each clone gets its
        /// InputData retyped.
        /// </summary>
        private static List<Job> DeepCopy(List<Job> jobs)
        {
            if (jobs == null)
            {
                return null;
            }

            var clones = Clone<List<Job>>(jobs);

            if (clones == null)
            {
                return null;
            }

            foreach (var clone in clones)
            {
                FinishDeserialization(clone);
            }

            return clones;
        }

        private static Job DeepCopy(Job job)
        {
            if (job == null)
            {
                return null;
            }

            var clone = Clone<Job>(job);

            if (clone == null)
            {
                return null;
            }

            FinishDeserialization(clone);

            return clone;
        }

        /// <summary>
        /// Serializing and then deserializing produces objects that share no references with the
        /// source; T needs a parameterless constructor for deserialization.
        /// </summary>
        private static T Clone<T>(object obj)
            where T : class, new()
        {
            var json = JsonSerializerUtil.SerializeToString(obj);
            return JsonSerializerUtil.DeserializeString<T>(json);
        }

        private static void FinishDeserialization(Job job)
        {
            if (job == null)
            {
                return;
            }

            // Only a JsonElement is converted; if conversion throws, a warning is logged and the
            // JsonElement stays in place.
            if (job.InputData is JsonElement jd)
            {
                try
                {
                    job.InputData = JsonSerializerUtil.DeserializeString(jd.ToString(), typeof (PackageCreateArgs));
                }
                catch (Exception e)
                {
                    Log.Warn($@"Controller.{nameof (FinishDeserialization)} exception {e.GetType().Name} {e.Message}");
                }
            }

            // Recursion ends at the first null InnerJob.
            FinishDeserialization(job.InnerJob);
        }

        #endregion
    }
}
