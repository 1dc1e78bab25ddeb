using System.Diagnostics;
using Xunit;
using System.IO.Compression;
using System.Text;
using PelteTia.Util;
using Registry;
using static PelteTia.Tests.Key;

namespace PelteTia.Tests;

public class PelteTiaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("peltetia-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string BinDir()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SystemsAndNetworking.slnx")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        return Path.Combine(dir, "bin");
    }

    /// <summary>Runs bin/PelteTia with the arguments; its temp folder (where it mounts disks) is ours.</summary>
    private (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(BinDir(), "PelteTia.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _dir
        };
        args.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    /// <summary>The package folder's disk, CAP file and package.xml.</summary>
    private static (Dictionary<string, byte[]> Files, CapFile Cap, obdetia_model.PackageXml Package) ReadOutput(string outDir)
    {
        var packageDir = Assert.Single(Directory.GetDirectories(outDir));
        var files = CapFile.ReadDisk(Assert.Single(Directory.GetFiles(packageDir, "*.vhdx")));
        var capFile = files.Keys.SingleOrDefault(f => f.EndsWith(@"\Data\appinstall.cap"));
        Assert.True(capFile != null, "disk holds: " + string.Join(", ", files.Keys));
        var cap = CapFile.Read(files[capFile]);
        return (files, cap, obdetia_model.PackageXmlSerializer.Load(Assert.Single(Directory.GetFiles(packageDir, "*.package.xml")))!);
    }

    private static Key Services(string controlSet, params Key[] services) =>
        new("SYSTEM", [], new Key(controlSet, [], new Key("Services", [], services)));

    [Fact]
    public void Msix_BecomesPackageFolderWithCapAndPackageXml()
    {
        var hive = HiveWriter.Write(new Key("ROOT", [], new Key("REGISTRY", [], new Key("MACHINE", [],
            new Key("SOFTWARE", [], new Key("Demo", [("InstallDir", 1, Sz(@"[{ProgramFilesX64}]\Demo")), ("Level", 4, Dword(3))])),
            Services("CurrentControlSet",
                new Key("DemoSvc", [("Type", 4, Dword(16)), ("Start", 4, Dword(2)), ("DisplayName", 1, Sz("Demo Service")),
                    ("ImagePath", 2, Sz(@"[{ProgramFilesX64}]\Demo\svc.exe")), ("DependOnService", 7, Multi("RpcSs", "Tcpip"))]),
                new Key("NoImage", [("Start", 4, Dword(3))]))))));
        var msix = Path.Combine(_dir, "demo.msix");
        using (var zip = ZipFile.Open(msix, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data); }
            Add("AppxManifest.xml", Encoding.UTF8.GetBytes(
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Properties><DisplayName>Demo App</DisplayName></Properties></Package>"));
            Add("Registry.dat", hive);
            Add("VFS/ProgramFilesX64/Demo/app.exe", Encoding.ASCII.GetBytes("MZ app"));
            Add("VFS/SystemX86/demo32.dll", Encoding.ASCII.GetBytes("MZ 32"));
            Add("VFS/Common%20AppData/Demo/app.ini", Encoding.ASCII.GetBytes("[app]"));
        }

        var (code, output) = Run("-i", msix, "-o", Path.Combine(_dir, "out"), "-v", "1");

        Assert.True(code == 0, output);
        var (files, cap, package) = ReadOutput(Path.Combine(_dir, "out"));
        Assert.Equal("MZ app", Encoding.ASCII.GetString(files.Single(f => f.Key.EndsWith(@"\Volumes\C\Program Files\Demo\app.exe")).Value));
        Assert.Contains(files.Keys, f => f.EndsWith(@"\Volumes\C\Windows\SysWOW64\demo32.dll"));
        Assert.Contains(files.Keys, f => f.EndsWith(@"\Volumes\C\ProgramData\Demo\app.ini"));
        // The registry variables become the target system's folders.
        var installDir = cap.Registry.Single(r => r.Key == @"hklm\SOFTWARE\Demo" && r.Value == "InstallDir");
        Assert.Equal(@"C:\Program Files\Demo", Encoding.Unicode.GetString(installDir.Data).TrimEnd('\0'));
        Assert.Equal(BitConverter.GetBytes(3u), cap.Registry.Single(r => r.Value == "Level").Data);
        var service = Assert.Single(cap.Services);
        Assert.Equal(("DemoSvc", "Demo Service", @"C:\Program Files\Demo\svc.exe", 2u, "RpcSs\0Tcpip\0"), service);
        // The children of the well-known folders are mapped, each once.
        Assert.Contains(cap.Maps, m => m.Orig == @"C:\Program Files\Demo" && m.Target.EndsWith(@"\Volumes\C\Program Files\Demo"));
        Assert.Contains(cap.Maps, m => m.Orig == @"C:\ProgramData\Demo");
        Assert.Equal(cap.Maps.Count, cap.Maps.Select(m => m.Orig).Distinct().Count());
        Assert.Equal(("Demo App", 1), (package.DisplayName, package.SizeInGb));
        Assert.True(package.ActualSizeInBytes > 0);
    }

    [Fact]
    public void AppV_PutsFilesOutsideVfsUnderTheAppPathAndWritesShortcuts()
    {
        var hive = HiveWriter.Write(new Key("ROOT", [], new Key("REGISTRY", [],
            new Key("MACHINE", [], new Key("SOFTWARE", [], new Key("DemoV", [("Dir", 1, Sz(@"[{ProgramFilesX86}]\DemoV"))]))),
            new Key("USER", [], new Key("[{AppVCurrentUserSID}]", [], new Key("Software", [], new Key("DemoV", [("User", 4, Dword(1))])))))));
        var appv = Path.Combine(_dir, "demo.appv");
        using (var zip = ZipFile.Open(appv, ZipArchiveMode.Create))
        {
            void Add(string name, string text) { using var s = zip.CreateEntry(name).Open(); s.Write(Encoding.UTF8.GetBytes(text)); }
            Add("AppxManifest.xml", "<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\">"
                + "<Properties><DisplayName>Demo V</DisplayName></Properties><appv:Extensions><appv:Extension Category=\"AppV.AppPath\"><appv:AppPath>"
                + "<appv:ApplicationPath>[{ProgramFilesX86}]\\DemoV\\demo.exe</appv:ApplicationPath></appv:AppPath></appv:Extension></appv:Extensions></Package>");
            using (var s = zip.CreateEntry("Registry.dat").Open()) { s.Write(hive); }
            Add("Root/VFS/ProgramFilesX86/DemoV/demo.exe", "MZ v");
            Add("Root/readme.txt", "outside VFS");
        }

        File.WriteAllText(Path.Combine(_dir, "demo_UserConfig.xml"),
            "<UserConfiguration xmlns=\"http://schemas.microsoft.com/appv/2010/userconfiguration\"><Subsystems><Shortcuts><Extensions>"
            + "<Extension Category=\"AppV.Shortcut\"><Shortcut><File>[{Common Desktop}]\\Demo V.lnk</File><Target>[{ProgramFilesX86}]\\DemoV\\demo.exe</Target>"
            + "<Icon>[{ProgramFilesX86}]\\DemoV\\demo.exe</Icon><WorkingDirectory>[{ProgramFilesX86}]\\DemoV</WorkingDirectory><Arguments>-x</Arguments><ShowCommand>1</ShowCommand></Shortcut></Extension></Extensions></Shortcuts></Subsystems></UserConfiguration>");

        var (code, output) = Run("-i", appv, "-o", Path.Combine(_dir, "out"), "-v", "1");

        Assert.True(code == 0, output);
        var (files, cap, _) = ReadOutput(Path.Combine(_dir, "out"));
        Assert.Contains(files.Keys, f => f.EndsWith(@"\Volumes\C\Program Files (x86)\DemoV\readme.txt"));
        Assert.Contains(cap.Registry, r => r.Key == @"hkcu\Software\DemoV" && r.Value == "User");
        var lnk = files.Single(f => f.Key.EndsWith(@"\Volumes\C\Users\Public\Desktop\Demo V.lnk")).Value;
        Assert.Equal(0x4C, lnk[0]);
        Assert.Equal(0b00110110, lnk[22] & 0b00110110);
        Assert.Contains(@"C:\Program Files (x86)\DemoV\demo.exe", Encoding.Latin1.GetString(lnk));
        Assert.Contains("-x", Encoding.Unicode.GetString(lnk));
    }

    [Fact]
    public void AppV_UserConfigWithACommentInAShortcutStillWritesIt()
    {
        var appv = Path.Combine(_dir, "note.appv");
        using (var zip = ZipFile.Open(appv, ZipArchiveMode.Create))
        {
            using var s = zip.CreateEntry("AppxManifest.xml").Open();
            s.Write(Encoding.UTF8.GetBytes("<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\">"
                + "<Properties><DisplayName>Note</DisplayName></Properties></Package>"));
        }

        File.WriteAllText(Path.Combine(_dir, "note_UserConfig.xml"),
            "<UserConfiguration xmlns=\"http://schemas.microsoft.com/appv/2010/userconfiguration\"><Subsystems><Shortcuts><Extensions>"
            + "<Extension Category=\"AppV.Shortcut\"><Shortcut><!-- desktop link --><File>[{Common Desktop}]\\Note.lnk</File><Target>[{ProgramFilesX86}]\\Note\\note.exe</Target>"
            + "<Icon>[{ProgramFilesX86}]\\Note\\note.exe</Icon><WorkingDirectory>[{ProgramFilesX86}]\\Note</WorkingDirectory><Arguments>-n</Arguments></Shortcut></Extension></Extensions></Shortcuts></Subsystems></UserConfiguration>");

        var (code, output) = Run("-i", appv, "-o", Path.Combine(_dir, "out"), "-v", "1");

        Assert.True(code == 0, output);
        Assert.Contains(ReadOutput(Path.Combine(_dir, "out")).Files.Keys, f => f.EndsWith(@"\Volumes\C\Users\Public\Desktop\Note.lnk"));
    }

    [Fact]
    public void AppVolumes_BecomesPackageFolderWithCapAndPackageXml()
    {
        var package = Directory.CreateDirectory(Path.Combine(_dir, "av", "{AEC0EA3D-A403-4E64-BD7D-58269C312C80}")).FullName;
        Directory.CreateDirectory(Path.Combine(package, "METADATA"));
        File.WriteAllText(Path.Combine(package, "METADATA", "_meta.yml"),
            "- VolumeType: AppStack\n  VolumeID: v1\n- ApplicationID: a1\n  DisplayName: Demo AV\n  SystemComponent: 0\n");
        void Add(string path, string text)
        {
            path = Path.Combine(package, "SVROOT", path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        Add("Program Files/DemoAV/app.exe", "MZ app");
        Add("Windows/System32/spool/drivers/x64/3/demodrv.dll", "MZ driver");
        var printers = new Key("Microsoft", [], new Key("Windows NT", [], new Key("CurrentVersion", [], new Key("Print", [], new Key("Printers", [],
            new Key("P1", [("Name", 1, Sz("Demo Printer")), ("Port", 1, Sz("DEMOPORT")), ("Printer Driver", 1, Sz("Demo Driver")), ("Attributes", 4, Dword(64))]))))));
        var print = new Key("Control", [], new Key("Print", [],
            new Key("Monitors", [], new Key("Demo Monitor", [("Driver", 1, Sz("demomon.dll"))], new Key("DEMOPORT", []))),
            new Key("Environments", [], new Key("Windows x64", [], new Key("Drivers", [], new Key("Version-3", [],
                new Key("Demo Driver", [("Driver", 1, Sz("demodrv.dll")), ("Dependent Files", 7, Multi("demo.ini")), ("Version", 4, Dword(3))])))))));
        var system = Services("ControlSet001",
            new Key("DemoAVSvc", [("Start", 4, Dword(3)), ("ImagePath", 2, Sz(@"C:\Program Files\DemoAV\svc.exe")), ("DependOnService", 7, Multi("RpcSs"))]));
        system.SubKeys[0] = system.SubKeys[0] with { SubKeys = [.. system.SubKeys[0].SubKeys, print] };
        Directory.CreateDirectory(Path.Combine(package, "AvReg"));
        File.WriteAllBytes(Path.Combine(package, "AvReg", "Snapvol.dat"), HiveWriter.Write(new Key("SnapVolumesRoot", [], new Key("MACHINE", [],
            new Key("SOFTWARE", [], new Key("DemoAV", [("Level", 4, Dword(7))]), printers), system))));

        var (code, output) = Run("-i", Path.Combine(_dir, "av"), "-o", Path.Combine(_dir, "out"), "-v", "1");

        Assert.True(code == 0, output);
        var (files, cap, packageXml) = ReadOutput(Path.Combine(_dir, "out"));
        Assert.Contains(files.Keys, f => f.EndsWith(@"\Volumes\C\Program Files\DemoAV\app.exe"));
        // Only the top entries of what the conversion machine lacks are mapped (here: no C: drive).
        Assert.Equal([(@"C:\Program Files\DemoAV", 1u), (@"C:\Windows\System32", 1u)], cap.Maps.Select(m => (m.Orig, m.Kind)).Order());
        // Their targets are their places on the mounted disk, which is mounted in the temp folder here.
        Assert.All(cap.Maps, m => Assert.StartsWith($"{_dir}/tmp/", m.Target));
        Assert.Contains(cap.Registry, r => r.Key == @"hklm\SOFTWARE\DemoAV" && r.Value == "Level");
        Assert.Contains(cap.Registry, r => r.Key == @"hklm\SYSTEM\CurrentControlSet\Services\DemoAVSvc" && r.Value == "ImagePath");
        var service = Assert.Single(cap.Services);
        Assert.Equal(("DemoAVSvc", "RpcSs\0"), (service.Name, service.Dependencies));
        Assert.Equal("Demo Printer", Assert.Single(cap.Printers));
        Assert.Equal(("Demo Driver", "demodrv.dll", "demo.ini\0\0"), Assert.Single(cap.PrinterDrivers));
        Assert.Equal("Demo AV", packageXml.DisplayName);
    }

    [Fact]
    public void InputNeitherKindIsRefused()
    {
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");

        var (code, output) = Run("-i", Path.Combine(_dir, "notes.txt"), "-o", Path.Combine(_dir, "out"));

        Assert.Equal(1, code);
        Assert.Contains("Unable to process input path", output);
    }

    [Fact]
    public void HiveReader_ReadsKeysAndValuesOfWrittenHive()
    {
        var path = Path.Combine(_dir, "test.dat");
        File.WriteAllBytes(path, HiveWriter.Write(new Key("HiveRoot", [("", 1, Sz("default"))],
            new Key("A", [], new Key("B", [("Count", 4, Dword(42)), ("Name", 2, Sz("%TEMP%\\x")), ("List", 7, Multi("one", "two")), ("Blob", 3, new byte[] { 1, 2, 3, 4, 5 })])),
            new Key("C", []))));
        var hive = new RegistryHive(path);

        Assert.True(hive.ParseHive());
        Assert.Equal("(Default)", Assert.Single(hive.Root.Values).ValueName);
        Assert.Equal(["A", "C"], hive.Root.SubKeys.Select(k => k.KeyName));
        var b = hive.GetKey(@"hiveroot\a\b");
        Assert.Same(b, hive.GetKey(@"ROOT\A\B"));
        Assert.Equal(@"HiveRoot\A\B", b.KeyPath);
        Assert.Equal(["42", "%TEMP%\\x", "one two", "01-02-03-04-05"], b.Values.Select(v => v.ValueData));
        Assert.Equal(Multi("one", "two"), b.Values[2].ValueDataRaw);
        Assert.Equal(7u, b.Values[2].VkRecord.DataTypeRaw);
        Assert.Null(hive.GetKey(@"HiveRoot\A\Missing"));
        Assert.False(new RegistryHive(new byte[8192], "zero").ParseHive());
    }

    [Fact]
    public void Icons_RoundTripThroughResourceDll()
    {
        // An .ico of two images (16x16 and 32x32, 32 bits), made up of placeholder bytes.
        var images = new[] { new byte[40], new byte[72] };
        var ico = new List<byte> { 0, 0, 1, 0, 2, 0 };
        var offset = 6 + 32;
        foreach (var (image, size) in images.Zip(new byte[] { 16, 32 }))
        {
            ico.AddRange([size, size, 0, 0, 1, 0, 32, 0]);
            ico.AddRange(BitConverter.GetBytes(image.Length).Concat(BitConverter.GetBytes(offset)));
            offset += image.Length;
        }

        images[1][5] = 7;
        ico.AddRange(images.SelectMany(i => i));
        var dll = Path.Combine(_dir, "icons.package.ico");

        PelteTia.Processor.Util.IconUtil.CreateWin32ResourceDll(dll, [ico.ToArray(), ico.ToArray()]);

        var icons = PelteTia.Processor.Util.IconExtractor.ExtractIcons(dll);
        Assert.Equal(2, icons.Count);
        Assert.Equal(ico.ToArray(), icons[0]);
        Assert.Equal(ico.ToArray(), PelteTia.Processor.Util.IconExtractor.ExtractIconAsBytes(dll));
        Assert.Empty(PelteTia.Processor.Util.IconExtractor.ExtractIcons(Path.Combine(_dir, "missing.exe")));
    }

    [Fact]
    public void ReplacementKeys_LongestFirstAndTiesKept()
    {
        var map = new SortedDictionary<string, string>(new Dictionary<string, string>
        {
            [@"VFS\System"] = @"Windows\System32", [@"VFS\SystemX86"] = @"Windows\SysWOW64", [@"VFS\SystemX64"] = @"Windows\System32"
        }, new LengthComparer());

        Assert.Equal([@"VFS\SystemX64", @"VFS\SystemX86", @"VFS\System"], map.Keys);
    }

    [Fact]
    public void SafeFileNamesAndRedirectPaths()
    {
        Assert.Equal("a_b_c", FileNameUtil.GetSafeFilename("a/b\0c"));
        Assert.Equal(@"C:\App\a.dll", RedirectUtil.GetOriginalPath(@"R\2026-01-01UTC00-00-00-000-X-1\Volumes\C\App\a.dll"));
        Assert.Equal(@"C:\App\a.dll", RedirectUtil.GetOriginalPath(@"R\x-1\Volumes\C/App/a.dll"));
        Assert.Equal(@"D:\plain", RedirectUtil.GetOriginalPath(@"D:\plain"));
        Assert.Equal(["C:", "", "/tmp/x"], new[] { @"C:\App", "C:", "/tmp/x/y.vhdx" }.Select(RedirectUtil.GetParentPath));
        Assert.Equal(Path.Combine("R", @"Volumes\C\App\a.dll"), RedirectUtil.GetRedirectPath("R", @"C:\App\a.dll"));
        Assert.Equal([@"C:\", "", @"\\srv\share"], new[] { @"C:\App\a.lnk", @"[{ProgramFilesX86}]\App", @"\\srv\share\a" }.Select(RedirectUtil.GetPathRoot));
    }
}
