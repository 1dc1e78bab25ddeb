/*
 * Holds items of type T in a static in-memory list, one per closed type T. The list is shared by
 * every caller in the process and lost when the process ends. Nothing is written to disk.
 */
using System.Reflection;

namespace garretec.system.file_db
{
    public static class MemDb<T>
        where T : class, new()
    {
        private static readonly List<T> List = new List<T>();

        public static void Add(T item)
        {
            garretec.log.Log.MethodParams(item);

            List.Add(item);
        }

        public static void Remove(string id, PropertyInfo idPropertyInfo)
        {
            garretec.log.Log.MethodParams(id, idPropertyInfo);

            // Items are matched by casting the id property's value to string, and only the first
            // match is removed.
            var itm = List?.FirstOrDefault(x => (string)idPropertyInfo.GetValue(x)! == id);

            if (itm == null) return;

            List!.Remove(itm);
        }

        public static void Remove(string id, string idPropertyName)
        {
            var idPropertyInfo = typeof(T).GetProperty(idPropertyName);
            Remove(id, idPropertyInfo!);
        }

        public static void Clear()
        {
            garretec.log.Log.MethodParams([]);

            List.Clear();
        }

        public static T Get(string id, PropertyInfo idPropertyInfo)
        {
            garretec.log.Log.MethodParams(id, idPropertyInfo);

            T? item = List?.FirstOrDefault(x => (string)idPropertyInfo.GetValue(x)! == id);
            // When no item matches, the result is null.
            return item!;
        }

        public static T Get(string id, string idPropertyName)
        {
            var idPropertyInfo = typeof(T).GetProperty(idPropertyName);
            return Get(id, idPropertyInfo!);
        }

        public static List<T> GetAll()
        {
            garretec.log.Log.MethodParams([]);

            // The live internal list is returned, so changes made through it alter the store
            // itself.
            return List;
        }
    }
}
