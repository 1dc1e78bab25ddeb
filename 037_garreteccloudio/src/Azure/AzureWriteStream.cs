/*
 * Buffers everything written in memory and uploads it as one blob when the stream is disposed. The
 * stored checksum algorithm is used for transfer validation, and nothing reaches storage before
 * disposal.
 */
using System.IO;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace garretec.cloud.io.Azure
{
    class AzureWriteStream : MemoryStream
    {
        private readonly BlobClient _blobClient;
        private readonly StorageChecksumAlgorithm _storageChecksumAlgorithm;
        private bool _disposed;

        public AzureWriteStream(BlobClient blobClient, StorageChecksumAlgorithm storageChecksumAlgorithm)
        {
            _blobClient = blobClient;
            _storageChecksumAlgorithm = storageChecksumAlgorithm;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Rewinding makes the upload read from the first byte rather than from where
                // writing stopped.
                this.Position = 0;

                BlobUploadOptions options = new BlobUploadOptions()
                {
                    TransferValidation = new UploadTransferValidationOptions()
                    {
                        ChecksumAlgorithm = _storageChecksumAlgorithm
                    }
                };

                _blobClient.Upload(this, options);
                // The flag keeps a second Dispose from uploading again. If Upload throws, the flag
                // stays false and base disposal is not reached.
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
