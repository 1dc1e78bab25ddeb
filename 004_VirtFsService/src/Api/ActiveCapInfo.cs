using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Util;
using static VirtFsService.CapSupport.CapFileStream;
using ProductRegistryInfo = Sentinel.Proto.ProductRegistryInfo;

namespace VirtFsService.Api;

public class ActiveCapInfo
{
    /// <summary>
    /// User sessions this cap is allowed to be read in.
    /// </summary>
    public List<int> AllowedSessions { get; set; } = new List<int>();

    /// <summary>
    /// Determines if this cap is skipping appstreams.
    /// </summary>
    public bool LinksSkipped { get; set; }

    /// <summary>
    /// Determines if this cap is a Frame AAA cap.
    /// </summary>
    public bool IsFaOne { get; set; }

    /// <summary>
    /// Directory path of the cap file state is being read from.
    /// </summary>
    public string CapFilePath { get; set; } = "";

    /// <summary>
    /// All .lnk files associated with this cap and their category.
    /// </summary>
    public List<Lnk> LnkFiles { get; set; } = new List<Lnk>();

    /// <summary>
    /// All application startup commands.
    /// </summary>
    public List<StartupCommandModel> StartupCommands { get; set; } = new List<StartupCommandModel>();

    /// <summary>
    /// Determines if dynamic priority management is enabled.
    /// </summary>
    public bool DynamicPriorityMgmtEnabled { get; set; } = true;

    /// <summary>
    /// List of files and directories that could be added to the profile directory.
    /// </summary>
    public List<VirtualFsEntry> ProfileItems { get; set; } = new List<VirtualFsEntry>();

    /// <summary>
    /// Product registry entries read from the cap; replaced wholesale by SetActiveCapInfo.
    /// </summary>
    public List<ProductRegistryInfo> ProductRegEntries { get; set; } = new List<ProductRegistryInfo>();

    /// <summary>
    /// List of font entries that could be added/removed.
    /// </summary>
    public List<VirtualFsEntry> FontItems { get; set; } = new List<VirtualFsEntry>();

    /// <summary>
    /// Mount points segmented into two parts. ('C', '<data>')
    /// </summary>
    public List<Tuple<string, string>> AddedMountPoints { get; set; } = new List<Tuple<string, string>>();

    /// <summary>
    /// Shared type of the cap file in use.
    /// </summary>
    public string State { get; set; } = "Playing Back";

    /// <summary>
    /// List printer entries from the state file.
    /// </summary>
    public List<PrinterEntry> PrinterEntries { get; internal set; } = new List<PrinterEntry>();

    /// <summary>
    /// Printer driver entries; AddPrinterEntries appends to this list rather than replacing it.
    /// </summary>
    public List<PrinterDriverEntry> PrinterDriverEntries { get; internal set; } = new List<PrinterDriverEntry>();
}
