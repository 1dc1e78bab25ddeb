using System.Collections.Generic;
using System.IO;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Builder;
using AsmResolver.PE.Win32Resources;
using AsmResolver.PE.Win32Resources.Icon;

namespace PelteTia.Processor.Util
{
    public static class IconUtil
    {
        /// <summary>
        /// Writes a resource-only library (the EmptyWin32Resource template) holding each .ico given
        /// as an icon group, numbered from 1.
        /// </summary>
        public static void CreateWin32ResourceDll(string destination, List<byte[]> icoFiles)
        {
            var image = PEImage.FromBytes(Resources.EmptyWin32Resource);
            var resource = new IconResource(IconType.Icon);
            ushort iconId = 1;
            for (var group = 0; group < icoFiles.Count; group++)
            {
                var iconGroup = new IconGroup((uint)group + 1, 0);
                var ico = icoFiles[group];
                var count = System.BitConverter.ToUInt16(ico, 4);
                for (var i = 0; i < count; i++)
                {
                    var at = 6 + 16 * i;
                    var size = System.BitConverter.ToInt32(ico, at + 8);
                    var offset = System.BitConverter.ToInt32(ico, at + 12);
                    iconGroup.Icons.Add(new IconEntry(iconId++, 0)
                    {
                        Width = ico[at],
                        Height = ico[at + 1],
                        ColorCount = ico[at + 2],
                        Reserved = ico[at + 3],
                        Planes = System.BitConverter.ToUInt16(ico, at + 4),
                        BitsPerPixel = System.BitConverter.ToUInt16(ico, at + 6),
                        PixelData = new DataSegment(ico.AsSpan(offset, size).ToArray())
                    });
                }

                resource.Groups.Add(iconGroup);
            }

            image.Resources ??= new ResourceDirectory(0u);
            resource.InsertIntoDirectory(image.Resources);
            image.ToPEFile(new TemplatedPEFileBuilder()).Write(destination);
        }
    }
}
