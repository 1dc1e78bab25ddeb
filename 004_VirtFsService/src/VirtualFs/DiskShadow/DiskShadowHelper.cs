namespace VirtFsService.VirtualFs.DiskShadow
{
    using PInvoke;
    using System.Security.Cryptography;
    using System.Text;
    using VirtFsService.Extensions;

    /// <summary>
    /// Contains disk shadow related utility functions.
    /// </summary>
    public static class DiskShadowHelper
    {
        /// <summary>
        /// Calculates the hash of a remote path.
        /// </summary>
        /// <param name="remotePath">The remote path.</param>
        /// <returns>The calculated hash value.</returns>
        public static string CalculateHash(string remotePath)
        {
            using MD5 md5 = MD5.Create();
            // This gives 32 uppercase hex characters. The same remote path always gives the same
            // value, since UTF-8 bytes are hashed.
            return md5.ComputeHash(Encoding.UTF8.GetBytes(remotePath)).ToHex(uppercase: true);
        }
    }
}
