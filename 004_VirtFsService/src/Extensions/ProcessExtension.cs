/*
 * Adds a Process extension that asks the Win32 QueryFullProcessImageName function for the full
 * executable path, using flags 0 for the Win32 path form and a StringBuilder whose capacity comes
 * from the buffer argument, 1024 by default. A true result returns the builder's text, and false
 * yields null.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace VirtFsService.Extensions
{    
    public static class ProcessExtension
    {
        [DllImport("Kernel32.dll", EntryPoint = "QueryFullProcessImageName")]
        private static extern bool QueryFullProcessImageName([In]IntPtr hProcess, [In]uint dwFlags, [Out]StringBuilder lpExeName, [In, Out]ref uint lpdwSize);

        public static string GetMainModuleFileName(this System.Diagnostics.Process process, int buffer = 1024)
        {
            var fileNameBuilder = new StringBuilder(buffer);
            uint bufferLength = (uint)fileNameBuilder.Capacity + 1;
            return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferLength) ?
                fileNameBuilder.ToString() :
                null;
        }
    }
}
