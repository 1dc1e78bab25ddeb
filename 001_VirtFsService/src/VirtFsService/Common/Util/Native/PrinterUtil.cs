// The cap reader's PrinterUtil.GetProcessorDirectory, which VirtFsService's Util.Native.PrinterUtil
// hands on to: the print processor folder comes from the Windows print spooler (winspool.drv), Windows only.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Common.Util.Native;

public static class PrinterUtil
{
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool GetPrintProcessorDirectory(IntPtr pName, string pEnv, int Level, [Out] StringBuilder outPath, int bufferSize, ref int Length);

    /// <summary>
    /// The buffer holds 1048 characters. A longer path makes the call fail, and that failure is
    /// raised as a Win32Exception.
    /// </summary>
    public static string GetProcessorDirectory(string environment)
    {
        int bytes = 0;
        StringBuilder sb = new StringBuilder(1048);
        if (!GetPrintProcessorDirectory(IntPtr.Zero, environment, 1, sb, 1048, ref bytes))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return sb.ToString();
    }
}
