using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// Receives the entries of a cap file one by one from AdvancedCapReader.Process.
    /// </summary>
    public interface ICapProcessor
    {
        void StartProcessing(string capFilePath, CapMetadata metadata);
        void ProcessMap(MapEntry entry);
        void ProcessRegistry(RegistryEntry entry);
        void ProcessService(ServiceEntry entry);
        void ProcessPrinterDriver(PrinterDriverEntry entry);
        void ProcessPrinter(PrinterEntry entry);
        void CompleteProcessing();
    }
}
