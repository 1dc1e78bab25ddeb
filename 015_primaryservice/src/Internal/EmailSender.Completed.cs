using System.Net;
using System.Text;

using obdetia_model.PrimaryService;

using garretec.log;
using garretec.system.job_management;

namespace primary_service.Internal;

internal partial class EmailSender
{
  /// <summary>
  /// One row a package job: its name, status, the agent host that ran it, its times and message,
  /// and the installer with its arguments one to a line.
  /// </summary>
  private static string ConstructCompletedEmailBody(BatchJob batchJob, List<CreatePackage> createPackages)
  {
    Log.Params(batchJob.ChildJobs.Count, createPackages.Count);

    var sb = new StringBuilder();
    sb.Append("<style>table, th, td { border: 1px solid black; border-collapse: collapse; } td { padding-left: 5px; padding-right: 5px; }</style>");
    sb.Append(WebUtility.HtmlEncode($"Batch Job {batchJob.Id} {batchJob.JobStatus}"));
    sb.Append("<br/>");
    sb.Append("<table style='border: 1px solid black; border-collapse: collapse;'>");
    sb.Append("<tr><td>Name</td><td>Status</td><td>Agent</td><td>Start</td><td>End</td><td>Message</td><td>Installer</td><td>Installer Args</td></tr>");

    for (var i = 0; i < batchJob.ChildJobs.Count; i++)
    {
      var job = batchJob.ChildJobs[i];
      // The child jobs were made from the packages in order; a job's own input wins when it has one.
      var createPackage = job.InputData as CreatePackage ?? (i < createPackages.Count ? createPackages[i] : null);

      sb.Append("<tr>");
      CreateTableCell(sb, job.Name ?? createPackage?.Name);
      CreateTableCell(sb, job.JobStatus.ToString());
      CreateTableCell(sb, GetHostFromUrl(job.RunLocation));
      CreateTableCell(sb, job.Start?.ToString("yyyy-MM-dd HH:mm:ss"));
      CreateTableCell(sb, job.End?.ToString("yyyy-MM-dd HH:mm:ss"));
      CreateTableCell(sb, job.Message);
      CreateTableCell(sb, createPackage?.Installer);
      CreateTableCell(sb, createPackage?.InstallerArgs, null, OneArgPerLine);
      sb.Append("</tr>");
    }

    sb.Append("</table>");
    sb.Append("<br/>");
    sb.Append("(this is an automated message, do not reply to this email)");
    return sb.ToString();
  }
}
