using Ninject.Extensions.Logging;
using VirtFsService.Model;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualReg;
using Xunit;

namespace VirtFsService.Tests;

public class ManagerTests : IDisposable
{
    private static readonly ILogger Logger = new Log4NetLoggerFactory().GetLogger("ManagerTests");
    private readonly string _dir = Directory.CreateTempSubdirectory("virtfs-managers-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void LogoffTakesTheSessionOutOfTheManagersAndTheEntries()
    {
        var fs = new VirtualFsManager(Logger);
        var reg = new VirtualRegManager(Logger);
        var item = new VirtualFsEntry(3) { Path = Path.Combine(_dir, "a.txt") };
        item.AddAllowedSession(4);
        fs.HandleProfileItem(item, "alice");
        foreach (var session in new[] { 3, 4 })
        {
            fs.HandleLogon(session);
            reg.HandleLogon(session);
        }

        fs.RemoveAllowedSession(3);
        reg.RemoveAllowedSession(3);

        Assert.False(fs.IsAllowedSession(3));
        Assert.False(reg.IsAllowedSession(3));
        Assert.True(fs.IsAllowedSession(4) && reg.IsAllowedSession(4));
        Assert.Equal(new[] { 0, 4 }, fs.GetMicroIsolationEntries().Single().AllowedSessions.Keys.Order());
    }

    [Fact]
    public void RemoveEntryForgetsTheEntryAndDeletesItsFile()
    {
        var fs = new VirtualFsManager(Logger) { FsIsolationExcludes = new List<string> { Path.Combine(_dir, "excluded") } };
        Directory.CreateDirectory(Path.Combine(_dir, "alice"));
        var shortcut = Path.Combine(_dir, "alice", "app.lnk");
        File.WriteAllText(shortcut, "lnk");
        fs.HandleProfileItem(new VirtualFsEntry { Path = Path.Combine(_dir, VirtualFsEntry.GenericUserName, "app.lnk") }, "alice");
        fs.HandleProfileItem(new VirtualFsEntry { Path = Path.Combine(_dir, "excluded", "b.txt") }, "alice");
        Assert.Equal(shortcut, fs.GetMicroIsolationEntries().Single().Path);

        fs.RemoveEntry(new VirtualFsEntry { Path = shortcut });

        Assert.Empty(fs.GetMicroIsolationEntries());
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void DeleteReparseDirectoryRemovesARedirectAndLeavesAPlainFolder()
    {
        var target = Directory.CreateDirectory(Path.Combine(_dir, "container", "alice")).FullName;
        File.WriteAllText(Path.Combine(target, "ntuser.dat"), "hive");
        var redirected = Path.Combine(_dir, "alice");
        Directory.CreateSymbolicLink(redirected, target);
        var plain = Directory.CreateDirectory(Path.Combine(_dir, "bob")).FullName;
        var fs = new VirtualFsManager(Logger);

        fs.DeleteReparseDirectory("S-1-5-21-1", redirected);
        fs.DeleteReparseDirectory("S-1-5-21-2", plain);

        Assert.False(Directory.Exists(redirected));
        Assert.True(File.Exists(Path.Combine(target, "ntuser.dat")));
        Assert.True(Directory.Exists(plain));
    }
}
