/*
 * Fetches package files and bucket region data from the S3, Azure Blob or Google Cloud remote
 * described by a DiskShadowSpec. ReadPackageFile gets a combined file system from Open, which
 * fills in only the credential chosen by the spec's Kind. It streams the file through ReadBounded
 * to cap its size, and IsNotFound turns a provider not-found error into FileNotFoundException.
 * ValidatePackageFilePath separately checks a path's provider, suffix and segments, and Azure,
 * AccountSasUri and S3 turn the spec's secrets into credential objects.
 */
using Amazon.Runtime;
using Amazon.S3;
using Google;
using garretec.cloud.io;
using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;
using Microsoft.Azure.Storage;
using System;
using System.IO;
using System.Text;
using VirtFsService.Common.Model;

namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// Reads a package file out of a published shadow's cloud remote.
    /// Only package .xml and .ico files are allowed.
    /// </summary>
    public static class CloudReader
    {
        /// <summary>The largest file a caller may bring back, in bytes.</summary>
        public const int MaxFileBytes = 8388608;

        /// <summary>
        /// Gets the region an S3 bucket is in. An empty string when no region could be read.
        /// </summary>
        public static string GetS3Region(DiskShadowSpec resolved)
        {
            // Builds an S3-only file system from the spec's access keys and asks it for the region
            // of the bucket and prefix path; a null answer becomes an empty string, so callers
            // test for "" rather than null.
            IFileSystem fileSystem = FileSystemFactory.S3(S3(resolved), new S3Configuration());
            return fileSystem.Directory.GetRegion($"S3://{resolved.BucketName}/{resolved.RemotePath}") ?? "";
        }

        /// <summary>
        /// Reads one package file out of a published shadow's cloud remote.
        /// </summary>
        public static byte[] ReadPackageFile(DiskShadowSpec resolved, string path)
        {
            // Only exceptions whose chain holds a provider 404 are rewritten; any other failure,
            // including the size limit thrown by ReadBounded, propagates unchanged.
            try
            {
                ICloudFileSystem fileSystem = Open(resolved);
                using Stream stream = fileSystem.File.OpenReadFileStream(path);
                return ReadBounded(stream, path);
            }
            catch (Exception e) when (IsNotFound(e))
            {
                throw new FileNotFoundException($"{path} was not found.");
            }
        }

        internal static void ValidatePackageFilePath(string kind, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("No cloud path was given.");
            }

            bool cloud = (kind ?? "").ToLowerInvariant() switch
            {
                "s3" => Paths.IsS3(path),
                "azureblob" => Paths.IsAzure(path),
                "googlecloud" => Paths.IsGoogle(path),
                _ => false
            };
            if (!cloud)
            {
                throw new ArgumentException($"{path} is not a {kind} path.");
            }

            string fileName = Path.GetFileName(path);
            if (!fileName.EndsWith(".package.xml", StringComparison.OrdinalIgnoreCase)
                && !fileName.EndsWith(".package.ico", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"{path} is not a package .xml or .ico file.");
            }

            // Splitting on both separators catches .. written with / or \, and only a whole
            // segment matches, so a name such as a..b.package.xml is still allowed.
            if (path.Split('/', '\\').Contains(".."))
            {
                throw new ArgumentException($"{path} has a .. segment.");
            }
        }

        /// <summary>
        /// Copies the stream in chunks and checks each chunk before writing it, so at most
        /// MaxFileBytes bytes are ever held. A file of exactly MaxFileBytes bytes is returned, but
        /// with MaxFileBytes - 10 bytes kept and a 20-byte chunk arriving, InvalidDataException is
        /// thrown. An empty stream yields an empty array.
        /// </summary>
        internal static byte[] ReadBounded(Stream stream, string path)
        {
            using MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (ms.Length + read > MaxFileBytes)
                {
                    throw new InvalidDataException($"{path} is larger than {MaxFileBytes} bytes.");
                }

                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Starts every provider with a null credential and default configuration and replaces only
        /// the one picked by Kind, so the combined file system holds a real credential for that
        /// provider alone. An unrecognised kind leaves all of them null, and a null Kind throws
        /// NullReferenceException at the switch.
        /// </summary>
        private static ICloudFileSystem Open(DiskShadowSpec resolved)
        {
            S3Credential s3Credential = new NullS3Credential();
            AzureCredential azureCredential = new NullAzureCredential();
            AzureConfiguration azureConfig = new AzureConfiguration();
            GoogleCredential googleCredential = new NullGoogleCredential();
            switch (resolved.Kind.ToLowerInvariant())
            {
                case "s3":
                    s3Credential = S3(resolved);
                    break;
                case "azureblob":
                    (azureCredential, azureConfig) = Azure(resolved);
                    break;
                case "googlecloud":
                    // The Google credential is held as base64 text and decoded here to UTF-8 JSON;
                    // malformed base64 makes Convert.FromBase64String throw FormatException.
                    googleCredential = new GoogleCredential()
                    {
                        CredentialsJson = Encoding.UTF8.GetString(Convert.FromBase64String(resolved.GoogleCredentialJson))
                    };
                    break;
            }
            return FileSystemFactory.Cloud(s3Credential, new S3Configuration(),
                azureCredential, azureConfig, googleCredential, new GoogleConfiguration());
        }

        // A connection string, for key authentication, or a SAS uri, for shared
        // access signature authentication, which names the account itself.
        internal static (AzureCredential credential, AzureConfiguration config) Azure(DiskShadowSpec resolved)
        {
            AzureConfiguration config = new AzureConfiguration();
            string credential = resolved.AzureCredential;

            // A value starting with http, in any case, is taken as a SAS uri with the default
            // configuration. Anything else is parsed as a key=value connection string, and a null
            // value throws here.
            if (credential.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return (new AzureCredential()
                {
                    AzureSasUri = AccountSasUri(credential)
                }, config);
            }

            System.Data.Common.DbConnectionStringBuilder builder = new();
            builder.ConnectionString = credential;
            // Missing AccountName or AccountKey entries leave nulls in the credential rather than
            // failing. EndpointSuffix replaces the default only when it is present and non-empty.
            builder.TryGetValue("AccountName", out object accountName);
            builder.TryGetValue("AccountKey", out object accountKey);
            if (builder.TryGetValue("EndpointSuffix", out object suffix) && !string.IsNullOrEmpty(suffix as string))
            {
                config.EndpointSuffix = (string)suffix;
            }
            return (new AzureCredential()
            {
                AccountName = accountName as string,
                AccountKey = accountKey as string
            }, config);
        }

        // Turns a container listing sas uri into an account level one: the host is
        // kept, and the container list parameters are dropped from the query.
        private static string AccountSasUri(string sasUri)
        {
            string[] halves = sasUri.Split('?', 2);
            string query = halves.Length == 2 ? halves[1] : string.Empty;
            if (query.StartsWith("restype=container&comp=list&", StringComparison.Ordinal))
            {
                query = query.Substring("restype=container&comp=list&".Length);
            }
            return new Uri(halves[0]).GetLeftPart(UriPartial.Authority) + "/?" + query;
        }

        private static S3Credential S3(DiskShadowSpec resolved)
        {
            return new()
            {
                AccessKey = resolved.AwsAccessKey,
                SecretKey = resolved.AwsSecretKey
            };
        }

        /// <summary>
        /// Walks the exception and each inner exception, so a not-found wrapped by another
        /// exception still counts. Each provider's exception type is matched on its own status
        /// field.
        /// </summary>
        private static bool IsNotFound(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                bool notFound = e is AmazonS3Exception s3 && s3.StatusCode == System.Net.HttpStatusCode.NotFound;
                bool azureNotFound = e is StorageException azure && azure.RequestInformation?.HttpStatusCode == 404;
                bool googleNotFound = e is GoogleApiException google && google.HttpStatusCode == System.Net.HttpStatusCode.NotFound;
                if (notFound || azureNotFound || googleNotFound)
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly ICloudPath Paths = new CloudPath(new S3Path(), new AzurePath(), new GooglePath(), new WinPath());
    }
}
