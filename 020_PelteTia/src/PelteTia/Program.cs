/*
 * Converts an input package into a Flexapp package from the command line. Main hands the arguments
 * to CommandLineUtils, which fills the option properties and then calls OnExecute. OnExecute sets
 * up logging, writes a header, picks and creates the output folder, and loads registry and
 * file-system replacement path maps from the application configuration into a ProcessorArgs. It
 * then tries MsixProcessor, falls back to AppVolumesProcessor, and runs whichever accepts the
 * input. Any failure is logged and ends the process with exit code 1.
 */
using PelteTia.Processor;
using PelteTia.Util;

using log4net;

using McMaster.Extensions.CommandLineUtils;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.IO;

namespace PelteTia
{
    [Command(
        Name = "PelteTia",
        Description = "Converts various source packages (MSIX only today) into Flexapp packages "
                      + "which can then be imported directly.\n\n"
                      + "Ex: PelteTia --input <msixpath> --output c:\\packages")]

    internal class Program
    {
        private static readonly ILog Logger =
           LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [HelpOption]
        public bool HelpOption { get; } = true;

        /// <summary>
        /// Because of Required, a missing input option is rejected during parsing, before OnExecute
        /// runs.
        /// </summary>
        [Option(Description = "The input file path",
            ShortName = "i",
            LongName = "Input")]
        [Required]
        public string Input { get; }

        [Option(Description = "The output path (folder)",
            ShortName = "o",
            LongName = "Output")]
        public string Output { get; set; }

        /// <summary>
        /// Defaults to 20 GB when the option is not given.
        /// </summary>
        [Option(Description = "The size of the package VHD in GB",
            ShortName = "v",
            LongName = "VhdSize")]
        public int VhdSize { get; } = 20;


        /// <summary>
        /// OnExecute returns void, so a normal run yields exit code 0; failures end through
        /// Environment.Exit(1) instead of through this return value.
        /// </summary>
        public static int Main(string[] args)
        {
            return CommandLineApplication.Execute<Program>(args);
        }

        public void OnExecute()
        {
            // Logging is configured first so that the header and every later message use the
            // configured appenders.
            SetupLogging();
            LogHeader();

            try
            {
                // With no output option, the output goes to a Flexapp folder beside the input,
                // e.g. C:\pkgs\app.msix gives C:\pkgs\Flexapp; a bare file name has an empty
                // directory part, giving a Flexapp folder relative to the working directory.
                if (string.IsNullOrEmpty(Output))
                {
                    Output = Path.Combine(Path.GetDirectoryName(Input), "Flexapp");
                    Logger.Debug($"Flexapp will be created in directory: {Output}.");
                }

                // CreateDirectory succeeds when the folder already exists and creates any missing
                // parent folders.
                Directory.CreateDirectory(Output);

                var registryReplacementPaths = new Dictionary<string, string>();
                var fileSystemReplacementPaths = new Dictionary<string, string>();

                // If a section is missing, the `as` cast yields null and Cast throws, as does
                // ToDictionary on keys that differ only by case. The error is only logged, and
                // processing continues with whatever maps were already read, possibly empty.
                try
                {
                    registryReplacementPaths =
                       (ConfigurationManager.GetSection("RegReplacementPaths/KeyList") as Hashtable).Cast<DictionaryEntry>()
                       .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString(), StringComparer.OrdinalIgnoreCase);

                    fileSystemReplacementPaths =
                       (ConfigurationManager.GetSection("FsReplacementPaths/KeyList") as Hashtable).Cast<DictionaryEntry>()
                       .ToDictionary(n => n.Key.ToString(), n => n.Value.ToString(), StringComparer.OrdinalIgnoreCase);

                    Logger.Info($"Read {registryReplacementPaths.Count} registry replacement paths from config file.");
                    Logger.Info($"Read {fileSystemReplacementPaths.Count} file system replacement paths from config file.");
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to read merged registry key list from configuration file. Please ensure your "
                                 + $"configuration is up to date. Error: {ex.Message}");
                }

                // The copies are ordered by LengthComparer, which replaces the case-insensitive
                // comparer of the source dictionaries. Keys that this comparer treats as equal
                // throw ArgumentException, which the first catch below reports as invalid
                // arguments.
                var processorArgs = new ProcessorArgs
                                    {
                                       InputPath = Input,
                                       OutputPath = Output,
                                       VhdSize = VhdSize,
                                       RegReplacementPaths = new SortedDictionary<string, string>(
                                          registryReplacementPaths,
                                          new LengthComparer()),
                                       FsReplacementPaths = new SortedDictionary<string, string>(
                                          fileSystemReplacementPaths,
                                          new LengthComparer())
                                    };

                // An ArgumentException from validation is caught below as invalid arguments.
                processorArgs.Validate();

                // The order matters: MSIX is tried first, so an input that both processors accept
                // is handled as MSIX.
                IProcessor processor = new MsixProcessor(processorArgs);

                if (!processor.CanProcess(Input))
                {
                    processor = new AppVolumesProcessor(processorArgs);

                    if (!processor.CanProcess(Input))
                    {
                        Logger.Error($"Unable to process input path: {Input}. Must be a path to an existing MSIX file or an AppVolumes 4.x package.");
                        Environment.Exit(1);
                    }
                }

                Logger.Info($"Processing with arguments:\n"
                            + $"{new string(' ', 55)} Input path: {processorArgs.InputPath}.\n"
                            + $"{new string(' ', 55)} Output path: {processorArgs.OutputPath}\n"
                            + $"{new string(' ', 55)} VHD size: {processorArgs.VhdSize} GB");

                processor.Process();
            }
            catch (ArgumentException argumentException)
            {
                Logger.Error($"Invalid arguments specified. Error: {argumentException.Message}");
                Environment.Exit(1);
            }
            catch (Exception exception)
            {
                Logger.Error($"Error processing. Error: {exception}");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// On non-Windows systems the header stops after the machine name, so the admin, OS and
        /// version lines are skipped.
        /// </summary>
        private static void LogHeader()
        {
            Logger.Info("********************************************************************");
            Logger.Info("********************************************************************");
            Logger.Info("Log Header");
            Logger.Info($"{"Date:".PadRight(10, ' ')} {DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            Logger.Info($"{"User:".PadRight(10, ' ')} {Environment.UserName}");
            Logger.Info($"{"Domain:".PadRight(10, ' ')} {Environment.UserDomainName}");
            Logger.Info($"{"Machine:".PadRight(10, ' ')} {Environment.MachineName}");

            WindowsIdentity identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
            if (identity is null)
            {
                return;
            }

            bool uacAdminCheck = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            Logger.Info($"{"UAC+Admin:".PadRight(10, ' ')} {uacAdminCheck}");

            var osInfo = $"OS: {OsInfo.Name} - Version: {OsInfo.Version}";
            Logger.Info($"{"Os:".PadRight(10, ' ')} {osInfo}");

            // First throws if the assembly has no informational version attribute; LogHeader runs
            // outside the try block, so that exception would leave OnExecute unlogged.
            var version = Assembly.GetExecutingAssembly().GetCustomAttributes(true).OfType<AssemblyInformationalVersionAttribute>().First().InformationalVersion;
            Logger.Info($"{"Version:".PadRight(10, ' ')} {version}");
        }

        private static void SetupLogging()
        {
            // Configure without arguments reads the log4net settings from the application
            // configuration file.
            log4net.Config.XmlConfigurator.Configure();
        }
    }
}
