/*
 * Stages and runs one installer as a child process. Run normalizes the options and asks AdjustArgs
 * which program to start, with which arguments, and whether a copy into installerTempPath is
 * needed. Run then does that copy (a whole folder, an HTTP download or a single file), runs the
 * command under a timeout and checks its exit code. Scripts and .msi packages are wrapped in their
 * host program (cmd.exe, cscript.exe, powershell.exe or msiexec.exe). For an explicit msiexec.exe
 * command line, ParseMsiExecArgs finds the .msi among the arguments and rewrites them to point at
 * the temp copy. Failures surface as InstallerTimeoutException or InstallerExitCodeException.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using obdetia_model;
using garretec.log;
using garretec.system.io;

namespace britenex.Internal;

internal static class Installer
{
	/// <summary>
	/// Returns the installer's exit code, which by this point always equals the expected one.
	/// localInstaller and newArgs report the staging target chosen by AdjustArgs (empty when it
	/// runs in place) and the final command line. A null expected code means 0, a null wait means
	/// no pause, and a null timeout uses PackageCreateArgs.DefaultInstallerTimeoutMs.
	/// </summary>
	public static int Run(string file, string? args, int? installerExpectedExitCode, int? installerTimeoutMs, int? waitAfterInstallerExitsMs, bool dontCopyInstallerLocal, bool copyInstallerFolderLocal, string? installerFolder, string installerTempPath, out string localInstaller, out string newArgs)
	{
		Log.MethodParams(file, Log.Redact(args), installerExpectedExitCode, installerTimeoutMs, waitAfterInstallerExitsMs, dontCopyInstallerLocal, copyInstallerFolderLocal, installerFolder, installerTempPath);
		if (installerExpectedExitCode == null)
			installerExpectedExitCode = 0;
		if (installerTimeoutMs == null)
			installerTimeoutMs = PackageCreateArgs.DefaultInstallerTimeoutMs;
		if (waitAfterInstallerExitsMs == null)
			waitAfterInstallerExitsMs = 0;
		// HTTP sources count as existing here, so only local paths are checked before anything is
		// copied or run.
		if (!NonHttpFileExists(file))
			throw new ArgumentException($"file: '{file}' does not exist");
		// Setting copyInstallerFolderLocal here also turns dontCopyInstallerLocal off at the next
		// check. So scripts are always staged into installerTempPath rather than run in place,
		// unless that temp path is empty.
		if (file.EndsWith(".bat", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".cmd", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".vbs", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".vbe", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".wsf", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".wsc", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".js", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".ps1", StringComparison.InvariantCultureIgnoreCase))
		{
			Log.Debug("file ends with .bat, .cmd, .vbs, .vbe, .wsf, .wsc, .js, or .ps1, setting copyInstallerFolderLocal to true");
			copyInstallerFolderLocal = true;
		}
		// Asking for a folder copy implies copying the installer too, so a caller's
		// dontCopyInstallerLocal is overridden.
		if (copyInstallerFolderLocal || string.IsNullOrEmpty(installerFolder) == false)
		{
			Log.Debug("copyInstallerFolderLocal is true or installerFolder is not empty, forcing dontCopyInstallerLocal to false");
			dontCopyInstallerLocal = false;
		}
		Log.Debug($"   dontCopyInstallerLocal : {dontCopyInstallerLocal}");
		AdjustArgs(file, args, dontCopyInstallerLocal, installerTempPath, out var remoteInstaller, out localInstaller, out var newFile, out newArgs);
		Log.Debug($"   remoteInstaller : {remoteInstaller}");
		Log.Debug($"   localInstaller  : {localInstaller}");
		Log.Debug($"   newFile         : {newFile}");
		Log.Debug($"   newArgs         : {Log.Redact(newArgs)}");
		// Staging happens only when AdjustArgs picked both a source and a target; an empty
		// remoteInstaller means the command runs in place. A local remoteInstaller that does not
		// exist, such as an msiexec argument naming a missing .msi, skips the copy without error.
		if (string.IsNullOrWhiteSpace(remoteInstaller) == false && string.IsNullOrEmpty(localInstaller) == false && NonHttpFileExists(remoteInstaller))
		{
			bool done = false;
			if (!copyInstallerFolderLocal && string.IsNullOrEmpty(installerFolder))
			{
				Log.Debug($"   copyInstallerFolderLocal is false and installerFolder is null or empty, will not copy installer folder");
			}
			else if (IsHttpFile(remoteInstaller))
			{
				Log.Debug($"   remoteInstaller is http, will not copy installer folder");
			}
			else
			{
				// An explicit installerFolder takes precedence over the installer's own directory.
				// An empty-string installerFolder is not null, so it yields an empty instFolder
				// and no folder copy.
				var instFolder = installerFolder ?? Path.GetDirectoryName(remoteInstaller);
				Log.Debug($"   instFolder : {instFolder}");
				if (string.IsNullOrEmpty(instFolder))
				{
					Log.Debug($"   instFolder is null or empty, will not copy installer folder");
				}
				else
				{
					Log.Debug($"   copying instFolder to installerTempPath");
					DirectoryUtil.CopyDirectory(instFolder, installerTempPath, true);
					// The single-file copy below is skipped only when the folder just copied is
					// the installer's own directory. A different installerFolder still gets the
					// installer copied separately.
					done = instFolder.Equals(Path.GetDirectoryName(remoteInstaller));
					Log.Debug($"   done copying instFolder to installerTempPath");
				}
			}
			if (done)
			{
				Log.Debug($"   already copied remoteInstaller folder, will not copy remoteInstaller");
			}
			else
			{
				// For HTTP sources AdjustArgs set newFile equal to localInstaller, so the download
				// lands where the process will be started.
				if (file.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
				{
					Log.Debug($"   (http) copying remoteInstaller to localInstaller");
					using (var httpClient = new HttpClient())
					{
						using (var response = httpClient.GetStreamAsync(file))
						{
							using (var fileStream = new FileStream(newFile, FileMode.OpenOrCreate))
							{
								response.Result.CopyTo(fileStream);
								Log.Debug($"   done (http) copying remoteInstaller to localInstaller");
							}
						}
					}
				}
				else
				{
					Log.Debug($"   copying remoteInstaller to localInstaller");
					// Overwrites any earlier copy already in installerTempPath.
					File.Copy(remoteInstaller, localInstaller, true);
					Log.Debug($"   done copying remoteInstaller to localInstaller");
				}
			}
		}
		else
		{
			Log.Debug($"remoteInstaller or localInstaller was null or empty or remoteInstaller did not exist, will not copy local");
		}
		var installerExitCode = 0;
		using (var process = new Process())
		{
			// C# does not allow out parameters to be captured inside a lambda, so the command line
			// is copied into a local first.
			var newArgsCopy = newArgs;
			// The installer runs on a thread-pool task so the caller can stop waiting after
			// installerTimeoutMs. The Process object is created outside the task so the timeout
			// path can still reach it to kill it. installerExitCode is written by the task and
			// read only after Wait returned true.
			if (!Task.Run(delegate
			    {
				    Log.Debug("   running installer...");
				    installerExitCode = ProcessRun(process, newFile, newArgsCopy);
				    Log.Debug($"   done running installer, installerExitCode : {installerExitCode}");
			    }).Wait(installerTimeoutMs.Value))
			{
				Log.Debug("   installer did not complete in time, attempting to kill process");
				try
				{
					process.Kill();
				}
				catch (Exception ex)
				{
					Log.Debug($"   attempted to kill process got exception : '{ex.GetType().Name}' '{ex.Message}'");
				}
				// Thrown whether or not the kill succeeded; an exception from the kill attempt is
				// only logged.
				throw new InstallerTimeoutException(installerTimeoutMs);
			}
			// Example: with no expected code given, 0 is required, so an installer ending with 1
			// throws with expected 0 and actual 1.
			if (installerExitCode != installerExpectedExitCode)
			{
				throw new InstallerExitCodeException(installerExpectedExitCode, installerExitCode);
			}
			// The pause happens only after a matching exit code, because timeouts and wrong codes
			// throw before reaching it.
			if (waitAfterInstallerExitsMs > 0)
			{
				Log.Debug($"   waiting for '{waitAfterInstallerExitsMs}' after installer exited");
				Thread.Sleep(waitAfterInstallerExitsMs.Value);
			}
			return installerExitCode;
		}
	}

	/// <summary>
	/// Decides what process to start and what, if anything, to stage. remoteInstaller and
	/// localInstaller are the copy source and target (both empty means run in place); newFile and
	/// newArgs are the command. The initial defaults run file with args unchanged. HTTP sources are
	/// always staged, regardless of dontCopyInstallerLocal. Every other type is staged only when
	/// dontCopyInstallerLocal is false and installerTempPath is non-empty.
	/// </summary>
	internal static void AdjustArgs(string file, string? args, bool dontCopyInstallerLocal, string installerTempPath, out string remoteInstaller, out string localInstaller, out string newFile, out string newArgs)
	{
		Log.MethodParams(file, Log.Redact(args), dontCopyInstallerLocal, installerTempPath);
		remoteInstaller = "";
		localInstaller = "";
		newFile = file;
		newArgs = args!;
		if (file.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
		{
			remoteInstaller = file;
			// Example: a URL ending in setup.exe with temp path T gives localInstaller T combined
			// with setup.exe, and that downloaded copy is run directly with the original args.
			localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
			newFile = localInstaller;
			newArgs = args!;
		}
		else if (file.EndsWith(".bat", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".cmd", StringComparison.InvariantCultureIgnoreCase))
		{
			// Run forces dontCopyInstallerLocal off for scripts, so when called from Run this
			// in-place branch is taken only when installerTempPath is empty.
			if (dontCopyInstallerLocal || string.IsNullOrEmpty(installerTempPath))
			{
				remoteInstaller = "";
				localInstaller = "";
				newFile = "cmd.exe";
				// The script path is quoted and the caller's args follow it; for example, file
				// a.bat with args -x gives /c "a.bat" -x.
				newArgs = $"/c \"{file}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
			else
			{
				remoteInstaller = file;
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = "cmd.exe";
				newArgs = $"/c \"{localInstaller}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
		}
		else if (file.EndsWith(".vbs", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".vbe", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".wsf", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".wsc", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".js", StringComparison.InvariantCultureIgnoreCase))
		{
			if (dontCopyInstallerLocal || string.IsNullOrEmpty(installerTempPath))
			{
				remoteInstaller = "";
				localInstaller = "";
				newFile = "cscript.exe";
				// Same shape as the batch case, with cscript.exe as the host and its switches
				// placed before the script path.
				newArgs = $"/b /nolog \"{file}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
			else
			{
				remoteInstaller = file;
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = "cscript.exe";
				newArgs = $"/b /nolog \"{localInstaller}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
		}
		else if (file.EndsWith(".ps1", StringComparison.InvariantCultureIgnoreCase))
		{
			if (dontCopyInstallerLocal || string.IsNullOrEmpty(installerTempPath))
			{
				remoteInstaller = "";
				localInstaller = "";
				newFile = "powershell.exe";
				// Caller args come after -File, so PowerShell passes them to the script rather
				// than treating them as its own options.
				newArgs = $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -NonInteractive -File \"{file}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
			else
			{
				remoteInstaller = file;
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = "powershell.exe";
				newArgs = $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -NonInteractive -File \"{localInstaller}\"";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
		}
		else if (file.EndsWith(".msi", StringComparison.InvariantCultureIgnoreCase))
		{
			if (dontCopyInstallerLocal || string.IsNullOrEmpty(installerTempPath))
			{
				remoteInstaller = "";
				localInstaller = "";
				newFile = @"c:\windows\system32\msiexec.exe";
				// /qn follows the package path and the caller's args come after it; for example,
				// file x.msi with args A=1 gives /i "x.msi" /qn A=1.
				newArgs = $"/i \"{file}\" /qn";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
			else
			{
				remoteInstaller = file;
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = @"c:\windows\system32\msiexec.exe";
				newArgs = $"/i \"{localInstaller}\" /qn";
				if (string.IsNullOrEmpty(args) == false)
				{
					newArgs = $"{newArgs} {args}";
				}
			}
		}
		else
		{
			// Plain executables and explicit msiexec.exe command lines run exactly as given when
			// nothing is staged.
			if (dontCopyInstallerLocal || string.IsNullOrEmpty(installerTempPath))
				return;
			if (file.EndsWith("msiexec.exe", StringComparison.InvariantCultureIgnoreCase))
			{
				// For an explicit msiexec.exe call, the .msi named after /i is staged and the
				// arguments are rewritten to point at it. msiexec.exe itself still runs from its
				// original path.
				ParseMsiExecArgs(file, args, installerTempPath, out var tRemoteInstaller, out var tLocalInstaller, out var tNewFile, out var tNewArgs);
				remoteInstaller = tRemoteInstaller;
				localInstaller = tLocalInstaller;
				newFile = tNewFile;
				newArgs = tNewArgs!;
			}
			else
			{
				// Any other executable is copied to the temp folder and started from there with
				// its original args.
				remoteInstaller = file;
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = localInstaller;
				newArgs = args!;
			}
		}
	}

	/// <summary>
	///     Looks in the <paramref name="args" /> to find the .msi file uses msiexec to
	///     install, tried "/i <paramref name="file" />
	///     and "/i \" <paramref name="file" />
	///     <summary>
	///         if no .msi file is detected then null is returned
	///     </summary>
	/// </summary>
	public static string? GetRemoteMsiInstallerFromArgs(string? file, string? args)
	{
		if (string.IsNullOrEmpty(file))
			return null;
		if (string.IsNullOrEmpty(args))
			return null;
		// ParseMsiExecArgs returns early on an empty temp path, so a non-empty value is passed and
		// the local-path outputs built from it are discarded. When file is not msiexec.exe,
		// remoteInstaller is file itself, so a direct .msi path comes back unchanged. When no /i
		// is found, remoteInstaller stays empty and null is returned.
		ParseMsiExecArgs(file, args, "%temp%", out var remoteInstaller, out _, out _, out _);
		if (remoteInstaller.EndsWith(".msi", StringComparison.InvariantCultureIgnoreCase) == false)
			return null;
		return remoteInstaller;
	}

	/// <summary>
	///     Searches the <paramref name="args" /> for the <paramref name="file" /> as if
	///     a msiec command line inputed.
	///     we look for <paramref name="args" /> that look like
	///     /i "c:\installer.msi"
	///     /i c:\installer.msi /anything
	/// </summary>
	internal static void ParseMsiExecArgs(string file, string? args, string installerTempPath, out string remoteInstaller, out string localInstaller, out string newFile, out string? newArgs)
	{
		// The outputs start as "run unchanged, stage nothing". They stay that way when the temp
		// path or args are empty, or when no /i installer can be found.
		remoteInstaller = "";
		localInstaller = "";
		newFile = file;
		newArgs = args;
		if (string.IsNullOrEmpty(installerTempPath))
			return;
		if (file.EndsWith("msiexec.exe", StringComparison.InvariantCultureIgnoreCase))
		{
			if (string.IsNullOrEmpty(args))
				return;
			var argsStartIdx = args.IndexOf("/i \"", StringComparison.InvariantCultureIgnoreCase);
			if (argsStartIdx >= 0)
			{
				// Skips the four characters of /i, the space and the opening quote. Example: args
				// /i "c:\x\a.msi" /qn gives subArgs starting at c:, with the closing quote at
				// index 10. remoteInstaller becomes c:\x\a.msi, and every occurrence of it in args
				// is replaced by the temp path, keeping the existing quotes. Without a closing
				// quote nothing changes.
				argsStartIdx += 4;
				//   We have found "/i " which is slightly special because we have a quote, but it has a closing quote,
				//     so we need to find that and construct the remote installer from what's between those two quotes.
				var subArgs = args.Substring(argsStartIdx);
				var argsEndIdx = subArgs.IndexOf("\"", StringComparison.InvariantCultureIgnoreCase);
				if (argsEndIdx < 0)
					return;
				remoteInstaller = subArgs.Substring(0, argsEndIdx);
				localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				newFile = file;
				newArgs = args.Replace(remoteInstaller, localInstaller);
			}
			else
			{
				//   look for "/i "
				argsStartIdx = args.IndexOf("/i ", StringComparison.InvariantCultureIgnoreCase);
				if (argsStartIdx < 0)
					return;
				argsStartIdx += 3;
				var subArgs = args.Substring(argsStartIdx);
				// Without quotes, the path ends just before the next switch; off = -1 drops the
				// space in front of the '/'. If no '/' follows, the first space ends the path; if
				// neither follows, the whole remainder is the path. Example: /i c:\a.msi /qn gives
				// subArgs c:\a.msi /qn with '/' at index 9, so Substring(0, 8) = c:\a.msi.
				var argsEndIdx = subArgs.IndexOf("/", StringComparison.InvariantCultureIgnoreCase);
				var off = -1;
				if (argsEndIdx == -1)
				{
					argsEndIdx = subArgs.IndexOf(" ", StringComparison.InvariantCultureIgnoreCase);
					off = 0;
				}
				if (argsEndIdx >= 0)
				{
					remoteInstaller = subArgs.Substring(0, (argsEndIdx + off)).Trim();
					localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				}
				else
				{
					remoteInstaller = subArgs.Trim();
					localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
				}
				newFile = file;
				// Quotes are added around the temp path here because the original path had none.
				newArgs = args.Replace(remoteInstaller, $"\"{localInstaller}\"").Trim();
			}
		}
		else
		{
			// A file that is not msiexec.exe is itself treated as the installer to stage.
			remoteInstaller = file;
			localInstaller = Path.Combine(installerTempPath, Path.GetFileName(remoteInstaller));
			newFile = localInstaller;
			newArgs = args;
		}
	}

	/// <summary>
	/// Starts file with args and no window, forwards each stdout and stderr line to the debug log,
	/// blocks until the process exits and returns its exit code. Redirection requires
	/// UseShellExecute to be false, and the parameterless WaitForExit also waits for the
	/// asynchronous output handlers to finish. Because the method blocks, Run calls it on a
	/// separate task to enforce the timeout.
	/// </summary>
	private static int ProcessRun(Process process, string file, string? args)
	{
		Log.MethodParams(process, file, Log.Redact(args));
		//   Start the child process.
		process.StartInfo.UseShellExecute = false;
		//   Redirect the output stream of the child process.
		process.StartInfo.RedirectStandardOutput = true;
		process.StartInfo.RedirectStandardError = true;
		process.StartInfo.CreateNoWindow = true;
		process.StartInfo.FileName = file;
		process.StartInfo.Arguments = args ?? "";
		process.OutputDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
		process.ErrorDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		process.WaitForExit();
		return process.ExitCode;
	}

	private static bool NonHttpFileExists(string file)
	{
		// HTTP sources are reported as existing without any network check.
		if (IsHttpFile(file))
			return true;
		return File.Exists(file);
	}

	/// <summary>
	/// A plain prefix test, so https URLs match too.
	/// </summary>
	private static bool IsHttpFile(string file)
	{
		return file.StartsWith("http", StringComparison.InvariantCultureIgnoreCase);
	}
}
