/*
 * Asks the Windows spooler for the local printer driver folder of a given environment, returning
 * the path or an empty string on failure.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using log4net;

namespace PelteTia.Processor.Util
{
    class PrinterUtil
    {
        /// <summary>
        /// Spooler environment names; pass one to GetDriverDirectory to choose the 32-bit or 64-bit
        /// driver folder.
        /// </summary>
        public static string Environment32 = "Windows NT x86";

        public static string Environment64 = "Windows x64";

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinterDriverDirectory(IntPtr pName,
                                                            string environment,
                                                             Int32 Level,
                                                            [Out] StringBuilder outPath,
                                                             Int32 bufferSize,
                                                            ref Int32 Bytes);

        public static string GetDriverDirectory(string environment)
        {
            int nSize = 0;
            StringBuilder result = new StringBuilder(4096);

            // A null server pointer targets the local machine, and level 1 is the only level this
            // call accepts.
            Boolean bSuccess = GetPrinterDriverDirectory(IntPtr.Zero, environment, 1, result, 4096, ref nSize);

            // Callers see failure only as an empty string, never as a path.
            if (!bSuccess)
            {
                return string.Empty;
            }

            return result.ToString();
        }
    }
}
