/*
 * Extends Job with a list of child jobs and writes a text report of them into a StringBuilder:
 * counts per status, the batch's own Report line, then each child (optionally filtered by status)
 * together with its inner job.
 */
namespace garretec.system.job_management;

public class BatchJob : Job
{
    public BatchJob()
    {
        this.ChildJobs = new();       
    }

    /// <summary>
    /// Filled by BatchJobTask.RunAsync, which replaces this list on each run.
    /// </summary>
    public List<Job> ChildJobs { get; set; }

    public System.Text.StringBuilder BatchReport(
        System.Text.StringBuilder sb,
        string? jobFilter)
    {
        sb ??= new();

        sb.AppendLine();
        sb.AppendLine("--------------------------------------------------------------");

        sb.AppendLine("Batch Job Report");
        var totalJobs = ChildJobs.Count;
        var pending = ChildJobs.Count(x => x.JobStatus == JobStatus.Pending);
        var running = ChildJobs.Count(x => x.JobStatus == JobStatus.Running);
        var successful = ChildJobs.Count(x => x.JobStatus == JobStatus.Successful);
        var failed = ChildJobs.Count(x => x.JobStatus == JobStatus.Failed);
        var cancelled = ChildJobs.Count(x => x.JobStatus == JobStatus.Cancelled);
        sb.AppendLine($"Total:{totalJobs} Pending:{pending} Running:{running} Successful:{successful} Failed:{failed} Cancelled:{cancelled}");
        Report(0, "Batch Job", sb);

        var jobs = ChildJobs;
        if (jobFilter != null)
        {
            // Parsing ignores case, so aliases such as 'error' select Failed; an unparseable
            // filter leaves jobs unfiltered, so every child is still listed after the warning.
            if (Enum.TryParse<JobStatus>(jobFilter, true, out var jobStatus))
            {
                jobs = jobs.Where(x => x.JobStatus == jobStatus).ToList();
            }
            else
            {
                sb.AppendLine($"invalid jobFilter '{jobFilter}'.  valid values are '{String.Join(",", Enum.GetNames(typeof(JobStatus)))}'");
            }
        }

        // Also fires when an invalid filter meets an empty child list.
        if (jobs.Count==0 && jobFilter != null)
        {
            sb.AppendLine($"'0' of '{ChildJobs.Count}' matched filter '{jobFilter}'");
        }

        foreach (var job in jobs)
        {
            job.Report(3, "Primary Job", sb);
        }
        
        sb.AppendLine("--------------------------------------------------------------");
        
        return sb;
    }
}
