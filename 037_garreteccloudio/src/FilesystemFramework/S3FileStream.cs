using System.IO;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;

namespace garretec.cloud.io.FilesystemFramework
{
    /// <summary>
    /// A writable stream over one S3 object: writes collect in memory and the whole object is
    /// uploaded when the stream is disposed. The mode works as for a FileStream: Open,
    /// OpenOrCreate and Append start from the object's current content (Append at its end), the
    /// other modes start empty.
    /// </summary>
    public class S3FileStream : MemoryStream
    {
        private readonly IAmazonS3 _client;
        private readonly string _bucket;
        private readonly string _key;
        private bool _disposed;

        public S3FileStream(IAmazonS3 client, string bucket, string key, FileMode mode)
        {
            _client = client;
            _bucket = bucket;
            _key = key;

            if (mode == FileMode.Open || mode == FileMode.OpenOrCreate || mode == FileMode.Append)
            {
                try
                {
                    using (var response = _client.GetObjectAsync(_bucket, _key).GetAwaiter().GetResult())
                    {
                        response.ResponseStream.CopyTo(this);
                    }
                }
                catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound && mode != FileMode.Open)
                {
                }

                Position = mode == FileMode.Append ? Length : 0;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                Position = 0;
                _client.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = _key, InputStream = this, AutoCloseStream = false })
                       .GetAwaiter().GetResult();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
