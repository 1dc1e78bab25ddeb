using System.Text;
using VirtFsService.CapSupport;
using Xunit;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.Tests;

public class CapRoundTripTests
{
    private static string Utf16(string s, out uint size)
    {
        size = (uint)Encoding.Unicode.GetByteCount(s);
        return s;
    }

    [Fact]
    public void EntriesWrittenByTheWriterAreReadBackByTheReader()
    {
        var map = new MapEntry { link_kind = (uint)LinkKind.Copy, kind = (uint)MapKind.File };
        map.target_path = Utf16(@"C:\Layers\App 2024-01-02UTC-1\Volumes\C\app.exe", out map.target_size);
        map.orig_path = Utf16(@"C:\Program Files\App\app.exe", out map.orig_path_size);
        var data = Encoding.Unicode.GetBytes("hello\0");
        var reg = new RegistryEntry
        {
            operation = (uint)RegOperationKind.SetValue,
            data_type = 1,
            data = data,
            data_size = (ulong)data.Length,
        };
        reg.key_name = Utf16(@"\registry\machine\software\app", out reg.key_name_size);
        reg.value_name = Utf16("Greeting", out reg.value_name_size);
        var service = new ServiceEntry { service_type = 16, start_type = 2, error_control = 1 };
        service.service_name = Utf16("AppSvc", out service.service_name_size);
        service.display_name = Utf16("App service", out service.display_name_size);
        service.binary_path = Utf16(@"C:\Program Files\App\svc.exe", out service.binary_path_size);

        var file = Path.Combine(Path.GetTempPath(), $"virtfs-{Guid.NewGuid():N}.cap");
        try
        {
            using (var stream = new AdvancedCapWriter().CreateFromEntries(new List<RegistryEntry> { reg },
                       new List<MapEntry> { map }, new List<ServiceEntry> { service }, new List<PrinterEntry>(),
                       new List<PrinterDriverEntry>()))
            {
                File.WriteAllBytes(file, stream.ToArray());
            }

            new AdvancedCapReader(file).GetEntriesByType(out var regs, out var maps, out var services,
                out var drivers, out var printers);

            var readMap = Assert.Single(maps);
            Assert.Equal(map.orig_path, readMap.orig_path);
            Assert.Equal(map.target_path, readMap.target_path);
            Assert.Equal(map.link_kind, readMap.link_kind);
            var readReg = Assert.Single(regs);
            Assert.Equal(reg.key_name, readReg.key_name);
            Assert.Equal(reg.value_name, readReg.value_name);
            Assert.Equal(reg.operation, readReg.operation);
            // A string value comes back with one more UTF-16 null; the size it was written with stays.
            Assert.Equal(data.Concat(new byte[2]), readReg.data);
            Assert.Equal((ulong)data.Length, readReg.original_data_size);
            var readService = Assert.Single(services);
            Assert.Equal("AppSvc", readService.service_name);
            Assert.Equal(service.binary_path, readService.binary_path);
            Assert.Equal(2u, readService.start_type);
            Assert.Empty(drivers);
            Assert.Empty(printers);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
