/*
 * Builds IDiskShadow instances from a DiskShadowSpec by matching its Kind, ignoring case, to an
 * S3, Azure blob, Google Cloud, CIFS or composite shadow, and returns null for any other kind. A
 * composite spec is built recursively from its BackingList, and members that fail to build are
 * dropped. DiskShadowHelper supplies the SHA-256 path hash that shadows use as their cache key.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using ZenroRio.Exceptions;

namespace ZenroRio.DiskShadow
{
    public class DiskShadowFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static IDiskShadow CreateDiskShadow(IFileCacheManager cacheManager, DiskShadowSpec spec)
        {
            Logger.Debug($"Constructing disk shadow Kind: {spec.Kind}"
                                    + $" with local path: {spec.LocalPath}. "
                                    + $"Remote path: {spec.RemotePath}. "
                                    + $"Region: {spec.Region}. " 
                                    + $"Service URL: {spec.AwsServiceUrl}. "
                                    + $"Endpoint Suffix: {spec.AzureEndpointSuffix}");
            Logger.Debug($"Cache expiration days: {Properties.Settings.Default.DiskShadowCacheExpirationDays}." +
                $" Clean interval: {Properties.Settings.Default.DiskShadowCacheCleanIntervalMinutes} minutes.");

            // Lowercasing lets "S3" and "s3" both match. A null Kind throws here.
            switch (spec.Kind.ToLower())
            {
                case "s3":
                    return new S3DiskShadow(cacheManager, 
                                                new BasicAWSCredentials(spec.AwsAccessKey, spec.AwsSecretKey), 
                                                spec.LocalPath,spec.BucketName, spec.RemotePath, 
                                                spec.Region, spec.LastModifiedTicks,
                                                spec.AwsServiceUrl);
                case "composite":
                    // Each backing spec is built by a recursive call, so composites can nest
                    // inside composites.
                    var shadows = new List<IDiskShadow>();
                    foreach (var backing in spec.BackingList)
                    {
                        try
                        {
                            var shadow = CreateDiskShadow(cacheManager, backing);
                            // An unknown kind returns null, which is turned into an exception so
                            // it is logged and skipped like any other construction failure.
                            shadows.Add(shadow ?? throw new ZenroRioException($"Unknown disk shadow kind: {backing.Kind}."));
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"Error occurred constructing shadow from spec: ["
                                        + $"{backing.Kind}] [{backing.RemotePath}]. " 
                                        + "Please check to ensure that all disks exist and are reachable. "
                                        + $"It will not be included in the composite shadow. Error: {ex}");
                        }
                    }
                    // The list can hold fewer shadows than BackingList, or none at all, when
                    // constructions fail.
                    return new CompositeDiskShadow(cacheManager, spec.LocalPath, shadows);
                case "azureblob":
                    return new AzureBlobDiskShadow(cacheManager, spec.AzureCredential, 
                                                        spec.AzureBlobContainerName, spec.LocalPath, 
                                                        spec.RemotePath, spec.LastModifiedTicks);
                case "googlecloud":
                    // GoogleCredentialJson must be Base64 of UTF-8 text, and the decoded string is
                    // what gets passed on. Malformed Base64 throws FormatException.
                    var converted = Encoding.UTF8.GetString(Convert.FromBase64String(spec.GoogleCredentialJson));
                    return new GoogleCloudDiskShadow(cacheManager, converted, 
                                                            spec.LocalPath, spec.BucketName, 
                                                            spec.RemotePath, spec.LastModifiedTicks);
                case "cifs":
                    return new CifsDiskShadow(cacheManager, spec.RemotePath, 
                                spec.LocalPath, spec.LastModifiedTicks);
                default:
                    // Callers must handle null for an unrecognised kind. The composite branch does
                    // this by throwing and skipping.
                    return null;
            }
        }
    }

    public static class DiskShadowHelper
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the path with SHA-256 and hex-encodes the 32-byte digest, so
        /// the same path always yields the same key.
        /// </summary>
        public static string CalculateHash(string remotePath)
        {
            using (var hasher = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                return Extensions.StringExtensions.ToHex(hasher.ComputeHash(Encoding.UTF8.GetBytes(remotePath)), true);
            }
        }
    }
}
