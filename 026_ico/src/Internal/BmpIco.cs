using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using garretec.log;

namespace ico.Internal;

/// <summary>
/// Writes .ico files holding one image. The image is kept as PNG bytes, which an .ico entry may
/// hold as they are; its size is read from the PNG header.
/// </summary>
internal static class BmpIco
{
	public static void Save( string path, byte[] icoBmpBytes )
	{
		Log.Info( $"ico.{nameof(BmpIco)}.{nameof(Save)}" );
		Log.Debug( $"   {nameof(path)} : " + path );
		var folder = Path.GetDirectoryName( path );
		if( ! string.IsNullOrEmpty( folder ) )
		{
			Directory.CreateDirectory( folder );
		}
		// A PNG gives its width and height big-endian at bytes 16 and 20; 0 stands for 256 or more.
		var isPng = icoBmpBytes.Length >= 24 && icoBmpBytes[0] == 0x89 && icoBmpBytes[1] == 'P' && icoBmpBytes[2] == 'N' && icoBmpBytes[3] == 'G';
		var width  = isPng ? icoBmpBytes[16] << 24 | icoBmpBytes[17] << 16 | icoBmpBytes[18] << 8 | icoBmpBytes[19] : 0;
		var height = isPng ? icoBmpBytes[20] << 24 | icoBmpBytes[21] << 16 | icoBmpBytes[22] << 8 | icoBmpBytes[23] : 0;
		using var writer = new BinaryWriter( File.Create( path ) );
		// ICONDIR: reserved, type 1 (icon), one entry; then the entry, then the image at offset 22.
		writer.Write( (ushort) 0 );
		writer.Write( (ushort) 1 );
		writer.Write( (ushort) 1 );
		writer.Write( (byte) ( width  >= 256 ? 0 : width ) );
		writer.Write( (byte) ( height >= 256 ? 0 : height ) );
		writer.Write( (byte) 0 );
		writer.Write( (byte) 0 );
		writer.Write( (ushort) 1 );
		writer.Write( (ushort) 32 );
		writer.Write( icoBmpBytes.Length );
		writer.Write( 6 + 16 );
		writer.Write( icoBmpBytes );
	}

	/// <summary>
	/// A null icon (none could be read) writes no file.
	/// </summary>
	public static void Save( string path, Icon? icon )
	{
		if( icon == null )
		{
			Log.Warn( $"ico.{nameof(BmpIco)}.{nameof(Save)} no icon, '{path}' not written" );
			return;
		}
		using var bitmap = icon.ToBitmap();
		using var memoryStream = new MemoryStream();
		bitmap.Save( memoryStream, ImageFormat.Png );
		Save( path, memoryStream.ToArray() );
	}
}
