/*
 * Declares the shell32 and user32 calls, structs, enums and COM interface behind icon extraction.
 * Extract chains them: SHGetImageList yields an IImageList for one icon size, SHGetFileInfo gives
 * the file's index in it, IImageList.GetIcon returns an HICON, and DestroyIcon frees it.
 * SHDefExtractIcon, with a size packed by FromLoHi, reads an icon straight from a file.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming
// ReSharper disable CommentTypo
// ReSharper disable ArrangeStaticMemberQualifier
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMethodReturnValue.Global
// ReSharper disable UnusedType.Global

namespace ico.Internal;

internal static class Shell32
{
	/// <summary>
	/// Returns zero on failure; with SHGFI_SYSICONINDEX the result is the system image list, and
	/// psfi.iIcon is the file's index in it.
	/// </summary>
	[DllImport("shell32.dll")]
	public static extern IntPtr SHGetFileInfo(
		string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags );

	/// <summary>
	/// Only SHGFI_SYSICONINDEX is used by Extract. SHGFI_LARGEICON is zero, so large is what is
	/// asked for whenever SHGFI_SMALLICON is absent.
	/// </summary>
	[Flags]
	public enum SHGetFileInfoFlag : uint
	{
		SHGFI_ICON              = 0x000000100,     // get icon
		SHGFI_DISPLAYNAME       = 0x000000200,     // get display name
		SHGFI_TYPENAME          = 0x000000400,     // get type name
		SHGFI_ATTRIBUTES        = 0x000000800,     // get attributes
		SHGFI_ICONLOCATION      = 0x000001000,     // get icon location
		SHGFI_EXETYPE           = 0x000002000,     // return exe type
		SHGFI_SYSICONINDEX      = 0x000004000,     // get system icon index
		SHGFI_LINKOVERLAY       = 0x000008000,     // put a link overlay on icon
		SHGFI_SELECTED          = 0x000010000,     // show icon in selected state
		SHGFI_ATTR_SPECIFIED    = 0x000020000,     // get only specified attributes
		SHGFI_LARGEICON         = 0x000000000,     // get large icon
		SHGFI_SMALLICON         = 0x000000001,     // get small icon
		SHGFI_OPENICON          = 0x000000002,     // get open icon
		SHGFI_SHELLICONSIZE     = 0x000000004,     // get shell size icon
		SHGFI_USEFILEATTRIBUTES = 0x000000010,     // use passed dwFileAttribute
		SHGFI_ADDOVERLAYS       = 0x000000020,     // apply the appropriate overlays
		SHGFI_OVERLAYINDEX      = 0x000000040      // Get the index of the overlay
	}

	/// <summary>
	/// Field order and the 260 and 80 character buffers must match the native struct, whose size
	/// GetRaw takes from Marshal.SizeOf. readonly only blocks managed writes; the marshaller still
	/// fills the fields.
	/// </summary>
	public struct SHFILEINFO
	{
		public readonly IntPtr hIcon;

		public readonly int iIcon;

		public readonly uint dwAttributes;

		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 260 )]
		public readonly string szDisplayName;

		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 80 )]
		public readonly string szTypeName;
	}

	/// <summary>
	/// Bound by ordinal 727, not by name. The riid must be the IImageList IID, and the marshaller
	/// wraps the returned pointer as IImageList.
	/// </summary>
	[DllImport("shell32.dll", EntryPoint = "#727", SetLastError = false)]
	public static extern int SHGetImageList(
		int iImageList, ref Guid riid, ref IImageList ppv );

	/// <summary>
	/// Same ordinal as SHGetImageList, but the result comes back as a raw pointer instead of a COM
	/// wrapper.
	/// </summary>
	[DllImport("shell32.dll", EntryPoint = "#727", SetLastError = false)]
	public static extern int SHGetImageListHandle(
		int iImageList, ref Guid riid, ref IntPtr handle );

	/// <summary>
	/// Returns nonzero on success; each HICON from GetIcon or SHDefExtractIcon must be passed here
	/// once.
	/// </summary>
	[DllImport("user32")]
	public static extern int DestroyIcon( IntPtr hIcon );

	/// <summary>
	/// Returns an HRESULT, 0 meaning success; either handle may stay zero, and both belong to the
	/// caller.
	/// </summary>
	[DllImport("Shell32.dll", SetLastError = false)]
	public static extern int SHDefExtractIcon(
		string        iconFile, int iconIndex, uint flags,
		ref IntPtr    hiconLarge, ref IntPtr hiconSmall, uint iconSize );

	/// <summary>
	/// Example: FromLoHi(48, 16).Number is 16 * 65536 + 48 = 1048624 on little-endian hardware,
	/// since Low fills the first two bytes and High the next two.
	/// </summary>
	public static IconUnion FromLoHi( ushort lo, ushort hi )
	{
		return new IconUnion
			{
				Low = lo,
				High = hi
			};
	}

	/// <summary>
	/// Number overlays Low and High in the same four bytes, so writing the halves sets the whole
	/// value without shifts.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct IconUnion
	{
		[FieldOffset(0)]
		public UInt32 Number;

		[FieldOffset(0)]
		public UInt16 Low;

		[FieldOffset(2)]
		public UInt16 High;
	}

	/// <summary>
	/// Its values are what IconSize passes as iImageList.
	/// </summary>
	[Flags]
	public enum SHGetImageListImageType : int
	{
		SHIL_LARGE      = 0x0,         // normally 32x32
		SHIL_SMALL      = 0x1,         // normally 16x16
		SHIL_EXTRALARGE = 0x2,         // normally 48x48
		SHIL_SYSSMALL   = 0x3,         // normally 16x16, but will change wiith the system icon size
		SHIL_JUMBO      = 0x4,         // normally 256x256 at Vista, returns 48x48 if no jumbo
	}

	/// <summary>
	/// COM calls go by vtable slot in declaration order, so no member may be moved or removed.
	/// PreserveSig hands back each HRESULT as an int instead of throwing.
	/// </summary>
	[ComImport( )]
	[Guid( "46EB5926-582E-4017-9FDF-E8998DAA0950" )]
	[InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
	public interface IImageList
	{
		[PreserveSig]
		int Add( IntPtr hbmImage, IntPtr hbmMask, ref int pi );

		[PreserveSig]
		int ReplaceIcon( int i, IntPtr hicon, ref int pi );

		[PreserveSig]
		int SetOverlayImage( int iImage, int iOverlay );

		[PreserveSig]
		int Replace( int i, IntPtr hbmImage, IntPtr hbmMask );

		[PreserveSig]
		int AddMasked( IntPtr hbmImage, int crMask, ref int pi );

		[PreserveSig]
		int Draw( ref IMAGELISTDRAWPARAMS pimldp );

		[PreserveSig]
		int Remove( int i );

		/// <summary>
		/// Writes an HICON that the caller must destroy into picon.
		/// </summary>
		[PreserveSig]
		int GetIcon( int i, int flags, ref IntPtr picon );

		[PreserveSig]
		int GetImageInfo( int i, ref IMAGEINFO pImageInfo );

		[PreserveSig]
		int Copy( int iDst, IImageList punkSrc, int iSrc, int uFlags );

		[PreserveSig]
		int Merge( int i1, IImageList punk2, int i2, int dx, int dy, ref Guid riid, ref IntPtr ppv );

		[PreserveSig]
		int Clone( ref Guid riid, ref IntPtr ppv );

		[PreserveSig]
		int GetImageRect( int i, ref RECT prc );

		[PreserveSig]
		int GetIconSize( ref int cx, ref int cy );

		[PreserveSig]
		int SetIconSize( int cx, int cy );

		[PreserveSig]
		int GetImageCount( ref int pi );

		[PreserveSig]
		int SetImageCount( int uNewCount );

		[PreserveSig]
		int SetBkColor( int clrBk, ref int pclr );

		[PreserveSig]
		int GetBkColor( ref int pclr );

		[PreserveSig]
		int BeginDrag( int iTrack, int dxHotspot, int dyHotspot );

		[PreserveSig]
		int EndDrag();

		[PreserveSig]
		int DragEnter( IntPtr hwndLock, int x, int y );

		[PreserveSig]
		int DragLeave( IntPtr hwndLock );

		[PreserveSig]
		int DragMove( int x, int y );

		[PreserveSig]
		int SetDragCursorImage( ref IImageList punk, int iDrag, int dxHotspot, int dyHotspot );

		[PreserveSig]
		int DragShowNolock( int fShow );

		[PreserveSig]
		int GetDragImage( ref POINT ppt, ref POINT pptHotspot, ref Guid riid, ref IntPtr ppv );

		[PreserveSig]
		int GetItemFlags( int i, ref int dwFlags );

		[PreserveSig]
		int GetOverlayImage( int iOverlay, ref int piIndex );
	}

	public struct IMAGELISTDRAWPARAMS
	{
		public readonly int    cbSize;
		public readonly IntPtr himl;
		public readonly int    i;
		public readonly IntPtr hdcDst;
		public readonly int    x;
		public readonly int    y;
		public readonly int    cx;
		public readonly int    cy;
		public readonly int    xBitmap; // x offest from the upperleft of bitmap
		public readonly int    yBitmap; // y offset from the upperleft of bitmap
		public readonly int    rgbBk;
		public readonly int    rgbFg;
		public readonly int    fStyle;
		public readonly int    dwRop;
		public readonly int    fState;
		public readonly int    Frame;
		public readonly int    crEffect;
	}

	public struct IMAGEINFO
	{
		public readonly IntPtr hbmImage;
		public readonly IntPtr hbmMask;
		public readonly int    Unused1;
		public readonly int    Unused2;
		public readonly RECT   rcImage;
	}

	/// <summary>
	/// Four 32-bit ints in native order, so IMAGEINFO keeps its native size and offsets.
	/// </summary>
	public struct RECT
	{
		private readonly int left;
		private readonly int top;
		private readonly int right;
		private readonly int bottom;
	}

	public struct POINT
	{
		private readonly int x;
		private readonly int y;
	}

	/// <summary>
	/// GetRaw passes ILD_TRANSPARENT to IImageList.GetIcon; the values combine as bit flags.
	/// </summary>
	[Flags]
	public enum ImageListGetIconFlag : int
	{
		ILD_NORMAL            = 0x00000000,
		ILD_TRANSPARENT       = 0x00000001,
		ILD_BLEND25           = 0x00000002,
		ILD_SELECTED          = 0x00000004,
		ILD_MASK              = 0x00000010,
		ILD_IMAGE             = 0x00000020,
		ILD_ROP               = 0x00000040,
		ILD_PRESERVEALPHA     = 0x00001000,
		ILD_SCALE             = 0x00002000,
		ILD_DPISCALE          = 0x00004000
	}
}
