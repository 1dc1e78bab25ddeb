using System.Collections.Concurrent;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// A static class containing extended methods for a ConcurrentDictionary class
    /// </summary>
    public static class ConcurrentDictionaryExtension
    {
        /// <summary>
        /// Used to add current session.  If the value passed in the integer variable called session is -1 then the dictionary is cleared and a -1 is inserted
        /// (The -1 value indicates that the virtual filesystem is always running when it does not use the updated AppConfig service).
        /// Otherwise, if the -1 value is contained in the dictionary then it is removed.  Following that, a 0 then the 
        /// session value passed into method are added to dictionary.  The 0 will always remain in the dictionary as that is the root session for all starting
        /// applications.
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="session"></param>
        public static void AddSession(this ConcurrentDictionary<int, int> dictionary, int session)
        {
            // Check for Incomplete App Config ID
            if (-1 == session)
            {                
                // Clearing first guarantees -1 is the only entry, so session 0 and any configured
                // sessions are dropped when falling back to the always-running mode.
                dictionary.Clear();
                dictionary.TryAdd(-1, -1);
                return;
            }

            // Otherwise, remove Incomplete App Config ID (-1) if present
            dictionary.TryRemove(-1, out _);

            // Ensure unconfigured WIndows processes can open files
            dictionary.TryAdd(0, 0);

            // Finally, add the app config ID
            dictionary.TryAdd(session, session);
        }

        /// <summary>
        /// Removes a key from the dictionary.  A boolean value is returned indicating whether the
        /// key was removed or not removed.
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static bool RemoveSession(this ConcurrentDictionary<int, int> dictionary, int session)
        {            
            // Returns false when the session was not present. Removing session 0 or -1 is not
            // prevented here, so callers decide whether those entries may go.
            return dictionary.TryRemove(session, out _);
        }
    }
}
