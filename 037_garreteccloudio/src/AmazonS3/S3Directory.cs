/*
 * Exposes S3 buckets and key prefixes through a directory-style API. Each public method logs,
 * checks the network, splits the path into bucket and key, falls back to the default bucket, and
 * blocks on an async helper through AsyncContext.Run. Each helper call is first made with the
 * primary client; if it throws an AmazonS3Exception whose status is not OK, it is repeated once
 * with a client that forces path-style addressing. Directories are key prefixes, marked where
 * needed by zero-length objects whose key ends in '/'. Both clients, the default bucket and the
 * timeouts are shared state set by Initialize, which the constructor and Credentials call before
 * any operation runs.
 */
using System.IO;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using garretec.cloud.io.Framework;
using Nito.AsyncEx;

namespace garretec.cloud.io.AmazonS3;

public class S3Directory : IS3Directory
{
  readonly ILog?                _log;
  /// <summary>
  /// Primary client. It uses virtual-hosted addressing unless keys were given together with a
  /// service URL outside amazonaws.com, in which case it is path-style too.
  /// </summary>
  IAmazonS3                     _client;
  /// <summary>
  /// Fallback client, used after the primary one throws an AmazonS3Exception. It is path-style when
  /// built by Initialize, but injected clients are used as given.
  /// </summary>
  IAmazonS3                     _clientPathStyle;
  S3Configuration               _configuration;
  S3Credential                  _credential;
  /// <summary>
  /// Used whenever the parsed path yields a null or empty bucket.
  /// </summary>
  string                        _defaultBucket;
  /// <summary>
  /// Built from millisecond settings in the configuration and applied only to clients created with
  /// explicit keys.
  /// </summary>
  TimeSpan                      _readWriteTimeout;
  TimeSpan                      _timeout;

  /// <summary>
  /// If either injected client is non-null, client construction is skipped entirely; see
  /// Initialize.
  /// </summary>
  public S3Directory(S3Credential credential, S3Configuration configuration, ILog? log = null, IAmazonS3? client = null, IAmazonS3? clientPathStyle = null)
  {
    _credential = credential;
    _configuration = configuration;
    _log = log;
    Initialize(client, clientPathStyle);
  }

