/*
 * Builds a resource DLL from the icons of source files. Extract.ToIcos writes one GUID-named .ico
 * per source under a temp path named by a new GUID, every file found there goes to
 * Embed.InResourceDll, and the folder is deleted afterwards even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using garretec.log;

namespace ico.Internal;

internal static class ExtractEmbed
{
	public static void InResourceDll( List<string> sourceFiles, string destination )
	{
		Log.Info( $"ico.{nameof(ExtractEmbed)}.{nameof(InResourceDll)}" );
		Log.Debug( $"   {nameof(sourceFiles)} : " + string.Join( ",", sourceFiles ) );
		Log.Debug( $"   {nameof(destination)} : " + destination );
		var temp = OperatingSystem.IsWindows() ? Environment.ExpandEnvironmentVariables( Path.Combine( "%temp%", Guid.NewGuid().ToString() ) ) : Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
		try
		{
			Extract.ToIcos( sourceFiles, temp );
			Embed.InResourceDll( Directory.GetFiles( temp, "*", SearchOption.TopDirectoryOnly ).ToList(), destination );
		}
		finally
		{
			if( Directory.Exists( temp ) )
			{
				Directory.Delete( temp, true );
			}
		}
	}
}
