using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using garretec.cloud.io.Framework;

namespace garretec.cloud.io.Azure
{
	/// <summary>
	/// Presents a blob container as a folder tree: folders are key prefixes, and marker blobs stand
	/// in for empty folders.
	/// </summary>
	public class AzureDirectory : IAzureDirectory
	{
		#region Class Variables

		private readonly ILog _log;
		/// <summary>
		/// An empty folder exists only as a marker blob under this name. GetFiles hides these
		/// markers, and GetInfo reads the folder's creation time from one.
		/// </summary>
		private readonly string _crumbFile = ".folder";
		private AzureConfiguration _configuration;
		private AzureCredential _credential;
		private string _defaultContainer;

		#endregion

		#region Constructors

		public AzureDirectory(AzureCredential credential, AzureConfiguration configuration, ILog log = null)
		{
			this._credential = credential;
			this._configuration = configuration;
			this._log = log;
			this._defaultContainer = credential.DefaultContainer;
		}

		#endregion
		#region Interface Implementions
		public void Credentials(AzureCredential credential, AzureConfiguration configuration = null)
		{
			this._credential = credential;
			// A null configuration keeps the existing one; the default container always follows
			// the new credential.
			this._configuration = configuration ?? this._configuration;
			this._defaultContainer = credential.DefaultContainer;

		}
		public virtual void Download(string sourcePath, string destPath)
		{
			AzureUtil.Log(_log, "AzureDirectory.Download", true, sourcePath, destPath);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			// The destination root is created even when the source holds nothing.
			if (!Directory.Exists(destPath))
			{
				Directory.CreateDirectory(destPath);
			}

			foreach (var folder in GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
			{
				// Each source folder is rebased onto the destination by replacing the first
				// occurrence of the source prefix.
				var newFolder = folder.ReplaceFirstOccurrence(sourcePath, destPath);
				if (!Directory.Exists(newFolder))
					Directory.CreateDirectory(newFolder);
			}

			foreach (var file in GetFiles(sourcePath, "*", SearchOption.AllDirectories))
			{
				// Blob keys use "/", so they are switched to the local separator for the local file path.
				var newFilePath = file.ReplaceFirstOccurrence(sourcePath, destPath).Replace('/', Path.DirectorySeparatorChar);
				AzureFile.Download(file, newFilePath, true, _defaultContainer, _credential, _configuration);
			}

		}

		// explicitly creates a directory (mkdir for azure blobs)
		public virtual void CreateDirectory(string path)
		{
			AzureUtil.Log(_log, "AzureDirectory.CreateDirectory", false, path);
			AzureUtil.LogCreds(_log, _credential, _configuration);
			// azure has no directory concept we can create a file named blah/.folder to create the
			// blah directory

			path = CPath.Combine(path, _crumbFile);
			// The marker is an empty UTF-8 blob; only its key matters.
			AzureFile.WriteAllText(path, "", Encoding.UTF8, _defaultContainer, _credential, _configuration);
		}

		public void Delete(string path)
		{
			Delete(path, false);
		}

		public virtual void Delete(string path, bool recursive)
		{
			AzureUtil.Log(_log, "AzureDirectory.Delete", false, path,  recursive);
			AzureUtil.LogCreds(_log, _credential, _configuration);
			AzureUtil.ParseKey(path, out string protocol, out string container, out string keyPath);

			keyPath = AzureUtil.ToAzurePath(keyPath);
			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			// A path that names no container uses the credential's default container.
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			var client = new global::Azure.Storage.Blobs.BlobContainerClient(azureConnString, container);

			// The listing is lazy. Count() enumerates it once and the loop below enumerates it
			// again, so the blob service is listed twice.
			var blobs = client.GetBlobs(prefix: keyPath);

			// a non-recursive delete does nothing when more than one blob matches the prefix.
			if (!recursive && blobs.Count() > 1)
				return;

			foreach (var blob in blobs)
			{
				client.GetBlobClient(blob.Name).Delete();
			}
		}

		/// <summary>
		/// checks to see if a directory structure path exists
		/// </summary>
		public virtual bool Exists(string path)
		{

			// A null path does not exist, while an empty path means the root, which always exists.
			if (path == null)
			{
				return false;
			}

			if (path == string.Empty)
			{
				return true;
			}

			AzureUtil.Log(_log, "AzureDirectory.Exists", true, path);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			AzureUtil.ParseKey(path, out string protocol, out string container, out string keyPath);

			keyPath = AzureUtil.ToAzurePath(keyPath);

			// if asking for bucket root, just return true.
			if (string.IsNullOrEmpty(keyPath))
			{
				return true;
			}
			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			var results = new global::Azure.Storage.Blobs.BlobContainerClient(azureConnString, container).GetBlobs(prefix: keyPath);

			try
			{
				// The listing request only runs when Count() enumerates the results, so the try
				// has to wrap Count() and not GetBlobs().
				return results.Count() > 0;
			}
			catch (global::Azure.RequestFailedException ex) 
			{ 
				// A 400 from the service, such as for a rejected key or container name, is
				// reported as "does not exist"; any other failure still propagates.
				if (ex.Status == 400) return false;
				throw; 
			};
		}

		/// <summary>
		/// gets a list of the directories defined in this directory.
		/// </summary>
		public string[] GetDirectories(string path)
		{
			return GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
		}

		/// <summary>
		/// gets a list of the directories defined in this directory.
		/// </summary>
		public string[] GetDirectories(string path, string searchPattern)
		{
			return GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);
		}