  /// <summary>
  /// Copies the file objects under the prefix into destPath, keeping each one's sub-path below the
  /// prefix. The key is forced to end with '/' so that 'a/b' selects 'a/b/...' and not 'a/bc'.
  /// </summary>
  public virtual void Download(string sourcePath, string destPath)
  {
    string? bucket;
    string? key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Download), true, sourcePath, destPath);

    LogCreds();

    S3Util.ParseKey(sourcePath, out _, out bucket, out key);

    key = S3Util.ToAmazonPath(key!);
    if (!key.EndsWith("/"))
      key += "/";

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    // AsyncContext.Run blocks the caller until the lambda finishes. An AmazonS3Exception whose
    // status is OK is not caught here and propagates.
    AsyncContext.Run(async () =>
    {
      try
      {
        await DownloadS3Object(_client, bucket!, key, destPath);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        await DownloadS3Object(_clientPathStyle, bucket!, key, destPath);
      }
    });
  }

  public virtual void CreateDirectory(string path)
  {
    string? bucket;
    string? key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(CreateDirectory), false, path);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket, out key);

    key = S3Util.ToAmazonPath(key!);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    if (!key.EndsWith("/"))
      key += "/"; //forces a "directory" since we don't need to create one on s3 (really)

    // Writes the object at the prefix key, e.g. 'photos/2020/'. That object is the marker which
    // Download and non-recursive Delete look for.
    AsyncContext.Run(async () =>
    {
      try
      {
        await EmptyS3Directory(_client, bucket!, key);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        await EmptyS3Directory(_clientPathStyle, bucket!, key);
      }
    });
  }

  /// <summary>
  /// Non-recursive: the directory is removed only when its marker is the sole object under it.
  /// </summary>
  public void Delete(string path) => Delete(path, false);

  public virtual void Delete(string path, bool recursive)
  {
    string bucket;
    string key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Delete), false, path, recursive);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket!, out key!);

    key = S3Util.ToAmazonPath(key);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    // With no bucket from the path and no default bucket there is nothing to delete, so the call
    // returns without error.
    if (string.IsNullOrWhiteSpace(bucket))
      return;

    // An empty key stays empty, so it matches every object in the bucket and DeleteS3Directory
    // treats the whole bucket as the directory.
    if (!string.IsNullOrWhiteSpace(key) && !key.EndsWith("/"))
      key += "/";

    AsyncContext.Run(async () =>
    {
      try
      {
        await DeleteS3Directory(_client, bucket, key, recursive);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        await DeleteS3Directory(_clientPathStyle, bucket, key, recursive);
      }
    });
  }

  public virtual bool Exists(string path)
  {
    string? bucket;
    string? key;

    // A null path reports false and an empty path true, without logging, the network check or any
    // request.
    if (path == null)
      return false;

    if (path == "")
      return true; // the root exists...

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(Exists), true, path);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket, out key);

    key = S3Util.ToAmazonPath(key!);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    bool result = false;

    AsyncContext.Run(async () =>
    {
      try
      {
        result = await DoesS3DirectoryExist(_client, bucket!, key);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await DoesS3DirectoryExist(_clientPathStyle, bucket!, key);
      }
    });

    return result;
  }

  public string[] GetDirectories(string path)
  {
    return GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
  }

  public string[] GetDirectories(string path, string searchPattern)
  {
    return GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);
  }

  /// <summary>
  /// Returns folder names derived from object keys. No request asks the service for folders; see
  /// GetS3Directories.
  /// </summary>
  public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
  {
    string bucket;
    string key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetDirectories), true, path, searchPattern, searchOption);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket!, out key!);

    key = S3Util.ToAmazonPath(key);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    // GetS3Directories compares against object keys prefixed with '/', so the key is wrapped as
    // '/a/b/'. An empty key becomes '/', the bucket root.
    if (!key.StartsWith("/"))
      key = "/" + key;

    if (!key.EndsWith("/"))
      key += "/";

    string[]? result = null;

    AsyncContext.Run(async () =>
    {
      try
      {
        result = await GetS3Directories(_client, bucket, key, path, searchPattern, searchOption);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await GetS3Directories(_clientPathStyle, bucket, key, path, searchPattern, searchOption);
      }
    });

    return result!;
  }

  public string[] GetFiles(string path)
  {
    return GetFiles(path, "*", SearchOption.TopDirectoryOnly);
  }

  public string[] GetFiles(string path, string searchPattern)
  {
    return GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
  }

  public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
  {
    string bucket;
    string key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetFiles), true, path, searchPattern, searchOption);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket!, out key!);

    // No leading or trailing '/' is added here, because GetS3Files compares against raw object
    // keys and appends the trailing '/' itself.
    key = S3Util.ToAmazonPath(key);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    string[]? result = null;

    AsyncContext.Run(async () =>
    {
      try
      {
        result = await GetS3Files(_client, path, bucket, key, searchPattern, searchOption);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await GetS3Files(_clientPathStyle, path, bucket, key, searchPattern, searchOption);
      }
    });

    return result!;
  }

  /// <summary>
  /// These attribute calls have no S3 mapping here; both always throw NotSupportedException.
  /// </summary>
  public FileAttributes GetAttributes(string path) => throw new NotSupportedException();

  public void SetAttributes(string path, FileAttributes fileAttributes) => throw new NotSupportedException();

  /// <summary>
  /// FullName echoes the given path. The time reported is the newest modification under the prefix,
  /// not a real creation time.
  /// </summary>
  public virtual FsDirectoryInfo GetInfo(string path)
  {
    string bucket;
    string key;

    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetInfo), true, path);

    LogCreds();

    S3Util.ParseKey(path, out _, out bucket!, out key!);

    key = S3Util.ToAmazonPath(key);

    bucket = string.IsNullOrEmpty(bucket) ? _defaultBucket : bucket;

    FsDirectoryInfo? result = null;

    AsyncContext.Run(async () =>
    {
      try
      {
        result = await GetS3DirectoryInfo(_client, path, bucket, key);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await GetS3DirectoryInfo(_clientPathStyle, path, bucket, key);
      }
    });

    return result!;
  }

  public string GetRegion(string path)
  {
    // Unlike the other operations, the bucket comes from the path alone, with no default-bucket
    // fallback.
    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetRegion), true, path);

    LogCreds();

    string? result = null;
    AsyncContext.Run(async () =>
    {
      try
      {
        result = await GetS3Region(_client, path);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await GetS3Region(_clientPathStyle, path);
      }
    });

    return result!;
  }

  public List<string> GetBuckets(string initialPath)
  {
    S3Util.Log(_log, nameof(S3Directory) + "." + nameof(GetBuckets), true, initialPath);

    LogCreds();

    List<string> result = [];
    AsyncContext.Run(async () =>
    {
      try
      {
        result = await GetS3Buckets(_client);
      }
      catch (AmazonS3Exception ex) when (ex.StatusCode != HttpStatusCode.OK)
      {
        result = await GetS3Buckets(_clientPathStyle);
      }
    });

    return result;
  }

  /// <summary>
  /// Replaces the credential and, when one is given, the configuration. It then always builds fresh
  /// clients, discarding any that were injected.
  /// </summary>
  public void Credentials(S3Credential credential, S3Configuration? configuration = null)
  {
    _credential = credential;
    if (configuration != null)
      _configuration = configuration;
    Initialize();
  }

  #region Methods

  /// <summary>
  /// If either client is supplied, both fields take the supplied values as they stand and no
  /// timeouts are set; a null argument leaves its field null.
  /// </summary>
  internal void Initialize(IAmazonS3? client = null, IAmazonS3? clientPathStyle = null)
  {
    if (client != null || clientPathStyle != null)
    {
      _client = client!;
      _clientPathStyle = clientPathStyle!;
      _defaultBucket = _credential.DefaultBucket;
      return;
    }

    try
    {
      _readWriteTimeout = new TimeSpan(0, 0, 0, 0, _configuration.ReadWriteTimeoutMs);
      _timeout = new TimeSpan(0, 0, 0, 0, _configuration.TimeoutMs);
      
      // Without an access key no keys are passed, so the SDK resolves credentials itself. An empty
      // service URL becomes null so the SDK picks the endpoint, and no timeouts are applied in
      // this branch.
      if (string.IsNullOrEmpty(_credential.AccessKey))
      {
        _client = new AmazonS3Client(new AmazonS3Config
        {
          ServiceURL = string.IsNullOrEmpty(_configuration.ServiceUrl)
            ? null
            : _configuration.ServiceUrl,
          ForcePathStyle = false
        });
        _clientPathStyle = new AmazonS3Client(new AmazonS3Config
        {
          ServiceURL = string.IsNullOrEmpty(_configuration.ServiceUrl)
            ? null
            : _configuration.ServiceUrl,
          ForcePathStyle = true
        });
      }
      else
      {
        // With keys, a missing service URL or one containing amazonaws.com keeps the primary
        // client virtual-hosted. Any other endpoint makes the primary client path-style as well.
        if (string.IsNullOrWhiteSpace(_configuration.ServiceUrl) || _configuration.ServiceUrl.ToLower().Contains("amazonaws.com"))
        {
          _client = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config()
          {
            ServiceURL = _configuration.ServiceUrl,
            Timeout = _timeout,
            ReadWriteTimeout = _readWriteTimeout
          });
        }
        else
        {
          _client = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config()
          {
            ServiceURL = _configuration.ServiceUrl,
            ForcePathStyle = true,
            Timeout = _timeout,
            ReadWriteTimeout = _readWriteTimeout
          });
        }

        _clientPathStyle = new AmazonS3Client(_credential.AccessKey, _credential.SecretKey, new AmazonS3Config()
        {
          ServiceURL = _configuration.ServiceUrl,
          ForcePathStyle = true,
          Timeout = _timeout,
          ReadWriteTimeout = _readWriteTimeout
        });
      }

      _defaultBucket = _credential!.DefaultBucket;
    }
    catch (Exception ex)
    {
      // Construction errors are logged and swallowed, and both clients are set to null.
      _log?.Debug($"S3File problem creating s3 client '{ex.GetType().Name}' '{ex.Message}'");
      _client = null!;
      _clientPathStyle = null!;
    }
  }

  
  #endregion

  #region Utilities
  
  /// <summary>
  /// Logs only the last five characters of the access key and no part of the secret key. It then
  /// throws a plain Exception when no network interface reports as available; every public
  /// operation calls it before touching S3.
  /// </summary>
  internal void LogCreds()
  {
    _log?.Debug("AccessKey  : " + (string.IsNullOrEmpty(_credential.AccessKey) ? "<null>" : "xxxxx" + string.Concat(_credential.AccessKey.TakeLast(5))));
    _log?.Debug("SecretKey  : " + (string.IsNullOrEmpty(_credential.SecretKey) ? "<null>" : "xxxxx"));
    _log?.Debug("ServiceUrl : " + _configuration.ServiceUrl);

    if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
      throw new Exception("will not process azure request, GetIsNetworkAvailable return false");
  }
  
  /// <summary>
  /// Requires the bucket to exist and an object at exactly the prefix key, which is the directory
  /// marker. The message-only AmazonS3Exceptions thrown here carry no OK status, so the caller's
  /// filter retries them with the path-style client.
  /// </summary>
  internal static async Task DownloadS3Object(IAmazonS3 client, string bucket, string key, string destPath)
  {
    bool result = await AmazonS3Util.DoesS3BucketExistV2Async(client, bucket);

    if (!result)
      throw new AmazonS3Exception("bucket does not exist");

    try
    {
      await client.GetObjectAsync(new GetObjectRequest { BucketName = bucket, Key = key });
    }
    catch (AmazonS3Exception ex)
    {
      if (ex.StatusCode == HttpStatusCode.NotFound)
        throw new AmazonS3Exception("key does not exist in bucket");
      throw;
    }

    string path = destPath;

    if (!Directory.Exists(path))
      Directory.CreateDirectory(path);

    // Selects objects below the prefix, skipping any key ending in '/', and maps each to destPath
    // plus its key minus the prefix. For example, prefix 'a/' and key 'a/x/y.txt' give
    // destPath/x/y.txt. Keys whose path resolves outside destPath are dropped, and a
    // TransferUtility download is started for each remaining one.
    TransferUtility tu = new(client);

    (await S3Util.FindObjectsWhere(client, bucket, s3 => s3.Key.StartsWith(key) && !s3.Key.EndsWith("/")))
      .Where(o => o.Key != key)
      .Select(o => (o.Key, FilePath: ResolveDownloadPath(path, o.Key[key.Length..])))
      .Where(o => o.FilePath != null)
      .Select(o => tu.DownloadAsync(new TransferUtilityDownloadRequest
      {
        BucketName = bucket,
        Key = o.Key,
        FilePath = o.FilePath!
      }))
      .ToList()
      .ForEach(async t => await t);
  }

  /// <summary>
  /// Returns the full local path only when it lies strictly inside root. With root 'out', relative
  /// 'x/y.txt' gives rel 'x/y.txt' and a path is returned. '../z' gives a rel starting with '..'
  /// and a separator, so null; an empty relative gives rel '.', also null.
  /// </summary>
  private static string? ResolveDownloadPath(string root, string relative)
  {
    string rootFull = Path.GetFullPath(root);
    string full = Path.GetFullPath(Path.Combine(rootFull, relative));
    string rel = Path.GetRelativePath(rootFull, full);
    if (rel == "." || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(rel))
      return null;
    return full;
  }

  /// <summary>
  /// Writes a single object with no content at key; objects already under the prefix are left
  /// untouched.
  /// </summary>
  internal static async Task EmptyS3Directory(IAmazonS3 client, string bucket, string key)
  {
    PutObjectRequest request = new()
    {
      BucketName = bucket,
      Key = key
    };

    await client.PutObjectAsync(request);
  }

  /// <summary>
  /// Collects every object whose key starts with key. A non-recursive call stops unless exactly one
  /// object matched and it is the marker itself, so a directory holding files, or one without a
  /// marker, is left as is. Otherwise each matched object gets its own delete request.
  /// </summary>
  internal static async Task DeleteS3Directory(IAmazonS3 client, string bucket, string key, bool recursive)
  {
    List<S3Object> objects = await S3Util.FindObjectsWhere(client, bucket, o => o.Key.StartsWith(key));

    if (!recursive)
    {
      if (objects.Count() != 1) return;
      if (objects[0].Key != key) return;
    }

    objects.Select(x => client.DeleteObjectAsync(bucket, x.Key))
      .ToList()
      .ForEach(async t => await t);
  }

  /// <summary>
  /// A missing bucket gives false and an empty key gives true. Otherwise it lists with the prefix
  /// key plus '/', so 'docs' is found through any object such as 'docs/' or 'docs/a.txt'.
  /// </summary>
  internal static async Task<bool> DoesS3DirectoryExist(IAmazonS3 client, string bucket, string key)
  {
    if (!await AmazonS3Util.DoesS3BucketExistV2Async(client, bucket))
      return false;

    if (key == "")
      return true;

    ListObjectsV2Response result = await client.ListObjectsV2Async(new ListObjectsV2Request()
    {
      BucketName = bucket,
      Prefix = $"{key}/"
    });

    return result.S3Objects.Any(x => x.Key.StartsWith($"{key}/"));
  }

  /// <summary>
  /// Lists every object in the bucket, expands each key into all its ancestor folders, then filters
  /// those against key. With key '/a/' and objects 'a/b/c/d.txt' and 'a/e.txt', the folders are
  /// '/a/', '/a/b/' and '/a/b/c/'. TopDirectoryOnly drops '/a/b/c/' because 'b/c' contains '/', the
  /// length check drops '/a/', and the result is 'a/b'.
  /// </summary>
  internal static async Task<string[]> GetS3Directories(IAmazonS3 client, string bucket, string key, string path,
    string searchPattern, SearchOption searchOption)
  {
    string[]? result = null;

    List<string> folders = (await S3Util.FindObjectsWhere(client, bucket, o => true))
      .Select(o => "/" + o.Key)
      .ToList();

    folders = folders.SelectMany(GetFolders)
      .Distinct()
      .OrderBy(x => x)
      .ToList();

    folders.RemoveAll(k => !k.StartsWith(key));

    if (searchOption == SearchOption.TopDirectoryOnly)
      folders.RemoveAll(k => k[key.Length..].TrimEnd('/').Contains('/'));

    folders.RemoveAll(k => k.Length <= key.Length);

    // The pattern is matched case-sensitively, and only against the last folder name.
    if (searchPattern != "*")
    {
      string regEx = S3Util.WildcardToRegex(searchPattern);
      folders.RemoveAll(k => !System.Text.RegularExpressions.Regex.IsMatch(k.TrimEnd('/').Split('/').Last(), regEx));
    }

    result = folders.Select(k => k.Trim('/')).Distinct().ToArray();

    if (path.StartsWith("S3:", StringComparison.InvariantCultureIgnoreCase))
      result = result.Select(fn => "S3://" + bucket + "/" + fn).ToArray();

    if (!path.Contains('/'))
      result = result.Select(fn => fn.Replace('/', '\\')).ToArray();

    return result;
  }

  /// <summary>
  /// Yields every ancestor folder of a '/'-prefixed key, each wrapped in '/'. '/a/b/c.txt' is cut
  /// to '/a/b' and yields '/a/' then '/a/b/'; '/a/b/' yields the same two. A root-level file such
  /// as '/c.txt' yields nothing.
  /// </summary>
  internal static IEnumerable<string> GetFolders(string path)
  {
    if (!path.EndsWith("/"))
    {
      int i = path.LastIndexOf('/');
      path = path.Substring(0,i);
    }

    string[] parts = path.TrimEnd('/').Split('/').Where(x => x != "").ToArray();
    for (int i = 1; i <= parts.Length; i++)
    {
      string s = string.Join('/', parts.Take(i));
      yield return $"/{s}/";
    }
  }

  /// <summary>
  /// Returns the keys of file objects under key, excluding markers ending in '/'. The pattern is
  /// matched case-insensitively against the last key segment. With key 'a/', 'a/x.txt' passes at
  /// top level, while 'a/b/y.txt' passes only with AllDirectories because its remainder 'b/y.txt'
  /// contains '/'.
  /// </summary>
  internal static async Task<string[]> GetS3Files(IAmazonS3 client, string path, string bucket, string key,
    string searchPattern, SearchOption searchOption)
  {
    string[]? result = null;

    if (!string.IsNullOrWhiteSpace(key) && !key.EndsWith("/"))
      key += "/";

    string regEx = S3Util.WildcardToRegex(searchPattern);
    result = (await S3Util.FindObjectsWhere(client, bucket, candidate =>
    {
      if (candidate.Key.EndsWith("/"))
        return false;
      if (!candidate.Key.StartsWith(key))
        return false;
      if (!System.Text.RegularExpressions.Regex.IsMatch(candidate.Key.Split('/').Last(), regEx, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        return false;
      string sub = candidate.Key[key.Length..];
      if (searchOption == SearchOption.TopDirectoryOnly && sub.Contains("/"))
        return false;
      return true;
    })).Select(o => o.Key).ToArray();

    if (path.StartsWith("S3:", StringComparison.InvariantCultureIgnoreCase))
      result = result.Select(fn => "S3://" + bucket + "/" + fn).ToArray();

    if (!path.Contains('/'))
      result = result.Select(fn => fn.Replace('/', '\\')).ToArray();
    return result;
  }

  /// <summary>
  /// Pages through the whole bucket, resuming after the last key of each page, and keeps the latest
  /// LastModified in UTC among keys starting with key. The loop ends on an empty page; with no
  /// matching key, CreationTimeUtc stays DateTime.MinValue.
  /// </summary>
  internal static async Task<FsDirectoryInfo> GetS3DirectoryInfo(IAmazonS3 client, string path, string bucket, string key)
  {
    FsDirectoryInfo result = new()
    {
      FullName = path,
      CreationTimeUtc = DateTime.MinValue
    };

    string? startAfter = null;
    while (true)
    {
      ListObjectsV2Response response = await client.ListObjectsV2Async(new ListObjectsV2Request()
      {
        BucketName = bucket,
        StartAfter = startAfter
      });

      if (!response.S3Objects.Any())
        break;

      foreach (S3Object s3Object in response.S3Objects.Where(s3 => s3.Key.StartsWith(key)))
      {
        if (s3Object.LastModified.ToUniversalTime() > result.CreationTimeUtc)
          result.CreationTimeUtc = s3Object.LastModified.ToUniversalTime();
      }

      startAfter = response.S3Objects.Last().Key;
    }
    return result;
  }

  /// <summary>
  /// An empty location value is reported as us-east-1, the way S3 answers for that region. Any
  /// exception, including one from parsing the path, is caught here and turned into an empty
  /// string.
  /// </summary>
  internal static async Task<string> GetS3Region(IAmazonS3 client, string path)
  {
    string result;

    try
    {
      S3Util.ParseKey(path, out _, out string? bucket, out _);
      GetBucketLocationResponse location = await client.GetBucketLocationAsync(bucket);
      result = string.IsNullOrWhiteSpace(location.Location.Value) ? "us-east-1" : location.Location.Value;
    }
    catch
    {
      result = string.Empty;
    }

    return result;
  }

  /// <summary>
  /// Collects the bucket names from a single ListBuckets call, in the order the response lists
  /// them.
  /// </summary>
  internal static async Task<List<string>> GetS3Buckets(IAmazonS3 client)
  {
    List<string> result = [];

    result.AddRange(
      (await client.ListBucketsAsync())
      .Buckets.Select(b => b.BucketName)
    );

    return result;
  }

  #endregion
}
