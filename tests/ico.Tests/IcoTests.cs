using System.Diagnostics;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Icon;
using ico;
using suite.tests;
using Xunit;

namespace ico.Tests;

public class IcoTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("ico-tests-").FullName;

    /// <summary>Runs bin/ico as a user would; returns the exit code and standard output.</summary>
    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SystemsAndNetworking.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var info = new ProcessStartInfo(Path.Combine(root, "bin", "ico")) { RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = stderr.Result;
        return (process.ExitCode, output);
    }

    /// <summary>The start of a PNG of the given size (signature and IHDR; nothing here decodes the pixels).</summary>
    private static byte[] Png(int size, byte tag)
    {
        byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
        return [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
                .. BigEndian(size), .. BigEndian(size), 8, 6, 0, 0, 0, tag, tag, tag, tag];
    }

    [Fact]
    public void ExtractBmpPrintsTheIconOfAPackageXml()
    {
        var png = Png(8, 200);
        var xml = Path.Combine(folder, "demo.package.xml");
        File.WriteAllText(xml, $"<Package><Name>demo</Name><Icon>{Convert.ToBase64String(png)}</Icon></Package>");
        var bmp = Path.Combine(folder, "out", "demo.png");

        var result = Run("ExtractBmp", "/Source", xml, "/Destination", bmp);

        Assert.Equal(0, result.ExitCode);
        Assert.Equal(Convert.ToBase64String(png), result.Output.Trim());
        Assert.Equal(png, File.ReadAllBytes(bmp));
        // An existing destination is refused, not overwritten.
        Assert.NotEqual(0, Run("ExtractBmp", "/Source", xml, "/Destination", bmp).ExitCode);
    }

    [Fact]
    public void ExtractBmpWritesABareFileNameInTheCurrentFolder()
    {
        var png = Png(8, 200);
        var dir = SuiteProgram.NewTempFolder();
        File.WriteAllText(Path.Combine(dir, "demo.package.xml"), $"<Package><Icon>{Convert.ToBase64String(png)}</Icon></Package>");

        Assert.Equal(0, SuiteProgram.Run("ico", dir, "ExtractBmp", "/Source", "demo.package.xml", "/Destination", "icon.png").ExitCode);
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(dir, "icon.png")));
    }

    [Fact]
    public void CreateDllEmbedsEachIcoAsAGroupInOrder()
    {
        var first = Path.Combine(folder, "first.ico");
        var second = Path.Combine(folder, "second.ico");
        Ico.Save(first, Png(16, 1));
        Ico.Save(second, Png(48, 2));
        var dll = Path.Combine(folder, "dll", "icons.dll");

        Assert.Equal(0, Run("CreateDll", "/Sources", $"{first}, {second}", "/Destination", dll).ExitCode);

        var groups = IconResource.FromDirectory(PEImage.FromFile(dll).Resources!, IconType.Icon).Groups.OrderBy(g => g.Id).ToList();
        Assert.Equal([1u, 2u], groups.Select(g => g.Id));
        Assert.Equal(16, groups[0].Icons.Single().Width);
        Assert.Equal(48, groups[1].Icons.Single().Width);
        Assert.Equal(Png(48, 2), groups[1].Icons.Single().PixelData.WriteIntoArray());
    }

    [Fact]
    public void CreateDllFailsBeforeWritingWhenASourceIsMissing()
    {
        var dll = Path.Combine(folder, "icons.dll");
        Assert.NotEqual(0, Run("CreateDll", "/Sources", Path.Combine(folder, "missing.ico"), "/Destination", dll).ExitCode);
        Assert.False(File.Exists(dll));
    }

    [Fact]
    public void SaveWritesAnIcoHoldingTheImageInANewFolder()
    {
        var png = Png(300, 9);
        var file = Path.Combine(folder, "new", "app.ico");

        Ico.Save(file, png);

        var bytes = File.ReadAllBytes(file);
        // ICONDIR with one entry; 300 pixels is past a byte, so the size reads 0 (256 and more).
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 0, 0 }, bytes[..8]);
        Assert.Equal(png.Length, BitConverter.ToInt32(bytes, 14));
        Assert.Equal(png, bytes[22..]);
    }
}
