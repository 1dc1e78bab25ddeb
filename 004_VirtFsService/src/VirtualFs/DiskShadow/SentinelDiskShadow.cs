/*
 * Wraps one external sentinel process that serves one or more disk shadow specs through a
 * line-based text protocol on its redirected standard input and output. The constructor records
 * the first spec and starts the process. RunSentinel launches the process, hooks an exit handler
 * that respawns it, and sends every associated spec through TransmitSentinelData, which also reads
 * the cache key, remote size and block size back into each spec. AddShadowToSentinel and
 * TransmitDelete add or remove further specs on the running process, and Dispose sends quit.
 * Replies are matched to requests only by order: one line is read after each line written.
 */
using log4net;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Reflection;
using VirtFsService.Common.Model;
using VirtFsService.ErrorHandling;
using VirtFsService.Extensions;

namespace VirtFsService.VirtualFs.DiskShadow;

/// <summary>
/// Represents a disk shadow managed by a sentinel process.
/// </summary>
/// <remarks> Can be shared and accessed by multiple users. </remarks>
public partial class SentinelDiskShadow : IDiskShadow
{
    /// <summary>
    /// The Exited handler gives up once RespawnCount exceeds this. Because the check is strict and
    /// the count rises after it, counts 0 through 10 pass, so 11 respawns happen before the twelfth
    /// exit stops it.
    /// </summary>
    private const int MaxRespawnCount = 10;
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The Exited handler also reads this flag, and once it is set an exit is no longer followed by
    /// a respawn.
    /// </summary>
    private bool _disposedValue;
    private int RespawnCount = 0;
    private readonly bool _advancedStreamContextHandling;

