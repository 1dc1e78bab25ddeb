/*
 * Implements file-style operations over Azure Blob Storage. Each public method logs, uses
 * AzureUtil to split a path into a container and a blob key, falls back to the default container
 * from the credential when the path names none, builds a fresh BlobContainerClient from a
 * connection string, and runs one blocking SDK call. Credentials, configuration and default
 * container are the shared state; no client is cached, so changes made through Credentials reach
 * the next call. Transfers turn the configuration's concurrency and megabyte sizes into
 * StorageTransferOptions and request MD5 validation, while the tuning methods rewrite that
 * configuration to time uploads or downloads.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System.Diagnostics;
using System.Text;

namespace garretec.cloud.io.Azure
{
    public class AzureFile: IAzureFile
    {
        /// <summary>
        /// Optional logger passed to every AzureUtil.Log and LogCreds call; it is set only by the
        /// constructor and is not replaced by Credentials.
        /// </summary>
        private readonly ILog? _log = null;
        /// <summary>
        /// Read on every transfer for concurrency and chunk sizes; the tuning methods write into
        /// this same object, so after tuning it holds the last concurrency and size pair they
        /// tried.
        /// </summary>
        private AzureConfiguration _configuration;
        private AzureCredential _credential;
        /// <summary>
        /// Used whenever a parsed path yields an empty container name; the constructor and
        /// Credentials both take it from the credential, so it stays in step with the credential.
        /// </summary>
        private string _defaultContainer;

        /// <summary>
        /// Keeps the given credential, configuration and logger as they are passed; the default
        /// container is read from the credential at this point.
        /// </summary>
        public AzureFile(AzureCredential credential, AzureConfiguration configuration, ILog? log = null)
        {
            this._credential = credential;
            this._configuration = configuration;
            this._log = log;
            this._defaultContainer = credential.DefaultContainer;
        }

        /// <summary>
        /// This method can reset credentials after creation
        /// Configuration will remain the same as current configuration if not specified
        /// </summary>
        /// <param name="credential">new credentials</param>
        /// <param name="configuration">optional: new configuration</param>
        public void Credentials(AzureCredential credential, AzureConfiguration? configuration = null)
        {
            this._credential = credential;
            this._configuration = configuration ?? this._configuration;
            // The default container always follows the new credential, even when the current
            // configuration is kept.
            this._defaultContainer = credential.DefaultContainer;
        }

        /// <summary>
        /// Resolves source and destination separately, so each may name its own container or fall
        /// back to the default; both clients share one connection string, and the destination is
        /// asked to copy from the source blob's URI.
        /// </summary>
        public virtual void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            AzureUtil.Log(this._log, "AzureFile.Copy", true, sourceFileName, destFileName, overwrite);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(sourceFileName, out string top, out string sContainer, out string sKey);
            string sSubkey = AzureUtil.ToAzureFile(sKey);
            sContainer = string.IsNullOrEmpty(sContainer) ? this._defaultContainer : sContainer;

            AzureUtil.ParseKey(destFileName, out top, out string dContainer, out string dKey);
            string dSubkey = AzureUtil.ToAzureFile(dKey);
            dContainer = string.IsNullOrEmpty(dContainer) ? this._defaultContainer : dContainer;

            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            BlobClient sourceBlobClient = new BlobContainerClient(connectionString, sContainer).GetBlobClient(sSubkey);
            BlobClient destBlobClient = new BlobContainerClient(connectionString, dContainer).GetBlobClient(dSubkey);
            BlobCopyFromUriOptions copyOptions = new BlobCopyFromUriOptions();
            // With overwrite false, the If-None-Match: * condition makes the service refuse the
            // copy when any blob already exists at the destination.
            if (!overwrite) copyOptions.DestinationConditions = new BlobRequestConditions { IfNoneMatch = global::Azure.ETag.All };
            // Waiting on the start call blocks until the service has accepted the copy, and the
            // SDK's copy operation may still be pending after that; failures arrive wrapped in
            // AggregateException because this method does not unwrap them.
            destBlobClient.StartCopyFromUriAsync(sourceBlobClient.Uri, copyOptions).Wait();
        }

        /// <summary>
        /// Logs, then delegates to the static overload with this instance's default container,
        /// credential and configuration.
        /// </summary>
        public virtual void Download(string sourceFileName, string destFileName, bool overwrite)
        {
            AzureUtil.Log(this._log, "AzureFile.Download", true, sourceFileName, destFileName, overwrite);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            Download(sourceFileName, destFileName, overwrite, this._defaultContainer, this._credential, this._configuration);
        }

        /// <summary>
        /// Needs no instance state: it resolves the blob, makes sure the local folder exists, opens
        /// the local file and streams the blob into it with MD5 validation and the configured
        /// transfer options.
        /// </summary>
        internal static void Download( string sourceFileName, string destFileName, bool overwrite, string defaultContainer, AzureCredential credential, AzureConfiguration configuration)
        {
            AzureUtil.ParseKey(sourceFileName, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            // An empty container from the parsed path falls back to the default container passed
            // in.
            containerName = string.IsNullOrEmpty(containerName) ? defaultContainer : containerName;

            BlobClient blobClient = new BlobContainerClient(AzureUtil.BuildConnectionString(credential, configuration), containerName).GetBlobClient(subkey);

            // create local dir
            string? localDir = Path.GetDirectoryName(destFileName) ?? "";
            // GetDirectoryName gives an empty string for a bare name such as "out.txt", so the
            // file lands in the current directory and nothing is created; CreateDirectory also
            // builds any missing parent folders.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir)) Directory.CreateDirectory(localDir);

            // download
            using (FileStream fsWrite = new FileStream(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                // The local file is opened before any request: with overwrite false,
                // FileMode.CreateNew throws IOException when the file exists, so no download is
                // attempted. MD5 validation has the SDK check the downloaded data against a hash
                // from the service.
                BlobDownloadToOptions options = new BlobDownloadToOptions { TransferValidation = new global::Azure.Storage.DownloadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
                options.TransferOptions = new global::Azure.Storage.StorageTransferOptions
                {
                    // Non-positive settings become null so the SDK keeps its own default; sizes
                    // are configured in megabytes and converted to bytes, e.g. 4 becomes 4 * 1024
                    // * 1024 = 4194304.
                    MaximumConcurrency = configuration.MaximumConcurrency > 0 ? configuration.MaximumConcurrency : null,
                    InitialTransferSize = configuration.InitialTransferSizeMb > 0 ? configuration.InitialTransferSizeMb * 1024 * 1024 : null,
                    MaximumTransferSize = configuration.MaximumTransferSizeMb > 0 ? configuration.MaximumTransferSizeMb * 1024 * 1024 : null,
                };

                Task<Response> task = blobClient.DownloadToAsync(fsWrite, options);
                try
                {
                    task.Wait();
                }
                catch (AggregateException ex)
                {
                    // Task.Wait wraps failures in AggregateException; rethrowing the inner
                    // exception lets callers catch RequestFailedException or IOException directly,
                    // and the outer one is thrown only when it has no inner exception.
                    throw ex.InnerException ?? ex;
                }
            }
        }

        /// <summary>
        /// Uploads a local file to the blob named by destFileName; the source is opened for reading
        /// before the upload starts, so a missing local file throws FileNotFoundException before
        /// any request is sent.
        /// </summary>
        public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
        {
            AzureUtil.Log(this._log, "AzureFile.Upload", false, sourceFileName, destFileName, overwrite);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(destFileName, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;

            BlobClient blobClient = new BlobContainerClient(AzureUtil.BuildConnectionString(this._credential, this._configuration), containerName).GetBlobClient(subkey);
            using (FileStream fsRead = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                // Uses the same MD5 validation and the same rules for concurrency and
                // megabyte-to-byte chunk sizes as Download.
                BlobUploadOptions options = new BlobUploadOptions { TransferValidation = new global::Azure.Storage.UploadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
                options.TransferOptions = new global::Azure.Storage.StorageTransferOptions
                {
                    MaximumConcurrency = this._configuration.MaximumConcurrency > 0 ? this._configuration.MaximumConcurrency : null,
                    InitialTransferSize = this._configuration.InitialTransferSizeMb > 0 ? this._configuration.InitialTransferSizeMb * 1024 * 1024 : null,
                    MaximumTransferSize = this._configuration.MaximumTransferSizeMb > 0 ? this._configuration.MaximumTransferSizeMb * 1024 * 1024 : null,
                };

                // With overwrite false, If-None-Match: * makes the service reject the upload when
                // the blob exists, which reaches the caller as RequestFailedException after the
                // unwrap below; with overwrite true, no condition is set and the blob is replaced.
                if (!overwrite) options.Conditions = new BlobRequestConditions { IfNoneMatch = global::Azure.ETag.All };
                Task<Response<BlobContentInfo>> task = blobClient.UploadAsync(fsRead, options);
                try
                {
                    task.Wait();
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException ?? ex;
                }
            }
        }

        /// <summary>
        /// Returns an AzureWriteStream over the resolved blob client, with MD5 as its checksum
        /// algorithm; no request is made here, and the handling of writes belongs to that class.
        /// </summary>
        public virtual Stream CreateWriteFileStream(string path)
        {
            AzureUtil.Log(this._log, "AzureFile.CreateWriteFileStream", false, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            // get blob client
            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);

            return new AzureWriteStream(blobClient, global::Azure.Storage.StorageChecksumAlgorithm.MD5);
        }

        /// <summary>
        /// Returns the SDK read stream over the blob, which fetches content as the caller reads
        /// rather than downloading everything up front.
        /// </summary>
        public virtual Stream OpenReadFileStream(string path)
        {
            AzureUtil.Log(this._log, "AzureFile.OpenReadFileStream", true, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            // get blob client
            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);

            // Passing false for allowModifications ties reading to the blob's current version, so
            // reads fail if the blob changes while the stream is open.
            BlobOpenReadOptions options = new BlobOpenReadOptions(false) { TransferValidation = new global::Azure.Storage.DownloadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
            return blobClient.OpenRead(options);
        }

        /// <summary>
        /// Checks for a blob by listing with its key as a prefix instead of asking for its
        /// properties; the exact name comparison drops longer names, e.g. the key "a/b.txt" also
        /// lists "a/b.txt.old", but only an exact match counts.
        /// </summary>
        public virtual bool Exists(string path)
        {
            AzureUtil.Log(this._log, "AzureFile.Exists", true, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            // A path with no blob key, such as one that names only a container, is reported as
            // absent without contacting the service.
            if (string.IsNullOrEmpty(subkey)) return false;

            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;

            // GetBlobs is lazy and sends no request until Any enumerates it, which is why the
            // failure handling wraps the enumeration and not this call; Any stops at the first
            // match.
            Pageable<BlobItem> pageable = new BlobContainerClient(connectionString, containerName).GetBlobs(BlobTraits.None, BlobStates.None, subkey);
            try
            {
                return pageable.Any(b => b.Name == subkey);
            }
            catch (RequestFailedException ex)
            {
                // A 400 response from the listing counts as not existing; every other failure
                // status, such as a 404 for a missing container, propagates.
                if (ex.Status == 400) return false;
                throw;
            }
        }

        /// <summary>
        /// Deletes the single blob at the resolved key; because Delete is used rather than
        /// DeleteIfExists, the SDK throws RequestFailedException when the blob does not exist.
        /// </summary>
        public virtual void Delete(string path)
        {
            AzureUtil.Log(this._log, "AzureFile.Delete", false, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);

            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobContainerClient containerClient = new BlobContainerClient(connectionString, containerName);
            BlobClient blobClient = containerClient.GetBlobClient(subkey);
            blobClient.Delete();
        }

        /// <summary>
        /// Blobs carry no file attributes here; both attribute methods always throw
        /// NotSupportedException.
        /// </summary>
        public FileAttributes GetAttributes(string fileName) { throw new NotSupportedException(); }
        public void SetAttributes(string fileName, FileAttributes fileAttributes) { throw new NotSupportedException(); }

        /// <summary>
        /// Reads the blob properties in one call and maps them into FsFileInfo; a missing blob
        /// makes GetProperties throw RequestFailedException.
        /// </summary>
        public virtual FsFileInfo GetInfo(string fileName)
        {
            AzureUtil.Log(this._log, "AzureFile.GetInfo", true, fileName);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(fileName, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);
            BlobProperties properties = blobClient.GetProperties().Value;

            FsFileInfo info = new FsFileInfo();
            info.CreationTimeUtc = properties.CreatedOn.UtcDateTime;
            info.LastWriteTimeUtc = properties.LastModified.UtcDateTime;
            // FullName is rebuilt through AzureUtil from the blob's own name together with the
            // caller's fileName, rather than copied from the input.
            info.FullName = AzureUtil.WinPathToAzurePath(AzureUtil.ToWinRelativePath(blobClient.Name), fileName);
            info.Length = properties.ContentLength;
            return info;
        }

        /// <summary>
        /// Downloads the whole blob into memory with the same validation and transfer settings as
        /// Download; ToArray returns a copy, so for a moment the content is held in both the stream
        /// and the array.
        /// </summary>
        public byte[] ReadAllBytes(string path)
        {
            AzureUtil.Log(this._log, "AzureFile.ReadAllBytes", true, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);
            using (MemoryStream ms = new MemoryStream())
            {
                BlobDownloadToOptions options = new BlobDownloadToOptions { TransferValidation = new global::Azure.Storage.DownloadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
                options.TransferOptions = new global::Azure.Storage.StorageTransferOptions
                {
                    MaximumConcurrency = this._configuration.MaximumConcurrency > 0 ? this._configuration.MaximumConcurrency : null,
                    InitialTransferSize = this._configuration.InitialTransferSizeMb > 0 ? this._configuration.InitialTransferSizeMb * 1024 * 1024 : null,
                    MaximumTransferSize = this._configuration.MaximumTransferSizeMb > 0 ? this._configuration.MaximumTransferSizeMb * 1024 * 1024 : null,
                };

                Task<Response> task = blobClient.DownloadToAsync(ms, options);
                try
                {
                    task.Wait();
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException ?? ex;
                }

                ms.Position = 0;
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes as UTF-8.
        /// </summary>
        public string ReadAllText(string path)
        {
            return ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Runs the same in-memory download as ReadAllBytes and then decodes the bytes with the
        /// given encoding.
        /// </summary>
        public virtual string ReadAllText(string path, Encoding encoding)
        {
            AzureUtil.Log(this._log, "AzureFile.ReadAllText", true, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(this._credential, this._configuration);
            containerName = string.IsNullOrEmpty(containerName) ? this._defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);
            using (MemoryStream ms = new MemoryStream())
            {
                BlobDownloadToOptions options = new BlobDownloadToOptions { TransferValidation = new global::Azure.Storage.DownloadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
                options.TransferOptions = new global::Azure.Storage.StorageTransferOptions
                {
                    MaximumConcurrency = this._configuration.MaximumConcurrency > 0 ? this._configuration.MaximumConcurrency : null,
                    InitialTransferSize = this._configuration.InitialTransferSizeMb > 0 ? this._configuration.InitialTransferSizeMb * 1024 * 1024 : null,
                    MaximumTransferSize = this._configuration.MaximumTransferSizeMb > 0 ? this._configuration.MaximumTransferSizeMb * 1024 * 1024 : null,
                };

                Task<Response> task = blobClient.DownloadToAsync(ms, options);
                try
                {
                    task.Wait();
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException ?? ex;
                }

                // The download leaves the stream positioned at its end, so without this rewind the
                // reader would return an empty string; StreamReader also honours a byte-order
                // mark, which can override the given encoding.
                ms.Position = 0;
                using (var sr = new StreamReader(ms, encoding))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Logs, then forwards to the static overload with this instance's default container,
        /// credential and configuration.
        /// </summary>
        public void WriteAllBytes(string path, byte[] bytes)
        {
            AzureUtil.Log(this._log, "AzureFile.WriteAllText", false, path);
            AzureUtil.LogCreds(this._log, this._credential, this._configuration);

            WriteAllBytes(path, bytes, this._defaultContainer, this._credential, this._configuration);
        }

        /// <summary>
        /// Uploads the byte array as one whole blob; no request conditions are set, so an existing
        /// blob at the key is always replaced.
        /// </summary>
        internal static void WriteAllBytes( string path, byte[] bytes, string defaultContainer, AzureCredential credential, AzureConfiguration configuration)
        {
            AzureUtil.ParseKey(path, out string top, out string containerName, out string key);
            string subkey = AzureUtil.ToAzureFile(key);
            string connectionString = AzureUtil.BuildConnectionString(credential, configuration);
            containerName = string.IsNullOrEmpty(containerName) ? defaultContainer : containerName;
            BlobClient blobClient = new BlobContainerClient(connectionString, containerName).GetBlobClient(subkey);

            BlobUploadOptions options = new BlobUploadOptions { TransferValidation = new global::Azure.Storage.UploadTransferValidationOptions { ChecksumAlgorithm = global::Azure.Storage.StorageChecksumAlgorithm.MD5 } };
            // The same megabyte-based transfer options as for file uploads apply, so large arrays
            // are sent in chunks of the configured size.
            options.TransferOptions = new global::Azure.Storage.StorageTransferOptions
            {
                MaximumConcurrency = configuration.MaximumConcurrency > 0 ? configuration.MaximumConcurrency : null,
                InitialTransferSize = configuration.InitialTransferSizeMb > 0 ? configuration.InitialTransferSizeMb * 1024 * 1024 : null,
                MaximumTransferSize = configuration.MaximumTransferSizeMb > 0 ? configuration.MaximumTransferSizeMb * 1024 * 1024 : null,
            };

            BinaryData data = new BinaryData(bytes);
            Task<Response<BlobContentInfo>> task = blobClient.UploadAsync(data, options);
            try
            {
                task.Wait();
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Encodes the text, then uploads it through the static WriteAllBytes; Encoding.GetBytes
        /// writes no byte-order mark, so UTF-8 text is stored without one.
        /// </summary>
        internal static void WriteAllText(string path, string contents, Encoding encoding, string defaultContainer, AzureCredential credential, AzureConfiguration configuration)
        {
            WriteAllBytes(path, encoding.GetBytes(contents), defaultContainer, credential, configuration);
        }

        /// <summary>
        /// Encodes as UTF-8.
        /// </summary>
        public void WriteAllText(string path, string contents)
        {
            WriteAllText(path, contents, Encoding.UTF8);
        }

        /// <summary>
        /// Goes through the instance WriteAllBytes, so the write is logged before it is uploaded.
        /// </summary>
        public virtual void WriteAllText(string path, string contents, Encoding encoding)
        {
            WriteAllBytes(path, encoding.GetBytes(contents));
        }

        /// <summary>
        /// Benchmarks are not offered by this class; both methods always throw
        /// NotSupportedException.
        /// </summary>
        public void BenchUpload(string path, int runs, string sizes) { throw new NotSupportedException(); }
        public void BenchDownload(string path, int runs, string sizes) { throw new NotSupportedException(); }

        /// <summary>
        /// One row of a tuning report: the concurrency and transfer size tried (both -1 for the
        /// library-default row), each run's duration in milliseconds, and their mean.
        /// </summary>
        public class TuneResult
        {
            public int Concurrency;
            public int TransferSize;
            public double Average = 0;
            public List<long> Durations = new List<long>();
        }

        /// <summary>
        /// Times uploads of one generated file, first with library defaults and then for every
        /// concurrency and transfer size pair, and prints each row and the fastest. With the
        /// default lists of six values each and 3 runs there are 1 + 36 rows, so 37 * 3 = 111
        /// uploads. It overwrites _configuration as it goes and does not restore it.
        /// </summary>
        public void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes)
        {
            if (string.IsNullOrEmpty(concurrencies)) concurrencies = "1,2,4,8,16,32";
            if (string.IsNullOrEmpty(transferSizes)) transferSizes = "1,2,4,8,16,32";
            if (runs <= 0) runs = 3;
            if (fileSize <= 0) fileSize = 64;

            // Each comma-separated entry must parse as an int; an empty entry, as in "1,,2",
            // throws FormatException before any file or blob is touched.
            List<int> concurrencyList = concurrencies.Split(',').Select(int.Parse).ToList();
            List<int> transferSizeList = transferSizes.Split(',').Select(int.Parse).ToList();

            //create test file
            Console.WriteLine("");
            Console.WriteLine("*** creating test file ***");
            Console.WriteLine("");

            Stopwatch swTotal = Stopwatch.StartNew();
            Stopwatch swGen = Stopwatch.StartNew();
            // The scratch folder is a fixed Windows temp path or the system temp path, plus the
            // runtime type name; an existing folder of that name is deleted with all its contents
            // before it is reused.
            string tempDir = Path.Combine(OperatingSystem.IsWindows() ? @"c:\windows\temp" : Path.GetTempPath(), this.GetType().Name);
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            string fileName = $"temp_{fileSize}.txt";
            string localPath = Path.Combine(tempDir, fileName);
            // The blob key is the given storage folder joined with the local file name, e.g.
            // "temp_64.txt" under path when fileSize is 64.
            string storagePath = CPath.Combine(path, CPath.GetFileName(localPath));
            // fileSize is passed to GenerateRandomFile unchanged; swGen times only this generation
            // step.
            garretec.cloud.io.Cloud.CloudFile.GenerateRandomFile(localPath, fileSize);
            swGen.Stop();

            //gather stats
            List<TuneResult> results = new List<TuneResult>();

            //test defaults
            Console.WriteLine("");
            Console.WriteLine("*** testing defaults ***");
            Console.WriteLine("");
            // The value -1 fails the > 0 checks in Upload, so the transfer options become null and
            // the first row measures the SDK's own defaults.
            this._configuration.MaximumConcurrency = -1;
            this._configuration.InitialTransferSizeMb = -1;
            this._configuration.MaximumTransferSizeMb = -1;
            TuneResult resultDefault = new TuneResult();
            resultDefault.Concurrency = -1;
            resultDefault.TransferSize = -1;
            results.Add(resultDefault);
            for (int run = 0; run < runs; run++)
            {
                // Any blob left by the previous run is removed outside the stopwatch, so every
                // timed upload writes to an empty key and only the Upload call is timed.
                if (this.Exists(storagePath)) this.Delete(storagePath);

                Stopwatch sw = Stopwatch.StartNew();
                this.Upload(localPath, storagePath, true);
                sw.Stop();

                resultDefault.Durations.Add(sw.ElapsedMilliseconds);
            }
            // The guard above makes runs at least 1, so Average never sees an empty list.
            resultDefault.Average = resultDefault.Durations.Average();
            double defaultAverage = resultDefault.Average;

            //test all the variations
            foreach (int concurrency in concurrencyList)
            {
                this._configuration.MaximumConcurrency = concurrency;
                foreach (int transferSize in transferSizeList)
                {
                    // Initial and maximum transfer size get the same megabyte value, so each pair
                    // tests a single chunk size.
                    this._configuration.InitialTransferSizeMb = transferSize;
                    this._configuration.MaximumTransferSizeMb = transferSize;

                    TuneResult result = new TuneResult();
                    result.Concurrency = concurrency;
                    result.TransferSize = transferSize;
                    results.Add(result);

                    Console.WriteLine("");
                    Console.WriteLine($"*** testing concurrency {concurrency} transfersize {transferSize} ***");
                    Console.WriteLine("");

                    for (int run = 0; run < runs; run++)
                    {
                        if (this.Exists(storagePath)) this.Delete(storagePath);

                        Stopwatch sw = Stopwatch.StartNew();
                        this.Upload(localPath, storagePath, true);
                        sw.Stop();

                        result.Durations.Add(sw.ElapsedMilliseconds);
                    }
                    result.Average = result.Durations.Average();
                }
            }

            //cleanup
            Console.WriteLine("");
            Console.WriteLine("*** cleaning up ***");
            Console.WriteLine("");
            // The local folder and the blob are removed before the report is built; swTotal is
            // stopped after cleanup, so its time includes the cleanup.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            if (this.Exists(storagePath)) this.Delete(storagePath);
            swTotal.Stop();

            //describe
            StringBuilder sbReport = new StringBuilder();
            sbReport.AppendLine("");
            sbReport.AppendLine("---------------------------------------------------------------------------");
            sbReport.AppendLine("Report - Tune Upload");
            sbReport.AppendLine($"path          : {path}");
            sbReport.AppendLine($"runs          : {runs}");
            sbReport.AppendLine($"fileSize      : {fileSize}");
            sbReport.AppendLine($"concurrencies : {concurrencies}");
            sbReport.AppendLine($"transferSizes : {transferSizes}");
            sbReport.AppendLine($"FileGen       : {garretec.cloud.io.Cloud.CloudFile.FormatTime(swGen.ElapsedMilliseconds)}");
            sbReport.AppendLine($"Total         : {garretec.cloud.io.Cloud.CloudFile.FormatTime(swTotal.ElapsedMilliseconds)}");
            sbReport.AppendLine("");
            foreach (TuneResult r in results)
            {
                sbReport.AppendLine($"Concurrency: {r.Concurrency} TransferSize: {r.TransferSize} Average: {garretec.cloud.io.Cloud.CloudFile.FormatTime(r.Average)}");
                sbReport.AppendLine($"   runs: {string.Join(",", r.Durations.Select(garretec.cloud.io.Cloud.CloudFile.FormatTime))}");
            }
            // The default row is part of results, so the minimum can never be above the default
            // average and speedDescriptor always reads "faster"; on ties FirstOrDefault picks the
            // earliest row, which is the default row when it is among them.
            double optimumAverage = results.Select(x => { return x.Average; }).Min();
            TuneResult optimumResult = results.Where(x => x.Average == optimumAverage).FirstOrDefault();
            string speedDescriptor = optimumAverage <= defaultAverage ? "faster" : "slower";
            // Traced: a default of 2000 ms and a best of 1500 ms give 1500 / 2000 * 100 = 75,
            // printed as "75% faster".
            double speedTimes = optimumAverage <= defaultAverage ? optimumAverage / defaultAverage * 100.0 : defaultAverage / optimumAverage * 100.0;
            sbReport.AppendLine($"tuned Concurrency: {optimumResult.Concurrency} TransferSize: {optimumResult.TransferSize}");
            sbReport.AppendLine($"tuned settings are {speedTimes}% {speedDescriptor} than default.");
            sbReport.AppendLine("");
            sbReport.AppendLine("---------------------------------------------------------------------------");
            Console.WriteLine(sbReport.ToString());
        }

        /// <summary>
        /// Works like TuneUpload but for downloads: the file is generated and uploaded once, that
        /// upload is timed separately in swUpload, and the blob is then downloaded to the same
        /// local path for each run and each settings pair.
        /// </summary>
        public void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes)
        {
            if (string.IsNullOrEmpty(concurrencies)) concurrencies = "1,2,4,8,16,32";
            if (string.IsNullOrEmpty(transferSizes)) transferSizes = "1,2,4,8,16,32";
            if (runs <= 0) runs = 3;
            if (fileSize <= 0) fileSize = 64;

            List<int> concurrencyList = concurrencies.Split(',').Select(int.Parse).ToList();
            List<int> transferSizeList = transferSizes.Split(',').Select(int.Parse).ToList();

            //create and upload test file
            Console.WriteLine("");
            Console.WriteLine("*** creating and uploading test file ***");
            Console.WriteLine("");

            Stopwatch swTotal = Stopwatch.StartNew();
            Stopwatch swGen = Stopwatch.StartNew();
            string tempDir = Path.Combine(OperatingSystem.IsWindows() ? @"c:\windows\temp" : Path.GetTempPath(), this.GetType().Name);
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            string fileName = $"temp_{fileSize}.txt";
            string localPath = Path.Combine(tempDir, fileName);
            string storagePath = CPath.Combine(path, CPath.GetFileName(localPath));
            garretec.cloud.io.Cloud.CloudFile.GenerateRandomFile(localPath, fileSize);
            swGen.Stop();
            Stopwatch swUpload = Stopwatch.StartNew();
            // This upload uses whatever configuration is current, because the reset to defaults
            // happens only below.
            this.Upload(localPath, storagePath, true);
            swUpload.Stop();

            //gather stats
            List<TuneResult> results = new List<TuneResult>();

            //test defaults
            Console.WriteLine("");
            Console.WriteLine("*** testing defaults ***");
            Console.WriteLine("");
            // The same reset to -1 as in TuneUpload, so through Download's > 0 checks the first
            // row measures SDK defaults.
            this._configuration.MaximumConcurrency = -1;
            this._configuration.InitialTransferSizeMb = -1;
            this._configuration.MaximumTransferSizeMb = -1;
            TuneResult resultDefault = new TuneResult();
            resultDefault.Concurrency = -1;
            resultDefault.TransferSize = -1;
            results.Add(resultDefault);
            for (int run = 0; run < runs; run++)
            {
                // The local copy, which is the generated file at first, is deleted outside the
                // timing, so every timed download creates the file anew.
                if (File.Exists(localPath)) File.Delete(localPath);

                Stopwatch sw = Stopwatch.StartNew();
                this.Download(storagePath, localPath, true);
                sw.Stop();

                resultDefault.Durations.Add(sw.ElapsedMilliseconds);
            }
            resultDefault.Average = resultDefault.Durations.Average();
            double defaultAverage = resultDefault.Average;

            //test all the variations
            foreach (int concurrency in concurrencyList)
            {
                this._configuration.MaximumConcurrency = concurrency;
                foreach (int transferSize in transferSizeList)
                {
                    this._configuration.InitialTransferSizeMb = transferSize;
                    // Download reads both sizes from _configuration through the instance overload,
                    // so setting them here is what applies each tested pair.
                    this._configuration.MaximumTransferSizeMb = transferSize;

                    TuneResult result = new TuneResult();
                    result.Concurrency = concurrency;
                    result.TransferSize = transferSize;
                    results.Add(result);

                    Console.WriteLine("");
                    Console.WriteLine($"*** testing concurrency {concurrency} transfersize {transferSize} ***");
                    Console.WriteLine("");

                    for (int run = 0; run < runs; run++)
                    {
                        if (File.Exists(localPath)) File.Delete(localPath);

                        Stopwatch sw = Stopwatch.StartNew();
                        this.Download(storagePath, localPath, true);
                        sw.Stop();

                        result.Durations.Add(sw.ElapsedMilliseconds);
                    }
                    result.Average = result.Durations.Average();
                }
            }

            //cleanup
            Console.WriteLine("");
            Console.WriteLine("*** cleaning up ***");
            Console.WriteLine("");
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            // Exists is checked first because Delete throws when the blob is missing.
            if (this.Exists(storagePath)) this.Delete(storagePath);
            swTotal.Stop();

            //describe
            StringBuilder sbReport = new StringBuilder();
            sbReport.AppendLine("");
            sbReport.AppendLine("---------------------------------------------------------------------------");
            sbReport.AppendLine("Report - Tune Download");
            sbReport.AppendLine($"path          : {path}");
            sbReport.AppendLine($"runs          : {runs}");
            sbReport.AppendLine($"fileSize      : {fileSize}");
            sbReport.AppendLine($"concurrencies : {concurrencies}");
            sbReport.AppendLine($"transferSizes : {transferSizes}");
            sbReport.AppendLine($"FileGen       : {garretec.cloud.io.Cloud.CloudFile.FormatTime(swGen.ElapsedMilliseconds)}");
            sbReport.AppendLine($"Upload        : {garretec.cloud.io.Cloud.CloudFile.FormatTime(swUpload.ElapsedMilliseconds)}");
            sbReport.AppendLine($"Total         : {garretec.cloud.io.Cloud.CloudFile.FormatTime(swTotal.ElapsedMilliseconds)}");
            sbReport.AppendLine("");
            foreach (TuneResult r in results)
            {
                sbReport.AppendLine($"Concurrency: {r.Concurrency} TransferSize: {r.TransferSize} Average: {garretec.cloud.io.Cloud.CloudFile.FormatTime(r.Average)}");
                sbReport.AppendLine($"   runs: {string.Join(",", r.Durations.Select(garretec.cloud.io.Cloud.CloudFile.FormatTime))}");
            }
            // As in TuneUpload, the default row takes part in the minimum, so the report always
            // says "faster", and ties go to the earliest row.
            double optimumAverage = results.Select(x => { return x.Average; }).Min();
            TuneResult optimumResult = results.Where(x => x.Average == optimumAverage).FirstOrDefault();
            string speedDescriptor = optimumAverage <= defaultAverage ? "faster" : "slower";
            double speedTimes = optimumAverage <= defaultAverage ? optimumAverage / defaultAverage * 100.0 : defaultAverage / optimumAverage * 100.0;
            sbReport.AppendLine($"tuned Concurrency: {optimumResult.Concurrency} TransferSize: {optimumResult.TransferSize}");
            sbReport.AppendLine($"tuned settings are {speedTimes}% {speedDescriptor} than default.");
            sbReport.AppendLine("");
            sbReport.AppendLine("---------------------------------------------------------------------------");
            Console.WriteLine(sbReport.ToString());
        }
    }
}
