/*
 * Builds and sends HTML notification emails for a package-creation batch, one when it starts and
 * one when it completes. Each public method derives a subject, body and priority from the request
 * or the finished batch and passes them, with the caller's EmailInfo, to SendEmail. SendEmail
 * returns without sending when no recipient or mail server is set. The start email lists each
 * requested package in a table; the completion email puts outcome counts in its subject and gets
 * high priority when any child job did not succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

using obdetia_model;
using obdetia_model.PrimaryService;

using garretec.cloud.io;
using garretec.log;
using garretec.system.job_management;

namespace primary_service.Internal;

internal partial class EmailSender
{
  #region API
  public static void SendStartedEmail(CreatePackagesParams createPackagesParams)
  {
    Log.MethodParams(createPackagesParams.CreatePackages.Count);

    var subject = ConstructStartedEmailSubject(createPackagesParams.CreatePackages);
    var body = ConstructStartedEmailBody(createPackagesParams.CreatePackages);
    var priority = MailPriority.Normal;

    SendEmail(subject, body, priority, createPackagesParams.EmailInfo);
  }

  public static void SendCompletedEmail(BatchJob batchJob, CreatePackagesParams createPackagesParams)
  {
    Log.MethodParams(batchJob.ChildJobs.Count, createPackagesParams.CreatePackages.Count);

    var subject = ConstructCompletedEmailSubject(batchJob);
    var body = ConstructCompletedEmailBody(batchJob, createPackagesParams.CreatePackages);
    var priority = DetermineEmailPriority(batchJob);

    SendEmail(subject, body, priority, createPackagesParams.EmailInfo);
  }
  #endregion API

  #region helpers
  private static string ConstructStartedEmailSubject(List<CreatePackage> createPackages)
  {
    var name = $"Renvetor FlexApp Automation Batch Job Started with {createPackages.Count} jobs";
    return name;
  }

  private static string ConstructCompletedEmailSubject(BatchJob batchJob)
  {
    var successes = batchJob.ChildJobs.Count(j => j.JobStatus == JobStatus.Success);
    var failures = batchJob.ChildJobs.Count(j => j.JobStatus == JobStatus.Failed);
    // Every job that is neither Success nor Failed counts as unknown; for 5 child jobs with 3
    // successes and 1 failure this gives 1.
    var unknowns = batchJob.ChildJobs.Count() - successes - failures;

    var name = $"Renvetor FlexApp Automation: Successes {successes}, failures {failures} and Unknown {unknowns}";
    return name;
  }

  private static string ConstructStartedEmailBody(List<CreatePackage> createPackageArgs)
  {
    Log.Params(createPackageArgs.Count);

    var sb = new StringBuilder();

    sb.Append($"<style>");
    sb.Append($"table, th, td");
    sb.Append($"{{");
    sb.Append($"  border: 1px solid black;");
    sb.Append($"  border-collapse: collapse; }}");
    sb.Append($"}}");

    sb.Append($"td");
    sb.Append($"{{");
    sb.Append($"  padding-left: 5px;");
    sb.Append($"  padding-right: 5px;");
    sb.Append($"}}");

    sb.Append($"td.Right");
    sb.Append($"{{");
    sb.Append($"  text-align: right;");
    sb.Append($"}}");

    sb.Append($"</style>");

    sb.Append(WebUtility.HtmlEncode("Batch Job"));
    sb.Append("<br/>");

    sb.Append($"<table style='border: 1px solid black; border-collapse: collapse;'>");

    // headers
    sb.Append($"<tr>");
    sb.Append($"<td>Name</td>");
    sb.Append($"<td>Type</td>");
    sb.Append($"<td>Installer</td>");
    sb.Append($"<td>Installer Args</td>");
    sb.Append($"</tr>");

    Log.Debug($"   createPackageArgs.Count : {createPackageArgs.Count}");
    foreach (var createPackageArg in createPackageArgs)
    {
      Log.Debug($"         createPackageArg.Name                      : {createPackageArg.Name}");
      Log.Debug($"         createPackageArg.Type                      : {createPackageArg.Type}");
      Log.Debug($"         createPackageArg.Installer                 : {createPackageArg.Installer}");
      Log.Debug($"         createPackageArg.InstallerArgs             : {Log.Redact(createPackageArg.InstallerArgs)}");

      var name = createPackageArg.Name;
      // A missing type shows as Unknown, and a package whose path is a cloud path shows as Cloud
      // whatever its type.
      var type = createPackageArg.Type?.ToString() ?? nameof(PackageType.Unknown);
      if (CPath.IsCloud(createPackageArg.Path)) type = nameof(PackageType.Cloud);
      var installer = createPackageArg.Installer;
      var installerArgs = createPackageArg.InstallerArgs;

      // data
      sb.Append($"<tr>");
      CreateTableCell(sb, name);
      CreateTableCell(sb, type);
      CreateTableCell(sb, installer);
      // The null CSS class falls back to a plain cell, and OneArgPerLine spreads the encoded
      // arguments over several lines.
      CreateTableCell(sb, installerArgs, null, OneArgPerLine);
      sb.Append($"</tr>");
    }

    sb.Append($"</table>");

    sb.Append("<br/>");
    sb.Append("(this is an automated message, do not reply to this email)");

    var body = sb.ToString();
    return body;
  }

  /// <summary>
  /// Picks whichever of / or - starts more space-separated words and puts a line break before each
  /// space-prefixed occurrence. For /S /D=C:\app the count for / is 2 against 0 for -, which gives
  /// /S&lt;br/&gt;/D=C:\app. On a tie, including empty input, / wins because the ordering is
  /// stable.
  /// </summary>
  private static string OneArgPerLine(string installerArgs)
  {
    var prefixes = new[] { "/", "-" };
    var words = installerArgs.Split(' ');
    var vals = prefixes.Select(p => new { Prefix = p, Count = words.Count(w => w.StartsWith(p)) });
    var prefix = vals.OrderByDescending(x => x.Count).First().Prefix;

    installerArgs = installerArgs.Replace($" {prefix}", $"<br/>{prefix}");

    return installerArgs;
  }

  private static void CreateTableCell(StringBuilder sb, string text, string cssClass = "", Func<string, string> tweaker = null)
  {
    // Encoding happens before the tweaker runs, so markup the tweaker adds, such as line breaks,
    // is kept. A null text becomes an empty cell.
    text = WebUtility.HtmlEncode(text ?? "");

    if (tweaker != null)
      text = tweaker(text);

    var td = string.IsNullOrWhiteSpace(cssClass)
      ? $"<td>"
      : $"<td class='{cssClass}'>";
    sb.Append($"{td}{text}</td>");
  }

  private static MailPriority DetermineEmailPriority(BatchJob finalBatchJob)
  {
    // Unknown statuses also count as problems, while an empty child list yields Normal.
    var anyProblems = finalBatchJob.ChildJobs.Any(j => j.JobStatus != JobStatus.Success);
    return anyProblems ? MailPriority.High : MailPriority.Normal;
  }

  internal static void SendEmail(string subject, string bodyHtml, MailPriority priority, EmailInfo mailInfo)
  {
    Log.MethodParams(subject, "", priority, mailInfo.MailServer, mailInfo.MailPort, mailInfo.MailSsl, mailInfo.MailUsername, "***", mailInfo.MailTo, mailInfo.MailFrom);

    if (string.IsNullOrWhiteSpace(mailInfo.MailTo))
    {
      Log.Debug("   no mail to field provided, done");
      return;
    }

    if (string.IsNullOrWhiteSpace(mailInfo.MailServer))
    {
      Log.Debug("   no mail server field provided, done");
      return;
    }

    if (string.IsNullOrWhiteSpace(mailInfo.MailFrom))
    {
      mailInfo.MailFrom = mailInfo.MailTo.Split([',', ';']).First();
    }

    var smtpMessage = new MailMessage()
    {
      From = new MailAddress(mailInfo.MailFrom),
      Subject = subject,
      IsBodyHtml = true,
      Body = bodyHtml,
      Priority = priority
    };

    // Both separators are accepted, and entries are trimmed, with blank ones dropped.
    var mailTo = mailInfo.MailTo.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    foreach (var to in mailTo)
    {
      smtpMessage.To.Add(to);
    }

    var smtpClient = new SmtpClient(mailInfo.MailServer);
    // An unset SSL flag means no SSL. The port is changed only when it is greater than zero;
    // otherwise the client default stays.
    smtpClient.EnableSsl = mailInfo.MailSsl ?? default;
    if (mailInfo.MailPort > 0)
      smtpClient.Port = mailInfo.MailPort.Value;

    // Credentials are attached only when a username is given; otherwise none are set.
    if (!string.IsNullOrWhiteSpace(mailInfo.MailUsername))
    {
      var cred = mailInfo.MailPassword;
      smtpClient.Credentials = new NetworkCredential(mailInfo.MailUsername, cred);
    }

    Log.Debug("   sending email...");
    smtpClient.Send(smtpMessage);
    Log.Debug("   email sent.");
  }

  /// <summary>
  /// Returns the host part of an absolute URL, or returns the input itself when it is null, empty
  /// or cannot be parsed.
  /// </summary>
  static string GetHostFromUrl(string address)
  {
    try
    {
      if (string.IsNullOrEmpty(address))
        return address;

      var uri = new Uri(address);
      var host = uri.Host;

      return host;
    }
    catch
    {
      return address;
    }
  }
  #endregion helpers
}