		/// <summary>
		/// gets a list of the directories defined in this directory.
		/// </summary>
		public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
		{
			if (path == null)
			{
				return null;
			}

			AzureUtil.Log(_log, "AzureDirectory.GetDirectories", true, path, searchPattern, searchOption);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			AzureUtil.ParseKey(path, out string protocol, out string container, out string keyPath);

			string folderPrefixKey = AzureUtil.ToAzurePath(keyPath);
			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			var results = new global::Azure.Storage.Blobs.BlobContainerClient(azureConnString, container).GetBlobs(prefix: folderPrefixKey);

			if (results.Count() <= 0)
				return new string[0];

			var rs = new List<string>();
			foreach (var result in results)
			{
				var key = result.Name;
				// azure fakes folders since it has no concept of folders.  This returns "fake" folders
				// from the key names.

				if (key.Contains("/"))
				{
					// Only the folder part of the key is kept, including its trailing slash; for
					// example "a/b/c.txt" becomes "a/b/", and a key without "/" is a root file and is skipped.
					key = key.Substring(0, key.LastIndexOf("/") + 1);
				}
				else
					continue;
				// convert azure path to normal file system path
				key = AzureUtil.ToWinRelativePath(key);
				rs.Add(key);
			}

			// get path of folder on disk
			var pathOnDisk = AzureUtil.ToWinRelativePath(folderPrefixKey);

			// The prefix folder itself also matches the listing and must not appear among its own
			// children.
			rs = rs.Where(x => x != pathOnDisk).ToList();

			// azure keys aren't stored exactly the same as they are on disk.  This is done to create
			// implicit 'sub-folders' and 'folders'

			rs = AddImplicitSubfolders(pathOnDisk, rs);

			if (searchOption == SearchOption.TopDirectoryOnly)
			{
				// Depth is the separator count of the requested folder plus one, so only entries
				// one level below it survive. With an empty prefix the depth is 0.
				var depth = string.IsNullOrEmpty(pathOnDisk) ? 0 : pathOnDisk.Count(x => x == '\\') + 1;
				// we only want 'top level paths'
				rs = rs.Where(x => x.Count(y => y == '\\') == depth).ToList();
			}

			rs = AzureUtil.WildCardMatch(searchPattern, rs).ToList();

			// Results are mapped back into the same form as the caller's path.
			return rs.Select(x => AzureUtil.WinPathToAzurePath(x, path)).ToArray();
		}

		/// <summary>
		/// get a list of the files in azure.  This is done by finding keys with a prefix of what was passed in
		/// </summary>
		public string[] GetFiles(string path)
		{
			return GetFiles(path, "*", SearchOption.TopDirectoryOnly);
		}

		/// <summary>
		/// get a list of the files in azure.  This is done by finding keys with a prefix of what was passed in
		/// </summary>
		public string[] GetFiles(string path, string searchPattern)
		{
			return GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
		}

		/// <summary>
		/// get a list of the files in azure.  This is done by finding keys with a prefix of what was passed in
		/// </summary>
		public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
		{
			if (path == null)
			{
				return null;
			}

			AzureUtil.Log(_log, "AzureDirectory.GetFiles", true, path, searchPattern, searchOption);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			AzureUtil.ParseKey(path, out string protocol, out string container, out string keyPath);

			string folderPrefixKey = AzureUtil.ToAzurePath(keyPath);

			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			var results = new global::Azure.Storage.Blobs.BlobContainerClient(azureConnString, container).GetBlobs(prefix: folderPrefixKey);

			if (results.Count() <= 0)
				return new string[0];

			var rs = new List<string>();
			foreach (global::Azure.Storage.Blobs.Models.BlobItem result in results)
			{
				var key = result.Name;
				// convert azure path to normal file system path
				key = AzureUtil.ToWinRelativePath(key);
				rs.Add(key);
			}

			// get path of folder on disk
			var pathOnDisk = AzureUtil.ToWinRelativePath(folderPrefixKey);
			if (searchOption == SearchOption.TopDirectoryOnly)
			{
				var depth = string.IsNullOrEmpty(pathOnDisk) ? 0 : pathOnDisk.Count(x => x == '\\') + 1;
				// we only want 'top level paths'
				rs = rs.Where(x => x.Count(y => y == '\\') == depth).ToList();
			}

			// Markers are dropped after the depth filter, so a folder holding only its marker
			// lists no files.
			rs = rs.Where(x => !x.EndsWith(_crumbFile)).ToList();
			rs = AzureUtil.WildCardMatch(searchPattern, rs).ToList();

			return rs.Select(x => AzureUtil.WinPathToAzurePath(x, path)).ToArray();
		}

