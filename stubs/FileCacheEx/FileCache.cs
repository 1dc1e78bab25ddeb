// Stand-in for FileCacheEx, which no registry serves: the FileCache package's cache, storing each
// item as a FileCachePayloadProto (042) because .NET 10 has no BinaryFormatter, plus the
// GetBytes and Remove(key, bool) that callers use.
extern alias FileCachePackage;

using System.IO;
using System.Runtime.Serialization;
using FileCacheEx.Protos;
using FileCacheEx.Protos.Adapter;
using Google.Protobuf;
using Package = FileCachePackage::System.Runtime.Caching;

namespace System.Runtime.Caching
{
    public class FileCache : Package.FileCache
    {
        public FileCache(string cacheRoot, bool calculateCacheSize, TimeSpan cleanInterval)
            : base(cacheRoot, calculateCacheSize, cleanInterval)
        {
            var basic = CacheManager;
            CacheManager = new ProtobufFileCacheManager
            {
                CacheDir = basic.CacheDir,
                CacheSubFolder = basic.CacheSubFolder,
                PolicySubFolder = basic.PolicySubFolder,
                Binder = basic.Binder,
                AccessTimeout = basic.AccessTimeout
            };
        }

        /// <summary>
        /// count bytes of a cached byte array from offset on (fewer where the item ends first), or
        /// null when the key holds no byte array.
        /// </summary>
        public byte[] GetBytes(string key, long offset, int count)
        {
            if (Get(key) is not byte[] item || offset >= item.Length)
            {
                return null;
            }

            var slice = new byte[Math.Min(count, item.Length - offset)];
            Array.Copy(item, offset, slice, 0, slice.Length);
            return slice;
        }

        /// <summary>
        /// Removes an item; with updateCacheSize false its files are deleted without counting
        /// the freed bytes off CurrentCacheSize.
        /// </summary>
        public object Remove(string key, bool updateCacheSize)
        {
            if (updateCacheSize)
            {
                return Remove(key);
            }

            var value = Get(key);
            CacheManager.DeleteFile(key);
            return value;
        }
    }

    /// <summary>
    /// The package's file layout and policy files, with payloads written and read as protobuf.
    /// </summary>
    public class ProtobufFileCacheManager : Package.BasicFileCacheManager
    {
        public override long WriteFile(Package.FileCache.PayloadMode mode, string key, Package.FileCachePayload data,
            string regionName = null, bool policyUpdateOnly = false)
        {
            if (policyUpdateOnly || mode != Package.FileCache.PayloadMode.Serializable)
            {
                return base.WriteFile(mode, key, data, regionName, policyUpdateOnly);
            }

            var path = GetCachePath(key, regionName);
            var oldSize = File.Exists(path) ? new FileInfo(path).Length : 0;
            using (var stream = GetStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new FileCachePayloadAdapter(data).ToProto().WriteTo(stream);
            }

            return new FileInfo(path).Length - oldSize + base.WriteFile(mode, key, data, regionName, true);
        }

        protected override object Deserialize(string fileName, SerializationBinder objectBinder = null)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            using var stream = GetStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new FileCachePayloadAdapter(FileCachePayloadProto.Parser.ParseFrom(stream)).Original.Payload;
        }
    }
}
