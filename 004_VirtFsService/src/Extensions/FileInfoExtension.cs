/*
 * Reports whether a file has zero length using a new FileInfo for the same path, so size is read
 * fresh; any exception returns false and is passed out.
 */
using System;
using System.IO;
using log4net;

namespace VirtFsService.Extensions
{
    public static class FileInfoExtension
    {
        public static bool IsEmpty(this FileInfo f, out Exception exception)
        {
            try
            {
                exception = null;
                FileInfo _f = new FileInfo(f.FullName);
                if (_f.Length == 0)
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                exception = e;
                return false;
            }

            return false;
        }
    }
}
