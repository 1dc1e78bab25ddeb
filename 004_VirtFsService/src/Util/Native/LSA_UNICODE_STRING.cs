/*
 * Mirrors the native counted Unicode string: Length and MaximumLength are byte counts and Buffer
 * points to unmanaged UTF-16 text. SetTo allocates the buffer with StringToHGlobalUni, and Clean
 * releases it and zeroes the fields; "abc" gives Length 6 and MaximumLength 8.
 */
using System;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;

        public IntPtr Buffer;

        public void SetTo(string str)
        {
            Buffer = Marshal.StringToHGlobalUni(str);
            Length = (ushort)(str.Length * 2);
            MaximumLength = (ushort)(Length + 2);
        }

        public override string ToString()
        {
            return Marshal.PtrToStringUni(Buffer, Length / 2);
        }

        public void Clean()
        {
            if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer);
            Buffer = IntPtr.Zero;
            Length = 0;
            MaximumLength = 0;
        }
    }
}
