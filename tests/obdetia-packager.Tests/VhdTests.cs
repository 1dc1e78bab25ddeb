using DiscUtils;
using DiscUtils.Ntfs;
using suite.tests;
using vhd_df;
using Xunit;

namespace obdetia_packager.Tests;

public class VhdTests
{
    [Fact]
    public void AMountedDiskKeepsWhatIsWrittenToItsFolder()
    {
        var folder = SuiteProgram.NewTempFolder();
        var disk = Path.Combine(folder, "app.vhd");
        var mount = Path.Combine(folder, "mount");
        Vhd.Create(disk, "app_20260101000000", 1, false, false);
        Assert.Throws<IOException>(() => Vhd.Create(disk, "again", 1, false, false));

        Vhd.Mount(disk, mount);
        Directory.CreateDirectory(Path.Combine(mount, "pkg", "Data"));
        File.WriteAllText(Path.Combine(mount, "pkg", "Data", "appinstall.cap"), "cap");
        Vhd.Unmount(disk, mount);
        Assert.Empty(Directory.GetFileSystemEntries(mount));

        var again = Path.Combine(folder, "again");
        Vhd.Mount(disk, again);
        Assert.Equal("cap", File.ReadAllText(Path.Combine(again, "pkg", "Data", "appinstall.cap")));
        File.Delete(Path.Combine(again, "pkg", "Data", "appinstall.cap"));
        Vhd.Unmount(disk, again);

        using (var vhd = new DiscUtils.Vhd.Disk(disk, FileAccess.Read))
        using (var ntfs = new NtfsFileSystem(new VolumeManager(vhd).GetLogicalVolumes()[0].Open()))
        {
            Assert.Equal("app_20260101000000", ntfs.VolumeLabel);
            Assert.True(ntfs.DirectoryExists(@"pkg\Data"));
            Assert.False(ntfs.FileExists(@"pkg\Data\appinstall.cap"));
        }

        Vhd.Delete(disk);
        Assert.False(File.Exists(disk));
    }
}
