/*
 * Install fills in a default install path and expands environment variables in it. It can wait
 * first, and it can stop early without changing anything. Otherwise it writes files, then registry
 * values, then an Add/Remove Programs entry. If any step throws, it rolls back through Uninstall
 * and returns -1. Uninstall takes its path from the argument, then the registry, then the same
 * default. It runs each removal step through TryWarn, so one failed step only logs a warning and
 * the rest still run.
 */
using sample_installer.Internal;

namespace sample_installer;

internal static class Installer
{
	private const string AppName = "Sample App";

	public static int Install(
		string? path
		, int? waitMs
		, int? exitCode
		, bool? doNothing
		, string name = AppName
	)
	{
		garretec.log.Log.MethodParams(new object?[] { path, waitMs, exitCode, doNothing, name });

		if (string.IsNullOrEmpty(path))
		{
			// %programfiles% (off Windows: /opt) is left unexpanded here and expanded below along
			// with any variables in a caller's path.
			path = System.IO.Path.Combine(OperatingSystem.IsWindows() ? "%programfiles%" : "/opt", "sample-app");
		}

		// Expands both the default and any path the caller gave. A variable that is not defined is
		// left as typed.
		path = Environment.ExpandEnvironmentVariables(path);
		garretec.log.Log.Debug("path : " + path);
		garretec.log.Log.Debug("name : " + name);

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}
		// name has a default value, but a caller can still pass an empty string.
		if (string.IsNullOrEmpty(name))
		{
			throw new ArgumentException("name cannot be null or empty");
		}

		try
		{
			if (waitMs != null)
			{
				garretec.log.Log.Debug("waiting for '" + waitMs + "'");
				Thread.Sleep(waitMs.Value);
			}

			// Returns before any file or registry change, but after the optional wait, and still
			// gives back the requested exit code.
			if (doNothing == true)
			{
				garretec.log.Log.Debug("do nothing is true, done");
				// With no ExitCode given, the result is 0.
				return exitCode ?? 0;
			}

			// Files are written first, then registry values, then the Add/Remove Programs entry. A
			// throw at any point lands in the catch block below.
			FileSystemContent.Install(path);
			RegistryContent.Install(name, path);

			garretec.system.installer.AddRemovePrograms.Install(
				path
				, name
				, null
			);
			return exitCode ?? 0;
		}
		catch (Exception ex)
		{
			garretec.log.Log.Error("error : " + ex.GetType().Name + " " + ex.Message + " " + ex.StackTrace);
			garretec.log.Log.Error("an error occurred during install, will now attempt to cleanup/uninstall");
			// The rollback uses the already expanded path. The -1 result replaces any requested
			// exitCode.
			Uninstall(path, AppName);
			return -1;
		}
	}

	public static void Uninstall(
		string? path
		, string name = AppName
	)
	{
		garretec.log.Log.MethodParams(new object?[] { path, name });

		// A null or empty argument falls back to the path that RegistryContent.Install stored
		// under HKEY_CURRENT_USER.
		if (string.IsNullOrEmpty(path))
		{
			path = RegistryContent.GetPath(name);
		}

		if (string.IsNullOrEmpty(path))
		{
			path = System.IO.Path.Combine(OperatingSystem.IsWindows() ? "%programfiles%" : "/opt", "sample-app");
		}

		path = Environment.ExpandEnvironmentVariables(path);
		garretec.log.Log.Debug("path : " + path);
		garretec.log.Log.Debug("name : " + name);

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}
		if (string.IsNullOrEmpty(name))
		{
			throw new ArgumentException("name cannot be null or empty");
		}

		// Removal runs in reverse install order. The Add/Remove Programs entry goes first, then
		// registry values, then files.
		TryWarn(() =>
		{
			garretec.system.installer.AddRemovePrograms.Uninstall(name);
		});
		TryWarn(() =>
		{
			RegistryContent.Uninstall(name);
		});
		TryWarn(() =>
		{
			FileSystemContent.Uninstall(path);
		});
		TryWarn(() =>
		{
			garretec.system.installer.Cleanup.RunAsync(
				typeof(Program).Assembly.GetName().Name!
				, path
				, 5000
			);
		});
	}

	/// <summary>
	/// Swallows any exception and logs only its type and message, with no stack trace.
	/// </summary>
	private static void TryWarn(Action action)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			garretec.log.Log.Warn("warning : " + ex.GetType().Name + " " + ex.Message);
		}
	}
}
