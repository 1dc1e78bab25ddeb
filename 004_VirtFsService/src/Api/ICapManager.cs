using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using VirtFsService.Model;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.Api;

/// <summary>
/// The caps in play and what each one holds (CapManager).
/// </summary>
public interface ICapManager
{
    ConcurrentDictionary<string, ActiveCapInfo> CapList { get; set; }
    event Action CapAdded;
    void AddOrUpdateCapInfo(string capFile, int allowedSession, out ActiveCapInfo existingInfo);
    void AddLnkFiles(string capFile, List<Lnk> lnkFilePaths);
    void SetActiveCapInfo(string capFile, ActiveCapInfo capInfo);
    void SetSkipLinks(string capFile, bool skipLinks);
    void AddMountPointsAdded(string capFile, List<Tuple<string, string>> mountPointsAdded);
    void AddStartupCommands(string capFile, List<StartupCommandModel> startupCommands);
    void AddPrinterEntries(string capFile, List<PrinterEntry> printerEntries, List<PrinterDriverEntry> printerDriverEntries);
    bool Contains(string capFile);
    List<ActiveCapInfo> GetAllInfo();
    void GetInfo(string capFile, out ActiveCapInfo info);
    bool IsAllowedSession(string capFile, int session);
    void RemoveAllowedSession(string capFile, int session);
    bool RemoveInfo(string capFile);
    void SetState(string capFile, string state);
    void SetProfileItems(string capFile, List<VirtualFsEntry> profileItems);
    void SetFontItems(string capFile, List<VirtualFsEntry> fontItems);
}
