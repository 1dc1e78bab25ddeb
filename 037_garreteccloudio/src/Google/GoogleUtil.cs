using System;
using System.Linq;
using global::Google.Cloud.Storage.V1;

namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Parses and builds Google Storage paths, in the same two notations as the other stores:
    /// GS://bucket/object (or gs:\\bucket\object) and gs:bucket:object.
    /// </summary>
    internal static class GoogleUtil
    {
        internal static readonly string GoogleIdentifierNoColon = "GS";
        private static readonly string GoogleIdentifierV1 = "gs:";
        private static readonly string GoogleIdentifierV2a = "GS://";
        private static readonly string GoogleIdentifierV2b = @"gs:\\";
        private static readonly object Locker = new object();
        private static int _gets, _puts;

        public static void Log(ILog log, string func, bool get, params object[] args)
        {
            if (log == null)
                return;

            string message;
            lock (Locker)
            {
                if (get) _gets++; else _puts++;
                message = $"{func}({(args == null ? "" : string.Join(",", args))}), google {(get ? "get" : "put")} total: {(get ? _gets : _puts)}";
            }

            log.Debug(message);
        }

        public static bool IsGoogle(string path) => path != null && path.StartsWith(GoogleIdentifierV1, StringComparison.OrdinalIgnoreCase);

        private static bool IsGoogleV2(string path) =>
            path != null && (path.StartsWith(GoogleIdentifierV2a, StringComparison.OrdinalIgnoreCase) ||
                             path.StartsWith(GoogleIdentifierV2b, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A path that is not a Google path comes back whole as the key.
        /// </summary>
        public static void ParseKey(string path, out string identifier, out string bucket, out string key)
        {
            identifier = null;
            bucket = null;
            key = path;
            if (!IsGoogle(path))
                return;

            if (IsGoogleV2(path))
            {
                identifier = path.Substring(0, GoogleIdentifierV2a.Length);
                string buffer = path.Substring(GoogleIdentifierV2a.Length).Replace(@"\", "/");
                var splits = buffer.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length == 0)
                    throw new ArgumentException("path is not in legal format GS://bucket/folder");

                bucket = splits[0];
                int start = buffer.IndexOf(bucket, StringComparison.Ordinal) + bucket.Length + 1;
                key = start < buffer.Length ? buffer.Substring(start) : string.Empty;
                return;
            }

            // gs:bucket:object, or gs:object when only one colon follows
            identifier = path.Substring(0, GoogleIdentifierV1.Length);
            string rest = path.Substring(GoogleIdentifierV1.Length);
            int colon = rest.IndexOf(':');
            if (colon <= 1)
            {
                key = rest;
                return;
            }

            bucket = rest.Substring(0, colon);
            key = rest.Substring(colon + 1);
        }

        public static string ToKey(string identifier, string bucket, string key)
        {
            if (IsGoogleV2(identifier))
                return identifier + bucket + (string.IsNullOrEmpty(key) ? "" : (key.Contains(@"\") ? @"\" : "/") + key);

            return identifier + (bucket == null ? "" : bucket + ":") + key;
        }

        /// <summary>
        /// Rebuilds a path for an object name with the identifier, bucket and separator of the
        /// path the caller gave.
        /// </summary>
        public static string ToSameAsInitialPath(string name, string initialPath)
        {
            ParseKey(initialPath, out var identifier, out var bucket, out _);
            string path = ToKey(identifier, bucket, name);

            if (initialPath.Contains(@"\"))
                path = path.Replace("/", @"\");
            else
                path = path.Replace(@"\", "/");

            return path.TrimEnd('/', '\\');
        }

        /// <summary>
        /// Object name of a file: forward slashes and no leading slash.
        /// </summary>
        public static string ToObjectName(string key) => (key ?? "").Replace(@"\", "/").TrimStart('/');

        /// <summary>
        /// Name prefix of a folder: the object name with one trailing slash, or empty for the
        /// bucket root.
        /// </summary>
        public static string ToFolderPrefix(string key)
        {
            string name = ToObjectName(key).TrimEnd('/');
            return name.Length == 0 ? "" : name + "/";
        }

        /// <summary>
        /// A client for the credential's service account. When STORAGE_EMULATOR_HOST is set the
        /// client talks to that server instead, without credentials.
        /// </summary>
        public static StorageClient CreateClient(GoogleCredential credential)
        {
            bool emulator = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STORAGE_EMULATOR_HOST"));
            return new StorageClientBuilder
            {
                JsonCredentials = emulator || string.IsNullOrWhiteSpace(credential?.CredentialsJson) ? null : credential.CredentialsJson,
                EmulatorDetection = global::Google.Api.Gax.EmulatorDetection.EmulatorOrProduction,
            }.Build();
        }
    }
}
