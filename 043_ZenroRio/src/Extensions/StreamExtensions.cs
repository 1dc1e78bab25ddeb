/*
 * Copies what remains of a stream into a new byte array, reading in chunks of bufferSize.
 */
namespace ZenroRio.Extensions {
    using System.IO;

    public static class StreamExtensions {
        public static byte[] ReadEntireStream(this Stream input, int bufferSize = 16384) {
            var buffer = new byte[bufferSize];

            using (var ms = new MemoryStream()) {
                int read;
                // Copying stops when Read returns 0, which marks the end of the stream.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }
    }
}
