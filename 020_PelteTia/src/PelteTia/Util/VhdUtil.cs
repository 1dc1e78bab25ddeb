using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using DiscUtils.Vhd;
using DiscUtils;
using System;
using System.Diagnostics;
using System.IO;

namespace PelteTia.Util
{
    /// <summary>
    /// A helper class for working with VHD files.
    /// </summary>
    public static class VhdUtil
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates a new VHD file with the specified name and size.
        /// </summary>
        /// <param name="volumeName">The name of the volume.</param>
        /// <param name="diskPath">The path to save the VHD file.</param>
        /// <param name="diskSizeMB">The size of the disk in megabytes.</param>
        /// <remarks>
        /// This method is an alternative implementation to the <see cref="CreateVhdAlt"/> method.
        /// It is a managed code implementation that does not require any external dependencies.
        /// </remarks>
        /// <seealso cref="CreateVhdAlt"/>
        public static void CreateVhd(string volumeName, string diskPath, long diskSizeMB)
        {
            // File.Create overwrites any existing file at diskPath. Ownership.None leaves the
            // stream owned by this using block, so the file is closed here and not by the disk
            // object.
            using (Stream stream = File.Create(diskPath))
            {
                // Megabytes to bytes; 10 MB gives 10 * 1024 * 1024 = 10485760 bytes.
                var diskSizeBytes = diskSizeMB * 1024 * 1024;
                var vhdx = Disk.InitializeDynamic(stream, Ownership.None, diskSizeBytes);
                var partitionTable = GuidPartitionTable.Initialize(vhdx);
                var volumeManager = new VolumeManager(vhdx);
                var numOfSectors = diskSizeBytes / vhdx.SectorSize;
                var startBlock = (long)1024 * 1024 / vhdx.SectorSize;

                var partitionIndex =
                    partitionTable.Create(
                        startBlock, // 1MB alignment
                        numOfSectors - startBlock,
                        GuidPartitionTypes.WindowsBasicData,
                        attributes: 0x0800000000000000L,
                        name: volumeName.Length > 32 ? volumeName.Substring(0, 32) : volumeName
                    );

                // The empty block only formats and disposes the file system, so NTFS is written to
                // the partition before the stream closes.
                using (var fs = NtfsFileSystem.Format(volumeManager.GetLogicalVolumes()[partitionIndex], volumeName))
                {
                }
            }
        }

        /// <summary>
        /// Creates a new VHD file with the specified name and size using the `vhd.exe` utility.
        /// </summary>
        /// <param name="volumeName">The name of the volume.</param>
        /// <param name="diskPath">The path to save the VHD file.</param>
        /// <param name="diskSizeMB">The size of the disk in megabytes.</param>
        public static bool CreateVhdAlt(string volumeName, string diskPath, long diskSizeMB)
        {
            // Get the path to the executable
            var vhdagentPath = GetVhdExePath();
            // Quoting happens before the command line is built, so the logged path shows the same
            // quotes the tool receives.
            diskPath = QuotePath(diskPath);
            // Path.Combine throws if the "temp" variable is unset, because GetEnvironmentVariable
            // then returns null.
            var logPath = Path.Combine(OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("temp") : Path.GetTempPath(), "ProfileUnity");

            Directory.CreateDirectory(logPath);
            logPath = QuotePath(logPath);

            // vhd.exe does not like volume names longer than 32 characters
            // We truncate the volume name if it is longer than 32 characters
            if (volumeName.Length > 32)
            {
                Logger.Debug($"Volume name: {volumeName} is greater than 32 characters. Truncating it.");

                // Keeps the first 32 characters; a 40-character name loses its last 8.
                volumeName = volumeName.Substring(0, 32);

                Logger.Debug($"Final volume name: {volumeName}.");
            }

            // Keep the volume name a single argument
            volumeName = QuotePath(volumeName.Replace("\"", string.Empty));

            // Create the process
            var createVhdProcess =
                Process.Start(
                    vhdagentPath,
                    $"/c /p {diskPath} /s {diskSizeMB}M /label {volumeName} /log {logPath}");
            createVhdProcess.EnableRaisingEvents = true;
            Logger.Debug($"Disk path: {diskPath}. Log path: {logPath}. Launching vhd.exe process.");

            // Wait for the process to finish creating the VHD
            createVhdProcess.WaitForExit();
            // ExitCode is only readable after the process has exited, so this must stay after
            // WaitForExit.
            Logger.Debug($"VHD.exe exit code: {createVhdProcess.ExitCode}.");


            // Return true if the process exited with code 0
            return createVhdProcess.ExitCode == 0;
        }

