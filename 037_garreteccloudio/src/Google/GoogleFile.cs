using System;
using System.IO;
using System.Net;
using System.Text;
using global::Google;
using global::Google.Cloud.Storage.V1;

namespace garretec.cloud.io.Google
{
    /// <summary>
    /// File operations on Google Cloud Storage objects. A path with no bucket uses the
    /// credential's default bucket.
    /// </summary>
    public class GoogleFile : IGoogleFile
    {
        private readonly ILog _log;
        private GoogleCredential _credential;
        private GoogleConfiguration _configuration;

        public GoogleFile(GoogleCredential credential, GoogleConfiguration configuration, ILog log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
        {
            _credential = credential;
            _configuration = configuration ?? _configuration;
        }

        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            GoogleUtil.Log(_log, "GoogleFile.Copy", true, sourceFileName, destFileName, overwrite);
            var (sBucket, sName) = Resolve(sourceFileName);
            var (dBucket, dName) = Resolve(destFileName);
            if (!overwrite && Exists(destFileName)) throw new IOException($"The file '{destFileName}' already exists.");
            GoogleUtil.CreateClient(_credential).CopyObject(sBucket, sName, dBucket, dName);
        }

        public void Download(string sourceFileName, string destFileName, bool overwrite)
        {
            GoogleUtil.Log(_log, "GoogleFile.Download", true, sourceFileName, destFileName, overwrite);
            Download(sourceFileName, destFileName, overwrite, _credential);
        }

        internal static void Download(string sourceFileName, string destFileName, bool overwrite, GoogleCredential credential)
        {
            var (bucket, name) = Resolve(sourceFileName, credential);

            string localDir = Path.GetDirectoryName(destFileName) ?? "";
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir)) Directory.CreateDirectory(localDir);

            using (var fsWrite = new FileStream(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
            {
                GoogleUtil.CreateClient(credential).DownloadObject(bucket, name, fsWrite);
            }
        }

        public void Upload(string sourceFileName, string destFileName, bool overwrite)
        {
            GoogleUtil.Log(_log, "GoogleFile.Upload", false, sourceFileName, destFileName, overwrite);
            var (bucket, name) = Resolve(destFileName);
            if (!overwrite && Exists(destFileName)) throw new IOException($"The file '{destFileName}' already exists.");
            using (var fsRead = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read))
            {
                GoogleUtil.CreateClient(_credential).UploadObject(bucket, name, null, fsRead);
            }
        }

        public Stream CreateWriteFileStream(string path)
        {
            GoogleUtil.Log(_log, "GoogleFile.CreateWriteFileStream", false, path);
            var (bucket, name) = Resolve(path);
            return new GoogleWriteStream(GoogleUtil.CreateClient(_credential), bucket, name);
        }

        public Stream OpenReadFileStream(string path)
        {
            GoogleUtil.Log(_log, "GoogleFile.OpenReadFileStream", true, path);
            return new MemoryStream(ReadAllBytes(path), false);
        }

        public bool Exists(string path)
        {
            GoogleUtil.Log(_log, "GoogleFile.Exists", true, path);
            var (bucket, name) = Resolve(path);
            if (string.IsNullOrEmpty(name)) return false;

            try
            {
                GoogleUtil.CreateClient(_credential).GetObject(bucket, name);
                return true;
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public void Delete(string path)
        {
            GoogleUtil.Log(_log, "GoogleFile.Delete", false, path);
            var (bucket, name) = Resolve(path);
            GoogleUtil.CreateClient(_credential).DeleteObject(bucket, name);
        }

        public FileAttributes GetAttributes(string fileName) { throw new NotSupportedException(); }
        public void SetAttributes(string fileName, FileAttributes fileAttributes) { throw new NotSupportedException(); }

        public FsFileInfo GetInfo(string fileName)
        {
            GoogleUtil.Log(_log, "GoogleFile.GetInfo", true, fileName);
            var (bucket, name) = Resolve(fileName);
            var obj = GoogleUtil.CreateClient(_credential).GetObject(bucket, name);

            return new FsFileInfo
            {
                CreationTimeUtc = obj.TimeCreatedDateTimeOffset?.UtcDateTime ?? DateTime.MinValue,
                LastWriteTimeUtc = obj.UpdatedDateTimeOffset?.UtcDateTime,
                FullName = GoogleUtil.ToSameAsInitialPath(obj.Name, fileName),
                Length = (long)(obj.Size ?? 0)
            };
        }

        public byte[] ReadAllBytes(string path)
        {
            GoogleUtil.Log(_log, "GoogleFile.ReadAllBytes", true, path);
            var (bucket, name) = Resolve(path);
            using (var ms = new MemoryStream())
            {
                GoogleUtil.CreateClient(_credential).DownloadObject(bucket, name, ms);
                return ms.ToArray();
            }
        }

        public string ReadAllText(string path)
        {
            return ReadAllText(path, Encoding.UTF8);
        }

        public string ReadAllText(string path, Encoding encoding)
        {
            using (var reader = new StreamReader(new MemoryStream(ReadAllBytes(path)), encoding))
            {
                return reader.ReadToEnd();
            }
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            GoogleUtil.Log(_log, "GoogleFile.WriteAllBytes", false, path);
            WriteAllBytes(path, bytes, _credential);
        }

        internal static void WriteAllBytes(string path, byte[] bytes, GoogleCredential credential)
        {
            var (bucket, name) = Resolve(path, credential);
            GoogleUtil.CreateClient(credential).UploadObject(bucket, name, null, new MemoryStream(bytes));
        }

        public void WriteAllText(string path, string contents)
        {
            WriteAllText(path, contents, Encoding.UTF8);
        }

        public void WriteAllText(string path, string contents, Encoding encoding)
        {
            WriteAllBytes(path, encoding.GetBytes(contents));
        }

        public void BenchUpload(string path, int runs, string sizes) { throw new NotSupportedException(); }
        public void BenchDownload(string path, int runs, string sizes) { throw new NotSupportedException(); }
        public void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes) { throw new NotSupportedException(); }
        public void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes) { throw new NotSupportedException(); }

        private (string bucket, string name) Resolve(string path) => Resolve(path, _credential);

        private static (string bucket, string name) Resolve(string path, GoogleCredential credential)
        {
            GoogleUtil.ParseKey(path, out _, out var bucket, out var key);
            return (string.IsNullOrEmpty(bucket) ? credential.DefaultBucket : bucket, GoogleUtil.ToObjectName(key));
        }
    }

    /// <summary>
    /// Collects all writes in memory and uploads them as one object when disposed.
    /// </summary>
    class GoogleWriteStream : MemoryStream
    {
        private readonly StorageClient _client;
        private readonly string _bucket;
        private readonly string _name;
        private bool _disposed;

        public GoogleWriteStream(StorageClient client, string bucket, string name)
        {
            _client = client;
            _bucket = bucket;
            _name = name;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Position = 0;
                _client.UploadObject(_bucket, _name, null, this);
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
