/*
 * Holds a private list of PrinterEntry values that no member exposes.
 */
using System.Collections.Generic;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.Model
{
    public class PrinterInfoModel
    {
        private List<PrinterEntry> Printers { get; set; }
    }
}
