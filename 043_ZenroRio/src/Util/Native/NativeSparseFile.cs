/*
 * Creates a sparse file of a given size on Windows through kernel32 calls. It opens the file for
 * exclusive write, marks it sparse, moves the file pointer to the target size and sets the end of
 * file there. The file then reports the full length without space being allocated for unwritten
 * ranges.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenroRio.Util.Native;

internal class NativeSparseFile
{
    /// <summary>
    /// Control code for marking a file sparse, passed to DeviceIoControl with no input or output
    /// buffer.
    /// </summary>
    private const int FSCTL_SET_SPARSE = 0x000900C4;

    // --- Native Imports ---
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize,
        out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEndOfFile(SafeFileHandle hFile);

    // --- Main Method ---
    public static void CreateSparseFile(string path, long size)
    {
        // 1. Create the file
        using var handle = CreateFile(path,
            0x40000000, // GENERIC_WRITE
            0,          // No Share (Exclusive access while we configure it)
            IntPtr.Zero,
            2,          // CREATE_ALWAYS
            0x80,       // FILE_ATTRIBUTE_NORMAL
            IntPtr.Zero);

        // CREATE_ALWAYS replaces any existing file at the path. A failed open returns an invalid
        // handle, and SetLastError on the import lets the Win32 error be read here.
        if (handle.IsInvalid)
        {
            throw new IOException("CreateFile failed", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }

        // 2. Set Sparse Flag
        // This step is crucial and cannot be skipped.
        if (!DeviceIoControl(handle, FSCTL_SET_SPARSE, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
        {
            throw new IOException("Failed to mark file as sparse", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }

        // 3. Seek to target size
        if (!SetFilePointerEx(handle, size, out _, 0)) // 0 = FILE_BEGIN
        {
            // The size is an absolute offset from the start of the file, so a size of 1073741824
            // leaves the pointer at 1 GiB.
            throw new IOException("Seek failed", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }

        // 4. Commit size
        // SetEndOfFile is more efficient than WriteFile for sparse files.
        if (!SetEndOfFile(handle))
        {
            // The end of file is set at the current pointer. The handle is disposed when the
            // method exits, including when any of the throws above fires.
            throw new IOException("SetEndOfFile failed", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }
    }
}
