// Stand-in for the Shell32 COM interop assembly (not served by any registry here): the interface
// declarations of the Windows shell automation objects the callers use. The objects themselves
// come from the Windows shell ("Shell.Application") at run time.
using System.Runtime.InteropServices;

namespace Shell32;

[ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface Folder
{
    [DispId(0x60020008)]
    FolderItem ParseName([MarshalAs(UnmanagedType.BStr)] string bName);
}

[ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface FolderItem
{
    [DispId(0x60020007)]
    object GetLink { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

    [DispId(0x60020009)]
    bool IsLink { get; }
}

[ComImport, Guid("88A05C00-F000-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface ShellLinkObject
{
    [DispId(0x60020000)]
    string Path { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020002)]
    string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020004)]
    string WorkingDirectory { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020006)]
    string Arguments { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020008)]
    int Hotkey { get; set; }

    [DispId(0x6002000a)]
    int ShowCommand { get; set; }

    [DispId(0x6002000e)]
    int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string pbs);
}

[ComImport, Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IShellLinkDual2
{
    [DispId(0x60020000)]
    string Path { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020004)]
    string WorkingDirectory { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020006)]
    string Arguments { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }

    [DispId(0x60020010)]
    void Save([MarshalAs(UnmanagedType.Struct)] object vWhere);
}
