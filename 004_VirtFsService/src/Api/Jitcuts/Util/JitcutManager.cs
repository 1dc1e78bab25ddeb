/*
 * Keeps the in-memory JitCut registry in two thread-safe dictionaries, both comparing keys without
 * regard to case. JitCuts are keyed by package path and their Appstream applications by JitCut Id.
 * Handlers look JitCuts up by path, and TryRemove drops a JitCut together with its application
 * list so the two stay in step.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AppStream.ApplicationCatalogService.Model;
using VirtFsService.Model;

namespace VirtFsService.Api.Jitcuts.Util
{
    public static class JitcutManager
    {
        private static readonly ConcurrentDictionary<string,JitCut> JitCuts = 
            new (System.StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, List<Application>> AddedApplications = 
            new (System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Gets all jitcuts
        /// </summary>
        /// <returns>A list of all registered jitcuts</returns>
        public static List<JitCut> Get()
        {
            return JitCuts.Values.ToList();
        }

        public static bool TryRemove(string packagePath)
        {
            //what jitcut was yeeted
            if (!JitCuts.TryRemove(packagePath, out var jitCut)) return false;//it was already gone somehow
            
            // The application list is keyed by Id, so it is cleared only when the removed JitCut
            // carries one.
            if (!string.IsNullOrEmpty(jitCut?.Id))
                AddedApplications.TryRemove(jitCut.Id, out var _);
            return true;
        }

        public static bool TryAdd(JitCut toAdd)
        {
            // Never overwrites: a second JitCut whose path differs only in letter case returns
            // false and the first stays.
            return JitCuts.TryAdd(toAdd.PackagePath, toAdd);
        }

        //Get single jitcut
        public static JitCut TryGet(string packagePath)
        {
            JitCuts.TryGetValue(packagePath, out var jitCut);
            return jitCut;
        }

        public static List<Application> GetAddedApplications(string jcId)
        {
            if (!AddedApplications.TryGetValue(jcId, out var applications))
            {
                // A fresh empty list when nothing is recorded; otherwise the stored list itself is
                // returned.
                return new List<Application>();
            }
            return applications;
        }

        public static bool AddApplications(string jcId, List<Application> applications)
        {
            // Returns false and keeps the existing list when this Id already has one.
            return AddedApplications.TryAdd(jcId, applications);
        }
    }
}
