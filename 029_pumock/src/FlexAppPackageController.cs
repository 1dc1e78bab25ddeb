/*
 * Mocks package create, read, list and delete against a process-wide in-memory dictionary keyed by
 * package Id. Post assigns a fresh Id and stores the package, after which Get by that Id returns
 * it, the list Get returns every stored package, and Delete removes it when forced. Every
 * dictionary access is wrapped in a lock on the dictionary itself, and responses are built outside
 * the lock so it is held only briefly.
 */
using obdetia_model;
using garretec.log;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace pu_mock
{
    [Route("api/[controller]")]
    [ApiController]
    public class FlexAppPackageController : ControllerBase
    {
        /// <summary>
        /// Static so packages survive across requests for the process lifetime; held only in memory
        /// and locked on every access, since concurrent requests share it.
        /// </summary>
        static readonly Dictionary<string, FlexAppPackage> Data = new Dictionary<string, FlexAppPackage>();

        [HttpGet("{id}")]
        public ProUWebResponse<FlexAppPackage> Get(string id)
        {
            Log.Debug($"GET api/FlexAppPackage/{id}");

			FlexAppPackage package;
			bool found;
			// Ids are matched with the dictionary's default ordinal comparison, so they are
			// case-sensitive.
			lock (Data)
				found = Data.TryGetValue(id, out package);
			if (!found)
			{
				Log.Debug($"   get not found");
                return new ProUWebResponse<FlexAppPackage>() { Type = ProUWebResponse<FlexAppPackage>.TypeValue.error.ToString(), Message = "not found" };
			}

            ProUWebResponse<FlexAppPackage> resp = new ProUWebResponse<FlexAppPackage>()
            {
                Type = ProUWebResponse<FlexAppPackage>.TypeValue.success.ToString(),
                Tag =  package
            };

            Log.Debug($"   get successful");

            return resp;
        }

        [HttpGet("")]
        public ProUWebResponse<DataResults<FlexAppPackage>> Get()
        {
            Log.Debug($"GET api/FlexAppPackage");

            List<FlexAppPackage> rows;
            lock (Data)
                rows = Data.Select(x => x.Value).ToList();

            ProUWebResponse<DataResults<FlexAppPackage>> resp = new ProUWebResponse<DataResults<FlexAppPackage>>()
            {
                Type = ProUWebResponse<FlexAppPackage>.TypeValue.success.ToString(),
                Tag = new DataResults<FlexAppPackage>()
                {
                    Rows = rows
                }
            };

            Log.Debug($"   get successful");

            return resp;
        }

        [HttpPost]
        public ProUWebResponse<FlexAppPackage> Post(FlexAppPackage flexAppPackage)
        {
            Log.Debug($"POST api/FlexAppPackage");
            // The Id logged here is the client's value; it is replaced below, so any Id the client
            // sends is ignored.
            Log.Debug($"   Id   : {flexAppPackage.Id}");
            Log.Debug($"   Uuid : {flexAppPackage.Uuid}");
            Log.Debug($"   Name : {flexAppPackage.Name}");

            // force new id as a side effect
            flexAppPackage.Id = Guid.NewGuid().ToString().Replace("-", "");

            Console.WriteLine($"   Id   : {flexAppPackage.Id}");

            // New Ids are 32 lowercase hex digits, a GUID with its four hyphens removed. Removing
            // an existing entry first means Add never throws on a key already present.
            lock (Data)
            {
                if (Data.ContainsKey(flexAppPackage.Id))
                    Data.Remove(flexAppPackage.Id);

                Data.Add(flexAppPackage.Id, flexAppPackage);
            }

            ProUWebResponse<FlexAppPackage> resp = new ProUWebResponse<FlexAppPackage>()
            {
                Type = ProUWebResponse<FlexAppPackage>.TypeValue.success.ToString(),
                Tag = flexAppPackage
            };

            Console.WriteLine($"   add successful");

            return resp;
        }

        [HttpDelete("{id}")]
        public ProUWebResponse<FlexAppPackage> Delete(string id, [FromQuery] string force)
        {
            Log.Debug($"DELETE api/FlexAppPackage");
            Log.Debug($"   Id    : {id}");
            Log.Debug($"   force : {force}");

            lock (Data)
            {
                // Checks run in order: an unknown Id gives "not found" even without force, and
                // only the exact text "true" in the force query value deletes, so "True" or a
                // missing value gives "not forced".
                if (!Data.ContainsKey(id))
                    return new ProUWebResponse<FlexAppPackage>() { Type = ProUWebResponse<FlexAppPackage>.TypeValue.error.ToString(), Message = "not found" };

                if (force != "true")
                    return new ProUWebResponse<FlexAppPackage>() { Type = ProUWebResponse<FlexAppPackage>.TypeValue.error.ToString(), Message = "not forced" };

                Data.Remove(id);
            }

            Log.Debug($"   delete successful");

            return new ProUWebResponse<FlexAppPackage>()
            {
                Type = ProUWebResponse<FlexAppPackage>.TypeValue.success.ToString(),
            };
        }
    }
}
