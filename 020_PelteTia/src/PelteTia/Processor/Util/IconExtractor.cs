using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Icon;

namespace PelteTia.Processor.Util
{
    /// <summary>
    /// Reads the icons of an .ico file or of the icon groups of a program or library (PE file), each
    /// as the bytes of an .ico file.
    /// </summary>
    public static class IconExtractor
    {
        private static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The icons the file holds (an .ico file by its content, else a PE file); none when it is
        /// missing or holds no icon.
        /// </summary>
        public static List<byte[]> ExtractIcons(string path)
        {
            var icons = new List<byte[]>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Logger.Debug($"No icon file at: {path}.");
                return icons;
            }

            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > 6 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0)
            {
                icons.Add(bytes);
                return icons;
            }

            try
            {
                var image = PEImage.FromBytes(bytes);
                if (image.Resources == null)
                {
                    return icons;
                }

                foreach (var group in IconResource.FromDirectory(image.Resources, IconType.Icon).Groups)
                {
                    icons.Add(ToIcoFile(group.Icons.Select(i => (i, i.PixelData?.WriteIntoArray() ?? Array.Empty<byte>())).ToList()));
                }
            }
            catch (BadImageFormatException ex)
            {
                Logger.Warn($"Not an icon or program file: {path}. {ex.Message}");
            }

            return icons;
        }

        /// <summary>
        /// The first icon of the file as .ico bytes, or null when it holds none.
        /// </summary>
        public static byte[] ExtractIconAsBytes(string path)
        {
            return ExtractIcons(path).FirstOrDefault();
        }

        private static byte[] ToIcoFile(List<(IconEntry Entry, byte[] Data)> images)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)images.Count);
                var offset = 6 + 16 * images.Count;
                foreach (var (entry, data) in images)
                {
                    writer.Write(entry.Width);
                    writer.Write(entry.Height);
                    writer.Write(entry.ColorCount);
                    writer.Write(entry.Reserved);
                    writer.Write(entry.Planes);
                    writer.Write(entry.BitsPerPixel);
                    writer.Write(data.Length);
                    writer.Write(offset);
                    offset += data.Length;
                }

                images.ForEach(i => writer.Write(i.Data));
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
