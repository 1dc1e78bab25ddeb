using System.Diagnostics;
using garretec.system.io;
using Xunit;

namespace garretec.system.io.Tests;

public class IoTests
{
    [Fact]
    public async Task FileLock_WaitsForTheHolder_AndTimesOutWhileItHolds()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("filelock").FullName, "packages.xml");
        File.WriteAllText(file, "<list/>");

        var held = FileLock.WaitForLock(file, 10, 1000);
        Assert.NotNull(held);
        // The locked file itself stays free for its holder to replace.
        File.Move(file, file + ".old");
        File.WriteAllText(file, "<list/>");

        var watch = Stopwatch.StartNew();
        Assert.Null(FileLock.WaitForLock(file, 10, 300));
        Assert.InRange(watch.ElapsedMilliseconds, 300, 5000);

        var waiter = Task.Run(() => FileLock.WaitForLock(file, 10, 10000));
        await Task.Delay(200);
        Assert.False(waiter.IsCompleted);
        held!.Dispose();
        using var second = await waiter;
        Assert.NotNull(second);
    }

    [Fact]
    public void SanitizeFilename_ReplacesEachInvalidCharacter()
    {
        Assert.Equal("a_b_c.txt", PathUtil.SanitizeFilename("a/b\0c.txt"));
        Assert.Equal("My App 1.0", PathUtil.SanitizeFilename("My App 1.0"));
    }

    [Fact]
    public void CopyDirectory_CopiesSubfoldersOnlyWhenRecursive_AndOverwrites()
    {
        var root = Directory.CreateTempSubdirectory("copydir").FullName;
        var src = Path.Combine(root, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "setup.bat"), "new");
        File.WriteAllText(Path.Combine(src, "sub", "data.txt"), "data");
        var dst = Path.Combine(root, "dst");
        Directory.CreateDirectory(dst);
        File.WriteAllText(Path.Combine(dst, "setup.bat"), "old");

        DirectoryUtil.CopyDirectory(src, dst, true);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "setup.bat")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(dst, "sub", "data.txt")));

        var flat = Path.Combine(root, "flat");
        DirectoryUtil.CopyDirectory(src, flat, false);
        Assert.True(File.Exists(Path.Combine(flat, "setup.bat")));
        Assert.False(Directory.Exists(Path.Combine(flat, "sub")));

        Assert.Throws<DirectoryNotFoundException>(() => DirectoryUtil.CopyDirectory(Path.Combine(root, "none"), flat, true));
    }
}
