using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using garretec.log;

namespace garretec.system.installer
{
  /// <summary>
  /// Helper functions for cleanup (installation/removal) tasks
  /// </summary>
  public static class Cleanup
  {
    /// <summary>
    /// RunAsync
    /// async cleans up (delete files) a path after waitInMs milliseconds (default 5000), even after this app terminates
    /// </summary>
    /// <param name="programName">
    /// <param name="path">
    /// <param name="waitInMs">
    public static void RunAsync(string programName, string path, int? waitInMs)
    {
      Log.MethodParams(programName, path, waitInMs);

      if (string.IsNullOrEmpty(path))
      {
        throw new ArgumentException($"{nameof(path)} cannot be null or empty");
      }

      // On Windows, with no temp variable set, the combined path is relative to the current directory.
      var tempFolderPath = OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("temp") ?? "" : Path.GetTempPath();
      var tempBatFilePath = Path.Combine(tempFolderPath, (programName ?? "uninstall") + "-cleanup.bat");

      // A leftover script from an earlier run is replaced rather than appended to.
      if (File.Exists(tempBatFilePath))
      {
        File.Delete(tempBatFilePath);
      }

      var cleanupBat = BuildCleanupBat(path, waitInMs ?? 5000);

      File.WriteAllText(tempBatFilePath, cleanupBat);

      // The "> file.log 2>&1" text is passed as a process argument, not interpreted by a shell,
      // because UseShellExecute is false.
      RunAsync(tempBatFilePath, "> " + tempBatFilePath +".log 2>&1", tempFolderPath);
    }


    /// <summary>
    /// BuildCleanupBat
    /// </summary>
    /// <param name="path">
    /// <param name="waitInMs">
    private static string BuildCleanupBat(string path, int waitInMs)
    {
      if (String.IsNullOrEmpty(path))
      {
        throw new ArgumentException("path cannot be null or empty");
      }

      // Quotes are removed so the path cannot close the quoted batch arguments. Each % is doubled
      // so that cmd does not expand it as a variable.
      path = path.Replace("\"", "").Replace("%", "%%");

      var sb = new StringBuilder();
      sb.AppendLine("@ECHO OFF");
      sb.AppendLine("SETLOCAL");
      sb.AppendLine("ECHO sleep");
      // ping sends one echo per second, so 5000 ms gives -n 5, which waits about four seconds.
      // Values below 1000 give -n 0.
      sb.AppendLine($"ping -n {waitInMs/1000} 127.0.0.1 > nul"); // sleep
      sb.AppendLine("ECHO delete files");
      // Files are deleted first, then subfolders, then the folder itself. The delay above lets the
      // exiting program release its locks first.
      sb.AppendLine($"DEL /q \"{path}\\*\""); // delete files
      sb.AppendLine("ECHO delete folders");
      sb.AppendLine($"for /d %%x in (\"{path}\\*\") do @rd /s /q \"%%x\"");
      sb.AppendLine("ECHO delete folder");
      sb.AppendLine($"RMDIR /s /q \"{path}\""); // delete folder
      sb.AppendLine("ECHO self delete");
      // %~f0 is the script's own full path, so the batch file removes itself last.
      sb.AppendLine("DEL \"%~f0\""); // self-delete
      return sb.ToString();
    }


    /// <summary>
    /// RunAsync
    /// runs a file async, even after this app terminates
    /// </summary>
    /// <param name="fileName">
    /// The Application to start, or the document to open.
    /// </param>
    /// <param name="arguments">
    /// Command-line arguments to pass when starting the process.
    /// </param>
    /// <param name="workingDirectory">
    /// The working directory for the process to be started.
    /// </param>
    private static void RunAsync(string fileName, string arguments, string workingDirectory)
    {
      var process = new Process
      {
        StartInfo =
        {
          WorkingDirectory = workingDirectory,
          UseShellExecute = false,
          CreateNoWindow = true,
          FileName = fileName,
          Arguments = arguments,
        },
      };
      // The process is not awaited or disposed, so it keeps running after this app exits.
      process.Start();
    }
  }
}
