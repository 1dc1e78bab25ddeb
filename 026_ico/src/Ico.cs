/*
 * Exposes static entry points for icon extraction and resource-dll creation. Each logs its
 * parameters, expands environment variables in the input paths and checks them, then hands the
 * work to the Internal helpers. Where an output file is expected, it confirms afterward that the
 * file exists. The comma-string CreateResourceDll overload splits its input and forwards to the
 * list version, which picks one of two embedding paths from the source extensions.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using garretec.log;
using garretec.system.validation;

using ico.Internal;

namespace ico;

public static class Ico
{
   /// <summary>
   /// Empty segments are dropped, so " a.ico, ,b.ico " becomes [a.ico, b.ico]; an empty string
   /// yields an empty list, which the list overload then rejects.
   /// </summary>
   public static void CreateResourceDll(string sourceFilesCommaDelimited, string icoFile) =>
      CreateResourceDll(sourceFilesCommaDelimited.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.Trim()).ToList(), icoFile);

   /// <summary>
   /// Create resource dll that contains a group icon
   /// </summary>
   /// <param name="sourceFiles">.ico files, or .lnk / .exe files to extract the icons from</param>
   /// <param name="icoFile">the resource file to create</param>
   public static void CreateResourceDll(List<string> sourceFiles, string icoFile)
   {
      Log.MethodParams(sourceFiles, icoFile);
      
      Validate.IsNotNullOrEmpty(icoFile, nameof(icoFile));
      icoFile = Environment.ExpandEnvironmentVariables(icoFile);
      
      if (sourceFiles == null || sourceFiles.Count == 0)
         throw new ArgumentException(" sourceFiles cannot be is null or empty");

      var expandedSourceFiles = sourceFiles.Select(Environment.ExpandEnvironmentVariables).ToList();
      foreach (var expandedSourceFile in expandedSourceFiles)
         Validate.FileExists(expandedSourceFile, nameof(expandedSourceFile));
         
      // The test looks at the unexpanded names, and one .ico entry is enough to send the whole
      // list to Embed: [a.ico, b.lnk] goes to Embed, while [a.lnk, b.exe] goes to ExtractEmbed.
      // Both branches receive the expanded paths.
      if (sourceFiles.Any(x => x.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)))
         Embed.InResourceDll(expandedSourceFiles, icoFile);
      else
         ExtractEmbed.InResourceDll(expandedSourceFiles, icoFile);
      
      // Success is judged by the output file being present afterward, not by any return value.
      if (!File.Exists(icoFile))
         throw new FileNotFoundException($"icoFile: '{icoFile}' was not found");
   }
   
   /// <summary>
   /// extract an icon as bmp bytes, optionally saving them to destination
   /// </summary>
   /// <param name="source">the file to extract the icon from</param>
   /// <param name="destination">optional file to save the bmp to, must not exist</param>
   /// <returns>the bmp bytes</returns>
   public static byte[] ExtractBmp(string source, string destination = null)
   {
      Log.MethodParams(source, destination);
      
      source = Validate.FileExists(Environment.ExpandEnvironmentVariables(source), nameof(source));
      
      // An existing destination is refused before extraction; a null destination skips both this
      // check and the one after extraction.
      if (destination != null && File.Exists(destination))
         throw new ArgumentException($"destination: '{destination}' exists");
      
      var bmpBytes = Extract.ToBmp(source, destination);
      
      if (destination != null && !File.Exists(destination))
         throw new FileNotFoundException($"destination: '{destination}' was not found");
      
      return bmpBytes;
   }

   public static void ExtractIco(string source, string destination)
   {
      Log.MethodParams(source, destination);
      
      source = Validate.FileExists(Environment.ExpandEnvironmentVariables(source), nameof(source));
      destination = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(destination), nameof(destination));

      Extract.ToIco(source, destination);
      
      if (!File.Exists(destination))
         throw new FileNotFoundException($"destination: '{destination}' was not found");
   }
   
   public static void Delete(string file)
   {
      Log.MethodParams(file);
      
      file = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(file), nameof(file));

      // A missing file is not an error; the call then does nothing.
      if (File.Exists(file))
         File.Delete(file);
   }

   public static void Save(string path, byte[] icoBmpBytes)
   {
      Log.MethodParams(path, icoBmpBytes);
      
      BmpIco.Save(path, icoBmpBytes);
   }
}
