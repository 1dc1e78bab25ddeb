/*
 * Reads and writes text through ordinary files or, for paths starting with mem:, through named
 * memory-mapped files shared between processes. Each map is guarded by a named mutex derived from
 * its name, so a writer and a reader in different processes do not overlap. Maps this process
 * writes are kept open in a static dictionary, because a named map disappears once its last handle
 * closes.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace garretec.cloud.io.Program
{
    internal static class MemFile
    {
        static readonly string MemPathToken = "mem:";

        // Maps written through WriteAllTextTo stay open here so readers can still find them.
        static readonly Dictionary<string, MemoryMappedFile> KeptMaps = new Dictionary<string, MemoryMappedFile>();

        public static void WriteAllTextTo(string path, string content)
        {
            // The prefix match ignores case, so MEM:creds and mem:creds both name the map creds.
            if (!(path.StartsWith(MemPathToken, System.StringComparison.OrdinalIgnoreCase)))
            {
                File.WriteAllText(path, content); return;
            }

            string name = path.Substring(MemPathToken.Length);
            lock (KeptMaps)
            {
                // The previous map of the same name is disposed first, since CreateNew fails while
                // one with that name still exists.
                if (KeptMaps.TryGetValue(name, out var old)) old.Dispose();
                KeptMaps[name] = WriteAllText(name, content);
            }
        }

        public static string ReadAllTextFrom(string path)
        {
            if (!(path.StartsWith(MemPathToken, System.StringComparison.OrdinalIgnoreCase)))
            {
                return File.ReadAllText(path);
            }

            return ReadAllText(path.Substring(MemPathToken.Length));
        }

        public static MemoryMappedFile WriteAllText(string name, string content)
        {
            Mutex mutex = null;
            try
            {
                // The mutex name is the map name plus the suffix mutex, so creds gives credsmutex;
                // writer and reader must build it the same way.
                if (!Mutex.TryOpenExisting(name + "mutex", out mutex))
                {
                    mutex = new Mutex(false, name + "mutex", out bool createdNew);
                }

                mutex.WaitOne();

                // Capacity is the UTF-8 byte count, matching StreamWriter's default encoding, so
                // the text fits exactly.
                var mmf = MemoryMappedFile.CreateNew(name, Encoding.UTF8.GetByteCount(content));

                using (var stream = mmf.CreateViewStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(content);
                }

                return mmf;
            }
            finally
            {
                mutex?.ReleaseMutex();
            }
        }

        public static string ReadAllText(string name)
        {
            Mutex mutex = null;
            try
            {
                if (!Mutex.TryOpenExisting(name + "mutex", out mutex))
                {
                    mutex = new Mutex(false, name + "mutex", out bool createdNew);
                }

                mutex.WaitOne();

                using (var mmf = MemoryMappedFile.OpenExisting(name))
                using (var stream = mmf.CreateViewStream())
                using (var reader = new StreamReader(stream))
                {
                    // The view can be longer than the text written, and the extra bytes read back
                    // as NUL characters, so they are trimmed.
                    return reader.ReadToEnd().TrimEnd(new char[] { '\0' });
                }
            }
            finally
            {
                mutex?.ReleaseMutex();
            }
        }
    }
}
