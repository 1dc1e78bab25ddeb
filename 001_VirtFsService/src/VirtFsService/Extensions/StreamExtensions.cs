using System.IO;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// Used to read streams from an Http Response
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the entire stream.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="bufferSize">Size of the buffer.</param>
        /// <returns></returns>
        public static byte[] ReadEntireStream(this Stream input, int bufferSize = 16 * 1024)
        {
            // The buffer is reused for every read. Read returning 0 marks end of stream, and a
            // short read is still copied correctly because only bytesRead bytes are written.
            var buffer = new byte[bufferSize];

            using (var ms = new MemoryStream())
            {
                int bytesRead;

                // The stream is read from its current position, and it is not disposed here.
                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, bytesRead);
                }

                return ms.ToArray();
            }
        }        
    }
}
