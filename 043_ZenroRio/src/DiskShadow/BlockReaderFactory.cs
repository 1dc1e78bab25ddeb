using System;
using System.Reflection;
using log4net;

namespace ZenroRio.DiskShadow;

public static class BlockReaderFactory
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Picks a block reader by file extension: VirtualDiskBlockReader in general, FaOneBlockReader
    /// for .fa1 paths.
    /// </summary>
    public static void InitializeShadowBlockReader(IDiskShadow shadow)
    {
        //We need to determine the disk type to select the appropriate block reader.
        //For right now, we'll assume any disk with a .fa1 extension is an FA1 disk.
        //Any other disk type will default to a virtual disk block reader.

        if (!shadow.RemotePath.EndsWith(".fa1", StringComparison.OrdinalIgnoreCase))
        {
            shadow.BlockReader = new VirtualDiskBlockReader(shadow);

            return;
        }

        //We need to create a IO request shadow for the fa1 disk here to read the block dictionary.
        Logger.Debug("Detected FA1 mode for remote path: " + shadow.RemotePath + ".");
        shadow.FaOneMode = true;

        // Takes off ".fa1" (4 characters) and adds ".exe". For example, app.fa1 becomes app.exe.
        // The dictionary is read from that companion file.
        var exeFilePath = shadow.RemotePath[..^4] + ".exe";
        var ioReq = shadow.CreateFor(exeFilePath, true);
        ioReq.BlockReader = new VirtualDiskBlockReader(ioReq);
        ioReq.FaOneMode = true;
        // The dictionary must be built before FaOneBlockReader is created. This throws if the
        // footer or dictionary can't be read.
        shadow.BlockDictionary = new BlockDictionary(ioReq);
        shadow.BlockReader = new FaOneBlockReader(shadow);
    }
}
