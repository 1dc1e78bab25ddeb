using Xunit;
using System.Text;
using cs_cap;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;
using K4os.Compression.LZ4;

namespace cs_cap.Tests;

public class CapTests
{
    private static uint Size(string s) => (uint)Encoding.Unicode.GetByteCount(s);

    private static RegistryEntry Reg(string key, string value, string data, uint type = 1) => new()
    {
        operation = 1, data_type = type,
        key_name = key, key_name_size = Size(key),
        value_name = value, value_name_size = Size(value),
        data = Encoding.Unicode.GetBytes(data), data_size = Size(data),
    };

    private static ServiceEntry Service() => new()
    {
        service_type = 16, start_type = 2, error_control = 1,
        service_name = "svc", service_name_size = Size("svc"),
        display_name = "My Service", display_name_size = Size("My Service"),
        binary_path = @"C:\app\svc.exe", binary_path_size = Size(@"C:\app\svc.exe"),
        dependencies = "rpcss\0tcpip\0", dependencies_size = Size("rpcss\0tcpip\0"),
        service_security_sddl = "D:(A;;CCLC;;;WD)",
    };

    private static PrinterDriverEntry Driver()
    {
        var d = new PrinterDriverEntry
        {
            name = "Drv", environment = "Windows x64", driver_path = @"C:\d\drv.dll", data_file = @"C:\d\data.gpd",
            config_file = @"C:\d\ui.dll", help_file = "", dependent_files = @"C:\d\a.dll" + "\0", monitor_name = "",
            default_data = "", previous_names = "", mfg_name = "Maker", oem_url = "", hardware_id = "hw", provider = "P",
            version = 3, driver_version = 42,
        };
        d.driver_date.dwHighDateTime = 7;
        d.driver_date.dwLowDateTime = 9;
        d.name_size = Size(d.name); d.environment_size = Size(d.environment); d.driver_path_size = Size(d.driver_path);
        d.data_file_size = Size(d.data_file); d.config_file_size = Size(d.config_file); d.dependent_files_size = Size(d.dependent_files);
        d.mfg_name_size = Size(d.mfg_name); d.hardware_id_size = Size(d.hardware_id); d.provider_size = Size(d.provider);
        return d;
    }

    private static PrinterEntry Printer()
    {
        var p = new PrinterEntry
        {
            dacl_present = 1, devmode_present = 1, server_name = "", printer_name = "Office", share_name = "", port_name = "LPT1:",
            driver_name = "Drv", comment = "c", location = "", sep_file = "", print_processor = "winprint", data_type = "RAW",
            parameters = "", attributes = 64, priority = 1, status = 0, jobs = 2,
        };
        p.printer_name_size = Size(p.printer_name); p.port_name_size = Size(p.port_name); p.driver_name_size = Size(p.driver_name);
        p.comment_size = Size(p.comment); p.print_processor_size = Size(p.print_processor); p.data_type_size = Size(p.data_type);
        p.port.port_name = "LPT1:"; p.port.monitor_name = "Local Port"; p.port.monitor_environemnt = "Windows x64";
        p.port.monitor_dll = "localspl.dll"; p.port.description = "Local Port"; p.port.port_type = 3;
        p.dacl.AclRevision = 2; p.dacl.AceCount = 4;
        p.dev_mode.dmDeviceName = "Office"; p.dev_mode.dmFormName = "Letter"; p.dev_mode.dmCopies = 2; p.dev_mode.dmFields = DM.Copies;
        return p;
    }

    private static void Write(string file, List<RegistryEntry> regs, List<MapEntry>? maps = null, List<ServiceEntry>? services = null,
        List<PrinterEntry>? printers = null, List<PrinterDriverEntry>? drivers = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = new AdvancedCapWriter().CreateFromEntries(regs, maps ?? [], services ?? [], printers ?? [], drivers ?? []);
        File.WriteAllBytes(file, stream.ToArray());
    }

    private static string NewFolder() => Directory.CreateTempSubdirectory("cs_cap-tests-").FullName;

    [Fact]
    public async Task ReaderWaitsForACapAnotherProgramHoldsForAMoment()
    {
        var file = Path.Combine(NewFolder(), "appinstall.cap");
        Write(file, [Reg(@"HKLM\Software\Held", "", "", 0)]);
        var held = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var release = Task.Delay(1500).ContinueWith(_ => held.Dispose());

        new AdvancedCapReader(file).GetEntriesByType(out var regs, out _, out _, out _, out _);

        await release;
        Assert.Equal(@"HKLM\Software\Held", regs.Single().key_name);
    }

