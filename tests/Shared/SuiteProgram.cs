using System.Diagnostics;

namespace suite.tests;

/// <summary>
/// Runs a program of the suite from the build's bin/ folder the way a user does, and gives back
/// its exit code and what it printed.
/// </summary>
public static class SuiteProgram
{
    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "SystemsAndNetworking.slnx")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("suite root not found");
        }
    }

    public static string Bin => Path.Combine(Root, "bin");

    public static (int ExitCode, string Output) Run(string program, string workingDirectory, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Bin, program))
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>
    /// Starts a long-running program (a service) and keeps what it prints; disposing ends it.
    /// </summary>
    public static RunningProgram Start(string program, string workingDirectory, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Bin, program))
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return new RunningProgram(Process.Start(psi)!);
    }

    /// <summary>
    /// A free loopback port, for a service under test.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewTempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public sealed class RunningProgram : IDisposable
{
    private readonly System.Text.StringBuilder _output = new();

    public RunningProgram(Process process)
    {
        Process = process;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public Process Process { get; }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        Process.Dispose();
    }
}
