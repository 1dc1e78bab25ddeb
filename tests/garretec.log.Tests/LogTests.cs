using garretec.log;
using garretec.system.console_app;
using Xunit;

namespace garretec.log.Tests;

// Log is one static logger: every test that touches it is in this class, so they never run at once.
public class LogTests
{
    [Fact]
    public void ConsoleAppMain_LogsToLogPath_AtTheGivenLevel()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("log").FullName, "sub");
        var result = Program.Main<BaseMainArgs, LogTests>(["/LogPath", dir, "/LogLevel", "Warning", "/GetCommand", "go"],
            a => ((IMainArgs)a).GetIsHelpCommand(), a => a.LogLevel, a => a.LogPath!, a => a.GetCommand!, w => w.WriteLine("help"),
            a =>
            {
                Log.Debug("debug-line");
                Log.Info("info-line");
                Log.Warn("warn-line");
                Log.Error("error-line");
                Log.Console("console-line");
                Log.ErrorWriter.WriteLine("error-writer-line");
                Log.InfoWriter.WriteLine("info-writer-line");
                return 3;
            });
        Assert.Equal(3, result);
        var file = Assert.Single(Directory.GetFiles(dir));
        Assert.EndsWith("-garretec.log.Tests.exe.log", file);
        Log.LogPath = null;
        var text = File.ReadAllText(file);
        foreach (var line in new[] { "warn-line", "error-line", "console-line", "error-writer-line" })
            Assert.Contains(line, text);
        foreach (var line in new[] { "debug-line", "info-line", "info-writer-line", "command     : go" })
            Assert.DoesNotContain(line, text);
    }

    [Fact]
    public void ConsoleAppMain_HelpWritesNoLog_AndFailuresAreLoggedAndRethrown()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("log").FullName, "sub");
        string[] args = ["/h", "/LogPath", dir];
        var help = new StringWriter();
        Assert.Equal(0, Program.Main<BaseMainArgs, LogTests>(args, a => ((IMainArgs)a).GetIsHelpCommand(), a => a.LogLevel, a => a.LogPath!,
            a => a.GetCommand!, w => help.Write("usage"), a => 1));
        Assert.Equal("usage", help.ToString());
        Assert.False(Directory.Exists(dir));

        Assert.Throws<InvalidOperationException>(() => Program.Main<BaseMainArgs, LogTests>(["/LogPath", dir], a => false, a => a.LogLevel,
            a => a.LogPath!, a => "", w => { }, a => throw new InvalidOperationException("boom")));
        Log.LogPath = null;
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(dir)));
        Assert.Contains("Fatal - fatal error : System.InvalidOperationException: boom", text);
        Assert.Contains("Debug - user", text);
    }

    [Fact]
    public void LogPathChangesWhileThreadsLog_KeepEveryLineWhole()
    {
        var error = Console.Error;
        Console.SetError(TextWriter.Null);
        var dirs = new List<string> { Directory.CreateTempSubdirectory("log").FullName };
        var level = Log.LogLevel;
        Log.LogLevel = LogLevel.Info;
        try
        {
            Log.LogPath = dirs[0];
            var writers = Enumerable.Range(0, 4).Select(t => Task.Run(() =>
            {
                for (var i = 0; i < 2000; i++) Log.Info($"t{t}-{i}");
            })).ToArray();
            while (!writers.All(w => w.IsCompleted))
            {
                dirs.Add(Directory.CreateTempSubdirectory("log").FullName);
                Log.LogPath = dirs[^1];
            }
            Task.WaitAll(writers);
        }
        finally
        {
            Log.LogPath = null;
            Log.LogLevel = level;
            Console.SetError(error);
        }
        var lines = dirs.SelectMany(Directory.GetFiles).SelectMany(File.ReadAllLines).ToList();
        Assert.All(lines, line => Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} \[\d+\] Info - t\d-\d+$", line));
        Assert.Equal(4 * 2000, lines.Select(line => line[line.IndexOf(" - ")..]).Distinct().Count());
    }
}
