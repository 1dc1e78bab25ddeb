/*
 * Runs the agent-client console tool. Main hands the console framework a help predicate, the log
 * settings and Parse. Parse reads the command line twice: first as CommandArgs to choose the
 * command and subcommand pair, then as that pair's own argument class. It returns a closure that
 * the framework runs for the exit code. Create Package, Get Job and Get Status resolve connection
 * settings the same way. An optional arg file is loaded with the given crypto settings, written
 * back and printed to the debug log. Each setting then comes from the command line first, the arg
 * file second, and the default address last. Results go to stdout.
 */
using agent_client.Internal;

using obdetia_model;

using garretec.log;
using garretec.system.console_app;
using garretec.system.job_management;
using garretec.system.reflection;
using garretec.system.security;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.validation;

using System;
using System.IO;
using System.Reflection;

namespace agent_client
{
	internal class Program
	{
		public static int Main(string[] args)
		{
			// Help is shown when the command is Help or when the /? or /h flag is set; the
			// returned value becomes the process exit code.
			return garretec.system.console_app.Program.Main<CommandArgs, Program>(
				args,
				getHelp: a => a.Command == Command.Help || (a.Help ?? false),
				getLogLevel: a => a.LogLevel,
				getLogPath: a => a.LogPath,
				Parse);
		}

		private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function)
		{
			commandArgs = garretec.arg_parser.Args.Parse<CommandArgs>(args, true);
			// Copied into a local because a lambda cannot capture an out parameter, and the
			// closures below need the parsed command args.
			CommandArgs parsedCommandArgs = commandArgs;

			// Help is tested first; since CommandArgs defaults Command to Help, an empty command
			// line lands here.
			if (commandArgs.Command == Command.Help)
			{
				functionArgs = commandArgs;
				function = () => { PrintHelp(Log.ConsoleWriter); return 0; };
			}
			else if (commandArgs.SubCommand == Subcommand.Package && commandArgs.Command == Command.Create)
			{
				// The same argument array is parsed again into the command's own class, so one
				// command line supplies both the command words and that command's options.
				CreatePackageArgs funcArgs = garretec.arg_parser.Args.Parse<CreatePackageArgs>(args, true);
				functionArgs = funcArgs;
				function = () => { return CreatePackage(funcArgs, parsedCommandArgs); };
			}
			else if (commandArgs.SubCommand == Subcommand.ArgFile && commandArgs.Command == Command.Create)
			{
				CreateArgFileArgs funcArgs = garretec.arg_parser.Args.Parse<CreateArgFileArgs>(args, true);
				functionArgs = funcArgs;
				function = () => { return CreateArgFile(funcArgs); };
			}
			else if (commandArgs.SubCommand == Subcommand.Job && commandArgs.Command == Command.Get)
			{
				GetJobArgs funcArgs = garretec.arg_parser.Args.Parse<GetJobArgs>(args, true);
				functionArgs = funcArgs;
				function = () => { return GetJob(funcArgs, parsedCommandArgs); };
			}
			else if (commandArgs.SubCommand == Subcommand.Status && commandArgs.Command == Command.Get)
			{
				GetStatusArgs funcArgs = garretec.arg_parser.Args.Parse<GetStatusArgs>(args, true);
				functionArgs = funcArgs;
				function = () => { return GetStatus(funcArgs, parsedCommandArgs); };
			}
			else
				throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
		}

