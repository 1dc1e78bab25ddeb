using System.Diagnostics;
using System.Text.Json;
using lnk;
using suite.tests;
using Xunit;

namespace lnk.Tests;

public class LnkTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("lnk-tests-").FullName;

    /// <summary>Runs bin/lnk as a user would; returns the exit code and standard output.</summary>
    private static (int ExitCode, string Output) Run(Dictionary<string, string>? env, params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SystemsAndNetworking.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var info = new ProcessStartInfo(Path.Combine(root, "bin", "lnk")) { RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        env?.ToList().ForEach(x => info.Environment[x.Key] = x.Value);
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + stderr.Result);
    }

    private static (int ExitCode, string Output) Run(params string[] args) => Run(null, args);

    [Fact]
    public void CreateThenGetGivesTheSameFields()
    {
        var file = Path.Combine(folder, "sub", "app.lnk");
        var created = Run("Create", "/File", file, "/Target", "/usr/bin/env", "/Description", "my app", "/HotKey", "ctrl+shift+f",
                          "/IconIndex", "2", "/IconLocation", "%SystemRoot%\\System32\\SHELL32.dll", "/WindowStyle", "minimized",
                          "/WorkingDirectory", "/tmp", "/Args", "/fred \"winning\" /tim 4");
        Assert.Equal(0, created.ExitCode);
        // The file is a shell link: header size 0x4C, then the shell link CLSID.
        Assert.Equal(new byte[] { 0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0 }, File.ReadAllBytes(file)[..8]);

        var got = Run("Get", "/File", file);
        Assert.Equal(0, got.ExitCode);
        var link = JsonSerializer.Deserialize<WinLink>(got.Output[..(got.Output.IndexOf("\n}") + 2)])!;
        Assert.Equal(file, link.File);
        Assert.Equal("/usr/bin/env", link.Target);
        Assert.Equal("/fred \"winning\" /tim 4", link.Arguments);
        Assert.Equal("my app", link.Description);
        Assert.Equal("Ctrl+Shift+F", link.HotKey);
        Assert.Equal(2, link.IconIndex);
        Assert.Equal("%SystemRoot%\\System32\\SHELL32.dll", link.IconLocation);
        Assert.Equal(ProcessWindowStyle.Minimized, link.WindowStyle);
        Assert.Equal("/tmp", link.WorkingDirectory);
    }

    [Fact]
    public void CreateWritesABareFileNameInTheCurrentFolder()
    {
        var dir = SuiteProgram.NewTempFolder();
        Assert.Equal(0, SuiteProgram.Run("lnk", dir, "Create", "/File", "bare.lnk", "/Target", "/bin/a").ExitCode);
        Assert.True(File.Exists(Path.Combine(dir, "bare.lnk")));
    }

    [Fact]
    public void GetFilesReadsEachAndFailsOnAMissingOne()
    {
        var a = Path.Combine(folder, "a.lnk");
        var b = Path.Combine(folder, "b.lnk");
        Run("Create", "/File", a, "/Target", "/bin/a");
        Run("Create", "/File", b, "/Target", "/bin/b", "/HotKey", "Alt+F10");
        var got = Run("Get", "/Files", $"{a}, {b}");
        Assert.Equal(0, got.ExitCode);
        var links = JsonSerializer.Deserialize<List<WinLink>>(got.Output[..(got.Output.IndexOf("\n]") + 2)])!;
        Assert.Equal(["/bin/a", "/bin/b"], links.Select(x => x.Target));
        Assert.Equal(["", "Alt+F10"], links.Select(x => x.HotKey));
        Assert.Equal(ProcessWindowStyle.Normal, links[0].WindowStyle);

        Assert.NotEqual(0, Run("Get", "/Files", $"{a},{Path.Combine(folder, "missing.lnk")}").ExitCode);
    }

    [Fact]
    public void CreateRefusesAnUnknownHotkey()
    {
        var file = Path.Combine(folder, "bad.lnk");
        Assert.NotEqual(0, Run("Create", "/File", file, "/Target", "/bin/a", "/HotKey", "Ctrl+Banana").ExitCode);
    }

    [Fact]
    public void FindListsTheShortcutsOnTheDesktop()
    {
        var home = Path.Combine(folder, "home");
        var shortcut = Path.Combine(home, "Desktop", "tools", "app.lnk");
        Run("Create", "/File", shortcut, "/Target", "/bin/a");
        File.WriteAllText(Path.Combine(home, "Desktop", "notes.txt"), "");
        var found = Run(new Dictionary<string, string> { ["HOME"] = home, ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config") }, "Find");
        Assert.Equal(0, found.ExitCode);
        Assert.Contains(shortcut, found.Output);
        Assert.DoesNotContain("notes.txt", found.Output);
    }

    [Fact]
    public void TestCommandPasses()
    {
        var result = Run("Test", "/TestFolder", Path.Combine(folder, "test"));
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("TEST COMPLETED WITHOUT ERRORS", result.Output);
    }

    [Fact]
    public void ForceLoadIconFallsBackToTheTargetOnlyWhenNoIconIsSet()
    {
        var plain = Path.Combine(folder, "plain.lnk");
        var withIcon = Path.Combine(folder, "icon.lnk");
        Lnk.Create(plain, "/opt/app/app.exe");
        Lnk.Create(withIcon, "/opt/app/app.exe", iconLocation: "/opt/app/app.ico", iconIndex: 4);

        Assert.Equal("", Lnk.Get(plain)!.IconLocation);
        var links = Lnk.GetAll([plain, withIcon], GetShortcutMode.ForceLoadIcon)!;
        Assert.Equal(("/opt/app/app.exe", 0), (links[0].IconLocation, links[0].IconIndex));
        Assert.Equal(("/opt/app/app.ico", 4), (links[1].IconLocation, links[1].IconIndex));
    }

    [Theory]
    [InlineData(ProcessWindowStyle.Normal, 1)]
    [InlineData(ProcessWindowStyle.Maximized, 3)]
    [InlineData(ProcessWindowStyle.Minimized, 7)]
    [InlineData(ProcessWindowStyle.Hidden, 1)]
    public void WindowStyleTranslatesToTheShowCommand(ProcessWindowStyle style, int showCommand)
    {
        Assert.Equal(showCommand, TranslateWindowStyle.ToInt(style));
    }

    [Fact]
    public void ShowCommandTranslatesBack()
    {
        Assert.Equal(ProcessWindowStyle.Minimized, TranslateWindowStyle.ToEnum(7));
        Assert.Null(TranslateWindowStyle.ToEnum(2));
        Assert.Equal(ProcessWindowStyle.Maximized, TranslateWindowStyle.ToEnum("maximized"));
        Assert.Equal(1, TranslateWindowStyle.ToInt("nonsense"));
    }
}
