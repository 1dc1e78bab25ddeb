/*
 * Declares the argument classes for the service's command line. CommandArgs holds the command,
 * subcommand and logging options, and one class per command holds that command's options. Every
 * password property across them carries PrintMask. Several options, such as port, primary
 * credentials, certificate and ReleaseResourceDelayMs, recur in the run, install and update
 * classes.
 */
using System.Net.Http;
using garretec.arg_parser;
using garretec.log;

namespace primary_service;

internal class CommandArgs
{
  public CommandArgs()
  {
    // Command starts as Run at construction and keeps that value unless another is assigned.
    Command = primary_service.Command.Run;
  }

  [ArgCommand]
  public Command? Command { get; set; }

  [ArgCommand]
  public Subcommand? SubCommand { get; set; }

  /// <summary>
  /// Help is excluded from JSON serialization and is given the names "?" and "h" in its Arg
  /// attribute.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  [Arg(["?", "h"])]
  public bool? Help { get; set; }
  public virtual string? LogPath { get; set; }
  public virtual LogLevel? LogLevel { get; set; }
}

internal class RunArgs
{
  public bool? Mock { get; set; }
  public int? Port { get; set; }
  public bool? EnableSwagger { get; set; }
  public string? PrimaryUsername { get; set; }
  

  [garretec.system.reflection.PrintMask]
  public string? PrimaryPassword { get; set; }

  public int? ReleaseResourceDelayMs { get; set; }

  public string? CertificateFile { get; set; }
  [garretec.system.reflection.PrintMask]
  public string? CertificatePassword { get; set; }
}

internal class InstallArgs
{
  public string? ServiceUsername { get; set; }
  
  [garretec.system.reflection.PrintMask]
  public string? ServicePassword { get; set; }
  public LogLevel? ServiceLogLevel { get; set; }
  public string? ServiceLogPath { get; set; }
  public int? Port { get; set; }
  public string? PrimaryUsername { get; set; }
  
  [garretec.system.reflection.PrintMask]
  public string? PrimaryPassword { get; set; }
  /// <summary>
  /// NoAuth appears only among the install options, while EnableSwagger appears in run and update
  /// but not here.
  /// </summary>
  public bool? NoAuth { get; set; }
  public int? ReleaseResourceDelayMs { get; set; }

  public string? CertificateFile { get; set; }
  [garretec.system.reflection.PrintMask]
  public string? CertificatePassword { get; set; }
}

internal class UpdateArgs
{
  public LogLevel? ServiceLogLevel { get; set; }
  public string? ServiceLogPath { get; set; }
  public int? Port { get; set; }
  public bool? EnableSwagger { get; set; }
  public string? PrimaryUsername { get; set; }

  [garretec.system.reflection.PrintMask]
  public string? PrimaryPassword { get; set; }

  public int? ReleaseResourceDelayMs { get; set; }

  public string? CertificateFile { get; set; }
  [garretec.system.reflection.PrintMask]
  public string? CertificatePassword { get; set; }
}

internal class UninstallArgs
{
}

internal class StartArgs
{
}

internal class StopArgs
{
}

public class ResetArgs
{
}
