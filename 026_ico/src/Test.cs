/*
 * Runs an end-to-end self test in a scratch folder. It creates two shortcuts with an external
 * lnk.exe, then drives Program.Main with the argument strings a user would type for help,
 * extractico, extractbmp and createdll. After each step it asserts a zero exit code and the
 * expected output file. Later steps read files written by earlier ones, so the order matters. A
 * failed assertion throws; the finally block then removes the folder, unless cleanup is disabled,
 * and logs an error banner.
 */
using System;
using System.IO; 
using System.Diagnostics;

using garretec.log;

namespace ico;

static class Test
{
   public static void Run(string testFolder, bool noTestCleanup)
   {
      Log.MethodParams(testFolder, noTestCleanup);
      
      // safe to remove this folder during the test
      if (string.IsNullOrEmpty(testFolder))
         testFolder = @"%UserProfile%\Desktop\testico";
      
      // With no folder given, the default under the Desktop is used; expansion comes after that
      // choice so its variable is resolved too.
      testFolder = Environment.ExpandEnvironmentVariables(testFolder);
      
      var lnkFile         = Path.Combine(testFolder, "test link 1.lnk");
      var lnkFile2        = Path.Combine(testFolder, "test link 2.lnk");
      // These exe paths keep their variables unexpanded and are only passed as text to lnk.exe.
      var exeFile         = @"%windir%\System32\notepad.exe";
      var exeFile2        = @"%windir%\System32\mspaint.exe";
      var icoFile         = Path.Combine(testFolder, "test icon 1.ico");
      var icoFile2        = Path.Combine(testFolder, "test icon 2.ico");
      var icoFileDll      = Path.Combine(testFolder, "test icon 3.ico");
      var icoFileLnkDll   = Path.Combine(testFolder, "test icon 4.ico");
      var bmpFile         = Path.Combine(testFolder, "test bmp 1.bmp");

      // delete test folder even upn error
      bool onError = true;

      // onError stays true until every step succeeds, so the finally block can tell a thrown
      // assertion from a normal finish without catching the exception, which still propagates.
      try
      {
         // pass the current log settings on to each run
         var logLevel = Log.LogLevel;
         // Each nested Program.Main call parses its arguments afresh, so the current log settings
         // are forwarded explicitly.
         var logPath = Log.LogPath;

         // Removing leftovers first keeps later File.Exists checks from passing on old files, and
         // keeps ExtractBmp from rejecting an existing bmpFile.
         if (Directory.Exists(testFolder))
            Directory.Delete(testFolder, true);
         
         var returnValue = Program.Main(
            new[] { "help", "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         
         AssertAreEqual(0, returnValue);
         
         // A nonzero exit code from lnk.exe fails the test before the shortcut check.
         returnValue = ProcessRun("lnk.exe", $"create /file \"{lnkFile}\" /target \"{exeFile}\"");
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(lnkFile), "lnkFile1: " + lnkFile);
         
         returnValue = ProcessRun("lnk.exe", $"create /file \"{lnkFile2}\" /target \"{exeFile2}\"");
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(lnkFile2), "lnkFile2: " + lnkFile2);
         
         // Paths are wrapped in literal quote characters, since the file names contain spaces.
         returnValue = Program.Main(
            new[] { "extractico", "/source", "\"" + lnkFile + "\"", "/destination", "\"" + icoFile + "\"", 
               "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(icoFile), "icoFile1 : " + icoFile);

         returnValue = Program.Main(
            new[] { "extractico", "/source", "\"" + lnkFile2+ "\"", "/destination", "\"" + icoFile2+ "\"", 
               "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(icoFile2), "icoFile2 : " + icoFile2);

         returnValue = Program.Main(
            new[] { "extractbmp", "/source", "\"" + lnkFile + "\"", "/destination", "\"" + bmpFile + "\"", 
               "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(bmpFile), "bmpFile1 : " + bmpFile );

         // Both sources are .ico files, so this exercises the Embed branch of
         // Ico.CreateResourceDll; the comma-joined list is quoted as one argument.
         returnValue = Program.Main(
            new[] { "createdll", "/sources", $"\"{icoFile},{icoFile2}\"", "/destination", "\"" + icoFileDll+ "\"", 
               "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(icoFileDll), "icoFile3 : " + icoFileDll);
      
         // Shortcuts only, so this run takes the ExtractEmbed branch instead.
         returnValue = Program.Main(
            new[] { "createdll", "/sources", $"\"{lnkFile},{lnkFile2}\"", "/destination", "\"" + icoFileLnkDll + "\"", 
               "/loglevel", $"{logLevel}", "/logpath", "\"" + logPath + "\"" });
         AssertAreEqual(0, returnValue);
         AssertIsTrue(File.Exists(icoFileLnkDll), "icoFile4 : " + icoFileLnkDll);

         // Cleanup happens here on success; on failure the finally block does it.
         if (!noTestCleanup && Directory.Exists(testFolder))
            Directory.Delete(testFolder, true);

         onError = false;
         
         Log.Always("-----------------------------------------------------------------------------------");
         Log.Always("---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
         Log.Always("-----------------------------------------------------------------------------------");
      }
      finally
      {
         if (onError)
         {
            Log.Always("cleaning up as best we can");
            
            // A failed delete is only logged as a warning, so it cannot replace the exception that
            // triggered cleanup.
            try
            {
               if (!noTestCleanup && Directory.Exists(testFolder))
                  Directory.Delete(testFolder, true);
            }
            catch (Exception e) { Log.Warn($"delete test folder error {e.GetType().Name} {e.Message} {e.StackTrace}"); }
            
            Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
            Log.Always("ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
            Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
         }
      }
   }
   
   /// <summary>
   /// Both assert helpers throw a plain Exception, which leaves onError set and leads to the
   /// failure path in Run.
   /// </summary>
   static void AssertAreEqual(int expected, int actual)
   {
      if (expected != actual)
         throw new Exception($"expected: {expected}, actual: {actual}");
   }

   private static void AssertIsTrue(bool condition, string msg)
   {
      if (!condition)
         throw new Exception("assertion is not true : " + msg);
   }

   static int ProcessRun(string file, string args)
   {
      // Output and error are redirected and read line by line into the debug log; reading can
      // begin only after Start, and WaitForExit then blocks until the process ends.
      using var process = new Process();

      process.StartInfo.UseShellExecute        = false;
      process.StartInfo.RedirectStandardOutput = true;
      process.StartInfo.RedirectStandardError  = true;
      process.StartInfo.CreateNoWindow         = true;
      process.StartInfo.FileName               = file;
      process.StartInfo.Arguments              = args;

      process.OutputDataReceived += (sender, eventArgs) => Log.Debug(eventArgs.Data);
      process.ErrorDataReceived  += (sender, eventArgs) => Log.Debug(eventArgs.Data);

      process.Start();
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      process.WaitForExit();

      return process.ExitCode;
   }
}
