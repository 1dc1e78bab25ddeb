/*
 * Entry point of the command-line tool. Main parses the arguments, writes start-up diagnostics
 * through the shared Log, times the run and hands the arguments to RunCommand, which dispatches to
 * help, version, CommandFile or CommandDirectory. Log writes everything to standard error, so
 * standard output carries only command results and scripts can capture them. RunCommand's return
 * value becomes the process exit code, and any exception escaping it is logged and becomes -1.
 * PrintHelp documents the path forms, the credential switches and every command and subcommand.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;

namespace garretec.cloud.io.Program
{

    internal class Program
    {
        /// <summary>
        /// One static instance shared by Main, RunCommand and the command classes it creates.
        /// </summary>
        internal static ILog Log = new Log();

        public static int Main(string[] args)
        {
            try
            {
                // The stopwatch only feeds the duration line; the start and finish times are read
                // from the wall clock separately.
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                // Parsing happens inside the try, so malformed arguments are logged and give exit
                // code -1 like any other failure.
                var arguments = new Arguments(args);
                Log.Debug("application : Renvetor Cloud IO v" + GetVersion());
                // The time format ends with a space and then three millisecond digits.
                Log.Debug($"start time  : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
                // WindowsIdentity is available only on Windows, so other systems fall back to the
                // environment's user name.
                Log.Debug("user        : " + (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName));
                // Gives the debug writer, which is standard error, to the arguments' Print method.
                arguments.Print(Log.DebugWriter);
                var ret = RunCommand(arguments);
                stopwatch.Stop();
                Log.Debug($"finish time : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
                Log.Debug($"duration    : {stopwatch.Elapsed}");
                // The same value is logged here and returned as the exit code.
                Log.Debug($"result      : {ret}");

                return ret;
            }
            catch (Exception e)
            {
                // The full exception, including its stack trace, goes to standard error.
                Log.Error($"unhandled error : {e}");
                return -1;
            }
        }

        /// <summary>
        /// Commands other than Help and Version each create a fresh command object given the shared
        /// Log, so missing-argument messages are reported.
        /// </summary>
        public static int RunCommand(Arguments arguments)
        {
            // Held as long and narrowed to int on return, as the command classes also do.
            long resultCode = 0;
            switch (arguments.Command)
            {
                case Command.Help:
                    // Help goes to standard error, leaving standard output empty.
                    PrintHelp(Log.DebugWriter);
                    break;
                case Command.Version:
                    System.Console.Write(GetVersion());
                    break;
                case Command.File:
                    resultCode = new CommandFile(Log).Run(arguments);
                    break;
                case Command.Directory:
                    resultCode = new CommandDirectory(Log).Run(arguments);
                    break;
                default:
                    // Thrown out to Main, which logs it and returns -1.
                    throw new ArgumentException($"unrecognized command:{arguments.Command}");
            }

            return (int)resultCode;
        }

        private static string GetVersion()
        {
            // Appends the fixed suffix .net to the assembly version; if the version is null, the
            // result is just the suffix with its leading space.
            return typeof(Program).Assembly.GetName().Version?.ToString() + " .net";
        }



        /// <summary>
        /// Writes static text only; nothing here checks that it matches what the command classes
        /// accept.
        /// </summary>
        private static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine("Usage: garretec-cloud-io [command] [subcommand] [arguments]");
            writer.WriteLine("Provides file io access to s3, azure, and google cloud storage");
            
            writer.WriteLine("Cloud paths must be in the form of");
            writer.WriteLine("   S3://<bucket>/<key>  example: S3://examplebucket/folder1/test1.txt");
            writer.WriteLine("   AZ://<blobcontainer>/<blobname>  example: AZ://example-container/folder1/test1.txt");
            writer.WriteLine("   GS://<bucket>/<objectname>  example: GS://example-bucket-perm/folder1/test1.txt");

            // The switches named here match the Arguments fields that Credential.Assign reads; it
            // prompts for any of those left empty.
            writer.WriteLine("Credentials can be provided via these command line switches (insecure!), or provided via command prompt after launching exe");
            writer.WriteLine("   /S3AccessKey <accesskey> /S3SecretKey <secretkey> [/S3ServiceUrl <optionalserviceurl>]");
            writer.WriteLine("   /AzAccountName <accountname> /AzAccountKey <accountkey> [/AzEndpointSuffix <optionalsuffix>]");
            // A SAS URI alone is enough for Azure; no account key prompt follows when it is given.
            writer.WriteLine("   /AzSasUri <sasuri>");
            writer.WriteLine("   /AzMaximumConcurrency <int>");
            writer.WriteLine("   /AzInitialTransferSizeMb <int>");
            writer.WriteLine("   /AzMaximumTransferSizeMb <int>");
            // A mem: prefix makes Credential read the JSON from a named memory-mapped file through
            // MemFile instead of from disk.
            writer.WriteLine("   /GoCredFile <localjsoncredfile or mem:memmappedfile>");

            writer.WriteLine("Commands:");

            //utility commands
            writer.WriteLine("   Help");
            writer.WriteLine("      Display help");
            // Help needs no other arguments and never touches cloud credentials.
            writer.WriteLine("      Usage: garretec-cloud-io Help");
            writer.WriteLine("   Version");
            writer.WriteLine("      Display version info");
            writer.WriteLine("      Usage: garretec-cloud-io version");
            // Matches GetVersion: the four-part assembly version followed by .net.
            writer.WriteLine("      Returns: Major.Minor.Release.Build framework");

            writer.WriteLine("   File");
            writer.WriteLine("      Execute file functions");
            writer.WriteLine("      Usage: garretec-cloud-io File [subcommand] [arguments]");

            writer.WriteLine("   Directory");
            writer.WriteLine("      Execute directory functions");
            writer.WriteLine("      Usage: garretec-cloud-io Directory [subcommand] [arguments]");

            writer.WriteLine("File Subcommands:");
            writer.WriteLine("   File Copy");
            writer.WriteLine("      Copy a cloud file to another cloud location (intra cloud not supported)");
            // Copy, Download and Upload all require both Source and Destination; CommandFile
            // returns -1 if either is empty.
            writer.WriteLine("      Usage: garretec-cloud-io File Copy /Source <cloudfile1> /Destination <cloudfile2> [/Overwrite]");

            writer.WriteLine("   File Download");
            writer.WriteLine("      Download a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File Download /Source <cloudfile> /Destination <localfile> [/Overwrite]");
            
            writer.WriteLine("   File Upload");
            writer.WriteLine("      Upload a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File Upload /Source <localfile> /Destination <cloudfile> [/Overwrite]");

            writer.WriteLine("   File Exists");
            writer.WriteLine("      Determine if a cloud file exists");
            writer.WriteLine("      Usage: garretec-cloud-io File Exists /File <cloudfile>");
            // Only Exists prints True or False, and it also sets exit code 1 or 0 to match.
            writer.WriteLine("      Returns: True or False");

            writer.WriteLine("   File Delete");
            writer.WriteLine("      Delete a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File Delete /File <cloudfile>");

            writer.WriteLine("   File GetInfo");
            writer.WriteLine("      Returns a cloud files info");
            writer.WriteLine("      Usage: garretec-cloud-io File GetInfo /File <cloudfile>");
            // The doubled backslashes print a literal \r\n as text; the real output puts each
            // value on its own line.
            writer.WriteLine("      Returns: CreationTimeUtc\\r\\nFullName\\r\\nLength");

            writer.WriteLine("   File ReadBytes");
            writer.WriteLine("      Returns a cloud files bytes as a base 64 encoded string");
            writer.WriteLine("      Usage: garretec-cloud-io File ReadBytes /File <cloudfile>");
            // ReadBytes output can be fed back to WriteBytes as its /Contents value.
            writer.WriteLine("      Returns: base64encodedstring");

            writer.WriteLine("   File ReadText");
            writer.WriteLine("      Returns a cloud files text");
            writer.WriteLine("      Usage: garretec-cloud-io File ReadText /File <cloudfile> [/Encoding <utf-8, etc>]");
            writer.WriteLine("      Returns: string");

            writer.WriteLine("   File WriteBytes");
            writer.WriteLine("      Writes a cloud file");
            // Contents must be base64; invalid input fails before anything is written, and the run
            // ends with -1.
            writer.WriteLine("      Usage: garretec-cloud-io File WriteBytes /File <cloudfile> /Contents <base64encoded>");

            writer.WriteLine("   File WriteText");
            writer.WriteLine("      Writes a cloud file");
            writer.WriteLine("      Usage: garretec-cloud-io File WriteText /File <cloudfile> /Contents <string> [/Encoding <utf-8, etc>]");

            writer.WriteLine("   File BenchUpload");
            writer.WriteLine("      Performs an file upload benchmark test");
            // Bench and Tune subcommands require only /Path; the defaults quoted in these lines
            // are not applied anywhere in this file.
            writer.WriteLine("      Usage: garretec-cloud-io File BenchUpload /Path <cloudpath>");
            writer.WriteLine("             [/Runs <int>] (number of times to test against a given size, default 3)");
            writer.WriteLine("             [/Sizes <x,y,z> (sizes of files to test in MB, default \"1,2,4,8,16,32,64\")]");

            writer.WriteLine("   File BenchDownload");
            writer.WriteLine("      Performs an file download benchmark test");
            writer.WriteLine("      Usage: garretec-cloud-io File BenchDownload /Path <cloudpath>");
            writer.WriteLine("             [/Runs <int>] (number of times to test against a given size, default 3)");
            writer.WriteLine("             [/Sizes <x,y,z> (sizes of files to test in MB, default \"1,2,4,8,16,32,64\")]");

            writer.WriteLine("   File TuneUpload");
            writer.WriteLine("      Runs multiple uploads with different tuning settings (only azure is currently supported)");
            writer.WriteLine("      Usage: garretec-cloud-io File TuneUpload /Path <cloudpath>");
            writer.WriteLine("             [/Runs <int>] (number of times to test against a given set of tuning parameters, default 3)");
            // Tune subcommands take a single /Size, unlike the /Sizes list of the Bench ones.
            writer.WriteLine("             [/Size <x> (size of file to test in MB, default 64)]");
            writer.WriteLine("             [/Concurrencies <x,y,z> (max number of parrallel threads that may be used, default \"1,2,4,8,16,32\")]");
            writer.WriteLine("             [/TransferSizes <x,y,z> (max size of a transfer in MB, default \"1,2,4,8,16,32\")]");

            writer.WriteLine("   File TuneDownload");
            writer.WriteLine("      Runs multiple downloads with different tuning settings (only azure is currently supported)");
            writer.WriteLine("      Usage: garretec-cloud-io File TuneDownload /Path <cloudpath>");
            writer.WriteLine("             [/Runs <int>] (number of times to test against a given set of tuning parameters, default 3)");
            writer.WriteLine("             [/Size <x> (size of file to test in MB, default 64)]");
            writer.WriteLine("             [/Concurrencies <x,y,z> (max number of parrallel threads that may be used, default \"1,2,4,8,16,32\")]");
            writer.WriteLine("             [/TransferSizes <x,y,z> (max size of a transfer in MB, default \"1,2,4,8,16,32\")]");

            writer.WriteLine("Directory Subcommands:");
            writer.WriteLine("   Directory Download");
            writer.WriteLine("      Download the contents of a cloud folder");
            // Directory Download takes its credentials from the cloud Source, not the local
            // Destination.
            writer.WriteLine("      Usage: garretec-cloud-io Directory Download /Source <cloudfolder> /Destination <localfolder>");
            
            writer.WriteLine("   Directory Create");
            writer.WriteLine("      Create a cloud folder (note that most cloud providers dirs are virtual, so this is all trickery)");
            writer.WriteLine("      Usage: garretec-cloud-io Directory Create /Folder <cloudfolder>");


            writer.WriteLine("   Directory Delete");
            writer.WriteLine("      Delete a cloud folder");
            // /Recursive is passed straight to the directory Delete call.
            writer.WriteLine("      Usage: garretec-cloud-io Directory Delete /Folder <cloudfolder> [/Recursive]");

            writer.WriteLine("   Directory Exists");
            writer.WriteLine("      Test if a cloud folder exists");
            writer.WriteLine("      Usage: garretec-cloud-io Directory Exists /Folder <cloudfolder>");
            writer.WriteLine("      Returns: True or False");

            writer.WriteLine("   Directory GetInfo");
            writer.WriteLine("      Returns a cloud files info");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetInfo /Folder <cloudfolder>");
            // Directory GetInfo prints two lines, without the Length that File GetInfo adds.
            writer.WriteLine("      Returns: CreationTimeUtc\\r\\nFullName");

            writer.WriteLine("   Directory GetFolders");
            writer.WriteLine("      Searchs for folders");
            // Without these options, CommandDirectory searches with * at the top level only.
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetFolders /Folder <cloudfolder> [/SearchPattern <pattern>] [/SearchOption TopDirectoryOnly or AllDirectories] ");
            writer.WriteLine("      Returns: folder1\\r\\nfolder2\\r\\nfolderN\\r\\n");

            writer.WriteLine("   Directory GetFiles");
            writer.WriteLine("      Searchs for files");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetFiles /Folder <cloudfolder> [/SearchPattern <pattern>] [/SearchOption TopDirectoryOnly or AllDirectories] ");
            writer.WriteLine("      Returns: file1\\r\\nfile2\\r\\nfileN\\r\\n");

            writer.WriteLine("   Directory GetRegion");
            // The S3-only note is help text; CommandDirectory passes GetRegion on to the directory
            // layer for any provider.
            writer.WriteLine("      Returns the region associationed with a cloud folder (S3 only)");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetRegion /Folder <cloudfolder>");
            writer.WriteLine("      Returns: region name");

            writer.WriteLine("   Directory GetBuckets");
            writer.WriteLine("      Returns buckets (or containers) associated with the provided credentials");
            // Folder is still required because CommandDirectory validates it for every
            // non-Download subcommand and uses it to choose which provider gets credentials.
            writer.WriteLine("      Note: A folder shouldnt really be required, but the pathing info tells us which cloud to query");
            writer.WriteLine("      Usage: garretec-cloud-io Directory GetBuckets /Folder <cloudfolder>");
            writer.WriteLine("      Returns: bucket1\\r\\nbucket2\\r\\nbucketN\\r\\n");
        }
    }
}
