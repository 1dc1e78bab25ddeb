namespace ZenroRio.Extensions {
    using System.Collections.Concurrent;

    public static class ConcurrentDictionaryExtension {
        public static void AddSession(this ConcurrentDictionary<int, int> dictionary, int session) {
            // Session -1 means every session ended, so it becomes the only entry until a real
            // session arrives and removes it.
            if (session == -1) {
                // remove all sessions
                dictionary.Clear();
                dictionary.TryAdd(-1, -1); // add -1 back as the only entry
            }
            else {
                // remove -1, as a new session started
                dictionary.TryRemove(-1, out int _);
                // Key 0 is kept whenever any real session is tracked.
                dictionary.TryAdd(0, 0); // make sure 0 is always there
                dictionary.TryAdd(session, session);
            }
        }

        public static bool RemoveSession(this ConcurrentDictionary<int, int> dictionary, int session) {
            return dictionary.TryRemove(session, out int _);
        }
    }
}
