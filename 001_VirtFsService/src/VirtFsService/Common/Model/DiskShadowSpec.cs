/*
 * Describes one disk shadow as the container service's web client sends and receives it: its kind,
 * local and remote paths, provider credentials and endpoints, and cache and block sizing.
 * BackingList can nest further specs. Callers fill only what a request needs.
 */
namespace VirtFsService.Common.Model;

using System.Collections.Generic;
using System.ComponentModel;

public class DiskShadowSpec
{
    /// <summary>
    /// Defaults to "s3"; CsWebClient.CreateDiskShadow replaces it with "cifs".
    /// </summary>
    public string Kind { get; set; } = "s3";
    [PasswordPropertyText(true)]
    public string? GoogleCredentialJson { get; set; } = null;
    [PasswordPropertyText(true)]
    public string? AzureCredential { get; set; } = null;
    public string? AzureEndpointSuffix { get; set; } = null;
    [PasswordPropertyText(true)]
    public string? AwsAccessKey { get; set; } = null;
    [PasswordPropertyText(true)]
    public string? AwsSecretKey { get; set; } = null;
    public string? AwsServiceUrl { get; set; } = null;
    public List<DiskShadowSpec> BackingList { get; set; } = new List<DiskShadowSpec>();
    public int BlockSizeBytes { get; set; } = 0;
    public string? LocalPath { get; set; }
    public string? RemotePath { get; set; }
    public string? BucketName { get; set; }
    public string? AzureBlobContainerName { get; set; }
    public string? Region { get; set; }
    public long LastModifiedTicks { get; set; } = 0;
    public string? HashKey { get; set; }
    public long RemoteSize { get; set; }
    public long MemoryCacheSizeMiB { get; set; } = 10;
    public int ImpersonationPid { get; set; } = 0;
}
