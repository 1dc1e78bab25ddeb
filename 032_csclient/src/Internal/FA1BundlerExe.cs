/*
 * Wraps an external bundler tool that builds bundles from a package folder, and extracts them
 * again. CreateV1 and CreateV2 each run the bundler into a fresh GUID-named temp folder. They then
 * move the resulting .fa1 and .exe files, which are named after the package XML, into the package
 * folder under a caller-chosen name. A finally block removes the temp folder. CreateV1 accepts a
 * caller argument string in place of the defaults and adds any output, license or icon switch it
 * lacks. CreateV2 uses a fixed command line. Extract launches a bundle executable itself, and all
 * exit codes are only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using garretec.log;
using System.Linq;

namespace cs_client.Internal
{
    internal static class FA1BundlerExe
    {
        /// <summary>
        /// When the bundler cannot be found the method returns without building. The temp folder
        /// has already been created by then and is removed by the finally block.
        /// </summary>
        public static void CreateV1(string packagePath, string flexAppOneCliOverride, string tempIcoFile, string currentPackageXmlName, string shortFileNameWoExt)
        {
            Log.MethodParams(packagePath, Log.Redact(flexAppOneCliOverride), tempIcoFile, currentPackageXmlName,shortFileNameWoExt);
            // A new GUID makes a name clash unlikely. The delete only covers the case where that
            // path already exists, so every run starts with an empty folder.
            var tempBundlerOutputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}");
            if (Directory.Exists(tempBundlerOutputPath))
            {
                Directory.Delete(tempBundlerOutputPath, true);
            }
            Directory.CreateDirectory(tempBundlerOutputPath);
            try
            {
                var exeFile= GetBundlerExe();
                if (exeFile == null)
                {
                    Log.Warn("unable to find bundle.exe, will not create v1 fa1 bundle");
                    return;
                }
                var servicePath = ServiceAbsolutePath();
                string args;
                string iconFile = null;
                // With no icon passed in, the first .ico in the top level of the package folder is
                // used. GetFiles gives no guaranteed order, so with several icons the pick is not
                // predictable. Here the icon path only decides whether --seticon is added; the
                // path itself is never put on the command line.
                if (string.IsNullOrEmpty(tempIcoFile))
                {
                    var possibleIconFiles = Directory.GetFiles(packagePath, "*.ico", SearchOption.TopDirectoryOnly);
                    if (possibleIconFiles.Length != 0)
                    {
                        iconFile = possibleIconFiles[0];
                    }
                }
                else
                {
                    iconFile = tempIcoFile;
                }
                if (string.IsNullOrEmpty(flexAppOneCliOverride))
                {
                    // Default command line: the package as -p, the temp folder as -o, and the
                    // archive, engine and license files taken from the install folder. Example:
                    // with an icon present, the line ends in --licfile "<install>\flexapp_one.lic"
                    // --seticon.
                    args = $"b -p \"{packagePath}\" -o \"{tempBundlerOutputPath}\" -f \"{servicePath}\\flexapp.zip\" -t \"{servicePath}\\engine.exe\" --accepteula --plainconsole  --licfile \"{servicePath}\\flexapp_one.lic\"";
                    if (!string.IsNullOrEmpty(iconFile))
                    {
                        args += " --seticon";
                    }
                }
                else
                {
                    var flexAppOneCliOverrideCopy = flexAppOneCliOverride;
                    // Each check looks for the switch followed by a space, ignoring case, so a
                    // switch the override already has is not appended again. Example: an override
                    // of --outputdir "D:\out" keeps that folder and only gains the --licfile part,
                    // plus --seticon when an icon was found.
                    if (flexAppOneCliOverrideCopy.IndexOf("-o ", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        flexAppOneCliOverrideCopy.IndexOf("--outputdir ", StringComparison.InvariantCultureIgnoreCase) ==
                        -1)
                    {
                        flexAppOneCliOverrideCopy += " -o \"" + tempBundlerOutputPath + "\"";
                    }
                    if (flexAppOneCliOverrideCopy.IndexOf("--licfile ", StringComparison.InvariantCultureIgnoreCase) ==
                        -1)
                    {
                        flexAppOneCliOverrideCopy += " --licfile \"" + servicePath + "\\flexapp_one.lic\"";
                    }
                    if (!string.IsNullOrEmpty(iconFile) &&
                        flexAppOneCliOverrideCopy.IndexOf("--seticon ", StringComparison.InvariantCultureIgnoreCase) ==
                        -1)
                    {
                        flexAppOneCliOverrideCopy += " --seticon";
                    }
                    // In this branch -o and --licfile come only from the completed override
                    // string, while -p, -f, -t and the console flags are always fixed here.
                    args = $"b -p \"{packagePath}\" -f \"{servicePath}\\flexapp.zip\" -t \"{servicePath}\\engine.exe\" --accepteula --plainconsole {flexAppOneCliOverrideCopy}";
                }
                var exitCode = ProcessRun(exeFile, args);
                Log.Debug($"   {nameof(exitCode)} : {exitCode}");
                // The bundler names its outputs after currentPackageXmlName, and they are renamed
                // to shortFileNameWoExt on the move. Example: XML name App and short name APP~1
                // move <temp>\App.exe to <package>\APP~1.exe.
                var tempFa1V1File = Path.Combine(tempBundlerOutputPath, currentPackageXmlName + ".fa1");
                var tempFa1V1ExeFile = Path.Combine(tempBundlerOutputPath, currentPackageXmlName + ".exe");
                var targetFa1File = Path.Combine(packagePath, shortFileNameWoExt + ".fa1");
                var targetFa1ExeFile = Path.Combine(packagePath, shortFileNameWoExt + ".exe");
                // A missing exe is logged together with a listing of the temp folder. The method
                // then continues and moves only the files that exist.
                if (!File.Exists(tempFa1V1ExeFile))
                {
                    Log.Error("   tempFa1V1ExeFile '" + tempFa1V1ExeFile + "' does not exist");
                    Log.Error("   list of local files in '" + tempBundlerOutputPath + "' for debugging:");
                    Directory.GetFiles(tempBundlerOutputPath, "*", SearchOption.AllDirectories).ToList().ForEach(x=>Log.Debug("      "+x));
                }
                if (File.Exists(tempFa1V1File))
                {
                    Log.Debug($"   moving '{tempFa1V1File}' to '{targetFa1File}'");
                    // The two-argument File.Move does not overwrite, so it throws if the target
                    // file is already in the package folder.
                    File.Move(tempFa1V1File, targetFa1File);
                }
                if (File.Exists(tempFa1V1ExeFile))
                {
                    Log.Debug($"   moving '{tempFa1V1ExeFile}' to '{targetFa1ExeFile}'");
                    File.Move(tempFa1V1ExeFile, targetFa1ExeFile);
                }
            }
            finally
            {
                if (Directory.Exists(tempBundlerOutputPath))
                {
                    Directory.Delete(tempBundlerOutputPath, true);
                }
            }
        }
        
        /// <summary>
        /// Unlike CreateV1, this locates the bundler before creating the temp folder. Its command
        /// always includes --seticon and --externaldata, and it accepts no override.
        /// </summary>
        public static void CreateV2(string packagePath, string currentPackageXmlName, string longFileNameWoExt)
        {
            Log.MethodParams(packagePath, currentPackageXmlName, longFileNameWoExt);
            var exeFile= GetBundlerExe();
            if (exeFile == null)
            {
                Log.Warn("unable to find bundle.exe, will not create v2 fa1 bundle");
                return;
            }
            var tempBundlerOutputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}");
            if (Directory.Exists(tempBundlerOutputPath))
            {
                Directory.Delete(tempBundlerOutputPath, true);
            }
            Directory.CreateDirectory(tempBundlerOutputPath);
            try
            {
                var servicePath = ServiceAbsolutePath();
                var args = $"b -p \"{packagePath}\"  -o \"{tempBundlerOutputPath}\" -f \"{servicePath}\\flexapp.zip\" -t \"{servicePath}\\engine.exe\" --accepteula --plainconsole --licfile \"{servicePath}\\flexapp_one.lic\" --seticon --externaldata";
                var exitCode = ProcessRun(exeFile, args);
                Log.Debug($"   {nameof(exitCode)} : {exitCode}");
                var tempFa1V2File = Path.Combine(tempBundlerOutputPath, currentPackageXmlName + ".fa1");
                var tempFa1V2ExeFile = Path.Combine(tempBundlerOutputPath, currentPackageXmlName + ".exe");
                var targetFa1File = Path.Combine(packagePath, longFileNameWoExt + ".fa1");
                var targetFa1ExeFile = Path.Combine(packagePath, longFileNameWoExt + ".exe");

                // Missing outputs are logged with a folder listing. The moves below run
                // regardless, and File.Move throws FileNotFoundException for a missing source.
                // That exception propagates after the finally block has removed the temp folder.
                if (!File.Exists(tempFa1V2File) || !File.Exists(tempFa1V2ExeFile))
                {
                    if (!File.Exists(tempFa1V2File))
                    {
                        Log.Error("   tempFa1V2File '" + tempFa1V2File + "' does not exist");
                    }
                    if (!File.Exists(tempFa1V2ExeFile))
                    {
                        Log.Error("   tempFa1V2ExeFile '" + tempFa1V2ExeFile + "' does not exist");
                    }
                    Log.Error("   list of local files in '" + tempBundlerOutputPath + "' for debugging:");
                    Directory.GetFiles(tempBundlerOutputPath, "*", SearchOption.AllDirectories).ToList().ForEach(x=>Log.Debug("      "+x));
                }

                Log.Debug($"   moving '{tempFa1V2File}' to '{targetFa1File}'");
                File.Move(tempFa1V2File, targetFa1File);
                Log.Debug($"   moving '{tempFa1V2ExeFile}' to '{targetFa1ExeFile}'");
                File.Move(tempFa1V2ExeFile, targetFa1ExeFile);
            }
            finally
            {
                if (Directory.Exists(tempBundlerOutputPath))
                {
                    Directory.Delete(tempBundlerOutputPath, true);
                }
            }
        }

        /// <summary>
        /// No bundler lookup is needed, because the bundle executable itself is launched with
        /// --extract and the quoted target folder.
        /// </summary>
        public static void Extract(string fa1ExeFile, string extractToPath)
        {
            Log.MethodParams(fa1ExeFile, extractToPath);
            var args = "--extract \"" + extractToPath+ "\" --skipico --skipxml";
            var exitCode = ProcessRun(fa1ExeFile, args);
            Log.Debug($"   {nameof(exitCode)} : {exitCode}");
        }
        
        /// <summary>
        /// Same two-step lookup as the player wrapper, relative folder first and then the install
        /// folder. It returns null instead of throwing, so both create methods can skip bundling
        /// with a warning.
        /// </summary>
        private static string GetBundlerExe()
        {
            const string exeNameWithExt = "bundler.exe";
            var exeFile = Path.Combine(ServiceRelativePath(), exeNameWithExt);
            if (File.Exists(exeFile))
            {
                return exeFile;
            }
            exeFile = Path.Combine(ServiceAbsolutePath(), exeNameWithExt);
            if (File.Exists(exeFile))
            {
                return exeFile;
            }
            return null;
        }

        private static string ServiceRelativePath()
        {
            return @"FlexApp One Bundler";
        }

        private static string ServiceAbsolutePath()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%programfiles%"), "Renvetor Labs", "FlexApp Packaging Automation", ServiceRelativePath());
        }
        
        /// <summary>
        /// Runs the process the same way as the player wrapper, blocking until exit. The difference
        /// is that the arguments are logged through Log.Redact, as CreateV1 already does for the
        /// override.
        /// </summary>
        private static int ProcessRun(string file, string args)
        {
            Log.MethodParams(file, Log.Redact(args));
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    FileName = file,
                    Arguments = args
                }
            };
            process.OutputDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.ErrorDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
