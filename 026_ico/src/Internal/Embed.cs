using System;
using System.Collections.Generic;
using System.IO;
using AsmResolver;
using AsmResolver.PE.File;
using AsmResolver.PE.Win32Resources;
using AsmResolver.PE.Win32Resources.Builder;
using AsmResolver.PE.Win32Resources.Icon;
using garretec.log;

namespace ico.Internal;

internal static class Embed
{
	/// <summary>
	/// Writes a resource DLL, made from the empty one this program carries, holding one icon group
	/// per .ico file: group 1 is the first file, and so on, so an icon index follows the list order.
	/// </summary>
	public static void InResourceDll( List<string> icoFiles, string destination )
	{
		Log.Info( $"ico.{nameof(Embed)}.{nameof(InResourceDll)}" );
		Log.Debug( $"   {nameof(icoFiles)}    : " + string.Join( ",", icoFiles ) );
		Log.Debug( $"   {nameof(destination)} : " + destination );
		var icons = new IconResource( IconType.Icon );
		ushort iconId = 1;
		for( var i = 0; i < icoFiles.Count; i++ )
		{
			var group = new IconGroup( (uint) i + 1, 0 ) { Type = IconType.Icon };
			var bytes = File.ReadAllBytes( icoFiles[i] );
			// ICONDIR: reserved, type, count; then 16-byte entries giving each image's size and offset.
			int count = BitConverter.ToUInt16( bytes, 4 );
			for( var j = 0; j < count; j++ )
			{
				var at = 6 + 16 * j;
				group.Icons.Add( new IconEntry( iconId++, 0 )
				{
					Width        = bytes[at],
					Height       = bytes[at + 1],
					ColorCount   = bytes[at + 2],
					Planes       = BitConverter.ToUInt16( bytes, at + 4 ),
					BitsPerPixel = BitConverter.ToUInt16( bytes, at + 6 ),
					PixelData    = new DataSegment( bytes.AsSpan( BitConverter.ToInt32( bytes, at + 12 ), BitConverter.ToInt32( bytes, at + 8 ) ).ToArray() )
				} );
			}
			icons.Groups.Add( group );
		}
		var root = new ResourceDirectory( 0u );
		icons.InsertIntoDirectory( root );
		var buffer = new ResourceDirectoryBuffer();
		buffer.AddDirectory( root );

		// The empty DLL's last section is its (empty) .rsrc; the icons take its place.
		var file = PEFile.FromBytes( Properties.Resources.EmptyWin32Resource_dll );
		file.Sections[^1] = new PESection( ".rsrc", SectionFlags.MemoryRead | SectionFlags.ContentInitializedData ) { Contents = buffer };
		file.UpdateHeaders();
		file.OptionalHeader.SetDataDirectory( DataDirectoryIndex.ResourceDirectory, new DataDirectory( buffer.Rva, buffer.GetPhysicalSize() ) );

		var folder = Path.GetDirectoryName( destination );
		if( ! string.IsNullOrEmpty( folder ) )
		{
			Directory.CreateDirectory( folder );
		}
		using var stream = File.Create( destination );
		file.Write( stream );
	}
}