		// Azure has no real concept of file attributes
		public FileAttributes GetAttributes(string path)
		{
			throw new NotSupportedException();
		}

		public void SetAttributes(string path, FileAttributes fileAttributes)
		{
			throw new NotSupportedException();
		}

		public virtual FsDirectoryInfo GetInfo(string path)
		{
			AzureUtil.Log(_log, "AzureDirectory.GetInfo", true, path);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			AzureUtil.ParseKey(path, out string protocol, out string container, out string keyPath);
			keyPath = AzureUtil.ToAzurePath(keyPath);
			// ToAzurePath ends the key with "/", so Path.Combine adds no separator of its own and
			// the key holds "/" on every system; both forms are stripped when the name is built below.
			keyPath = Path.Combine(keyPath, _crumbFile);
			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			var client = new global::Azure.Storage.Blobs.BlobContainerClient(azureConnString, container).GetBlobClient(keyPath);

			// This throws when the folder has no marker blob, so folders implied only by file keys
			// have no info.
			var blobProps = client.GetProperties().Value;

			var name = AzureUtil.WinPathToAzurePath(AzureUtil.ToWinRelativePath(client.Name), path);
			name = name.Replace("/" + _crumbFile, "");
			name = name.Replace("\\" + _crumbFile, "");

			return new FsDirectoryInfo()
			{
				CreationTimeUtc = blobProps.CreatedOn.UtcDateTime,
				FullName = name
			};
		}

		public string GetRegion(string bucketName)
		{
			return string.Empty;
		}

		public List<string> GetBuckets(string initialPath)
		{
			AzureUtil.Log(_log, "AzureDirectory.GetBuckets", true, initialPath);
			AzureUtil.LogCreds(_log, _credential, _configuration);

			AzureUtil.ParseKey(initialPath, out string protocol, out string container, out string keyPath);
			var azureConnString = AzureUtil.BuildConnectionString(_credential, _configuration);
			container = string.IsNullOrEmpty(container) ? this._defaultContainer : container;
			// This lists every container the connection can see, not just the one named in
			// initialPath.
			return new global::Azure.Storage.Blobs.BlobServiceClient(azureConnString).GetBlobContainers(global::Azure.Storage.Blobs.Models.BlobContainerTraits.Metadata).Select(x => x.Name).ToList();
		}

		/// <summary>
		/// Gets a list of folders from the azure bucket.
		/// 
		/// Keys in azure are actually full paths on the file system with folders.  Since folders don't really exist on azure we
		/// have to do some tricks to get this working correctly.  This function looks for: subfolders (by parsing the collection of folders we get)
		/// and psuedo folders in azure where folders may only be represented by a presence of a file, and no delimeters in the key itself.
		/// </summary>
		private static List<string> AddImplicitSubfolders(string initialPath, List<string> folders)
		{
			var results = new List<string>();
			foreach (var folder in folders)
			{
				results.Add(folder);

				var subFolders = SubFolders(initialPath, folder);

				results.AddRange(subFolders);
			}

			// Many blobs share the same folders, so duplicates are removed; sorting keeps the
			// output stable.
			results = results.Distinct().OrderBy(x => x).ToList();
			return results;
		}

		private static List<string> SubFolders(string initialPath, string folder)
		{
			var subFolders = new List<string>();
			// This walks up parent folders until it reaches the requested folder,
			// case-insensitively. For example, with initialPath "a" and folder "a\b\c" on Windows,
			// it adds "a\b" and stops at "a". It returns nothing if the requested folder is never
			// reached before the root.
			// The folders are joined with '\', which only Windows reads as a separator.
			string Parent(string x) => OperatingSystem.IsWindows() ? Path.GetDirectoryName(x) : Path.GetDirectoryName(x.Replace('\\', '/'))?.Replace('/', '\\');
			var thisFolder = Parent(folder);
			while (!string.IsNullOrEmpty(thisFolder))
			{
				if (initialPath.Equals(thisFolder, StringComparison.OrdinalIgnoreCase))
					break;

				subFolders.Add(thisFolder);
				thisFolder = Parent(thisFolder);
			}

			return subFolders;
		}

		#endregion
	}
}
