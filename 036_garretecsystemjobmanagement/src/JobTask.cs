/*
 * Runs a configurable unit of work on a background task and tracks it in a Job: wait for a
 * resource, start the action, poll its status, then release the resource, retrying attempts that
 * throw. RunAsync returns the Job at once in Pending; inside the task, WaitForResource and
 * WaitForAction drive the status, while SetJobStatus sets status, message and timestamps together.
 * Cancellation comes from the caller's token or from ActionTimeoutMs, and a continuation marks a
 * task cancelled before it ran and then calls After.
 */
using System.Text.Json;
using garretec.log;

namespace garretec.system.job_management;

public class JobTask<TInputData,TResource>
    where TInputData : class
    where TResource : class
{
    public JobTask()
    {
        // The default action returns no inner job, so without ActionStatus the job goes straight
        // to Successful.
        Action = (a,b,c) => null;
    }

    public Func<TResource, TInputData, Job, Job?> Action { get; set; }
    public Action<TResource, TInputData, Job?>? UndoAction { get; set; }
    public Func<TResource, TInputData, Job, Job?>? ActionStatus { get; set; }
    public Func<TInputData, TResource?>? AcquireResource { get; set; }
    public Action<TResource>? ReleaseResource { get; set; }
    public Action<TResource, TInputData, Job>? ContinueWith { get; set; }
    public Action<TResource, TInputData, Job>? After { get; set; }
    public int? PollResourceIntervalMs { get; set; }
    public int? PollActionStatusIntervalMs { get; set; }
    /// <summary>
    /// Applied with CancelAfter on the caller's source, so it cancels that whole source; it does
    /// nothing if no source was given.
    /// </summary>
    public int? ActionTimeoutMs { get; set; }
    /// <summary>
    /// Null means one attempt. Example with MaxRetries 2: Retries goes 0, 1, 2 across three failing
    /// attempts, and the loop stops when 2 &lt; 2 is false.
    /// </summary>
    public int? MaxRetries { get; set; }

    public Job RunAsync(
        TInputData? inputData = null,
        CancellationTokenSource? cancellationTokenSource = null,
        Job? outerJob = null)
    {
        outerJob ??= new();
        outerJob.InputData = inputData;

        JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Pending, null);

        TResource? resource = null;

        var cancellationToken = cancellationTokenSource?.Token;

        var task = new Task(() =>
        {
            do
            {
                try
                {
                    outerJob.Retries++;
                    resource = null;
                    // Reset before waiting so the finally block does not release a resource from
                    // an earlier attempt.
                    resource = WaitForResource(inputData!, cancellationToken, outerJob);

                    if (AcquireResource != null && resource == null)
                    {
                        JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Failed,
                            $"failed, could not acquire resource");
                        // continue in a do-while jumps to the retry condition, so a failed
                        // acquisition uses up an attempt.
                        continue;
                    }

                    if (ActionTimeoutMs != null)
                    {
                        cancellationTokenSource?.CancelAfter((int)ActionTimeoutMs!);
                    }

                    JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Running, null);
                    outerJob.InnerJob = Action.Invoke(resource!, inputData!, outerJob);
                    outerJob.Name ??= outerJob.InnerJob?.Name;

                    // A failure reported here without an exception sets Failed and still breaks
                    // out, so only thrown exceptions are retried.
                    WaitForAction(resource!, inputData!, cancellationToken, outerJob);
                    outerJob.ExitCode ??= outerJob.InnerJob?.ExitCode;
                    ContinueWith?.Invoke(resource!, inputData!, outerJob);
                    break;
                }
                catch (OperationCanceledException)
                {
                    if (outerJob.JobStatus != JobStatus.Cancelled)
                    {
                        JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Cancelled, "cancelled");
                    }
                    
                    // Cancellation undoes and stops without further attempts.
                    UndoAction?.Invoke(resource!, inputData!, outerJob.InnerJob);
                    break;
                }
                catch (Exception e)
                {
                    JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Failed, $"failed with '{e.GetType().Name}' '{e.Message.Trim()}'");
                    UndoAction?.Invoke(resource!, inputData!, outerJob.InnerJob);
                }
                finally
                {
                    // Release happens under the same lock as acquisition, so AcquireResource and
                    // ReleaseResource never run at the same time within this closed generic type.
                    lock (ResourceLock)
                    {
                        if (resource != null)
                        {
                            ReleaseResource?.Invoke(resource);
                        }
                    }
                }
            } while (outerJob.Retries < MaxRetries);
        }, cancellationToken ?? default);

        task.ContinueWith(x =>
        {
            if (x.IsCanceled)
            {
                JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Cancelled, "cancelled");
            }
            After?.Invoke(resource!, inputData!, outerJob);
        });

        outerJob.Task = task;
        
        try
        {
            // The token is also given to the task, so a source already cancelled makes Start
            // throw; that exception is swallowed and the continuation marks the job Cancelled.
            task.Start();
        }
        catch (InvalidOperationException) when (task.IsCanceled)
        {
        }

        return outerJob;
    }

    /// <summary>
    /// Static in a generic class, so one lock is shared by all JobTask instances with the same type
    /// arguments.
    /// </summary>
    private static readonly object ResourceLock = new object();

    private TResource? WaitForResource(
        TInputData inputData,
        CancellationToken? cancellationToken,
        Job outerJob)
    {
        if (AcquireResource == null)
        {
            return null;
        }

        while (true)
        {
            if (cancellationToken != null)
            {
                if (cancellationToken.Value.IsCancellationRequested)
                {
                    JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Cancelled, "cancelled during WaitForResource");
                    cancellationToken.Value.ThrowIfCancellationRequested();
                    return null;
                }
            }
        
            lock (ResourceLock)
            {
                var resource = AcquireResource(inputData!);
                if(resource != null)
                {
                    return resource;
                }
            }

            // Without a poll interval, a null from AcquireResource is final after one try.
            if (PollResourceIntervalMs == null)
            {
                return null;
            }

            Thread.Sleep((int)PollResourceIntervalMs!);
        }
    }

    private void WaitForAction(
        TResource resource,
        TInputData inputData,
        CancellationToken? cancellationToken,
        Job outerJob)
    {
        if (ActionStatus == null)
        {
            JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Successful, null);
            return;
        }

        while (true)
        {
            if (cancellationToken != null)
            {
                if (cancellationToken.Value.IsCancellationRequested)
                {
                    JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Cancelled, "cancelled during WaitForAction");
                    cancellationToken.Value.ThrowIfCancellationRequested();
                    return;
                }
            }

            // Each poll replaces InnerJob with the latest one returned by ActionStatus.
            outerJob.InnerJob = ActionStatus.Invoke(resource, inputData, outerJob);

            if (outerJob.InnerJob == null)
            {
                JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Failed, "failed, could not find job during WaitForAction");
                return;
            }
            
            if (outerJob.InnerJob.Done)
            {
                JobTask<TInputData, TResource>.SetJobStatus(outerJob, outerJob.InnerJob.JobStatus, null);
                return;
            }

            // Without a poll interval, a job that is not yet done is still taken as Successful
            // after one check.
            if (PollActionStatusIntervalMs == null)
            {
                JobTask<TInputData, TResource>.SetJobStatus(outerJob, JobStatus.Successful, null);
                return;
            }

            Thread.Sleep((int)PollActionStatusIntervalMs!);
        }
    }

    internal static void SetJobStatus(
        Job job,
        JobStatus jobStatus,
        string? message)
    {
        job.JobStatus = jobStatus;
        job.Message = message;

        switch (jobStatus)
        {
            case JobStatus.Pending:
                // Only Pending assigns an Id, and only when none exists, so reruns of the same Job
                // keep it.
                job.Id ??= Guid.NewGuid();
                break;
            case JobStatus.Running:
                // Clearing End keeps a rerun from showing the previous attempt's end time.
                job.Start = DateTime.Now;
                job.End = null;
                break;
            case JobStatus.Successful:
            case JobStatus.Failed:
            case JobStatus.Cancelled:
                job.End = DateTime.Now;
                break;
            // Reached only for a value outside the five declared ones, since each alias shares one
            // of them.
            default:
                throw new ArgumentOutOfRangeException(nameof(jobStatus), jobStatus, null);
        }

        Log.Debug($"JobEngineV2 {job.Report(0, "")} ---> to '{job.JobStatus}'");
    }
}

/// <summary>
/// The other names callers use stand for the state they mean: Syncing (a job registered before its
/// task starts) for Pending, Success, Succeeded and Complete for Successful, Error for Failed, Cancel
/// for Cancelled; so Done holds for each terminal name.
/// </summary>
public enum JobStatus
{
    Pending = 0,
    Running = 1,
    Successful = 2,
    Failed = 3,
    Cancelled = 4,
    Syncing = Pending,
    Success = Successful,
    Succeeded = Successful,
    Complete = Successful,
    Error = Failed,
    Cancel = Cancelled,
}
