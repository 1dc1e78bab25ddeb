/*
 * Declares managed views of two late-bound COM interfaces so .NET code can call an installer
 * automation object and read the records it returns. Installer resolves a component path from two
 * string keys and returns a Record for a shortcut path. Callers then read that Record's string
 * fields by index, bounded by FieldCount.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// Because the interface is IDispatch-only, each call is dispatched by the DispId shown, so the
    /// DispIds, not member order, must match the COM object.
    /// </summary>
    [ComImport, Guid("000C1090-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Installer
    {
        /// <summary>
        /// C# exposes this as an indexer; COM callers see it under the name ComponentPath.
        /// </summary>
        [DispId(31), IndexerName("ComponentPath")]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Component]
        {
            [DispId(31)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// The result is marshalled back as a COM interface and cast to Record.
        /// </summary>
        [DispId(46)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        Record get_GetShortcutTarget([In, MarshalAs(UnmanagedType.BStr)] string ShortcutPath);
    }


    [ComImport, Guid("000C1093-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Record
    {
        /// <summary>
        /// Settable as well as readable; both accessors share DispId 1.
        /// </summary>
        [IndexerName("StringData"), DispId(1)]
        string this[[In] int Field]
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
            [param: In, MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispId(1)]
            set;
        }

        /// <summary>
        /// FieldCount uses DispId 0, the default member of the dispatch object.
        /// </summary>
        [DispId(0)]
        int FieldCount
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
        }
    }
}
