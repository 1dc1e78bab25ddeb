/*
 * Gets the icon the Windows shell shows for a file and turns it into PNG bytes or an .ico. GetRaw
 * reads one size from the system image list. GetBest fetches three sizes, trims each to its opaque
 * pixels and keeps the largest whose PNG length differs from every smaller one's. ToBmp, ToIco and
 * ToIcos pass that icon on. Package XML sources skip the shell, and ExtractSizeIcon reads through
 * SHDefExtractIcon instead.
 */
using garretec.log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Guid = System.Guid;

namespace ico.Internal;

internal static class Extract
{
	public static byte[]? ToBmp( string source, string? destinationBmp = null )
	{
		Log.Info( $"ico.{nameof(Extract)}.{nameof(ToBmp)}" );
		Log.Debug( $"   {nameof(source)}         : " + source );
		Log.Debug( $"   {nameof(destinationBmp)} : " + destinationBmp );
		// Such a file already holds its icon as base64 text, so it is decoded and returned without
		// the shell.
		if( source.EndsWith( ".package.xml" ) )
		{
			return FromXmlToBmp( source, destinationBmp );
		}
		// Passing -1 lets GetRaw use the file's own system icon index; bytes is null when no icon
		// was found.
		var bytes = GetBest( source, -1 )
			?.ToBitmap()
			.ToBytes();
		if( destinationBmp != null )
		{
			var destination = Path.GetDirectoryName( destinationBmp );
			// A bare file name has an empty directory part, so only a missing real folder is
			// created.
			if( ! string.IsNullOrEmpty( destination ) && ! Directory.Exists( destination ) )
			{
				Directory.CreateDirectory( destination );
			}
			if( File.Exists( destinationBmp ) )
			{
				File.Delete( destinationBmp );
			}
			File.WriteAllBytes( destinationBmp, bytes ?? [] );
		}
		return bytes;
	}

	internal static void ToIcos( List<string> sources, string destinationFolder )
	{
		foreach( var source in sources )
		{
			// A new GUID per icon keeps sources with the same name from overwriting each other.
			var destinationIco = Path.Combine( destinationFolder, $"{Guid.NewGuid()}.ico" );
			ToIco( source, destinationIco );
		}
	}

	public static void ToIco( string source, string destinationIco )
	{
		Log.Info( $"ico.{nameof(Extract)}.{nameof(ToIco)}" );
		Log.Debug( $"   {nameof(source)}         : " + source );
		Log.Debug( $"   {nameof(destinationIco)} : " + destinationIco );
		var icon = GetBest( source, -1 );
		BmpIco.Save( destinationIco, icon );
	}

	/// <summary>
	/// The icon at iconIndex of a file (.exe, .dll, .ico, .lnk) at the size iconSize packs
	/// (Shell32.FromLoHi: large in the low word, small in the high word), as PNG bytes; null when
	/// the file gives none. Shell32's SHDefExtractIcon: Windows only.
	/// </summary>
	public static byte[]? ExtractSizeIcon( string path, int iconIndex, uint iconSize )
	{
		var large = IntPtr.Zero;
		var small = IntPtr.Zero;
		try
		{
			if( Shell32.SHDefExtractIcon( path, iconIndex, 0, ref large, ref small, iconSize ) != 0 || large == IntPtr.Zero )
			{
				return null;
			}
			using var icon = Icon.FromHandle( large );
			// The PNG bytes are taken here, before the using block disposes the Icon and the
			// finally block destroys its handle.
			return icon.ToBitmap().ToBytes();
		}
		finally
		{
			// Both handles belong to this method, so each filled one is freed on every exit, the
			// null return included.
			if( large != IntPtr.Zero ) _ = Shell32.DestroyIcon( large );
			if( small != IntPtr.Zero ) _ = Shell32.DestroyIcon( small );
		}
	}

