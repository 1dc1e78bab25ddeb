using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace cs_mock
{
	public class DiskShadowSpec
	{
		// s3        = S3 provider
		// azureblob = Azure Blob provider
		// googlecs  = Google cloud storage provider
		// memory    = volatile memory provider (RAM only).  Useful as an L1 backing store entry
		// memfile   = disk-backed memory provider (session-scoped scratch space).  Useful as an L1 backing store entry on dev nodes
		public string           Kind                     { get; set; } = "s3";

		/// <summary>
		/// Marks the credential fields as passwords for tools that read this attribute; the values
		/// are still kept and returned as plain strings.
		/// </summary>
		[PasswordPropertyText(true)]
		public string           GoogleCredentialJson     { get; set; }

		[PasswordPropertyText(true)]
		public string           AzureCredential          { get; set; }

		public string           AzureEndpointSuffix      { get; set; }

		[PasswordPropertyText(true)]
		public string           AwsAccessKey             { get; set; }
		[PasswordPropertyText(true)]
		public string           AwsSecretKey             { get; set; }
		public string           AwsServiceUrl            { get; set; }

		// provider-independent
		public int				BlockSizeBytes           { get; set; }

		// shadow file path
		// RemotePath - when azure blob is the provider
		//   bucket == storage account
		//   BlobContainerName == container
		//   subdirpath == blob (directories are virtual)
		public string           LocalPath                { get; set; }
		public string           RemotePath               { get; set; }
		public string           BucketName               { get; set; }
		/// <summary>
		/// Used together with BucketName when Kind is azureblob, as described above for RemotePath.
		/// </summary>
		public string           AzureBlobContainerName   { get; set; }
		public string           Region                   { get; set; }

		// file information that gets updated at cache time
		public long             LastModifiedTicks        { get; set; }
		public string           HashKey                  { get; set; }
		public long             RemoteSize               { get; set; }

		/// <summary>
		/// Nested specs for layered stores; initialised empty so callers can add entries without a
		/// null check.
		/// </summary>
		public List<DiskShadowSpec> BackingList { get; set; } = new List<DiskShadowSpec>();

		///////////////////////////////////////////////////
		// // // //   Memory Provider Options   // // // //
		///////////////////////////////////////////////////

		// Memory / memfile provider: size cap in mebibytes.  Default 10 MiB.
		public long             MemoryCacheSizeMiB       { get; set; } = 10;

		///////////////////////////////////////////////////
		// // // //   Impersonation  // // // //
		///////////////////////////////////////////////////
		// This is enabled on first use of impersonation
		// this service instance doesn't know when that
		// happens, it isn't known until a call comes in
		public int              ImpersonationPid         { get; set; }
	}
}
