/*
 * Runs the Directory command's subcommands against a cloud file system. Run checks that the
 * arguments each subcommand needs are present and picks the path whose form decides the cloud
 * provider. It then lets Credential.Assign fill in or prompt for that provider's credentials, and
 * calls the matching directory operation. Results go to standard output, while the optional log
 * gets diagnostics. The return value is the process exit code: -1 for a missing argument, 1 or 0
 * for Exists, and 0 otherwise.
 */
using System;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    internal class CommandDirectory
    {
        private readonly ICloudFileSystem _cloudFileSystem;
        private readonly ILog _log;

        /// <summary>
        /// With this constructor _log stays null, so every log call is skipped and only console
        /// output is written.
        /// </summary>
        public CommandDirectory()
        {
            // All three providers start with placeholder credentials; Credential.Assign replaces
            // the one the path selects before any operation runs.
            _cloudFileSystem = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(), new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration(), null);
        }

        public CommandDirectory(ILog log)
        {
            _log = log;
            _cloudFileSystem = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(), new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration(), _log);
        }

        public int Run(Arguments arguments)
        {
            // Guards against being handed another command; the exception reaches Program.Main,
            // which turns it into exit code -1.
            if (arguments.Command != Command.Directory)
            {
                throw new ArgumentException($"command should be {Command.Directory}");
            }

            if (arguments.Subcommand == Subcommand.Download)
            {
                // Download reads from a cloud Source into a local Destination, so it needs both;
                // every other subcommand works on Folder alone.
                if (!ValidateArg(arguments.Source, nameof(arguments.Source))) return -1;
                if (!ValidateArg(arguments.Destination, nameof(arguments.Destination))) return -1;
            }
            else
            {
                if (!ValidateArg(arguments.Folder, nameof(arguments.Folder))) return -1;
            }

            var resultCode = 0L;

            var path = "";
            // The path chosen here only decides which provider gets credentials, so it must be the
            // cloud-side path: Source for Download, Folder otherwise.
            if (arguments.Subcommand == Subcommand.Download)
            {
                path = arguments.Source;
            }
            else
            {
                path = arguments.Folder;
            }
            
            Credential.Assign(path, arguments, _cloudFileSystem);

            switch (arguments.Subcommand)
            {
                case Subcommand.Download:
                    _cloudFileSystem.Directory.Download(arguments.Source, arguments.Destination);
                    break;

                case Subcommand.Create:
                    _cloudFileSystem.Directory.CreateDirectory(arguments.Folder);
                    break;

                case Subcommand.Exists:
                    var exists = _cloudFileSystem.Directory.Exists(arguments.Folder);
                    // Lets scripts branch on the exit code: 1 when the folder exists, 0 when it
                    // does not.
                    resultCode = exists ? 1 : 0;
                    _log?.Debug($"result: {exists}");
                    System.Console.Write(exists);
                    break;

                case Subcommand.Delete:
                    _cloudFileSystem.Directory.Delete(arguments.Folder, arguments.Recursive);
                    break;

                case Subcommand.GetFiles:
                    // When these options are missing, the search matches every name ("*") and
                    // looks at the top level only.
                    var files = _cloudFileSystem.Directory.GetFiles(arguments.Folder, arguments.SearchPattern ?? "*", arguments.SearchOption ?? System.IO.SearchOption.TopDirectoryOnly);

                    foreach (var file in files)
                    {
                        System.Console.WriteLine(file);
                    }

                    break;

                case Subcommand.GetFolders:
                    var dirs = _cloudFileSystem.Directory.GetDirectories(arguments.Folder, arguments.SearchPattern ?? "*", arguments.SearchOption ?? System.IO.SearchOption.TopDirectoryOnly);

                    foreach (var directory in dirs)
                    {
                        System.Console.WriteLine(directory);
                    }

                    break;

                case Subcommand.GetInfo:
                    var dirInfo = _cloudFileSystem.Directory.GetInfo(arguments.Folder);

                    _log?.Debug("result:");
                    _log?.Debug(dirInfo.CreationTimeUtc);
                    _log?.Debug(dirInfo.FullName);

                    // Standard output gets the creation time, then the full name, one per line.
                    System.Console.WriteLine(dirInfo.CreationTimeUtc);
                    System.Console.WriteLine(dirInfo.FullName);

                    break;

                case Subcommand.GetRegion:
                    var region = _cloudFileSystem.Directory.GetRegion(arguments.Folder);

                    _log?.Debug("result: " + region);

                    System.Console.Write(region);
                    break;

                case Subcommand.GetBuckets:
                    // Folder is passed along here as well; its form is what chose the provider
                    // above.
                    var buckets = _cloudFileSystem.Directory.GetBuckets(arguments.Folder);

                    foreach (var bucket in buckets)
                    {
                        System.Console.WriteLine(bucket);
                    }

                    break;

                default:
                    throw new ArgumentException($"unrecognized subcommand:{arguments.Subcommand}");
            }

            return (int)resultCode;
        }

        /// <summary>
        /// Null and empty both count as missing; the message goes to the log only, not to standard
        /// output.
        /// </summary>
        private bool ValidateArg(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                _log?.Error($"parameter {name} is required");
                return false;
            }

            return true;
        }
    }
}
