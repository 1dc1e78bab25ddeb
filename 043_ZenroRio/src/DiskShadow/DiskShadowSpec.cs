/*
 * Settings bag describing one disk shadow for DiskShadowFactory. Only the fields of the chosen
 * Kind are read, and Kind defaults to "s3".
 */
using System.Collections.Generic;

namespace ZenroRio.DiskShadow
{
    public class DiskShadowSpec
    {
        public string AwsAccessKey { get; set; }
        public string AwsSecretKey { get; set; }
        public string AwsServiceUrl { get; set; }
        public string AzureBlobContainerName { get; set; }
        public string AzureCredential { get; set; }
        public string AzureEndpointSuffix { get; set; }
        public string BucketName { get; set; }
        /// <summary>
        /// Nested specs, read by the factory only when Kind is composite; the list starts empty
        /// rather than null.
        /// </summary>
        public List<DiskShadowSpec> BackingList { get; set; } = new List<DiskShadowSpec>();
        public string GoogleCredentialJson { get; set; }
        public long LastModifiedTicks { get; set; }
        public string Kind { get; set; } = "s3";
        public string LocalPath { get; set; }
        public string Region { get; set; }
        public string RemotePath { get; set; }
    }
}
