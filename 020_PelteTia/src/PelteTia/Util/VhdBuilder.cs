using System;
using System.IO;

namespace PelteTia.Util
{
    /// <summary>
    /// Writes files and folders into the package disk while it is mounted (the paths given are
    /// paths under its mount point), and unmounts the disk when disposed.
    /// </summary>
    public class VhdBuilder : IDisposable
    {
        public VhdBuilder(string vhdPath)
        {
            VhdPath = vhdPath;
        }

        public string VhdPath { get; }

        public void AddFile(byte[] data, string path)
        {
            path = ToDiskPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public void AddFile(Stream data, string path)
        {
            path = ToDiskPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                data.CopyTo(file);
            }
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(ToDiskPath(path));
        }

        public void CopyFile(string sourcePath, string path, bool overwrite)
        {
            path = ToDiskPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(sourcePath, path, overwrite);
        }

        public void Dispose()
        {
            VhdUtil.UnMountVhd(VhdPath);
        }

        // The package paths are joined with backslashes; elsewhere than on Windows they are
        // separators all the same.
        private static string ToDiskPath(string path)
        {
            return OperatingSystem.IsWindows() ? path : path.Replace('\\', '/');
        }
    }
}
