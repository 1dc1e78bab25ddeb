using System.IO;

namespace PelteTia.Util
{
    public static class FileNameUtil
    {
        /// <summary>
        /// Replaces each character that is invalid in a file name with "_".
        /// </summary>
        public static string GetSafeFilename(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