		public static void PrintHelp(TextWriter writer)
		{
			// The name and version are read from this assembly, so the first line tracks the built
			// binary.
			writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
			writer.WriteLine($"Usage    : agent-client [command] [arguments]");
			writer.WriteLine($"           [/LogPath <path>] (default %temp%\\obdetia)");
			writer.WriteLine($"           [/LogLevel <level>] (default Debug)");
			writer.WriteLine($"Descr    : a tool to communicate with the agent services rest api");
			writer.WriteLine($"Commands :");
			writer.WriteLine($"Help");
			writer.WriteLine($"   Display help");
			writer.WriteLine($"   Usage: agent-client Help");
			writer.WriteLine($"Create Package");
			writer.WriteLine($"   Creates a new package");
			writer.WriteLine($"   Usage: agent-client Create Package");
			writer.WriteLine($"          [/AgentAddress <https://server:9074>] /AgentUsername <user> /AgentPassword \"<pass>\"");
			writer.WriteLine($"          [/ArgFile <path\\agent-client.args.json>]");
			writer.WriteLine($"          [/CryptoKey \"<my-aes-secret-key>\"]");
			writer.WriteLine($"          /Name <name>");
			writer.WriteLine($"          [/Type <vhdx>]");
			writer.WriteLine($"          /Path <path> [/PathUsername <domain\\user> /PathPassword \"<pass>\"]");
			writer.WriteLine($"          /Path <s3://bucket/folder> [/PathUsername <access key> /PathPassword <secret key>]");
			writer.WriteLine($"          /Path <az://bucket/folder> [/PathUsername <account name> /PathPassword <account key>]");
			writer.WriteLine($"          /Path <gs://bucket/folder> [/PathPassword <path\\credential.json>]");
			writer.WriteLine($"             (Specifies the folder where the packages will be created)");
			writer.WriteLine($"             (Specifying a path ending in .vhdx will perform an extend of an existing package)");
			writer.WriteLine($"             (Specifying a path username of IAM will allow use of amazone s3 IAM credentials, config)");
			writer.WriteLine($"          [/CustomStorageUrl <url> (custom s3 service url or azure endpoint suffix)]");
			writer.WriteLine($"          [/AzureMaximumConcurrency <int> (azure download tuning.  default 64)]");
			writer.WriteLine($"          [/AzureInitialTransferSizeMb <int> (azure download tuning.  default 1)]");
			writer.WriteLine($"          [/AzureMaximumTransferSizeMb <int> (azure download tuning.  default 1)]");
			writer.WriteLine($"          [/SizeGb <Gbs>] (defaults to 20GB)");
			writer.WriteLine($"          [/Fixed] (Creates a fixed vhdx instead of the default expandable)");
			writer.WriteLine($"          [/Test] (Leaves some .bmp files behind to make it easier to see what shortcuts were captured)");
			writer.WriteLine($"          [/PuAddress <https://pu.server:8000>] [/PuUsername <domain\\user> /PuPassword \"<pass>\"] (Registers new packages in inventory)");
			writer.WriteLine($"          /Installer <path\\installer.exe> [/InstallerUsername <domain\\user> /InstallerPassword \"<pass>\"]");
			writer.WriteLine($"          [/InstallerArgs <args>]");
			writer.WriteLine($"          [/InstallerExitCode <int>] (Expected installer exit code, else error.  default 0)");
			writer.WriteLine($"          [/InstallerTimeoutMs <ms>] (How long to wait for the installer to finish, else error.  default 1hr)");
			writer.WriteLine($"          [/WaitAfterInstallerExitsMs <ms>] (Wait after installer exits before completing capture. default 0)");
			writer.WriteLine($"          [/DontCopyInstallerLocal] (Won't copy the installer locally before running the installer)");
			writer.WriteLine($"          [/CopyInstallerFolderLocal] (if true will copy the entire folder the installer is in locally.  default false.  if true /DontCopyInstallerLocal will be ignored)");
			writer.WriteLine($"          [/InstallerFolder <path>] (copy this folder instead of folder installer is in.  if specified, /DontCopyInstallerLocal will be ignored)");
			writer.WriteLine($"          [/NoHCCapture] (Don't use high compatibility capture mode.  default false)");
			writer.WriteLine($"          [/NoSystemRestore] (Do not perform a System Restore rollback at the end of the capture/extend)");
			writer.WriteLine($"          [/AltRestoreCmd <path\\file>] (Instead of using System Restore, use a cmd to rollback, implies /NoSystemRestore)");
			writer.WriteLine($"          [/AltRestoreCmdArgs <args>]");
			writer.WriteLine($"          [/Installer2 <path\\installer.exe> [/InstallerArgs2 <args>] [/InstallerExitCode2 <int>]]");
			writer.WriteLine($"          ...");
			writer.WriteLine($"          [/Installer10 <path\\installer.exe> [/InstallerArgs10 <args>] [/InstallerExitCode10 <int>]]");
			writer.WriteLine($"          [/PreActivationScript <path\\file>] [/PostActivationScript <path\\file>]");
			writer.WriteLine($"          [/PreDeactivationScript <path\\file>] [/PostDeactivationScript <path\\file>]");
			writer.WriteLine($"          [/NoCallToHome] (Don't send installer and installer args data to Renvetor)");
			writer.WriteLine($"          [/PackageVersion <major.minor.build.revision>] (User specified version to help track package changes)");
			writer.WriteLine($"          [/DontCreateFlexAppOne] (Don't automatically create a flexappone (of type v1 or v2)");
			writer.WriteLine($"          [/DontCreateFlexAppOneV1] (Don't automatically create a flexappone v1 (classic) package too)");
			writer.WriteLine($"          [/DontCreateFlexAppOneV2] (Don't automatically create a flexappone v2 (new) package too)");
			writer.WriteLine($"          [/FlexAppOneCliOverride <args>] (Custom flexappone bundler.exe command line args)");
			writer.WriteLine($"          [/RunNGen] (Automatically run ngen at the end of capture)");
			writer.WriteLine($"          [/NGenForce] (if running ngen, include the force flag)");
			writer.WriteLine($"          [/DontCaptureUserProfileData] (Don't capture user profile data)");
			writer.WriteLine($"          [/DontCaptureUserRegistry] (Don't capture user registry data)");
			writer.WriteLine($"          [/DontCapture] (Don't capture at all, just install)");
			writer.WriteLine($"          [/PackagesXml] (write a copy of package info into the specified packages.xml, primarily used by fpc in a 'offline' mode)");
			writer.WriteLine($"          [/PuConfiguration <configname>] (Replaces existing package in specified configuration with created package. /PackageVersion and /PuFilter must match existing package)");
			writer.WriteLine($"          [/PuFilter <filtername>] (add created package to flexapp rule with specified filter.  requires /PuConfiguration)");
			writer.WriteLine($"          [/PuDescription <descr>] (description to use when adding flexapp rule.  requires /PuConfiguration)");
			writer.WriteLine($"Create ArgFile");
			writer.WriteLine($"   Create an args.json file that contains arguments for this binary");
			writer.WriteLine($"   Use a args.json file to avoid have to include the same parameters over and over in a command line");
			writer.WriteLine($"   Usage: agent-client Create ArgFile");
			writer.WriteLine($"          /ArgFile <path\\agent-client.args.json>");
			writer.WriteLine($"          [/CryptoKey \"<my-aes-secret-key>\"]");
			writer.WriteLine($"          [---any parameter used by 'Create Package' command is also supported here---]");
			writer.WriteLine($"Get Job");
			writer.WriteLine($"   Gets info on an existing job");
			writer.WriteLine($"   Usage: agent-client Get Job");
			writer.WriteLine($"          [/AgentAddress <https://server:port>] /AgentUsername <user> /AgentPassword \"<pass>\"");
			writer.WriteLine($"          [/ArgFile <path\\agent-client.args.json>]");
			writer.WriteLine($"          [/CryptoKey \"<my-aes-secret-key>\"]");
			writer.WriteLine($"          [/Id <id>]");
			writer.WriteLine($"Get Status");
			writer.WriteLine($"   Gets status info on the agent-service");
			writer.WriteLine($"   Usage: agent-client Get Status");
			writer.WriteLine($"          [/AgentAddress <https://server:port>] /AgentUsername <user> /AgentPassword \"<pass>\"");
			writer.WriteLine($"          [/ArgFile <path\\agent-client.args.json>]");
			writer.WriteLine($"          [/CryptoKey \"<my-aes-secret-key>\"]");
		}