    [Fact]
    public void ReaderReadsWhatTheWriterWrote()
    {
        var file = Path.Combine(NewFolder(), "appinstall.cap");
        var map = new MapEntry { link_kind = 0, kind = 1, target_path = @"D:\redir\Volumes\C\app", orig_path = @"C:\app" };
        map.target_size = Size(map.target_path);
        map.orig_path_size = Size(map.orig_path);
        Write(file, [Reg(@"HKLM\Software\Vendor\App", "Path", @"C:\app"), Reg(@"HKLM\Software\Vendor", "", "", 0)],
            [map], [Service()], [Printer()], [Driver()]);

        new AdvancedCapReader(file).GetEntriesByType(out var regs, out var maps, out var services, out var drivers, out var printers);

        Assert.Equal([@"HKLM\Software\Vendor", @"HKLM\Software\Vendor\App"], regs.Select(r => r.key_name));
        var sz = regs[1];
        Assert.Equal("Path", sz.value_name);
        // REG_SZ data comes back with its terminator; the size in the file is kept beside it.
        Assert.Equal(@"C:\app", Encoding.Unicode.GetString(sz.data).TrimEnd('\0'));
        Assert.Equal(Size(@"C:\app") + 2, sz.data_size);
        Assert.Equal(Size(@"C:\app"), sz.original_data_size);

        Assert.Equal((map.target_path, map.orig_path, 1u), (maps.Single().target_path, maps.Single().orig_path, maps.Single().kind));

        var service = services.Single();
        Assert.Equal(("svc", "My Service", "D:(A;;CCLC;;;WD)", @"C:\app\svc.exe", "rpcss\0tcpip\0", 2u),
            (service.service_name, service.display_name, service.service_security_sddl, service.binary_path, service.dependencies, service.start_type));

        var driver = drivers.Single();
        Assert.Equal(("Drv", @"C:\d\drv.dll", @"C:\d\a.dll", "Maker", 7, 9, 42ul),
            (driver.name, driver.driver_path, driver.dependent_files, driver.mfg_name, driver.driver_date.dwHighDateTime, driver.driver_date.dwLowDateTime, driver.driver_version));

        var printer = printers.Single();
        Assert.Equal(("Office", "LPT1:", "winprint", "localspl.dll", "Local Port", (ushort)4, "Letter", (short)2, 2ul),
            (printer.printer_name, printer.port.port_name, printer.print_processor, printer.port.monitor_dll, printer.port.monitor_name,
             printer.dacl.AceCount, printer.dev_mode.dmFormName, printer.dev_mode.dmCopies, printer.jobs));
    }

    [Fact]
    public void CapFunctionsRunOnAWrittenCap()
    {
        var mount = NewFolder();
        var capFile = Path.Combine(mount, "2026-01-01UTC00-00-00-000-app-1", "Data", "appinstall.cap");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Write(capFile,
        [
            Reg(@"HKCU\Software\App", "Last", home + @"\docs\a.txt"),
            Reg(@"HKCU\Software\App", "Other", @"D:\data"),
            Reg(@"HKLM\Software\App", "Home", home + @"\x"),
            Reg(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.txt\OpenWithList", "a", "notepad.exe"),
        ]);

        Assert.Equal(capFile, Cap.FindCapFile(mount));
        Assert.Null(Cap.FindCapFile(NewFolder()));
        var capDirectory = Cap.GetCapDirectory(capFile);
        Assert.Equal(Path.GetDirectoryName(capFile), capDirectory);

        Cap.CreateFileSuppressACL(capDirectory);
        Cap.CreateFileDisableShortPaths(capDirectory);
        Assert.Equal(0, new FileInfo(Path.Combine(capDirectory, "Suppress.ACL")).Length);
        Assert.Equal(0, new FileInfo(Path.Combine(capDirectory, "DisableShortPaths")).Length);

        // No UserChoice value in the capture: no association, and never a null list.
        Cap.GatherExtensions(capFile, [], out var associations);
        Assert.Empty(associations);
        Cap.GatherExtensions(null, [], out associations);
        Assert.Empty(associations);

        // Untattoo: per-user string values under the user's profile get the placeholder; machine
        // values and other paths stay.
        Cap.UnTattooRegEntries(capFile);
        new AdvancedCapReader(capFile).GetEntriesByType(out var regs, out _, out _, out _, out _);
        string Value(string key, string name) =>
            Encoding.Unicode.GetString(regs.Single(r => r.key_name == key && r.value_name == name).data).TrimEnd('\0');
        Assert.Equal(@"++++%userprofile%++++\docs\a.txt", Value(@"HKCU\Software\App", "Last"));
        Assert.Equal(@"D:\data", Value(@"HKCU\Software\App", "Other"));
        Assert.Equal(home + @"\x", Value(@"HKLM\Software\App", "Home"));
        Assert.Equal(4, regs.Count);
    }

    [Fact]
    public void ReaderDecompressesAnOptCap()
    {
        var folder = NewFolder();
        var capFile = Path.Combine(folder, "appinstall.cap");
        Write(capFile, [Reg(@"HKLM\Software\Opt", "v", "packed")]);
        var cap = File.ReadAllBytes(capFile);

        using (var opt = new BinaryWriter(File.Create(capFile + ".opt")))
        {
            opt.Write(CapFileStream.OptMagic);
            opt.Write((ulong)cap.Length);
            opt.Write(1u);
            opt.Write((uint)OptCompressionKind.Lz4);
            foreach (var block in cap.Chunk(64))
            {
                var packed = new byte[LZ4Codec.MaximumOutputSize(block.Length)];
                var length = LZ4Codec.Encode(block, packed);
                opt.Write((uint)length);
                opt.Write((uint)block.Length);
                opt.Write(packed, 0, length);
            }
            opt.Write(0ul);
        }

        new AdvancedCapReader(capFile + ".opt").GetEntriesByType(out var regs, out _, out _, out _, out _);
        Assert.Equal(@"HKLM\Software\Opt", regs.Single().key_name);
    }
}
