using System.Collections.Generic;
using System.IO;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;

namespace PelteTia.Util
{
    public static class CapUtil
    {
        /// <summary>
        /// Returns a memory stream holding the CAP file of the given entries.
        /// </summary>
        public static MemoryStream GetCapStream(List<MapEntry> allFsEntries, List<RegistryEntry> allRegEntries,
            List<ServiceEntry> allServiceEntries, List<PrinterEntry> printerEntries, List<PrinterDriverEntry> printerDriverEntries)
        {
            var cw = new AdvancedCapWriter();
            return cw.CreateFromEntries(allRegEntries, allFsEntries, allServiceEntries, printerEntries, printerDriverEntries);
        }
    }
}
