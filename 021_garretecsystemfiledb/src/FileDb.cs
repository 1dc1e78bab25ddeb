/*
 * Stores one object of type T as a JSON file, with its properties passed through PropertyCryptor
 * on the way in and out. Create and Get expand environment variables in the path and reject a null
 * or empty result through Validate. They then call the internal Save and Load, which do the
 * encryption and JSON work. Get can also mask the loaded object.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.validation;
using System.Text.Json;
using garretec.log;

namespace garretec.system.file_db
{
    public static class FileDb<T>
        where T : class, new()
    {
        public static void Create(T data, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(data, file, cryptoType, "***", useEncryptPrefix, useDecryptPrefix);

            // A null file becomes an empty string so that Validate rejects it instead of
            // ExpandEnvironmentVariables throwing on null.
            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            Save(data, file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix);
        }

        public static T Get(string file, CryptoType? cryptoType, string cryptoKey, bool? mask, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            Log.MethodParams(file, cryptoType, "***", mask, useEncryptPrefix, useDecryptPrefix);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            // Load returns null when the file does not exist, so Get can return null despite its
            // non-nullable return type.
            T obj = Load(file, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix)!;

            if (mask == true)
                Masker.Mask(obj!, "xxx");

            return obj!;
        }

        public static void Delete(string file)
        {
            Log.MethodParams(file);

            file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file ?? ""), nameof(file));

            if (File.Exists(file))
                File.Delete(file);
        }

        internal static void Save(T data, string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            // Encrypt receives the result of ShallowClone rather than data itself, and its return
            // value is what gets serialized.
            T encryptedData = (T)PropertyCryptor.Encrypt(data.ShallowClone(), cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix)!;
            JsonSerializerUtil.SerializeToFile(file, encryptedData);
        }

        internal static T Load(string file, CryptoType? cryptoType, string cryptoKey, bool useEncryptPrefix, bool useDecryptPrefix)
        {
            if (!File.Exists(file))
                return default(T)!;

            T loadedData = (T)PropertyCryptor.Decrypt(JsonSerializerUtil.DeserializeFile<T>(file)!, cryptoType, cryptoKey, useEncryptPrefix, useDecryptPrefix)!;
            // A file whose content deserializes and decrypts to null yields a fresh new T()
            // instead.
            loadedData = loadedData ?? new T();
            return loadedData;
        }
    }
}