		/// <summary>
		/// Returns -1 when no job comes back or the job ended in Error, -2 when it was Cancelled,
		/// and 0 for any other status.
		/// </summary>
		public static int CreatePackage(CreatePackageArgs createPackageArgs, CommandArgs commandArgs)
		{
			ArgumentsFile argsFile = null;
			// The arg file is used only when a path is given; otherwise only command-line values
			// and the default address apply.
			if (!string.IsNullOrEmpty(createPackageArgs.ArgFile))
			{
				// The path is validated before loading, so a bad path fails here rather than
				// inside ArgumentsFileDb.
				Validate.File("ArgFile", createPackageArgs.ArgFile);
				argsFile = ArgumentsFileDb.Get(createPackageArgs.ArgFile, createPackageArgs.Crypto, createPackageArgs.CryptoKey, false);
				if (argsFile != null) // if the file doesn't exist, don't try to recreate it with default data
					ArgumentsFileDb.Create(argsFile, createPackageArgs.ArgFile, createPackageArgs.Crypto, createPackageArgs.CryptoKey);
				argsFile.Print(Log.DebugWriter, $"{nameof(ArgumentsFile)}");

				// The file's values are merged with the command-line arguments, and the merged set
				// is printed to the debug log.
				Copier.Merge(argsFile, createPackageArgs);
				createPackageArgs.Print(Log.DebugWriter, $"{nameof(createPackageArgs)}");
			}

			Job job = AgentClient.CreatePackage(
					createPackageArgs,
					createPackageArgs.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress,
					createPackageArgs.AgentUsername ?? argsFile?.AgentUsername,
					createPackageArgs.AgentPassword ?? argsFile?.AgentPassword);

			// print to stdout so that cmd scheduler popups up if there's an error
			if (job == null)
				return -1;

			// The job is written both to the debug log and to stdout, so a caller reading the
			// console gets the full job JSON.
			string jsonString = JsonSerializerUtil.SerializeToString(job);
			Log.Debug(jsonString);
			Console.WriteLine(jsonString);

			if (job.JobStatus == JobStatus.Error)
				return -1;
			else if (job.JobStatus == JobStatus.Cancelled)
				return -2;
			return 0;
		}

