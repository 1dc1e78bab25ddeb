/*
 * Exposes file-style operations over S3 objects: copy, download, upload, stream open, existence,
 * delete, metadata and whole-object reads and writes. Each S3 operation logs the call and calls
 * LogCreds, which also checks network availability. It then splits the path into bucket and key
 * with S3Util.ParseKey, uses the default bucket when none is given, and blocks on the SDK call.
 * The call runs through _client first; on an AmazonS3Exception with a non-OK status it is repeated
 * once through _clientPathStyle. Initialize builds both clients and the default bucket, and runs
 * from the constructor and from Credentials.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using garretec.cloud.io.FilesystemFramework;
using garretec.cloud.io.Framework;
using Nito.AsyncEx;

namespace garretec.cloud.io.AmazonS3;

/// <summary>
/// Contains classes related to working with the AWS S3 filesystem
/// </summary>
public class S3File : IS3File
{
  private readonly ILog _log;
  /// <summary>
  /// Primary client, tried first by every operation; it uses virtual-hosted or path-style
  /// addressing depending on the branch Initialize takes.
  /// </summary>
  private IAmazonS3 _client;
  /// <summary>
  /// Retry client; whenever Initialize builds it from settings it is created with ForcePathStyle =
  /// true.
  /// </summary>
  private IAmazonS3 _clientPathStyle;
  private S3Configuration _configuration;
  private S3Credential _credential;
  /// <summary>
  /// Bucket used whenever ParseKey yields an empty bucket; copied from the credential in each
  /// Initialize path except the failing one.
  /// </summary>
  private string _defaultBucket;
  /// <summary>
  /// Set only when Initialize builds clients itself, and applied only to clients created with an
  /// access key.
  /// </summary>
  private TimeSpan _readWriteTimeout;
  private TimeSpan _timeout;

  /// <summary>
  /// Supplying either client skips building SDK clients, so the configuration is not read during
  /// construction.
  /// </summary>
  public S3File(S3Credential credential, S3Configuration configuration, ILog log = null, IAmazonS3 client = null, IAmazonS3 clientPathStyle = null)
  {
    _credential = credential;
    _configuration = configuration;
    _log = log;

    Initialize(client, clientPathStyle);
  }

  #region public api

  public virtual void Copy(string sourceFileName, string destFileName, bool overwrite)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(Copy), true, [sourceFileName, destFileName, overwrite]);
    LogCreds();

    // Source and destination are resolved independently, so a copy can cross buckets, and the
    // default bucket fills whichever side lacks one.
    S3Util.ParseKey(sourceFileName, out _, out var sbucket, out var skey);
    skey = skey.ToAmazonPath();
    sbucket = string.IsNullOrEmpty(sbucket) ? _defaultBucket : sbucket;

    S3Util.ParseKey(destFileName, out _, out var dbucket, out var dkey);
    dkey = dkey.ToAmazonPath();
    dbucket = string.IsNullOrEmpty(dbucket) ? _defaultBucket : dbucket;
    // With overwrite false, Exists runs a separate request (and its own logging and network check)
    // against the raw destination path before copying.
    if (!overwrite && Exists(destFileName)) throw new IOException($"The file '{destFileName}' already exists.");

    // AsyncContext.Run blocks the calling thread until the async lambda finishes and rethrows its
    // exception synchronously.
    AsyncContext.Run(async () =>
      {
        // The filter lets only S3 errors with a non-OK status reach the path-style retry; an
        // exception from the retry propagates to the caller.
        try
        { await _client.CopyObjectAsync(new CopyObjectRequest { DestinationBucket = dbucket, DestinationKey = dkey, SourceBucket = sbucket, SourceKey = skey }); }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        { await _clientPathStyle.CopyObjectAsync(new CopyObjectRequest { DestinationBucket = dbucket, DestinationKey = dkey, SourceBucket = sbucket, SourceKey = skey }); }
      });
  }

  public virtual void Download(string sourceFileName, string destFileName, bool overwrite)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(Download), true, [sourceFileName, destFileName, overwrite]);
    LogCreds();

    S3Util.ParseKey(sourceFileName, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
    // The overwrite check here is against the local filesystem, since destFileName is a local path
    // that TransferUtility writes to.
    if (!overwrite && System.IO.File.Exists(destFileName)) throw new IOException($"The file '{destFileName}' already exists.");
    // TransferUtility.Download is synchronous, so no AsyncContext is needed; each attempt creates
    // and disposes its own TransferUtility.
    try
    { using (var transfer = new TransferUtility(_client)) transfer.Download(destFileName, bucket, key); }
    catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
    { using (var transfer = new TransferUtility(_clientPathStyle)) transfer.Download(destFileName, bucket, key); }
  }

  public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(Upload), false, [sourceFileName, destFileName, overwrite]);
    LogCreds();

    // Only the destination is parsed as an S3 path; sourceFileName is passed to TransferUtility as
    // a local file.
    S3Util.ParseKey(destFileName, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
    if (!overwrite && Exists(destFileName)) throw new IOException($"The file '{destFileName}' already exists.");

    try
    { using (var transfer = new TransferUtility(_client)) transfer.Upload(sourceFileName, bucket, key); }
    catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
    { using (var transfer = new TransferUtility(_clientPathStyle)) transfer.Upload(sourceFileName, bucket, key); }
  }

  public virtual Stream CreateWriteFileStream(string path)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(CreateWriteFileStream), false, [path]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;
    // The try covers only exceptions thrown while constructing S3FileStream; errors raised later
    // by reads or writes on the returned stream are not retried.
    try
    { return new S3FileStream(_client, bucket, key, FileMode.OpenOrCreate); }
    catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
    { return new S3FileStream(_clientPathStyle, bucket, key, FileMode.OpenOrCreate); }
  }

  public virtual Stream OpenReadFileStream(string path)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(OpenReadFileStream), true, [path]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    // Captured by the lambda so the response stream can be returned after AsyncContext.Run
    // completes.
    Stream result = null;
    AsyncContext.Run(async () =>
      {
        try
        {
          var o = await _client.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = key });
          // The live response stream is handed to the caller, who owns it and must dispose it to
          // release the connection.
          result = o.ResponseStream;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          var o = await _clientPathStyle.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = key });
          result = o.ResponseStream;
        }
      }
    );
    return result;
  }

  /// <summary>
  /// Informs whether a specific file (S3 Key) exists (a boolean value) in a specific bucket (S3 bucket).
  /// </summary>
  public virtual bool Exists(string path)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(Exists), true, [path]);
    LogCreds();

    // A null path yields false before parsing, rather than an exception.
    if (path is null) return false;

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    // A path that parses to a bucket with no key, such as a bucket-only path, is treated as not
    // existing.
    if (string.IsNullOrEmpty(key)) return false;

    var exists = false;

    AsyncContext.Run(async () =>
      {
        try
        {
          // Checking the bucket first means a missing bucket answers false without a metadata
          // request.
          if (!await AmazonS3Util.DoesS3BucketExistV2Async(_client, bucket))
          {
            exists = false;
            return;
          }

          // This inner catch turns every S3 error from the metadata request, such as not found or
          // forbidden, into false. Only errors from the bucket check therefore reach the outer
          // catch and the path-style retry.
          try
          {
            await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key });
          }
          catch (AmazonS3Exception)
          {
            exists = false;
            return;
          }

          exists = true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          // The retry repeats the same two steps with the path-style client and the same rule that
          // any metadata error means false.
          if (!await AmazonS3Util.DoesS3BucketExistV2Async(_clientPathStyle, bucket))
          {
            exists = false;
            return;
          }

          try
          {
            await _clientPathStyle.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key });
          }
          catch (AmazonS3Exception)
          {
            exists = false;
            return;
          }

          exists = true;
        }
      }
    );

    return exists;
  }

  /// <summary>
  /// Deletes first encountered the specified file from the specified bucket.
  /// </summary>
  public virtual void Delete(string path)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(Delete), false, [path]);
    LogCreds();

    // A null path is ignored silently; there is no existence check, so deleting an absent key just
    // issues the request.
    if (path is null) return;

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    AsyncContext.Run(async () =>
      {
        try
        {
          // Deletes the single object at the resolved key; nothing under the key as a prefix is
          // touched.
          await _client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = bucket, Key = key });
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          await _clientPathStyle.DeleteObjectAsync(new DeleteObjectRequest { BucketName = bucket, Key = key });
        }
      }
    );
  }

  /// <summary>
  /// s3 has no notion of trees and folders in the filesystem sense.
  /// </summary>
  public FileAttributes GetAttributes(string fileName) => throw new NotSupportedException();

  /// <summary>
  /// s3 has no notion of trees and folders in the filesystem sense.
  /// </summary>
  public void SetAttributes(string fileName, FileAttributes fileAttributes) => throw new NotSupportedException();

  /// <summary>
  /// Returns information about the object at a specified S3 path
  /// </summary>

  public virtual FsFileInfo GetInfo(string fileName)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(GetInfo), true, [fileName]);
    LogCreds();

    S3Util.ParseKey(fileName, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    FsFileInfo result = null;
    AsyncContext.Run(async () =>
      {
        try
        {
          var o = await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key });
          // S3 metadata carries only a last-modified time, so both the creation and the write
          // timestamps are taken from it. FullName keeps the caller's original path string, not
          // the resolved bucket and key.
          result = new FsFileInfo { CreationTimeUtc = o.LastModified.ToUniversalTime(), LastWriteTimeUtc = o.LastModified.ToUniversalTime(), FullName = fileName, Length = o.ContentLength };
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          var o = await _clientPathStyle.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key });
          result = new FsFileInfo { CreationTimeUtc = o.LastModified.ToUniversalTime(), LastWriteTimeUtc = o.LastModified.ToUniversalTime(), FullName = fileName, Length = o.ContentLength };
        }
      }
    );

    // Remains null only if both attempts fail without throwing, which the code paths above do not
    // produce, so callers normally get an object or an exception.
    return result;
  }

  /// <summary>
  /// Opens a binary file, reads the contents of the file into a byte array, and then closes the file.
  /// </summary>
  public byte[] ReadAllBytes(string path)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(ReadAllBytes), true, [path]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    byte[] result = null;

    AsyncContext.Run(async () =>
      {
        try
        {
          var request = new GetObjectRequest { BucketName = bucket, Key = key };
          var response = await _client.GetObjectAsync(request);
          using (var memStream = new MemoryStream())
          {
            // The whole object is buffered in memory before being copied out, so memory use scales
            // with object size; for example, a 50 MB object allocates the stream buffer plus a 50
            // MB array.
            response.ResponseStream.CopyTo(memStream);
            result = memStream.ToArray();
          }
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          var request = new GetObjectRequest { BucketName = bucket, Key = key };
          var response = await _clientPathStyle.GetObjectAsync(request);
          using (var memStream = new MemoryStream())
          {
            response.ResponseStream.CopyTo(memStream);
            result = memStream.ToArray();
          }
        }
      }
    );

    return result;
  }

  /// <summary>
  /// Opens a text file, reads all lines of the file, and then closes the file.
  /// </summary>
  public string ReadAllText(string path) => ReadAllText(path, Encoding.UTF8);

  /// <summary>
  /// Opens a text file, reads all lines of the file, and then closes the file.
  /// </summary>
  public virtual string ReadAllText(string path, Encoding encoding)
  {
    S3Util.Log(_log, nameof(S3File) + "." + nameof(ReadAllText), true, [path, encoding]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    string result = null;
    AsyncContext.Run(async () =>
      {
        try
        {
          var request = new GetObjectRequest { BucketName = bucket, Key = key };
          // The StreamReader(Stream, Encoding) constructor honours a byte order mark in the object
          // over the given encoding, and disposing the reader closes the response stream.
          using (var streamReader = new StreamReader((await _client.GetObjectAsync(request)).ResponseStream, encoding))
            result = streamReader.ReadToEnd();
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
        {
          var request = new GetObjectRequest { BucketName = bucket, Key = key };
          using (var streamReader = new StreamReader((await _clientPathStyle.GetObjectAsync(request)).ResponseStream, encoding))
            result = streamReader.ReadToEnd();
        }
      }
    );
    return result;
  }

  /// <summary>
  /// Creates a new file, writes the specified byte array to the file, and then closes the file.
  /// </summary>
  public void WriteAllBytes(string path, byte[] bytes)
  {
    // The literal string "bytes" is logged in place of the array, so payloads never reach the log.
    S3Util.Log(_log, nameof(S3File) + "." + nameof(WriteAllBytes), false, [path, "bytes"]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    try
    {
      // The catch builds a fresh MemoryStream because the first one is disposed by the time the
      // retry runs.
      using (var mem = new MemoryStream())
      {
        mem.Write(bytes, 0, bytes.Length);
        // TransferUtility.Upload(Stream, ...) is synchronous, so no AsyncContext wrapper is used
        // for writes.
        using (var transfer = new TransferUtility(_client)) transfer.Upload(mem, bucket, key);
      }
    }
    catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
    {
      using (var mem = new MemoryStream())
      {
        mem.Write(bytes, 0, bytes.Length);
        using (var transfer = new TransferUtility(_clientPathStyle)) transfer.Upload(mem, bucket, key);
      }
    }
  }

  /// <summary>
  /// Creates a new file, writes the specified string to the file, and then closes the file.
  /// </summary>
  public void WriteAllText(string path, string contents) => WriteAllText(path, contents, Encoding.UTF8);

  /// <summary>
  /// Creates a new file, write the contents to the file, and then closes the file. 
  /// </summary>
  public virtual void WriteAllText(string path, string contents, Encoding encoding)
  {
    // As in WriteAllBytes, a placeholder is logged instead of the text itself.
    S3Util.Log(_log, nameof(S3File) + "." + nameof(WriteAllText), false, [path, "contents", encoding]);
    LogCreds();

    S3Util.ParseKey(path, out _, out var bucket, out var key);
    key = key.ToAmazonPath();
    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    try
    {
      using (var mem = new MemoryStream())
      {
        // Encoding.GetBytes emits no preamble, so a UTF-8 write produces no byte order mark even
        // though ReadAllText would accept one.
        var contentBytes = encoding.GetBytes(contents);
        mem.Write(contentBytes, 0, contentBytes.Length);
        using (var transfer = new TransferUtility(_client)) transfer.Upload(mem, bucket, key);
      }
    }
    catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
    {
      using (var mem = new MemoryStream())
      {
        var contentBytes = encoding.GetBytes(contents);
        mem.Write(contentBytes, 0, contentBytes.Length);
        using (var transfer = new TransferUtility(_clientPathStyle)) transfer.Upload(mem, bucket, key);
      }
    }
  }

  /// <summary>
  /// Benchmarks.
  /// </summary>
  public void BenchUpload(string path, int runs, string sizes) => throw new NotSupportedException();

  /// <summary>
  /// Benchmarks.
  /// </summary>
  public void BenchDownload(string path, int runs, string sizes) => throw new NotSupportedException();

  /// <summary>
  /// Tune.
  /// </summary>
  public void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes) => throw new NotSupportedException();

  /// <summary>
  /// Tune.
  /// </summary>
  public void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes) => throw new NotSupportedException();

  /// <summary>
  /// Set or update credentials or configuration.
  /// </summary>
  public void Credentials(S3Credential credential, S3Configuration configuration = null)
  {
    // The credential is always replaced; a null configuration keeps the previous one.
    _credential = credential;
    if (configuration is not null) _configuration = configuration;
    // Rebuilds and replaces both clients from the current settings; any clients injected earlier
    // for testing are discarded.
    Initialize();
  }

  #endregion

  #region helpers

  // used for testing
  internal void Initialize(IAmazonS3 client = null, IAmazonS3 clientPathStyle = null)
  {
    // If either client is supplied, both are stored exactly as given, so one may be null. Timeouts
    // are left unset and only the default bucket is refreshed.
    if (client is not null || clientPathStyle is not null)
    {
      _client = client;
      _clientPathStyle = clientPathStyle;
      _defaultBucket = _credential.DefaultBucket;
      return;
    }

    try
    {
      _readWriteTimeout = TimeSpan.FromMilliseconds(_configuration.ReadWriteTimeoutMs);
      _timeout = TimeSpan.FromMilliseconds(_configuration.TimeoutMs);

      // With no access key the SDK resolves credentials through its default chain, and an empty
      // ServiceUrl becomes null so the SDK chooses the regional endpoint. No timeouts are set in
      // this branch.
      if (string.IsNullOrEmpty(_credential.AccessKey))
      {
        _client = new AmazonS3Client(new AmazonS3Config { ServiceURL = string.IsNullOrEmpty(_configuration.ServiceUrl) ? null : _configuration.ServiceUrl, ForcePathStyle = false });
        _clientPathStyle = new AmazonS3Client(new AmazonS3Config { ServiceURL = string.IsNullOrEmpty(_configuration.ServiceUrl) ? null : _configuration.ServiceUrl, ForcePathStyle = true });
      }
      else
      {
        // An empty URL or an AWS host keeps the SDK's default addressing for the primary client.
        // Any other endpoint, such as an S3-compatible server, makes the primary client path-style
        // too, so both clients then behave alike.
        if (string.IsNullOrWhiteSpace(_configuration.ServiceUrl) || _configuration.ServiceUrl.ToLower().Contains("amazonaws.com"))
        {
          _client = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config { ServiceURL = _configuration.ServiceUrl, Timeout = _timeout, ReadWriteTimeout = _readWriteTimeout });
        }
        else
        {
          _client = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config { ServiceURL = _configuration.ServiceUrl, ForcePathStyle = true, Timeout = _timeout, ReadWriteTimeout = _readWriteTimeout });
        }

        // Built the same way in both branches, so the retry always uses path-style addressing with
        // the configured timeouts.
        _clientPathStyle = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config { ServiceURL = _configuration.ServiceUrl, ForcePathStyle = true, Timeout = _timeout, ReadWriteTimeout = _readWriteTimeout });
      }

      _defaultBucket = _credential.DefaultBucket;
    }
    catch (Exception ex)
    {
      // Any failure while building clients is only logged. Both clients are cleared and
      // _defaultBucket keeps its previous value because the assignment above is skipped.
      _log?.Debug($"S3File problem creating s3 client '{ex.GetType().Name}' '{ex.Message}'");
      _client = null;
      _clientPathStyle = null;
    }
  }

  internal void LogCreds() {
    // Only the last five characters are logged after a fixed prefix; for example, a key ending in
    // ABCDE logs as xxxxxABCDE. A key of five or fewer characters appears whole after the prefix.
    _log?.Debug("AccessKey  : " + (string.IsNullOrEmpty(_credential.AccessKey) ? "<null>" : ("xxxxx" + string.Concat(_credential.AccessKey.TakeLast(5)))));
    _log?.Debug("SecretKey  : " + (string.IsNullOrEmpty(_credential.SecretKey) ? "<null>" : ("xxxxx" + string.Concat(_credential.SecretKey.TakeLast(5)))));
    _log?.Debug("ServiceUrl : " + _configuration.ServiceUrl);
    // Throws a plain Exception when no network interface is up, so every operation that calls
    // LogCreds fails before parsing the path or contacting S3.
    if (!NetworkInterface.GetIsNetworkAvailable())
      throw new Exception("will not process azure request, GetIsNetworkAvailable return false");
  }

  #endregion
}