	private static byte[] FromXmlToBmp( string sourceXml, string? destinationBmp = null )
	{
		Log.Info( $"ico.{nameof(Extract)}.{nameof(FromXmlToBmp)}" );
		Log.Debug( $"   {nameof(sourceXml)}      : " + sourceXml );
		Log.Debug( $"   {nameof(destinationBmp)} : " + destinationBmp );
		var doc         = XDocument.Load( sourceXml );
		// First throws when there is no Icon element, and FromBase64String throws on malformed
		// text.
		var first       = doc.Descendants( "Icon" ).First();
		var bytes       = Convert.FromBase64String( first.Value );
		if( destinationBmp != null )
		{
			var destination = Path.GetDirectoryName( destinationBmp );
			if( ! string.IsNullOrEmpty( destination ) && ! Directory.Exists( destination ) )
			{
				Directory.CreateDirectory( destination );
			}
			if( File.Exists( destinationBmp ) )
			{
				File.Delete( destinationBmp );
			}
			File.WriteAllBytes( destinationBmp, bytes );
		}
		return bytes;
	}

	/// <summary>
	/// Equal trimmed PNG lengths count as the same image, so the smaller size wins. Example: if
	/// extra large and large both trim to the same 32x32 picture, extra large is dropped, and large
	/// is returned unless it matches small too.
	/// </summary>
	private static Icon? GetBest( string path, int iconIndex = -1 )
	{
		var small  = GetRaw( path, IconSize.Small, iconIndex );
		var large  = GetRaw( path, IconSize.Large, iconIndex );
		var xLarge = GetRaw( path, IconSize.XLarge, iconIndex );
		var smallBitmap  = TrimBitmap( small ?.ToBitmap() );
		var largeBitmap  = TrimBitmap( large ?.ToBitmap() );
		var xLargeBitmap = TrimBitmap( xLarge?.ToBitmap() );
		var xLargeBytes = xLargeBitmap?.ToBytes();
		var largeBytes  = largeBitmap?.ToBytes();
		var smallBytes  = smallBitmap?.ToBytes();
		// Lifted comparison: two nulls are equal, but a length and null are not.
		if(
			xLargeBytes?.Length == largeBytes?.Length
			|| xLargeBytes?.Length == smallBytes?.Length )
		{
			xLarge = null;
		}
		if(
			largeBytes?.Length == smallBytes?.Length )
		{
			large = null;
		}
		return xLarge
			?? large
			?? small;
	}

	private static Icon? GetRaw( string path, IconSize iconSize, int iconIndex = -1 )
	{
		// Must equal the IID on Shell32.IImageList for the returned object to be usable through
		// that interface.
		var uGuid = new Guid( "46EB5926-582E-4017-9FDF-E8998DAA0950" );
		Shell32.IImageList? imageListHandle = null;

		// The HRESULT is ignored. On failure the list stays null, ?. skips GetIcon and hIcon stays
		// zero, ending in the null return.
		_ = Shell32.SHGetImageList( (int) iconSize, ref uGuid, ref imageListHandle );

		var shfi = default( Shell32.SHFILEINFO );

		var cbFileInfo = (uint) Marshal.SizeOf( shfi.GetType() );

		// SHGFI_SYSICONINDEX makes shfi.iIcon the file's index in the system image list; zero back
		// means failure.
		var returnValue = Shell32.SHGetFileInfo( path, 0, ref shfi, cbFileInfo, (uint) Shell32.SHGetFileInfoFlag.SHGFI_SYSICONINDEX );
		if( returnValue.Equals( IntPtr.Zero ) )
		{
			Log.Warn( $"{nameof(Extract)}.{nameof(GetRaw)} {nameof(Shell32)}.{nameof(Shell32.SHGetFileInfo)} returnValue == {nameof(IntPtr)}.{nameof(IntPtr.Zero)}, returning" );
			return null;
		}
		// ToBmp and ToIco pass -1 through GetBest, so the shell's index for this file is used.
		if( iconIndex < 0 )
		{
			iconIndex = shfi.iIcon;
			Log.Debug( $"{nameof(Extract)}.{nameof(GetRaw)} {nameof(iconIndex)} {iconIndex}" );
		}
		IntPtr hIcon = IntPtr.Zero;
		imageListHandle?.GetIcon( iconIndex, (int) Shell32.ImageListGetIconFlag.ILD_TRANSPARENT, ref hIcon );
		if( hIcon == IntPtr.Zero )
		{
			Log.Warn( $"{nameof(Extract)}.{nameof(GetRaw)} {nameof(hIcon)} == {nameof(IntPtr)}.{nameof(IntPtr.Zero)}, returning" );
			return null;
		}
		// FromHandle doesn't own hIcon, so a clone is kept, and the wrapper and the native handle
		// are released at once.
		var ico      = Icon.FromHandle( hIcon );
		var icon = (Icon) ico.Clone();
		ico.Dispose();
		_ = Shell32.DestroyIcon( hIcon );
		return icon;
	}

