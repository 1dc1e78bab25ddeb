/*
 * Keeps a List<T> in a JSON file, with item properties passed through PropertyCryptor on save and
 * load. Each public operation expands and validates the path. Every change is a full
 * read-modify-write: Load the whole list, change it in memory, then Save the whole list back. A
 * missing file reads as null rather than an empty list, and Save with a null list deletes the
 * file. Get can mask every item before returning.
 */
using garretec.system.reflection;
using garretec.system.validation;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using System.Reflection;
using garretec.log;

namespace garretec.system.file_db
{
    public static class ListFileDb<T>
        where T : class, new()
    {
        public static void Create(string file, bool empty, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(file, empty, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            List<T> list = new List<T>();
            // When empty is false the file starts with one item built by new T(); otherwise it
            // starts with an empty list.
            if (!empty)
                list.Add(new T());

            Save(list, file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
        }

        public static void Add(T item, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(item, file, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            // A missing file is treated as an empty list, so the first Add writes a list of one
            // item.
            var list = Load(file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix) ?? new List<T>();
            list.Add(item);

            Save(list, file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
        }

        public static void Remove(string id, PropertyInfo idPropertyInfo, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(id, idPropertyInfo, file, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            var list = Load(file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
            // Matching casts the id property's value to string, so that property must be
            // string-typed. Only the first match is removed, and nothing is written when the file
            // is missing or no item matches.
            var itm = list?.FirstOrDefault(x => (string)idPropertyInfo.GetValue(x)! == id);

            if (itm == null) return;

            list!.Remove(itm);

            Save(list, file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
        }

        public static void Remove(string id, string idPropertyName, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            // GetProperty finds only public properties and matches the name case-sensitively.
            var idPropertyInfo = typeof(T).GetProperty(idPropertyName);
            Remove(id, idPropertyInfo!, file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
        }

        public static void Clear(string file)
        {
            Log.MethodParams(file);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            // Clear writes an empty list with no encryption settings, leaving a file that Get
            // reads as an empty list rather than null.
            Save([], file, null, null!, false, false);
        }

        public static List<T>? Get(string file, CryptoType? cryptoType, string cryptoKey, bool? mask, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(file, cryptoType, "***", mask, useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            List<T>? list = Load(file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);

            if (mask == true)
                list?.ForEach(x => Masker.Mask(x!, "xxx"));

            return list;
        }

        public static void Save(List<T> list, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(list?.Count, file, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            // A null list deletes the file instead of writing it; File.Delete does nothing if the
            // file is already absent.
            if (list == null)
            {
                File.Delete(file);
                return;
            }

            // Encrypt receives ShallowClone's result rather than list itself, and its return value
            // is what gets serialized.
            var encryptedList = PropertyCryptor.Encrypt(list.ShallowClone(), cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
            JsonSerializerUtil.SerializeToFile(file, encryptedList);
        }

        internal static List<T>? Load(string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(file, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            if (!File.Exists(file))
                return null;

            List<T>? list = (List<T>)PropertyCryptor.Decrypt(JsonSerializerUtil.DeserializeFile<List<T>>(file)!, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix)!;
            // A file holding JSON null becomes an empty list, so a null result from Load only ever
            // means the file was missing.
            list = list ?? new List<T>();
            return list;
        }
    }
}
