using System;
using System.ComponentModel.Design.Serialization;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// Builds a double-null-terminated string list: each segment is followed by "\0", and one extra
    /// "\0" ends the list.
    /// </summary>
    public static class IntPtrExtension
    {
        /// <summary>
        /// This method is primary used to retrieve the contents of a Windows process security request object.
        /// When methods are executed on the process they are given a pointer to this object.  That pointer
        /// is passed to this method and this method will parse out the filenames for the security request.
        /// Note:  The pointer is to a char* (char pointer) which cannot be dereferenced in dotnet.  As such 
        /// we can only cast it to an Intptr object.  
        /// </summary>
        /// <param name="inputPtr"></param>
        /// <returns></returns>
        public static string ToDoubleNull(this IntPtr inputPtr)
        {
            // A null pointer gives an empty string, not "\0", so callers cannot rely on the
            // terminator being present.
            if (inputPtr == IntPtr.Zero) return string.Empty;

            StringBuilder stringBuilder = new StringBuilder();

            string tempString = null;
            long offsetPointerValue = inputPtr.ToInt64();
            do
            {
                IntPtr offsetPtr = new IntPtr(offsetPointerValue);
                // PtrToStringAuto reads up to the first null. The offset step below assumes
                // UTF-16, which is 2 bytes per char plus a 2-byte terminator.
                tempString = Marshal.PtrToStringAuto(offsetPtr);

                if (string.IsNullOrEmpty(tempString)) break;

                stringBuilder.Append(tempString + "\0");
                // For example, "ab" takes 4 bytes plus 2 for its null, so the next string starts 6
                // bytes further on. An empty string, meaning two nulls in a row, ends the loop.
                offsetPointerValue += (Encoding.Unicode.GetByteCount(tempString) + 2);

            } while (!string.IsNullOrEmpty(tempString));

            stringBuilder.Append("\0");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// This method is primary used to retrieve the contents of a Windows process security request object.
        /// When methods are executed on the process they are given a pointer to this object.  That pointer
        /// is passed to this method and this method will parse out the filenames for the security request.
        /// Note:  The pointer is to a char* (char pointer) which cannot be dereferenced in dotnet.  As such 
        /// we can only cast it to an Intptr object.  The strData parameter is the byte[] sent from the 
        /// windows service for parsing.
        /// </summary>
        /// <param name="inputPtr"></param>
        /// <param name="strData"></param>
        /// <returns></returns>
        public static string ToDoubleNull(this IntPtr inputPtr, byte[] strData)
        {
            if (inputPtr == IntPtr.Zero) return string.Empty;            

            StringBuilder stringBuilder = new StringBuilder();

            string tempString = null;            
            // Here the pointer value is treated as a byte offset into strData, not as a memory
            // address.
            long offsetPointerValue = inputPtr.ToInt64();
            
            do
            {
                // GetString decodes the whole remainder, embedded nulls included, so tempString
                // is cut at its first null to keep a single segment.
                tempString = System.Text.Encoding.Unicode.GetString(strData, (int)offsetPointerValue, (int)(strData.Length - offsetPointerValue));
                int nullIndex = tempString.IndexOf('\0');
                if (nullIndex >= 0) tempString = tempString.Substring(0, nullIndex);

                if (string.IsNullOrEmpty(tempString)) break;

                stringBuilder.Append(tempString + "\0");
                offsetPointerValue += (Encoding.Unicode.GetByteCount(tempString) + 2);

            } while (!string.IsNullOrEmpty(tempString));

            stringBuilder.Append("\0");

            return stringBuilder.ToString();
        }
    }
}