	/// <summary>
	/// Crops to the smallest rectangle holding every pixel with nonzero alpha, or returns null when
	/// no pixel has any. Example: opaque pixels in columns 8..39 and rows 4..43 of a 48x48 image
	/// give a 32x40 bitmap.
	/// </summary>
	private static Bitmap? TrimBitmap( Bitmap? source )
	{
		if( source == null )
		{
			return null;
		}
		Rectangle bounds;
		BitmapData? lockBits = null;
		try
		{
			// Load the bitmap
			lockBits = source.LockBits( new Rectangle( 0, 0, source.Width, source.Height ), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb );

			// Compute the region lying within the opaque area
			var left   = int.MaxValue;
			var right  = int.MinValue;
			var top    = int.MaxValue;
			var bottom = int.MinValue;
			var hasAny = false;

			// In 32bpp ARGB each pixel is four bytes ordered blue, green, red, alpha, so 4*x+3 is
			// its alpha byte.
			var bits = new byte[lockBits.Height * lockBits.Stride];
			Marshal.Copy( lockBits.Scan0, bits, 0, bits.Length );

			for( var x = 0; x < lockBits.Width; x++ )
			{
				var breakXLoop = false;
				for( var y = 0; y < lockBits.Height; y++ )
				{
					if( bits[y * lockBits.Stride + 4 * x + 3] != 0 )
					{
						left = x;
						breakXLoop = true;
						hasAny =  true;
						break;
					}
				}
				if( breakXLoop )
				{
					break;
				}
			}

			if( ! hasAny )
			{
				return null;
			}

			for( var y = 0; y < lockBits.Height; y++ )
			{
				var breakYLoop = false;
				for( var x = left; x < lockBits.Width; x++ )
				{
					if( bits[y * lockBits.Stride + 4 * x + 3] != 0 )
					{
						top = y;
						breakYLoop = true;
						break;
					}
				}
				if( breakYLoop )
				{
					break;
				}
			}

			for( var x = lockBits.Width - 1; x >= left; x-- )
			{
				var breakXLoop = false;
				for( var y = top; y < lockBits.Height; y++ )
				{
					if( bits[y * lockBits.Stride + 4 * x + 3] != 0 )
					{
						right = x;
						breakXLoop = true;
						break;
					}
				}
				if( breakXLoop )
				{
					break;
				}
			}

			for( var y = lockBits.Height - 1; y >= top; y-- )
			{
				var breakYLoop = false;
				for( var x = left; x <= right; x++ )
				{
					if( bits[y * lockBits.Stride + 4 * x + 3] != 0 )
					{
						bottom    = y;
						breakYLoop = true;
						break;
					}
				}

				if( breakYLoop )
				{
					break;
				}
			}
			
			// Right and bottom are exclusive here: left 8 and right 39 give width 32.
			bounds = Rectangle.FromLTRB( left, top, right + 1, bottom + 1 );
		}
		finally
		{
			if( lockBits != null )
			{
				source.UnlockBits( lockBits );
			}
		}
		var dest = new Bitmap( bounds.Width, bounds.Height );

		var destRect = new Rectangle( 0, 0, bounds.Width, bounds.Height );

		// Draw the cropped region into a new bitmap with
		// top-left alignment.
		using var g = Graphics.FromImage( dest );
		g.DrawImage( source, destRect, bounds, GraphicsUnit.Pixel );
		
		return dest;
	}

	/// <summary>
	/// PNG keeps the alpha channel; a null bitmap gives null, so callers can chain with ?.
	/// </summary>
	private static byte[]? ToBytes( this Bitmap? bitmap )
	{
		if( bitmap == null )
		{
			return null;
		}
		using var memoryStream = new MemoryStream();
		bitmap.Save( memoryStream, ImageFormat.Png );
		return memoryStream.ToArray();
	}
}
