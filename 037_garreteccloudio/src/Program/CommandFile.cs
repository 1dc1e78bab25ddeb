/*
 * Runs the File command's subcommands against a cloud file system. Run makes three passes over the
 * subcommand. The first checks that its required arguments are non-empty, and the second picks the
 * cloud-side path whose form decides which provider's credentials Credential.Assign sets. The
 * third pass performs the operation. Byte data crosses the command line as base64 in both
 * directions, and text can use an optional encoding. The return value becomes the process exit
 * code: -1 for a missing argument, 1 or 0 for Exists, 0 otherwise.
 */
using System;
using System.Text;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;

namespace garretec.cloud.io.Program
{
    internal class CommandFile
    {
        private readonly ICloudFileSystem _cloudFileSystem;
        private readonly ILog _log;

        /// <summary>
        /// With no log, the Exists, GetInfo, ReadBytes and ReadText branches skip their
        /// _log.Debug calls.
        /// </summary>
        public CommandFile()
        {
            // Every provider starts with placeholder credentials until Credential.Assign sets real
            // ones for the path in use.
            _cloudFileSystem = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(), new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration(), null);
        }

        public CommandFile(ILog log)
        {
            _log = log;
            _cloudFileSystem = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(), new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration(), _log);
        }

        public int Run(Arguments arguments)
        {
            if (arguments.Command != Command.File)
            {
                throw new ArgumentException($"command should be {Command.File}");
            }

            // The three switches over the subcommand must agree: a subcommand added to the last
            // one also needs its arguments checked here and its credential path chosen below.
            switch (arguments.Subcommand)
            {
                case Subcommand.Copy:
                case Subcommand.Download:
                case Subcommand.Upload:
                    // Transfers need both ends; WriteBytes and WriteText need a target file and
                    // the contents to write.
                    if (!ValidateArg(arguments.Source, nameof(arguments.Source))) return -1;
                    if (!ValidateArg(arguments.Destination, nameof(arguments.Destination))) return -1;
                    break;
                case Subcommand.WriteBytes:
                case Subcommand.WriteText:
                    if (!ValidateArg(arguments.File, nameof(arguments.File))) return -1;
                    if (!ValidateArg(arguments.Contents, nameof(arguments.Contents))) return -1;
                    break;
                case Subcommand.BenchUpload:
                case Subcommand.BenchDownload:
                case Subcommand.TuneUpload:
                case Subcommand.TuneDownload:
                    // Benchmark and tuning runs work under a single cloud Path; their other
                    // options are passed on without checks.
                    if (!ValidateArg(arguments.Path, nameof(arguments.Path))) return -1;
                    break;
                default:
                    // Exists, Delete, GetInfo, ReadBytes, ReadText and any subcommand not listed
                    // above need only File.
                    if (!ValidateArg(arguments.File, nameof(arguments.File))) return -1;
                    break;
            }

            var resultCode = 0L;

            var path = "";
            switch (arguments.Subcommand)
            {
                case Subcommand.Copy:
                case Subcommand.Download:
                    path = arguments.Source;
                    break;
                // Upload's Source is local, so the Destination is the cloud path that picks the
                // provider; Copy and Download read from the cloud Source.
                case Subcommand.Upload:
                    path = arguments.Destination;
                    break;
                case Subcommand.BenchUpload:
                case Subcommand.BenchDownload:
                case Subcommand.TuneUpload:
                case Subcommand.TuneDownload:
                    path = arguments.Path;
                    break;
                default:
                    path = arguments.File;
                    break;
            }

            // May prompt on the console for credentials that were not passed, before any cloud
            // call is made.
            Credential.Assign(path, arguments, _cloudFileSystem);

            switch (arguments.Subcommand)
            {
                case Subcommand.Copy:
                    _cloudFileSystem.File.Copy(arguments.Source, arguments.Destination, arguments.Overwrite);
                    break;
                case Subcommand.Download:
                    _cloudFileSystem.File.Download(arguments.Source, arguments.Destination, arguments.Overwrite);
                    break;
                case Subcommand.Upload:
                    _cloudFileSystem.File.Upload(arguments.Source, arguments.Destination, arguments.Overwrite);
                    break;
                case Subcommand.Exists:
                    var exists = _cloudFileSystem.File.Exists(arguments.File);
                    // Exit code 1 means the file exists and 0 means it does not, so scripts can
                    // test it without parsing output.
                    resultCode = exists ? 1 : 0;
                    _log?.Debug($"result: {exists}");
                    System.Console.Write(exists);
                    break;
                case Subcommand.Delete:
                    _cloudFileSystem.File.Delete(arguments.File);
                    break;
                case Subcommand.GetInfo:
                    var fileInfo = _cloudFileSystem.File.GetInfo(arguments.File);

                    _log?.Debug("result:");
                    _log?.Debug(fileInfo.CreationTimeUtc);
                    _log?.Debug(fileInfo.FullName);
                    _log?.Debug(fileInfo.Length);

                    System.Console.WriteLine(fileInfo.CreationTimeUtc);
                    System.Console.WriteLine(fileInfo.FullName);
                    // Write rather than WriteLine, so the output ends after the length with no
                    // trailing line break.
                    System.Console.Write(fileInfo.Length);

                    break;
                case Subcommand.ReadBytes:
                    // Bytes are printed as base64 so binary content survives standard output;
                    // WriteBytes expects the same form back.
                    var bytesRead = Convert.ToBase64String(_cloudFileSystem.File.ReadAllBytes(arguments.File));

                    _log?.Debug("result: " + bytesRead);

                    System.Console.Write(bytesRead);
                    break;
                case Subcommand.ReadText:
                    // With no encoding given, the overload without one is called.
                    var textReadLines = arguments.Encoding == null ? _cloudFileSystem.File.ReadAllText(arguments.File) : _cloudFileSystem.File.ReadAllText(arguments.File, arguments.Encoding);

                    _log?.Debug("result: " + textReadLines);

                    System.Console.Write(textReadLines);
                    break;
                case Subcommand.WriteBytes:
                    // Decoding happens before any write, so invalid base64 throws FormatException
                    // and nothing is written; Main then returns -1.
                    var base64BytesToWrite = Convert.FromBase64String(arguments.Contents);
                    _cloudFileSystem.File.WriteAllBytes(arguments.File, base64BytesToWrite);
                    break;
                case Subcommand.WriteText:
                    if (arguments.Encoding == null)
                    {
                        _cloudFileSystem.File.WriteAllText(arguments.File, arguments.Contents);
                    }
                    else
                    {
                        _cloudFileSystem.File.WriteAllText(arguments.File, arguments.Contents, arguments.Encoding);
                    }

                    break;
                case Subcommand.BenchUpload:
                    // Benchmarks take a list of sizes; the tuning cases below take a single Size
                    // plus lists of concurrencies and transfer sizes.
                    _cloudFileSystem.File.BenchUpload(arguments.Path, arguments.Runs, arguments.Sizes);
                    break;
                case Subcommand.BenchDownload:
                    _cloudFileSystem.File.BenchDownload(arguments.Path, arguments.Runs, arguments.Sizes);
                    break;
                case Subcommand.TuneUpload:
                    _cloudFileSystem.File.TuneUpload(arguments.Path, arguments.Runs, arguments.Size, arguments.Concurrencies, arguments.TransferSizes);
                    break;
                case Subcommand.TuneDownload:
                    _cloudFileSystem.File.TuneDownload(arguments.Path, arguments.Runs, arguments.Size, arguments.Concurrencies, arguments.TransferSizes);
                    break;
                default:
                    throw new ArgumentException($"unrecognized subcommand:{arguments.Subcommand}");
            }

            return (int)resultCode;
        }


        /// <summary>
        /// Null or empty counts as missing; the message goes only to the log.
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
