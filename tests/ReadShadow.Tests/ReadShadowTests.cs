using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace ReadShadow.Tests;

// Every ReadShadow on the machine shares the one slot, so the runs of this class never overlap others.
public class ReadShadowTests
{
    private static readonly string Bin = FindBin();

    private static string FindBin()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "bin");
    }

    /// <summary>The program copied into its own folder, with its settings changed as a user would in ReadShadow.dll.config, and the shared config naming the log folder.</summary>
    private static (string exe, string logs) Install(Dictionary<string, string> settings, string logLevel = "Debug")
    {
        var dir = Directory.CreateTempSubdirectory("readshadow").FullName;
        foreach (var f in Directory.GetFiles(Bin, "ReadShadow*").Append(Path.Combine(Bin, "System.Configuration.ConfigurationManager.dll")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        var config = File.ReadAllText(Path.Combine(dir, "ReadShadow.dll.config"));
        foreach (var (name, value) in settings)
            config = Regex.Replace(config, $"(<setting name=\"{name}\"[^>]*>\\s*)<value>[^<]*</value>", $"${{1}}<value>{value}</value>");
        File.WriteAllText(Path.Combine(dir, "ReadShadow.dll.config"), config);
        var logs = Path.Combine(dir, "logs");
        File.WriteAllText(Path.Combine(dir, "BrisaTec.ProfileUnity.Client.Common.config"),
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><ConfigFile><LogLevel>{logLevel}</LogLevel><LogPath>{logs}</LogPath></ConfigFile>");
        return (Path.Combine(dir, "ReadShadow.exe"), logs);
    }

    private static Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    private static string Run(string exe, params string[] args)
    {
        using var p = Start(exe, args);
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private static DateTime At(string log, string text) =>
        DateTime.ParseExact(log.Split('\n').First(l => l.Contains(text))[..23], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    [Fact]
    public void ReadsEachOffset_PausesPerBatch_AndReportsBadOffsets()
    {
        var disk = Path.GetTempFileName();
        File.WriteAllBytes(disk, new byte[4096]);
        var (exe, logs) = Install(new() { ["BatchSize"] = "2", ["BatchPauseMs"] = "400" });

        var output = Run(exe, disk, "0,100,4000,4095,-5");
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(logs, "readshadow_*.log")));
        Assert.Equal(output.ReplaceLineEndings(), log.ReplaceLineEndings());
        Assert.Contains("offsetList.Count : 5", log);
        Assert.Contains("FATAL - the following blocks failed: -5", log);
        // Four good reads in batches of two: two pauses of 400 ms.
        Assert.True(At(log, "the following blocks failed") - At(log, "offsetList.Count") >= TimeSpan.FromMilliseconds(800));

        Assert.Contains("FATAL - FormatException", Run(exe, disk, "0,x"));
        Assert.Contains("Parameters are missing", Run(exe, disk));
    }

    [Fact]
    public void AWarningThresholdLeavesOutInfoLines()
    {
        var disk = Path.GetTempFileName();
        File.WriteAllBytes(disk, new byte[4096]);
        var (exe, _) = Install(new(), "Warning");

        var output = Run(exe, disk, "0,-5");
        Assert.DoesNotContain("INFO", output);
        Assert.Contains("FATAL - the following blocks failed: -5", output);
    }

    [Fact]
    public void ASecondRunWaitsWhileTheFirstHoldsTheOnlySlot()
    {
        var disk = Path.GetTempFileName();
        File.WriteAllBytes(disk, new byte[16]);
        var (slowExe, slowLogs) = Install(new() { ["BatchSize"] = "1", ["BatchPauseMs"] = "1500", ["MaxMultiPackageReads"] = "1" });
        var (fastExe, fastLogs) = Install(new() { ["MaxMultiPackageReads"] = "1", ["MultiPackageReadTimeoutSec"] = "60" });

        using var slow = Start(slowExe, disk, "0,1");
        var slowOutput = new List<string>();
        while (slow.StandardOutput.ReadLine() is { } line && !line.Contains("beginning action")) slowOutput.Add(line);
        var fast = Run(fastExe, disk, "2,3");
        var rest = slow.StandardOutput.ReadToEnd();
        slow.WaitForExit();

        Assert.True(At(fast, "done waiting") >= At(rest, "semaphore action complete"), fast + rest);

        // With the slot held and a one-second timeout, the run gives up.
        using var holder = Start(slowExe, disk, "0,1");
        while (holder.StandardOutput.ReadLine() is { } line && !line.Contains("beginning action")) { }
        var (impatientExe, _) = Install(new() { ["MaxMultiPackageReads"] = "1", ["MultiPackageReadTimeoutSec"] = "1" });
        Assert.Contains("TIMEOUT 1000 while waiting for semaphore", Run(impatientExe, disk, "2"));
        holder.StandardOutput.ReadToEnd();
        holder.WaitForExit();
    }
}