        /// <summary>
        /// Mounts a VHD file to a mount point using the vhd.exe utility.
        /// </summary>
        /// <param name="vhdPath">The path to the VHD file.</param>
        /// <param name="mountPoint">The path to the mount point.</param>
        public static bool MountVhd(string vhdPath, string mountPoint)
        {
            Logger.Debug($"Mounting VHD: {vhdPath} to mount point: {mountPoint}.");

            // Check if the mount point exists and create it if it does not
            Directory.CreateDirectory(mountPoint);

            // Get the path to the vhd.exe sample agent
            var vhdagentPath = GetVhdExePath();

            // Get the path to the log directory
            var logPath = QuotePath(GetLogPath());

            // Fix paths with spaces in them
            vhdPath = QuotePath(vhdPath);
            mountPoint = QuotePath(mountPoint);

            // Create the process to mount the VHD
            var createVhdProcess = Process.Start(vhdagentPath, $"/p {vhdPath} /m {mountPoint} /log {logPath}");
            // Blocks with no timeout until the tool exits, so the caller can use the mount point
            // as soon as this returns true.
            createVhdProcess.WaitForExit();
            Logger.Debug($"VHD mount exit code: {createVhdProcess.ExitCode}.");

            // Return true if the process exited with code 0
            return createVhdProcess.ExitCode == 0;
        }

        /// <summary>
        /// Unmounts a VHD file using the vhd.exe utility.
        /// </summary>
        /// <param name="vhdPath">The path to the VHD file.</param>
        public static bool UnMountVhd(string vhdPath)
        {
            Logger.Debug($"Unmounting VHD: {vhdPath}.");

            // Get the path to the vhd.exe sample agent
            var vhdagentPath = GetVhdExePath();

            // Get the path to the log directory
            var logPath = QuotePath(GetLogPath());

            // Fix paths with spaces in them
            vhdPath = QuotePath(vhdPath);

            // Create the process to unmount the VHD
            var createVhdProcess = Process.Start(vhdagentPath, $"/p {vhdPath} /u /log {logPath}");
            createVhdProcess.WaitForExit();
            Logger.Debug($"VHD unmount exit code: {createVhdProcess.ExitCode}.");

            // Return true if the process exited with code 0
            return createVhdProcess.ExitCode == 0;
        }

        /// <summary>
        /// Same folder that CreateVhdAlt builds inline, so all three tool calls write their logs to
        /// one place.
        /// </summary>
        private static string GetLogPath()
        {
            var logPath = Path.Combine(OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("temp") : Path.GetTempPath(), "ProfileUnity");

            return logPath;
        }

        private static string GetVhdExePath()
        {
            // Get the executable location
            var exeLocation = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // This is the folder of the host executable, not the working directory, so vhd.exe
            // must sit beside the executable.
            Logger.Debug($"Process current directory: {exeLocation}.");
            // Combine the path and executable name
            var vhdagentPath = Path.Combine(exeLocation, "vhd.exe");
            Logger.Debug($"Path to vhd.exe: {vhdagentPath}.");

            return vhdagentPath;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Only values containing a space are wrapped in
        /// quotes, and embedded quotes are passed through unchanged, which is why callers strip
        /// them from the label first.
        /// </summary>
        private static string QuotePath(string inputPath)
        {
            if (string.IsNullOrEmpty(inputPath)) return string.Empty;

            var escapedPath = inputPath;

            if (escapedPath.Contains(" ")) escapedPath = "\"" + escapedPath + "\"";
            return escapedPath;
        }
    }
}
