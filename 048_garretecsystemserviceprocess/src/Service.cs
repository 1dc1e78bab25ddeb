using System.Diagnostics;
using System.ServiceProcess;
using garretec.log;
using Microsoft.Win32;

namespace garretec.system.service_process;

/// <summary>
/// Installs, removes, starts and stops services through the Windows service manager
/// (ServiceController, and sc.exe for what ServiceController cannot do).
/// </summary>
public static class Service
{
    public static void Install(
        string name,
        string path,
        string displayName,
        string description,
        ServiceBootFlag serviceBootFlag,
        string? serviceUsername,
        string? servicePassword)
    {
        Log.MethodParams(name, path, displayName, description, serviceBootFlag, serviceUsername, servicePassword == null ? null : "********");

        var args = new List<string>
        {
            "create", name,
            "binPath=", $"\"{path}\"",
            "start=", serviceBootFlag == ServiceBootFlag.DelayedAutoStart ? "delayed-auto" : "auto",
            "DisplayName=", displayName,
        };
        // Without a user the service runs as LocalSystem; a local user is named .\user.
        if (!string.IsNullOrEmpty(serviceUsername))
        {
            args.AddRange(["obj=", serviceUsername.Contains('\\') || serviceUsername.Contains('@') ? serviceUsername : @".\" + serviceUsername]);
            args.AddRange(["password=", servicePassword ?? ""]);
        }
        Sc(args);

        if (!string.IsNullOrEmpty(description))
        {
            Sc(["description", name, description]);
        }
    }

    /// <summary>
    /// Stops the service, removes it and waits until the service manager no longer lists it,
    /// polling every sleepMs for at most timeoutMs. A service that is not installed is left alone.
    /// </summary>
    public static void Uninstall(string name, int sleepMs, int timeoutMs)
    {
        Log.MethodParams(name, sleepMs, timeoutMs);

        if (!IsInstalled(name))
        {
            Log.Debug($"   service '{name}' is not installed");
            return;
        }

        Stop(name);
        if (!WaitForStatus(name, ServiceControllerStatus.Stopped, sleepMs, timeoutMs))
        {
            throw new System.TimeoutException($"service '{name}' did not stop within '{timeoutMs}'ms");
        }

        Sc(["delete", name]);

        var watch = Stopwatch.StartNew();
        while (IsInstalled(name))
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                throw new System.TimeoutException($"service '{name}' was not removed within '{timeoutMs}'ms");
            }
            Thread.Sleep(sleepMs);
        }
    }

    /// <summary>
    /// Services and drivers both count.
    /// </summary>
    public static bool IsInstalled(string name)
    {
        return ServiceController.GetServices().Concat(ServiceController.GetDevices())
            .Any(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Asks the service to start and returns without waiting; a running service is left alone.
    /// </summary>
    public static void Start(string name)
    {
        Log.MethodParams(name);

        using var controller = new ServiceController(name);
        if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
        {
            Log.Debug($"   service '{name}' is already running");
            return;
        }
        controller.Start();
    }

    /// <summary>
    /// Asks the service to stop and returns without waiting; a stopped service is left alone.
    /// </summary>
    public static void Stop(string name)
    {
        Log.MethodParams(name);

        using var controller = new ServiceController(name);
        if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
        {
            Log.Debug($"   service '{name}' is already stopped");
            return;
        }
        controller.Stop();
    }

    /// <summary>
    /// Polls every pollMs; false when the service has not reached the status within timeoutMs.
    /// </summary>
    public static bool WaitForStatus(string name, ServiceControllerStatus status, int pollMs, int timeoutMs)
    {
        Log.MethodParams(name, status, pollMs, timeoutMs);

        using var controller = new ServiceController(name);
        var watch = Stopwatch.StartNew();
        while (true)
        {
            controller.Refresh();
            if (controller.Status == status)
            {
                return true;
            }
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                Log.Warn($"   service '{name}' status is '{controller.Status}', not '{status}'");
                return false;
            }
            Thread.Sleep(pollMs);
        }
    }

    public static ServiceStartMode GetStartMode(string name)
    {
        using var controller = new ServiceController(name);
        return controller.StartType;
    }

    public static void SetStartMode(string name, ServiceStartMode startMode)
    {
        Log.MethodParams(name, startMode);

        var start = startMode switch
        {
            ServiceStartMode.Boot => "boot",
            ServiceStartMode.System => "system",
            ServiceStartMode.Automatic => "auto",
            ServiceStartMode.Manual => "demand",
            _ => "disabled",
        };
        Sc(["config", name, "start=", start]);
    }

    /// <summary>
    /// The account the service logs on as (a local account without its .\), or null when the
    /// service is not installed.
    /// </summary>
    public static string? RunningAs(string name)
    {
        var account = Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{name}", "ObjectName", null) as string;
        return account != null && account.StartsWith(@".\") ? account[2..] : account;
    }

    private static void Sc(List<string> args)
    {
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        args.ForEach(startInfo.ArgumentList.Add);

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new Exception($"sc.exe {args[0]} '{args[1]}' failed with exit code '{process.ExitCode}': {output.Trim()}");
        }
    }
}
