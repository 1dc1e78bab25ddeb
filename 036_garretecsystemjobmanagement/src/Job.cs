/*
 * Holds the state of one job (timings, status, retry count, input and output, an optional inner
 * job and its running task) and renders it as indented text. The StringBuilder overload writes the
 * job's own lines and then its inner job three columns deeper; the string overload builds up to
 * three lines: summary, times and details.
 */
using System.Text.Json.Serialization;

namespace garretec.system.job_management;

public class Job
{
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public JobStatus JobStatus { get; set; }
    public string? Message { get; set; }
    public string? RunLocation { get; set; }
    public int? ExitCode { get; set; }
    /// <summary>
    /// Starts at -1 because JobTask increments it before every attempt, so the first attempt is 0
    /// and the value counts retries.
    /// </summary>
    public int Retries { get; set; } = -1;

    /// <summary>
    /// Done and Task are left out of JSON serialization.
    /// </summary>
    [JsonIgnore] 
    public bool Done => JobStatus is JobStatus.Cancelled or JobStatus.Failed or JobStatus.Successful;
    [JsonIgnore]
    public Task? Task { get; set; }

    public Job? InnerJob { get; set; }

    public object? InputData { get; set; }
    public object? OutputData { get; set; }
    
    public CancellationTokenSource? CancellationTokenSource { get; set; }

    

    public System.Text.StringBuilder Report(int indent,
        string header,
        System.Text.StringBuilder? sb)
    {
        sb ??= new();
        sb.AppendLine(Report(indent, header));
        if (InnerJob != null)
        {
            // Uses the string overload, so only one level of InnerJob is printed; an inner job's
            // own InnerJob is not.
            sb.AppendLine(InnerJob.Report(indent+3, "Agent Job"));
        }
        return sb;
    }

    public string Report(int indent,
        string header = "")
    {
        string indentString = "".PadRight(indent);

        // Keeps only the last four characters of the Id.
        var idShort = Id == null ? "" : Id.ToString()!.Substring(Id.ToString()!.Length-4);
        var headerIndentString = "".PadRight(header.Length);

        string? summary = null;
        if (!string.IsNullOrEmpty(header)) summary = (summary == null ? "" : " ")+header;
        if (Name != null) summary = summary + (summary == null ? "" : " ") + "Name:'" + Name + "'";
        summary = summary + (summary == null ? "" : " ") + "Id:'" + idShort + "'";
        summary = summary + (summary == null ? "" : " ") + $"Status:'{JobStatus}'";
        if (Retries > 0) summary = summary + (summary == null ? "" : " ") + $"Retries:'{Retries}'";
        
        string? times = null;
        if (Start != null) times = times + (times == null ? "" : " ") + $"Start:'{Start}'";
        if (End != null) times = times + (times == null ? "" : " ") + $"End:'{End}'";

        string? details = null;
        if (ExitCode != null) details = details + (details == null ? "" : " ") + $"ExitCode:'{ExitCode}'";
        if (Message != null) details = details + (details == null ? "" : " ") + "Message:'" + Message + "'";
        if (RunLocation != null) details = details + (details == null ? "" : " ") + "RunLocation:'" + RunLocation + "'";
            
        string report = "";
        if (!string.IsNullOrEmpty(summary)) report = report + indentString + summary;
        // Continuation lines are indented by the indent plus the header width plus one space, so
        // they line up after the header: indent 3 with header 'Primary Job' (11 characters) gives
        // 15 spaces.
        if (!string.IsNullOrEmpty(times)) report = report + (report == null ? "" : "\r\n") + indentString + headerIndentString + " " + times;
        if (!string.IsNullOrEmpty(details)) report = report + (report == null ? "" : "\r\n") + indentString + headerIndentString + " " + details;
        return report;
    }
}
