using System;
using System.Runtime.InteropServices;

namespace VirtFsService.Util
{
    public static partial class ProcessUtil
    {
        /// <summary>
        /// Tokens of other processes (kernel32/advapi32: Windows-only).
        /// </summary>
        public static class ProcessAsUser
        {
            private const uint PROCESS_QUERY_INFORMATION = 0x0400;
            private const uint TOKEN_DUPLICATE = 0x0002;
            private const uint TOKEN_ALL_ACCESS = 0xF01FF;
            private const int SecurityImpersonation = 2;
            private const int TokenPrimary = 1;

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes,
                int impersonationLevel, int tokenType, out IntPtr newToken);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            /// <summary>
            /// A primary token copied from the process's token, which the caller closes; IntPtr.Zero
            /// when the process or its token can't be opened.
            /// </summary>
            public static IntPtr GetPrimaryToken(int processId)
            {
                var process = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
                if (process == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                try
                {
                    if (!OpenProcessToken(process, TOKEN_DUPLICATE, out var token))
                    {
                        return IntPtr.Zero;
                    }
                    try
                    {
                        return DuplicateTokenEx(token, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary)
                            ? primary
                            : IntPtr.Zero;
                    }
                    finally
                    {
                        CloseHandle(token);
                    }
                }
                finally
                {
                    CloseHandle(process);
                }
            }
        }
    }
}
