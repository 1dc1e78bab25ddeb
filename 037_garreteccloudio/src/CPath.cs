/*
 * Static entry point that classifies a path as S3, Azure, Google or local and forwards each path
 * operation to the matching provider. Route tests the S3, Azure and Google predicates in that
 * order and falls back to the Windows implementation for anything they reject. The four path
 * objects are built once in the static constructor and shared by every call. IsCloud uses the same
 * three predicates, so it agrees with Route on what counts as cloud.
 */
using garretec.cloud.io.Azure;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io
{
    public static class CPath
    {
        private static readonly IAzurePath AzurePath;
        private static readonly IS3Path S3Path;
        private static readonly IGooglePath GooglePath;
        private static readonly IWinPath WinPath;

        static CPath()
        {
            S3Path = new S3Path();
            AzurePath = new AzurePath();
            GooglePath = new GooglePath();
            WinPath = new WinPath();
        }

        public static bool IsCloud(string path)
        {
            return S3Util.IsS3(path) || AzureUtil.IsAzure(path) || GoogleUtil.IsGoogle(path);
        }

        public static bool IsS3(string path)
        {
            return S3Util.IsS3(path);
        }

        public static bool IsAzure(string path)
        {
            return AzureUtil.IsAzure(path);
        }

        public static bool IsGoogle(string path)
        {
            return GoogleUtil.IsGoogle(path);
        }

        public static string GetDirectoryName(string path)
        {
            return Route(path).GetDirectoryName(path);
        }

        public static string GetFileName(string path)
        {
            return Route(path).GetFileName(path);
        }

        public static string Combine(string path1, string path2)
        {
            // Only path1 picks the provider; path2 is passed through without being classified.
            return Route(path1).Combine(path1, path2);
        }

        public static FileSystemCategory Category(string path)
        {
            return Route(path).Category(path);
        }

        public static void Parse(string path, out string cloud, out string bucket, out string key)
        {
            Route(path).Parse(path, out cloud, out bucket, out key);
        }

        /// <summary>
        /// The first predicate that matches wins, so a path recognized by more than one is handled
        /// by the earliest in this chain.
        /// </summary>
        private static IPath Route(string path)
        {
            if (S3Util.IsS3(path))
                return S3Path;
            else if (AzureUtil.IsAzure(path))
                return AzurePath;
            else if (GoogleUtil.IsGoogle(path))
                return GooglePath;
            else
                return WinPath;
        }
    }
}
