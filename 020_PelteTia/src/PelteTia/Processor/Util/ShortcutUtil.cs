using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelteTia.Processor.Util
{
    /// <summary>
    /// Writes Windows shortcut (.lnk) files in the shell link format: a header, the target as a
    /// local path, then the working folder, arguments and icon location as Unicode strings.
    /// </summary>
    public static class ShortcutUtil
    {
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        [Flags]
        private enum LinkFlags : uint
        {
            HasLinkInfo = 0x2,
            HasWorkingDir = 0x10,
            HasArguments = 0x20,
            HasIconLocation = 0x40,
            IsUnicode = 0x80
        }

        /// <summary>
        /// Writes a shortcut at lnkPath to rootFolder\fileName.
        /// </summary>
        public static void CreateShortcut(string lnkPath, string workingDirectory, string rootFolder, string fileName,
            string arguments, string iconLocation, int iconIndex)
        {
            var target = string.IsNullOrEmpty(rootFolder) ? fileName : rootFolder.TrimEnd('\\') + "\\" + fileName;
            var flags = LinkFlags.HasLinkInfo | LinkFlags.IsUnicode;
            var strings = new List<string>();
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                flags |= LinkFlags.HasWorkingDir;
                strings.Add(workingDirectory);
            }

            if (!string.IsNullOrEmpty(arguments))
            {
                flags |= LinkFlags.HasArguments;
                strings.Add(arguments);
            }

            if (!string.IsNullOrEmpty(iconLocation))
            {
                flags |= LinkFlags.HasIconLocation;
                strings.Add(iconLocation);
            }

            using (var writer = new BinaryWriter(File.Create(lnkPath)))
            {
                // Header.
                writer.Write(0x4C);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write((uint)flags);
                writer.Write(0x80u); // FILE_ATTRIBUTE_NORMAL
                writer.Write(new byte[24]); // creation, access and write times
                writer.Write(0u); // file size
                writer.Write(iconIndex);
                writer.Write(1); // SW_SHOWNORMAL
                writer.Write((ushort)0); // hotkey
                writer.Write(new byte[10]); // reserved

                // Link info: a fixed volume and the target as its local base path.
                var basePath = Encoding.Default.GetBytes(target + "\0");
                const int headerSize = 0x1C;
                const int volumeIdSize = 0x11;
                var localBasePathOffset = headerSize + volumeIdSize;
                var suffixOffset = localBasePathOffset + basePath.Length;
                writer.Write(suffixOffset + 1); // size
                writer.Write(headerSize);
                writer.Write(1); // VolumeIDAndLocalBasePath
                writer.Write(headerSize); // volume id offset
                writer.Write(localBasePathOffset);
                writer.Write(0); // no network link
                writer.Write(suffixOffset);
                writer.Write(volumeIdSize);
                writer.Write(3); // DRIVE_FIXED
                writer.Write(0); // serial number
                writer.Write(0x10); // label offset
                writer.Write((byte)0); // empty label
                writer.Write(basePath);
                writer.Write((byte)0); // empty path suffix

                foreach (var text in strings)
                {
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }

                writer.Write(0); // terminal block
            }
        }
    }
}
