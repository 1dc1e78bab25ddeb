using System.Diagnostics;

namespace ZenroRio.Tests;

/// <summary>The built ZenroRio program, started as VirtFsService starts it (stdin/stdout redirected).</summary>
internal sealed class Sentinel : IDisposable
{
    public Process Process { get; }

    public Sentinel()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SystemsAndNetworking.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        Process = Process.Start(new ProcessStartInfo(Path.Combine(root, "bin", "ZenroRio.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
    }

    public string Ask(string line)
    {
        Process.StandardInput.WriteLine(line);
        var reply = Process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        return reply!;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            // The end of its input ends the program, which then removes its pipe's socket.
            Process.StandardInput.Close();
            if (!Process.WaitForExit(30_000)) Process.Kill();
        }
        Process.Dispose();
    }

    public static string TempFile(int size)
    {
        var path = Path.Combine(Path.GetTempPath(), "zenrorio-test-" + Guid.NewGuid().ToString("N"));
        var data = new byte[size];
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static string CifsSpec(string remotePath, string localPath) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new { Kind = "cifs", RemotePath = remotePath, LocalPath = localPath, LastModifiedTicks = 42 });
}
