/*
 * Manages inbound TCP allow rules in the Windows firewall by running netsh.exe and judging success
 * by its exit code. OpenPort can first close an existing rule of the same name, then adds a new
 * one and throws if netsh fails. ClosePort deletes only when PortExists finds the rule, and only
 * logs a failed delete. Every netsh call goes through ProcessRun, which logs the tool's output and
 * waits for it to exit.
 */
using System;
using System.Diagnostics;
using garretec.log;

namespace garretec.system.installer
{
  /// <summary>
  /// Helper functions for working with the Windows firewall
  /// </summary>
  public static class Firewall
  {
    /// <summary>
    /// OpenPort
    /// <param name="name">
    /// <param name="port">
    /// <param name="closeFirst">
    public static void OpenPort(string name, int port, Boolean closeFirst = true)
    {
      Log.MethodParams(name, port, closeFirst );

      // Closing first lets a repeated OpenPort replace the named rule rather than add another
      // beside it.
      if (closeFirst && PortExists(name))
      {
        ClosePort(name, port);
      }

      var ret = ProcessRun("netsh.exe", $"advfirewall firewall add rule name=\"{SafeName(name)}\" dir=in action=allow protocol=TCP localport={port}");
      if (ret != 0)
      {
        throw new Exception($"error opening port '{port}', exitCode '{ret}'");
      }
    }


    /// <summary>
    /// ClosePort
    /// <param name="name">
    /// <param name="port">
    public static void ClosePort(string name, int port)
    {
      Log.MethodParams(name, port );

      if (!PortExists(name))
      {
        Log.Debug("   rule with name '" + name + "' not found, done");
        return;
      }

      // The delete matches name, protocol and port together, so a rule with this name but another
      // port stays and only yields the logged non-zero exit code.
      var ret = ProcessRun("netsh.exe", $"advfirewall firewall delete rule name=\"{SafeName(name)}\" protocol=TCP localport={port}");
      if (ret != 0)
      {
        Log.Debug($"   no rule with name '{name}' deleted for port '{port}', exitCode '{ret}'");
      }
    }


    /// <summary>
    /// PortExists
    /// <param name="name">
    public static Boolean PortExists(string name)
    {
      Log.MethodParams(name );
      var ret = ProcessRun("netsh.exe", $"advfirewall firewall show rule name=\"{SafeName(name)}\"");
      // Any non-zero exit, including a failure of netsh itself, is read as no rule.
      return ret == 0;
    }


    private static string SafeName(string name)
    {
      // The name sits inside double quotes on the netsh command line; a null name stays null and
      // becomes name="" there.
      return name?.Replace("\"", "");
    }


    /// <summary>
    /// ProcessRun
    /// <param name="file">
    // <param name="args">
    private static int ProcessRun(string file, string args)
    {
      var process = new Process
      {
        StartInfo =
        {
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          CreateNoWindow = true,
          FileName = file
        }
      };

      process.StartInfo.Arguments = args ?? "";

      using (process)
      {
        process.OutputDataReceived += (_, eventArgs)
          => Log.Debug(eventArgs.Data);

        process.ErrorDataReceived += (_, eventArgs)
          => Log.Debug(eventArgs.Data);

        process.Start();
        // Reading both redirected streams asynchronously before WaitForExit keeps a full pipe
        // buffer from stalling netsh.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        return process.ExitCode;
      }
    }
  }
}
