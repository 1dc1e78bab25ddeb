using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

using garretec.cloud.io;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace garretec.cloud.io.AmazonS3
{
    /// <summary>
    /// Supported S3 URI protocols.
    /// </summary>
    public enum S3Protocol
    {
        /// <summary>
        /// Standard HTTPS protocol.
        /// </summary>
        [Description("https")]
        Https = 0,

        /// <summary>
        /// Standard HTTP protocol.
        /// </summary>
        [Description("http")]
        Http = 1,

        /// <summary>
        /// Unknown or unsupported protocol.
        /// </summary>
        [Description("unknown")]
        Unknown = 2,
    }

    /// <summary>
    /// Defines the supported S3 URI styles.
    /// </summary>
    public enum S3UriStyle
    {
        /// <summary>
        /// Virtual-hosted style: [bucket].s3.amazonaws.com
        /// </summary>
        [Description(".s3.amazonaws.com")]
        S3UriStyleVirtualHost = 0,

        /// <summary>
        /// Path style: s3.amazonaws.com/[bucket]
        /// </summary>
        [Description("://s3.amazonaws.com")]
        S3UriStylePath = 1,

        /// <summary>
        /// Unknown or unsupported style.
        /// </summary>
        [Description("unknown")]
        Unknown = 2,
    }

    internal static class S3Util
    {
        /// <summary>
        /// Running counts of logged get and put calls for the whole process, guarded by Locker.
        /// </summary>
        private static int _gets = 0;
        private static int _puts = 0;

        /// <summary>
        /// Counts and logs a single storage call; does nothing when log is null, so the counters
        /// only advance while logging is on.
        /// </summary>
        public static void Log(ILog? log, string func, bool get, params object[] args)
        {
            if(log == null)
                return;

            string message;
            lock (Locker)
            {
                if (get)
                    _gets++;
                else
                    _puts++;
                // The message is built inside the lock so the total it shows matches the increment
                // just made.
                message = $"{func}({(args == null ? "" : string.Join(",", args))}), amazon s3 {(get ? "get" : "put")} total: {(get ? _gets : _puts)}";
            }
            // Written outside the lock so a slow logger does not block other callers.
            log.Debug(message);
        }

        #region Private-Members

        private static readonly object Locker = new object();

        internal static readonly string S3IdentifierNoColon         = "S3";

        private static readonly string S3IdentifierV1               = "S3:";
        private static readonly string S3IdentifierV2a              = "S3://";
        private static readonly string S3IdentifierV2b              = "S3:\\\\";
        private static readonly string S3BucketVirtualHostFormatIdentifier = ".s3.amazonaws.com";
        private static readonly string S3BucketPathFormatIdentifier = "://s3.amazonaws.com";

        #endregion

        #region Public-Static-Methods

        public static bool IsS3(string path)
        {
            // V2 is checked first because every V2 prefix also starts with the V1 prefix "S3:".
            return IsS3V2(path) || IsS3V1(path);
        }

        private static bool IsS3V1(string? x)
        {
            if (x != null) return x.StartsWith(S3IdentifierV1, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        private static bool IsS3V2(string? x)
        {
            if (x != null) return (x.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase) ||
                                   x.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase));
            return false;
        }

        /// <summary>
        /// Gets protocol from a path.
        /// </summary>
        /// <param name="path">A remote file/folder path</param>
        /// <returns>S3 protocol type</returns>
        public static S3Protocol GetS3Protocol(string path)
        {
            // Throws when the path has no colon, because IndexOf returns -1. An unrecognised
            // scheme gives Unknown.
            if (!Enum.TryParse<S3Protocol>(path.Substring(0, path.IndexOf(':')), true, out var protocol))
                return S3Protocol.Unknown;
            return protocol;
        }


        /// <summary>
        /// Try to get bucket URI style from a path, both https and s3, virtual host style and path style.
        /// </summary>
        /// <param name="path">A remote file/folder path</param>
        /// <returns>URI type</returns>
        public static S3UriStyle GetBucketFormat(string path)
        {
            // Matching ignores case. The virtual host marker is checked first, and a path holding
            // both markers is reported as virtual host style.
            var pathLower = path.ToLower();

            if (pathLower.Contains(S3BucketVirtualHostFormatIdentifier))
                return S3UriStyle.S3UriStyleVirtualHost;
            else if (pathLower.Contains(S3BucketPathFormatIdentifier))
                return S3UriStyle.S3UriStylePath;
            else
                return S3UriStyle.Unknown;
        }



        /// <summary>
        /// Constructs a key combining a S3 identifier, bucket, and key.
        /// </summary>
        /// <param name="identifier">The S3 identifier.</param>
        /// <param name="bucket">The S3 bucket name.</param>
        /// <param name="key">The S3 object key.</param>
        /// <returns>The combined key.</returns>
        public static string? ToKey(string identifier, string bucket, string key)
        {
            if (IsS3V2(identifier))
                return ToKeyV2(identifier, bucket, key);
            return ToKeyV1(identifier, bucket, key);
        }

        /// <summary>
        /// Builds "S3:" + "bucket" + ":" + key, e.g. "S3:bucket:a\b". A null part is left out; a
        /// null bucket also drops the colon after it.
        /// </summary>
        private static string? ToKeyV1(string identifier, string bucket, string key)
        {
            string? combined = null;
            if (identifier != null) combined = identifier;
            if (bucket != null) combined = combined + bucket + ":";
            if (key != null) combined += key;
            return combined;
        }

        private static string? ToKeyV2(string identifier, string bucket, string key)
        {
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("identifier cannot be null or empty");
            if (string.IsNullOrEmpty(bucket)) throw new ArgumentException("bucket cannot be null or empty");

            var separator = key != null && key.Contains("\\") ? "\\" : "/";

            string? combined = null;
            if (!string.IsNullOrEmpty(identifier)) combined = identifier;
            if (!string.IsNullOrEmpty(bucket)) combined += bucket;
            if (!string.IsNullOrEmpty(key)) combined = combined + (string.IsNullOrEmpty(combined) ? "" : separator) + key;
            return combined;
        }

        /// <summary>
        /// Parses an S3 key into identifier, bucket, and key.
        /// </summary>
        /// <param name="inputKey">The input S3 key.</param>
        /// <param name="outputIdentifier">The parsed identifier.</param>
        /// <param name="outputBucket">The parsed bucket.</param>
        /// <param name="outputKey">The parsed key.</param>
        public static void ParseKey(string inputKey, out string? outputIdentifier, out string? outputBucket, out string? outputKey)
        {
            // Anything that is not V2, including local paths and null, goes to the V1 parser,
            // which returns only a key for inputs without the S3 prefix.
            if (IsS3V2(inputKey))
            { 
                ParseKeyV2(inputKey, out outputIdentifier, out outputBucket, out outputKey);
            } 
            else // IsS3V1
            {
                ParseKeyV1(inputKey, out outputIdentifier, out outputBucket, out outputKey);
            }
        }

        private static void ParseKeyV1(string inputKey, out string? outputIdentifier, out string? outputBucket, out string? outputKey)
        {
            outputIdentifier = null;
            outputBucket     = null;
            outputKey        = null;

            if (inputKey == null)
                return;

            if (inputKey == string.Empty)
            {
                outputKey = string.Empty;
                return;
            }

            // Splitting on ':' also breaks Windows drive letters, so token counts 3 and above are
            // checked for a one-letter second token.
            var tokens = inputKey.Split(':');
            if (tokens.Length == 0)
            {
                return;
            }
            else if (tokens.Length == 1)
            {
                outputKey = tokens[0];
                return;
            }
            else if (tokens.Length == 2)
            {
                if (tokens[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    outputIdentifier = tokens[0] + ":";
                    outputKey = tokens[1];
                    return;
                }
                else
                {
                    outputKey = inputKey;
                    return;
                }
            }
            else if (tokens.Length == 3)
            {
                if (tokens[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    // s3:<key>:<key> (Windows)
                    if (tokens[1].Length == 1)
                    {
                        outputIdentifier = tokens[0] + ":";
                        var startIndex = tokens[0].Length + 1;
                        outputKey = inputKey.Substring(startIndex, inputKey.Length - startIndex);
                        return;
                    }
                    else
                    {
                        // s3:<bucket>:<key>
                        outputIdentifier = tokens[0] + ":";
                        outputBucket = tokens[1];
                        outputKey = tokens[2];
                        return;
                    }
                }
                else
                {
                    outputKey = inputKey;
                    return;
                }
            }
            else if (tokens.Length > 3)
            {
                if (tokens[0].Equals(S3IdentifierNoColon, StringComparison.OrdinalIgnoreCase))
                {
                    // s3:<key>:<key>:... (Windows)
                    if (tokens[1].Length == 1)
                    {
                        outputIdentifier = tokens[0] + ":";
                        var startIndex = tokens[0].Length + 1;
                        outputKey = inputKey.Substring(startIndex, inputKey.Length - startIndex);
                        return;
                    }
                    else
                    {
                        // s3:<bucket>:<key>:...
                        outputIdentifier = tokens[0] + ":";
                        outputBucket = tokens[1];
                        // Skips "S3:" and "bucket:", so "S3:bucket:a:b" gives key "a:b" with its
                        // colons kept.
                        var startIndex = tokens[0].Length + 1 + tokens[1].Length + 1;
                        outputKey = inputKey.Substring(startIndex, inputKey.Length - startIndex);
                        return;
                    }
                }
                else
                {
                    // whole path is key
                    outputKey = inputKey;
                }
            }
        }

        private static void ParseKeyV2(string inputKey, out string? outputIdentifier, out string? outputBucket, out string? outputKey)
        {
            if (string.IsNullOrEmpty(inputKey)) throw new ArgumentException("inputKey cannot be null or empty");
            if (!IsS3V2(inputKey)) throw new ArgumentException("inputKey does not include s3 identifier " + S3IdentifierV2a);

            outputIdentifier = inputKey.Substring(0, 5);

            // After this step only '/' remains, so the backslash branch of the next separator test
            // never applies.
            inputKey = inputKey.Replace("\\", "/");  //create uniformity. s3:// but then /bucket\key\object

            var modifiedKey = inputKey.Substring(5, inputKey.Length-5);

            var separator = modifiedKey.Contains("\\") ? "\\" : "/"; // work with whichever separator is in path

            var tokens = modifiedKey.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);  // should look like <bucket>/<obj key>
            if (tokens.Length == 0)
            {
                // should never happen
                throw new ArgumentException("inputKey is not in legal format S3://bucket/folder");
            }
            else if (tokens.Length == 1)
            {
                // only "s3://bucket" name
                outputBucket = tokens[0];
                outputKey = string.Empty;
                return;
            }
            else //2+ chunks
            {
                outputBucket = tokens[0];
                var startIndex = tokens[0].Length + 1;
                outputKey = modifiedKey.Substring(startIndex, modifiedKey.Length - startIndex);
                return;
            }
        }

        /// <summary>
        /// Converts a key into Amazon S3 path format.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Amazon S3 formatted path.</returns>
        public static string? ToAmazonPath(this string key)
        {
            if (key == null) return null;

            if (key == string.Empty) return string.Empty;

            var result = key;

            result = result.Replace("\\", "/");

            // Strips at most two leading slashes and one trailing slash; "//a/b/" becomes "a/b".
            if (result.StartsWith("/"))
                result = result.Substring(1, result.Length - 1);

            if (result.StartsWith("/"))
                result = result.Substring(1, result.Length - 1);

            if (result.EndsWith("/"))
                result = result.Substring(0, result.Length - 1);

            return result;
        }

        /// <summary>
        /// Convert S3Info fields FullName to Win path
        /// </summary>
        /// <param name="fullName">FullName from S3Info object</param>
        /// <param name="bucket">Name of S3 bucket</param>
        /// <param name="initialPath">Original parse path supplied by user</param>
        /// <returns>Win style path</returns>
        public static string S3InfoFullNameToPath(string fullName, string bucket, string initialPath)
        {
            // Expects fullName to contain "bucket:\"; when it does not, IndexOf gives -1 and the
            // substring starts at chunk.Length - 1.
            var chunk = bucket + ":\\";
            var idx = fullName.IndexOf(chunk, StringComparison.Ordinal);

            var correctKey = fullName.Substring(idx + chunk.Length);
            ParseKey(initialPath, out var id, out var parsedBucket, out var key);
            string correctedInitial = ToKey(id, parsedBucket, correctKey);

            //make sure Win path fields of return match initial path
            if(initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                correctedInitial = correctedInitial.Replace("\\", "/");
            } else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                correctedInitial = correctedInitial.Replace("/", "\\");
            } else if(initialPath.Contains("\\"))
            {
                correctedInitial = correctedInitial.Replace("/", "\\");
            } else if(initialPath.Contains("/"))
            {
                correctedInitial = correctedInitial.Replace("\\", "/");
            }

            //getinfo(s3://bucket/) will return // or \\, need to strip
            if (correctedInitial.StartsWith("\\"))
            {
                var startIndex = 1;
                correctedInitial = correctedInitial.Substring(startIndex, correctedInitial.Length - startIndex);
            }
            if (correctedInitial.EndsWith("\\"))
            {
                var startIndex = 0;
                correctedInitial = correctedInitial.Substring(startIndex, correctedInitial.Length - 1);
            }

            return correctedInitial;
        }

        /// <summary>
        /// Convert Win path to format that matches initial path format (relative of full, slashes etc)
        /// </summary>
        /// <param name="winPath">Win style path (backslashes)</param>
        /// <param name="initialPath">Path submitted by user</param>
        /// <returns>winPath in format corresponding to initialPath</returns>
        public static string WinPathToS3Path(string winPath, string initialPath)
        {
            // Only the identifier and bucket of the initial path are used; its key is replaced by
            // winPath.
            ParseKey(initialPath, out var init_id, out var init_bucket, out var _);
            var correctedInitial = ToKey(init_id, init_bucket, winPath);


            //make sure Win path fields of return match initial path
            if (initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                correctedInitial = correctedInitial.Replace("\\", "/");
            }
            else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                correctedInitial = correctedInitial.Replace("/", "\\");
            }
            else if (initialPath.Contains("\\"))
            {
                correctedInitial = correctedInitial.Replace("/", "\\");
            }
            else if (initialPath.Contains("/"))
            {
                correctedInitial = correctedInitial.Replace("\\", "/");
            }


            //may start with \ or /
            if (correctedInitial.StartsWith("\\"))
            {
                var startIndex = 1;
                correctedInitial = correctedInitial.Substring(startIndex, correctedInitial.Length - startIndex);
            }
            if (correctedInitial.EndsWith("\\"))
            {
                var startIndex = 0;
                correctedInitial = correctedInitial.Substring(startIndex, correctedInitial.Length - 1);
            }

            return correctedInitial;
        }

        /// <summary>
        /// Convert S3 path info such that all fields are Win paths which are only seperated by /'s but match the initialPath
        /// </summary>
        /// <param name="winPath">win style path with valid s3 identifier, bucket, separators</param>
        /// <param name="initialPath">path user entered with desired style</param>
        /// <returns></returns>
        public static string ToSameAsInitialPath(string winPath, string initialPath)
        {
            ParseKey(initialPath, out var init_id, out var init_bucket, out var _);
            var correctedPath = ToKey(init_id, init_bucket, winPath);


            //make sure Win path fields of return match initial path
            if (initialPath.StartsWith(S3IdentifierV2a, StringComparison.OrdinalIgnoreCase))
            {
                correctedPath = correctedPath.Replace("\\", "/");
            }
            else if (initialPath.StartsWith(S3IdentifierV2b, StringComparison.OrdinalIgnoreCase))
            {
                correctedPath = correctedPath.Replace("/", "\\");
            }
            else if (initialPath.Contains("\\"))
            {
                correctedPath = correctedPath.Replace("/", "\\");
            }
            else
            {
                correctedPath = correctedPath.Replace("\\", "/");
            }


            //may start with \ or /
            if (correctedPath.StartsWith("\\"))
                correctedPath = correctedPath.Substring(1, correctedPath.Length - 1);
            if (correctedPath.StartsWith("/"))
                correctedPath = correctedPath.Substring(1, correctedPath.Length - 1);
            if (correctedPath.EndsWith("\\"))
                correctedPath = correctedPath.Substring(0, correctedPath.Length - 1);
            if (correctedPath.EndsWith("/"))
                correctedPath = correctedPath.Substring(0, correctedPath.Length - 1);

            return correctedPath;
        }

        /// <summary>
        /// Pages through the whole bucket, passing the last key seen as StartAfter, and stops at
        /// the first empty page; each page is a separate list call.
        /// </summary>
        public static async Task<List<S3Object>> FindObjectsWhere(IAmazonS3 client, string bucket, Func<S3Object, bool> predicate)
        {
            List<S3Object> matchingObjs = new List<S3Object>();

            string? marker = null;
            while (true)
            {
                var req = new ListObjectsV2Request
                {
                    BucketName = bucket,
                    StartAfter = marker
                };

                ListObjectsV2Response res = await client.ListObjectsV2Async(req);

                if (res.S3Objects.Any() == false)
                    return matchingObjs;

                matchingObjs.AddRange(res.S3Objects.Where(predicate));
                marker = res.S3Objects.Last().Key;
            }
        }

        /// <summary>
        /// Only '*' and '?' become wildcards; all other characters match literally. "*.txt" becomes
        /// "^.*\.txt$".
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            string result = Regex.Escape(pattern)
                                 .Replace("\\*", ".*")
                                 .Replace("\\?", ".");
            return "^" + result + "$";
        }

        #endregion
    }
}