		/// <summary>
		/// Copies the parsed arguments into a new ArgumentsFile and writes it to the ArgFile path
		/// using the given crypto settings. It returns 0, and any failure surfaces as an exception.
		/// </summary>
		public static int CreateArgFile(CreateArgFileArgs arguments)
		{
			ArgumentsFileDb.Create(arguments.Copy(new ArgumentsFile()), arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
			return 0;
		}

		/// <summary>
		/// Loads the arg file the same way as CreatePackage but does not merge it; only the agent
		/// address and credentials are taken from it.
		/// </summary>
		public static int GetJob(GetJobArgs arguments, CommandArgs commandArgs)
		{
			ArgumentsFile argsFile = null;
			if (!string.IsNullOrEmpty(arguments.ArgFile))
			{
				Validate.File("ArgFile", arguments.ArgFile);
				argsFile = ArgumentsFileDb.Get(arguments.ArgFile, arguments.Crypto, arguments.CryptoKey, false);
				if (argsFile != null) // if the file doesn't exist, don't try to recreate it with default data
					ArgumentsFileDb.Create(argsFile, arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
				argsFile.Print(Log.DebugWriter, $"{nameof(ArgumentsFile)}");
			}

			// A missing Id becomes an empty string, which the client turns into a request for the
			// bare job route.
			Job job = AgentClient.GetJob(
					arguments.Id ?? "",
					arguments.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress,
					arguments.AgentUsername ?? argsFile?.AgentUsername,
					arguments.AgentPassword ?? argsFile?.AgentPassword);

			if (job == null)
				return -1;

			string jsonString = JsonSerializerUtil.SerializeToString(job);
			Log.Debug(jsonString);
			Console.WriteLine(jsonString);

			// Any job that comes back gives exit code 0, whatever its status, unlike
			// CreatePackage.
			return 0;
		}

		/// <summary>
		/// Reports whether the agent is reachable and busy. The exit code is 1 when busy, and 0
		/// when available or unreachable, because busy stays false when the call throws.
		/// </summary>
		public static int GetStatus(GetStatusArgs arguments, CommandArgs commandArgs)
		{
			ArgumentsFile argsFile = null;
			if (!string.IsNullOrEmpty(arguments.ArgFile))
			{
				Validate.File("ArgFile", arguments.ArgFile);
				argsFile = ArgumentsFileDb.Get(arguments.ArgFile, arguments.Crypto, arguments.CryptoKey, false);
				if (argsFile != null) // if the file doesn't exist, don't try to recreate it with default data
					ArgumentsFileDb.Create(argsFile, arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
				argsFile.Print(Log.DebugWriter, $"{nameof(ArgumentsFile)}");
			}

			// The address is resolved separately so the message below can name it even when the
			// status call fails.
			string address = arguments.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress;
			bool busy = false;
			string busyString;
			try
			{
				busy = AgentClient.GetStatus(
						address,
						arguments.AgentUsername ?? argsFile?.AgentUsername,
						arguments.AgentPassword ?? argsFile?.AgentPassword);
				busyString = busy ? "Working" : "Available";
			}
			catch (Exception ex)
			{
				Log.Debug(ex.Message);
				busyString = "Incommunicado";
			}

			Log.Debug(busyString);
			Console.WriteLine($"Agent <{address}> is <{busyString}>");

			return busy ? 1 : 0;
		}
	}
}
