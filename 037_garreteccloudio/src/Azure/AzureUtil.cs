using Azure.Storage;
using garretec.cloud.io;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace garretec.cloud.io.Azure
{
    internal static class AzureUtil
    {
        //
        // V1 = az: (to v6.6.0)
        // V2 = AZ:// (v6.6.1 and future)
        //
        // also accept backword slash as separator in V2, ex: AZ:\\container\folder
        //
        internal static readonly string AzureIdentifierNoColon = "AZ";
        /// <summary>
        /// A path with the az:\\ prefix also starts with these three characters, so V2 must be
        /// tested before V1 wherever the two are told apart.
        /// </summary>
        private static readonly string AzureIdentifierV1 = "az:";
        private static readonly string AzureIdentifierV2a = "AZ://";
        /// <summary>
        /// Both V2 prefixes are exactly five characters long, and ParseKeyV2 relies on that when it
        /// cuts at index 5.
        /// </summary>
        private static readonly string AzureIdentifierV2b = @"az:\\";
        private static readonly object Locker = new object();
        /// <summary>
        /// These are process-wide totals that are only read and written while Locker is held.
        /// </summary>
        private static int _gets, _puts;

        //
        // logging
        //
        public static void Log(ILog log, string func, bool get, params object[] args)
        {
            // Returning here also skips counting, so the totals reflect only calls made with a
            // log.
            if (log == null)
                return;

            string logstr;

            // The increment and the read of the total share one lock, so each message carries the
            // count its own call produced. The Debug call itself runs outside the lock.
            lock (Locker)
            {
                if (get)
                    _gets++;
                else
                    _puts++;

                // For example, the third get with func Exists and args box and f logs
                // "Exists(box,f), azure get total: 3". Null args give empty parentheses.
                logstr =
                    $"{func}({(args == null ? "" : string.Join(",", args))}), azure {(get ? "get" : "put")} total: {(get ? _gets : _puts)}";
            }

            log.Debug(logstr);
        }

        //
        // converting azure://container/folder to key
        //
        public static bool IsAzure(string path) => IsAzureV2(path) || IsAzureV1(path);

        private static bool IsAzureV1(string path) =>
            path != null && path.StartsWith(AzureIdentifierV1, StringComparison.OrdinalIgnoreCase);

        private static bool IsAzureV2(string path) =>
            path != null && (path.StartsWith(AzureIdentifierV2a, StringComparison.OrdinalIgnoreCase) ||
                             path.StartsWith(AzureIdentifierV2b, StringComparison.OrdinalIgnoreCase));

        public static string ToKey(string identifier, string containerName, string blobName)
        {
            if (IsAzureV2(identifier))
                return ToKeyV2(identifier, containerName, blobName);
            else
                return ToKeyV1(identifier, containerName, blobName);
        }
        private static string ToKeyV1(string identifier, string containerName, string blobName)
        {
            string key = null;

            if (identifier != null) key = identifier;
            // Each non-null part is appended, and the container is followed by a colon. So ("az:",
            // "box", "f.txt") gives az:box:f.txt, (null, null, "f.txt") gives f.txt, and all null
            // gives null.
            if (containerName != null) key += containerName + ":";
            if (blobName != null) key += blobName;

            return key;
        }
        private static string ToKeyV2(string identifier, string containerName, string blobName)
        {
            //eg az://container/folder/file
            if (string.IsNullOrEmpty(identifier))
                throw new ArgumentException("identifier cannot be null or empty");
            if (string.IsNullOrEmpty(containerName))
                throw new ArgumentException("containerName cannot be null or empty");

            string DIR_SEPARATOR = blobName != null && blobName.Contains(@"\") ? @"\" : @"/";
            string key = null;

            if (!string.IsNullOrEmpty(identifier))
                key = identifier;

            if (!string.IsNullOrEmpty(containerName))
                key += containerName;

            if (!string.IsNullOrEmpty(blobName))
                key += (string.IsNullOrEmpty(key) ? "" : DIR_SEPARATOR) + blobName;

            return key;
        }

        //
        // converting key to azure://container/folder
        //
        public static void ParseKey(
            string inputKey,
            out string outputIdentifier,
            out string outputContainerName,
            out string outputBlobName)
        {
            // V2 is tested first because az:\\... also matches the V1 prefix and would otherwise
            // be split on colons.
            if (IsAzureV2(inputKey))
                ParseKeyV2(inputKey, out outputIdentifier, out outputContainerName, out outputBlobName);
            else
                ParseKeyV1(inputKey, out outputIdentifier, out outputContainerName, out outputBlobName);
        }
        private static void ParseKeyV1(
            string inputKey,
            out string outputIdentifier,
            out string outputContainerName,
            out string outputBlobName)
        {
            outputIdentifier = null;
            outputContainerName = null;
            outputBlobName = null;
            // Null input leaves all three outputs null, while an empty key becomes an empty blob.
            if (inputKey == null) return;
            if (inputKey == string.Empty)
            {
                outputBlobName = string.Empty;
                return;
            }

            // The key is split on every colon, and the number of pieces picks the case. A single
            // piece, such as folder/file.txt, is a bare blob with no identifier or container.
            var splits = inputKey.Split(':');
            if (splits.Length == 0) return;
            if (splits.Length == 1)
            {
                outputBlobName = splits[0];
                return;
            }

            if (splits.Length == 2)
            {
                // With two pieces, az:file.txt gives identifier az: (the input's casing is kept)
                // and blob file.txt. Any other first piece, such as the drive letter in C:\x.dll,
                // leaves the whole key as the blob.
                if (splits[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputIdentifier = splits[0] + ":";
                    outputBlobName = splits[1];
                    return;
                }
                else
                {
                    //windows; C:\Newtonsoft.Json.dll
                    outputBlobName = inputKey;
                    return;
                }
            }

            if (splits.Length == 3)
            {
                // With three pieces, a one-letter middle piece is read as a drive letter:
                // az:c:\x.dll gives identifier az:, no container and blob c:\x.dll. Otherwise
                // az:box:f.txt gives container box and blob f.txt.
                if (splits[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    //az:c:\Newtonsoft.Json.dll
                    if (splits[1].Length == 1)
                    {
                        outputIdentifier = splits[0] + ":";
                        // start skips the identifier and its colon (3 for az:), so the blob keeps
                        // the drive letter's colon.
                        int start = splits[0].Length + 1;
                        outputBlobName = inputKey.Substring(start, inputKey.Length - start);
                        return;
                    }

                    outputIdentifier = splits[0] + ":";
                    outputContainerName = splits[1];
                    outputBlobName = splits[2];
                    return;
                }
                else
                {
                    //windows; C:\Newtonsoft.Json.dll
                    outputBlobName = inputKey;
                    return;
                }
            }

            // More than three pieces means the blob itself holds colons, so it is cut from the
            // original text rather than taken from one piece.
            if (splits.Length > 3)
            {
                if (splits[0].Equals(AzureIdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    //eg. az:container:file/xyz:abc
                    if (splits[1].Length == 1)
                    {
                        outputIdentifier = splits[0] + ":";
                        var start = splits[0].Length + 1;
                        outputBlobName = inputKey.Substring(start, inputKey.Length - start);
                        return;
                    }

                    outputIdentifier = splits[0] + ":";
                    outputContainerName = splits[1];
                    // For az:box:f/x:y, start2 is 2+1+3+1 = 7, which gives blob f/x:y.
                    var start2 = splits[0].Length + 1 + splits[1].Length + 1;
                    outputBlobName = inputKey.Substring(start2, inputKey.Length - start2);
                    return;
                }
                else
                {
                    //windows; C:\Newtonsoft.Json.dll
                    outputBlobName = inputKey;
                    return;
                }
            }
        }
        /// <summary>
        /// Unlike ParseKeyV1, this throws on empty input or on a key without a V2 prefix. The
        /// identifier keeps the caller's five-character prefix exactly as written, so az:\\ keeps
        /// its backslashes.
        /// </summary>
        private static void ParseKeyV2(
            string inputKey,
            out string outputIdentifier,
            out string outputContainerName,
            out string outputBlobName)
        {
            outputIdentifier = null;
            outputContainerName = null;
            outputBlobName = null;
            if (string.IsNullOrEmpty(inputKey))
                throw new ArgumentException("inputKey cannot be null or empty");
            if (!IsAzureV2(inputKey))
                throw new ArgumentException("inputKey does not include azure identifier " + AzureIdentifierV2a);

            //AZ://container/folder/file
            outputIdentifier = inputKey.Substring(0, 5);

            inputKey = inputKey.Replace(@"\", "/");
            string buffer = inputKey.Substring(5, inputKey.Length - 5);
            string DIR_SEPARATOR = buffer.Contains(@"\") ? @"\" : @"/";

            var splits = buffer.Split(new string[] { DIR_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (splits.Count == 0)
                throw new ArgumentException("inputKey is not in legal format AZ://container/folder");

            if (splits.Count == 1)
            {
                outputContainerName = splits[0];
                outputBlobName = string.Empty;
                return;
            }

            outputContainerName = splits[0];
            var start = splits[0].Length + 1;
            outputBlobName = buffer.Substring(start, buffer.Length - start);
        }

        //
        // directory
        //
        public static string ToAzurePath(string path)
        {
            // path could originate from FSO system, FullName or DirectoryName
            // convert path to azure folder, eg container/folder/
            if (string.IsNullOrEmpty(path)) return path;

            string azurePath = path;
            azurePath = azurePath.Replace(@"\", "/");
            // Two leading slashes are removed, then one more if present, and a trailing slash is
            // ensured. So \\box\f and /box/f both become box/f/.
            azurePath = azurePath.StartsWith("//") ? azurePath.Substring(2, azurePath.Length - 2) : azurePath;
            azurePath = azurePath.StartsWith("/") ? azurePath.Substring(1, azurePath.Length - 1) : azurePath;
            azurePath = azurePath.EndsWith("/") ? azurePath : azurePath + "/";

            return azurePath;
        }

        //
        // file
        //
        public static string ToAzureFile(string path)
        {
            // path could originate from FSO system, FullName or DirectoryName
            // convert path to azure file, eg //container/folder/20170529.txt
            // convert path to azure directory, eg //container/folder
            if (string.IsNullOrEmpty(path)) return path;

            // This is the same normalisation as ToAzurePath but without adding a trailing slash,
            // so /box/f/a.txt gives box/f/a.txt.
            string azurePath = path;
            azurePath = azurePath.Replace(@"\", "/");
            azurePath = azurePath.StartsWith("//") ? azurePath.Substring(2, azurePath.Length - 2) : azurePath;
            azurePath = azurePath.StartsWith("/") ? azurePath.Substring(1, azurePath.Length - 1) : azurePath;

            return azurePath;
        }
        public static string ToWinRelativePath(string path)
        {
            // convert path from azure folder to win. trim prefix/affix whack
            string winPathPath = path;
            // Slashes become backslashes, and one leading and one trailing backslash are trimmed,
            // so /box/f/ gives box\f.
            winPathPath = winPathPath.Replace("/", @"\");
            winPathPath = winPathPath.StartsWith(@"\") ? winPathPath.Substring(1, winPathPath.Length - 1) : winPathPath;
            winPathPath = winPathPath.EndsWith(@"\") ? winPathPath.Substring(0, winPathPath.Length - 1) : winPathPath;

            return winPathPath;
        }

        // 
        // serached related methods
        // 
        public static IEnumerable<string> WildCardMatch(string searchPattern, IEnumerable<string> inQuery)
        {
            // Every asterisk is removed to get the text to match, so *ab*cd* is tested as the
            // substring abcd. Matching is case-sensitive.
            string strippedSearchPattern = searchPattern.Replace("*", "");

            // On non-Windows the last segment is the text after the final backslash. With no
            // backslash, LastIndexOf gives -1 and the whole entry is used.
            IEnumerable<string> outQuery;
            // The first branch that fits wins. * and *.* keep all entries, *x* keeps entries
            // containing x, and *.txt tests the end of the full string. abc* and an exact name
            // compare only the last path segment. A pattern with asterisks that neither starts nor
            // ends with one, such as a*b, reaches the final branch and keeps every entry.
            if (searchPattern == "*" || searchPattern == "*.*")
                outQuery = inQuery;
            else if (searchPattern.StartsWith("*") && searchPattern.EndsWith("*"))
                outQuery = inQuery.Where(x => x.Contains(strippedSearchPattern));
            else if (searchPattern.StartsWith("*"))
                outQuery = inQuery.Where(x => x.EndsWith(strippedSearchPattern));
            else if (searchPattern.EndsWith("*"))
                // The paths are joined with '\', which only Windows reads as a separator.
                outQuery = inQuery.Where(x => ((OperatingSystem.IsWindows() ? System.IO.Path.GetFileName(x) : x.Substring(x.LastIndexOf('\\') + 1)) ?? "").StartsWith(strippedSearchPattern));
            else if (searchPattern.Contains("*") == false)
                outQuery = inQuery.Where(x => ((OperatingSystem.IsWindows() ? System.IO.Path.GetFileName(x) : x.Substring(x.LastIndexOf('\\') + 1)) ?? "") == searchPattern);
            else
                outQuery = inQuery.ToArray();

            // Apart from the final branch, the result is a deferred LINQ query, so inQuery is
            // enumerated only when the caller iterates it, and again on each iteration.
            return outQuery;
        }

        //
        // path conversion
        //
        public static string WinPathToAzurePath(string winPath, string initialPath)
        {
            AzureUtil.ParseKey(initialPath, out var outputIdentifier, out var outputContainerName, out var _);
            string azurePath = AzureUtil.ToKey(outputIdentifier, outputContainerName, winPath);
            
            // The V2 prefixes decide the style first. For other paths, whichever separator
            // initialPath contains decides, and a path with neither leaves the result untouched.
            if (initialPath.StartsWith(AzureIdentifierV2a, StringComparison.OrdinalIgnoreCase))
                azurePath = azurePath.Replace(@"\", "/");
            else if (initialPath.StartsWith(AzureIdentifierV2b, StringComparison.OrdinalIgnoreCase))
                azurePath = azurePath.Replace(@"/", "\\");
            else if (initialPath.Contains(@"\"))
                azurePath = azurePath.Replace("/", @"\");
            else if (initialPath.Contains(@"/"))
                azurePath = azurePath.Replace(@"\", "/");

            // Only backslashes are trimmed here, at most one at each end.
            azurePath = azurePath.StartsWith(@"\") ? azurePath.Substring(1, azurePath.Length - 1) : azurePath;
            azurePath = azurePath.EndsWith(@"\") ? azurePath.Substring(0, azurePath.Length - 1) : azurePath;

            return azurePath;
        }
        public static string ToSameAsInitialPath(string winPath, string initialPath)
        {
            AzureUtil.ParseKey(initialPath, out var outputIdentifier, out var outputContainerName, out var _);
            string path = AzureUtil.ToKey(outputIdentifier, outputContainerName, winPath);
            
            //restore directory separator as specified
            if (initialPath.Contains(@"\"))
                path = path.Replace("/", @"\"); //accepted standard form: container\file, container\folder\file, container/folder\file (but NOT container/folder/file)
            else if (initialPath.Contains(@"/"))
                path = path.Replace(@"\", "/"); //accepted standard form: container/file, container/folder/file, container\folder/file (but NOT container\folder\file)
            else
                path = path.Replace(@"\", "/"); //accepted standard form: container, only container

            // At most one leading and one trailing separator of each kind are trimmed, so a result
            // of /f/ becomes f.
            path = path.StartsWith(@"\") ? path.Substring(1, path.Length - 1) : path;
            path = path.StartsWith("/") ? path.Substring(1, path.Length - 1) : path;
            path = path.EndsWith(@"\") ? path.Substring(0, path.Length - 1) : path;
            path = path.EndsWith("/") ? path.Substring(0, path.Length - 1) : path;

            return path;
        }

        //
        // connection string
        //
        public static void ParseSasUri(string initialSasUri, out string blobEndpoint, out string sharedAccessSignature)
        {
            // Null input leaves both outputs null. Empty input, input without ?, or input that
            // does not split into exactly two non-empty pieces at ? gives two empty strings.
            // endpoint?sv=x gives endpoint and sv=x.
            blobEndpoint = null;
            sharedAccessSignature = null;
            if (initialSasUri == null) return;

            blobEndpoint = "";
            sharedAccessSignature = "";
            if (string.IsNullOrEmpty(initialSasUri)) return;

            if (!initialSasUri.Contains("?")) return;
            string[] pair = initialSasUri.Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length != 2) return;

            blobEndpoint = pair[0];
            sharedAccessSignature = pair[1];
        }
        internal static string BuildConnectionString(AzureCredential credential, AzureConfiguration configuration)
        {
            //
            // USE SAS if forced or endpoint is empty/null and SAS is not empty/null
            //
            if ((configuration.UseSas && !string.IsNullOrEmpty(credential.AzureSasUri)) ||
                (!string.IsNullOrEmpty(credential.AzureSasUri) && string.IsNullOrEmpty(credential.AccountName) && string.IsNullOrEmpty(credential.AccountKey)))
            {
                // The SAS branch is taken when UseSas is set and a SAS URI exists, or when only a
                // SAS URI is given with no account name or key. If the URI cannot be split, both
                // values are empty and the connection string carries empty settings.
                AzureUtil.ParseSasUri(credential.AzureSasUri, out var blobEndPoint, out var sharedAccessSignature);
                string sasConnectionString = "BlobEndpoint=" + blobEndPoint + ";SharedAccessSignature=" + sharedAccessSignature;
                return sasConnectionString;
            }

            //
            // USE ACCOUNT-NAME-KEY
            //
            string accountName = credential.AccountName;
            string accountKey = credential.AccountKey;
            // An unset protocol or suffix falls back to https or core.windows.net. The account
            // string is built even when the name or key is null or empty.
            string protocol = configuration?.EndpointProtocol ?? "https"; // { "https", "http" }
            string suffix = configuration?.EndpointSuffix ?? "core.windows.net"; // { "core.windows.net", "core.chinacloudapi.cn" }

            string accountConnectionString =
                $@"DefaultEndpointsProtocol={protocol};AccountName={accountName};AccountKey={accountKey};EndpointSuffix={suffix}";
            return accountConnectionString;
        }

        //
        // validate
        //
        internal static void LogCreds(ILog log, AzureCredential credential, AzureConfiguration configuration)
        {
            // Logs either the account details or the SAS settings, not both. Name and key appear
            // only as xxxxx followed by their last five characters.
            if (!configuration.UseSas)
            {
                log?.Debug("AccountName      : " +
                           (string.IsNullOrEmpty(credential.AccountName)
                               ? "<null>"
                               : "xxxxx" + string.Concat(credential.AccountName.TakeLast(5))));
                log?.Debug("AccountKey       : " +
                           (string.IsNullOrEmpty(credential.AccountKey)
                               ? "<null>"
                               : "xxxxx" + string.Concat(credential.AccountKey.TakeLast(5))));
                log?.Debug("EndpointSuffix   : " + configuration.EndpointSuffix);
                log?.Debug("DefaultContainer : " + credential.DefaultContainer);
            }
            else
            {
                log?.Debug($"UseSas           : {configuration.UseSas}");
                log?.Debug("SasUri           : " + credential.AzureSasUri.MaskSasUri());
            }

            // The network check runs even when log is null. It stops the request with an exception
            // when the runtime reports no network as available.
            if (NetworkInterface.GetIsNetworkAvailable() == false)
                throw new Exception("will not process azure request, GetIsNetworkAvailable return false");
        }
    }
}