    public SentinelDiskShadow(DiskShadowSpec inputSpec, bool advancedStreamContextHandling)
    {
        // The spec is added before RunSentinel runs because RunSentinel transmits every spec in
        // AssociatedShadowSpecs, and that is how the first spec reaches the new process.
        AssociatedShadowSpecs.Add(inputSpec);
        LocalPath = inputSpec.LocalPath;
        RemotePath = inputSpec.RemotePath;
        BucketName = inputSpec.BucketName;
        LastModifiedTicks = inputSpec.LastModifiedTicks;
        _advancedStreamContextHandling = advancedStreamContextHandling;

        if (inputSpec.Kind.Equals("Composite", StringComparison.OrdinalIgnoreCase))
        {
            // For a composite spec the bucket name becomes its backing buckets joined by commas,
            // such as "a,b" for two buckets named a and b.
            BucketName = string.Join(",", inputSpec.BackingList.Select(b => b.BucketName));
        }

        RemoteSize = 0;

        // If Kind does not parse, the enum's default value is used.
        Enum.TryParse(inputSpec.Kind, out DiskShadowKinds kind);
        Kind = kind;

        Region = inputSpec.Region;
        Id =  this.NewId();

        try
        {
            // Kind, Region and RemotePath must already be set here, since RunSentinel puts them
            // into the process arguments.
            RunSentinel();
            DiskCount = 1; // Starts as 1 by default as we shadow 1 spec from constructor.
        }
        catch (Exception e)
        {
            Logger.Error("Failed to start sentinel for disk shadow: " + LocalPath, e);
            // Dispose sends quit to any process that did start before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// These are the specs served by this sentinel, and RunSentinel resends all of them to a
    /// respawned process.
    /// </summary>
    public List<DiskShadowSpec> AssociatedShadowSpecs { get; set; } = [];

    public string BucketName { get; }


    public string? HashKey { get; set; }


    public string Id { get; }

    public DiskShadowKinds Kind { get; }


    public long LastModifiedTicks { get; set; }


    public string LocalPath { get; }


    public string Region { get; }


    public string RemotePath { get; }


    public long RemoteSize { get; set; }


    /// <summary>
    ///     The PID of the sentinel process.
    /// </summary>
    public int SentinelPid { get; set; }


    /// <summary>
    /// Number of disk shadows using this sentinel.
    /// </summary>
    public int DiskCount { get; set; }

    /// <summary>
    ///     Process handle strictly for disposing of the process when finished and for debugging purpouses.
    /// </summary>
    private Process? SentinelProcess { get; set; }


    public void Dispose()
    {
        Dispose(true);
    }

    public void AddShadowToSentinel(DiskShadowSpec inputSpec)
    {
        // Transmission happens first, so an error reply throws and leaves DiskCount and the list
        // unchanged. If the process is not running, TransmitSentinelData only logs, and the spec
        // is still counted and kept for a later respawn.
        TransmitSentinelData(inputSpec);
        DiskCount++;
        AssociatedShadowSpecs.Add(inputSpec);
    }

    public bool TransmitDelete(DiskShadowSpec inputSpec)
    {
        if (SentinelProcess == null || SentinelProcess.HasExited)
        {
            Logger.Error("Sentinel process is not running. Cannot add disk shadow to it.");
            return false;
        }

        Logger.Debug($"Transmitting delete for path: {inputSpec.LocalPath}.");
        SentinelProcess.StandardInput.WriteLine($"delete:{inputSpec.LocalPath}");
        string? resultData = SentinelProcess.StandardOutput.ReadLine();
        Logger.Debug($"Delete transmission result: {resultData}");

        // A null or unparsable reply parses as false and is treated as a failed delete.
        bool.TryParse(resultData, out bool deleteResult);

        if (!deleteResult)
        {
            // There is nothing more to do to the sentinel process here and the delete was unsuccessful.
            return false;
        }

        // Removal was successful. Remove from the spec list if found.
        DiskShadowSpec? matchingSpec = null;
        foreach (var existingSpec in AssociatedShadowSpecs)
        {
            // Only the first spec with a case-insensitively equal local path is removed.
            if (existingSpec.LocalPath.Equals(inputSpec.LocalPath, StringComparison.OrdinalIgnoreCase))
            {
                matchingSpec = existingSpec;
                break;
            }
        }

        if (matchingSpec == null)
        {
            return false;
        }

        Logger.Debug($"Removing spec for associated path: {matchingSpec.LocalPath} collection.");
        AssociatedShadowSpecs.Remove(matchingSpec);

        return true;

    }


    private void TransmitSentinelData(DiskShadowSpec inputSpec)
    {
        if (inputSpec == null)
        {
            Logger.Warn("Attempt to add null spec to shadow.");
            return;
        }
        
        if (SentinelProcess == null || SentinelProcess.HasExited)
        {
            Logger.Error("Sentinel process is not running. Cannot add disk shadow to it.");
            return;
        }

        Logger.Debug("I/O sentinel process started. Establishing sentinel I/O operations.");
        // The spec is sent as one JSON line. A reply starting with "error:" aborts with a
        // VirtFsException, so the queries that follow are not sent.
        SentinelProcess.StandardInput.WriteLine(JsonConvert.SerializeObject(inputSpec));
        string? resultData = SentinelProcess.StandardOutput.ReadLine();
        Logger.Debug("Output from establishing I/O sentinel operations: " + resultData);

        if (resultData != null && resultData.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Error($"Failed to create disk shadow for input: {inputSpec.Kind} " +
                                $"{inputSpec.RemotePath} {inputSpec.BucketName}. Error: {resultData}");
            throw new VirtFsException("Disk shadow creation failed. Error: " + resultData);
        }

        Logger.Debug("Getting hash key from sentinel process.");
        SentinelProcess.StandardInput.WriteLine($"cachekey:{inputSpec.LocalPath}");
        resultData = SentinelProcess.StandardOutput.ReadLine();
        Logger.Debug($"Hash key output: {resultData}");
        // The values read here are stored on the spec, not on this shadow's own properties.
        inputSpec.HashKey = resultData;

        Logger.Debug("Getting remote size from sentinel process.");
        SentinelProcess.StandardInput.WriteLine($"size:{inputSpec.LocalPath}");
        resultData = SentinelProcess.StandardOutput.ReadLine();
        Logger.Debug($"Size output: {resultData}");
        // A missing or non-numeric reply leaves size at 0, and the same holds for block size
        // below.
        long.TryParse(resultData, out long size);
        inputSpec.RemoteSize = size;

        Logger.Debug("Getting block size from sentinel process.");
        SentinelProcess.StandardInput.WriteLine("blocksize");
        resultData = SentinelProcess.StandardOutput.ReadLine();
        Logger.Debug($"Block size output: {resultData}");
        int.TryParse(resultData, out int blockSize);
        inputSpec.BlockSizeBytes = blockSize;

        // SentinelPid changes only here, so after a respawn it follows the new process once a spec
        // has been resent.
        SentinelPid = SentinelProcess!.Id;
    }


    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // We now need to send a quit message to the sentinel and exit this process.
                Logger.Debug("Sending 'quit' message to sentinel process.");
                // The handle is disposed right after quit is written, without waiting for the
                // process to exit.
                SentinelProcess?.StandardInput.WriteLine("quit");
                SentinelProcess?.Dispose();
            }

            // The flag is set even when disposing is false, so any later call does nothing.
            _disposedValue = true;
        }
    }


    private void RunSentinel(int impersonatePid = 0)
    {
        const string fileName = "ZenroRio.exe";
        Logger.Debug($"Executing I/O sentinel for kind: " +
                            $"[{Kind}] region: [{Region}] remotepath: [{RemotePath}] " +
                            $"advancedstreamcontexthandling: " +
                            $"[{_advancedStreamContextHandling}]");
        // The executable is looked up in a Sentinel folder beside this process's main module. Both
        // standard streams are redirected because all later communication runs over them.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName =
                Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Sentinel", fileName),
            Arguments = $"[{Kind}] [{Region}] [{RemotePath}] " +
                                    $"[AdvancedStreamContextHandling={_advancedStreamContextHandling}]",
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };

        try
        {
            Logger.Debug("Starting sentinel process.");
            SentinelProcess = Process.Start(startInfo);
            Logger.Debug($"Sentinel process started. ID {SentinelProcess?.Id}");
        }
        catch(Exception e)
        {
            Logger.Error($"Failed to execute sentinel process. Error: {e}");
            throw;
        }

        // Process.Start can return null without throwing, and that case becomes a VirtFsException
        // here.
        if (SentinelProcess == null)
        {
            throw new VirtFsException("Unable to spawn I/O sentinel process.");
        }

        // Handle process exit.
        if (SentinelProcess != null)
        {
            // Exited is raised only while EnableRaisingEvents is on.
            SentinelProcess.EnableRaisingEvents = true;
            SentinelProcess.Exited += (sender, args) =>
            {
                if (SentinelProcess!.ExitCode != 0)
                {
                    Logger.Error($"Sentinel process: {SentinelProcess.Id} " +
                                        $"has exited with an error. Code: {SentinelProcess.ExitCode}.");
                }

                if (RespawnCount > MaxRespawnCount)
                {
                    Logger.Error("Maximum respawn count reached for I/O sentinel. " +
                                        "Please check logs and environment to determine the issue.");
                    // Clearing the process makes TransmitSentinelData and TransmitDelete log and
                    // return instead of writing to an exited process.
                    SentinelPid = 0;
                    SentinelProcess = null;
                    return;
                }

                if (!_disposedValue)
                {
                    Logger.Warn("Sentinel process exited unexpectedly. Respawning in 5s.");
                    // The 5 s wait blocks the thread running this handler.
                    Thread.Sleep(5000);
                    SentinelProcess.Dispose();
                    SentinelProcess = null;
                    RespawnCount++;
                    // A replacement that fails to start is logged here, since this event handler
                    // has no caller to pass the exception to.
                    try
                    {
                        // The nested call starts the replacement, attaches a new handler to it and
                        // resends all associated specs.
                        RunSentinel();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to respawn sentinel for disk shadow: " + LocalPath, e);
                    }
                }
            };
        }

        // Re-transmit any associated disk shadow data to the new sentinel.
        foreach (var shadowSpec in AssociatedShadowSpecs)
        {
            // On first start this sends only the constructor's spec. On a respawn it sends every
            // spec added since, except those removed by TransmitDelete.
            TransmitSentinelData(shadowSpec);
        }
    }
}
