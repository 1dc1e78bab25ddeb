/*
 * Runs one JobTask per input as child jobs of a BatchJob on a background task, waits for them,
 * reruns failed children up to a try limit, and then derives the batch's final status before
 * calling After. The batch moves to Pending, then to Running inside the task, and a continuation
 * picks Successful, Failed or Cancelled from the children and the batch token.
 */
using garretec.log;

namespace garretec.system.job_management;

public class BatchJobTask<TInputData, TResource> 
    where TInputData : class
    where TResource : class
{
    public BatchJobTask()
    {
        this.JobTask = new();
    }

    /// <summary>
    /// One instance drives all children, so its callbacks and settings apply to every child.
    /// </summary>
    public JobTask<TInputData, TResource> JobTask { get; set; }

    public Action<BatchJob>? After { get; set; }
    /// <summary>
    /// Null or zero disables reruns; a child is rerun while its Retries, which counts earlier
    /// attempts, stays below this.
    /// </summary>
    public int? MaxTries { get; set; }

    /// <summary>
    /// Returns at once with the batch in Pending; batchJob.Task ends once the work, the final
    /// status and After are done. Passing an existing batchJob reuses its Id but replaces its child
    /// list.
    /// </summary>
    public BatchJob RunAsync(List<TInputData> inputDatas, CancellationTokenSource? cancellationTokenSource = null, BatchJob? batchJob = null)
    {
        batchJob ??= new BatchJob();
        JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Pending, null);

        batchJob.ChildJobs = [];
            
        var task = new Task( () =>
        {
            try
            {
                JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Running, null);

                foreach (var inputData in inputDatas)
                {
                    // Each child gets its own fresh source that is not linked to the batch token,
                    // so cancelling the batch does not reach the children by itself; the
                    // OperationCanceledException handler cancels them.
                    var cancellationTokenSourceChild = new CancellationTokenSource();
                    var job = JobTask.RunAsync(inputData, cancellationTokenSourceChild);
                    batchJob.ChildJobs.Add(job);
                }

                // Throws OperationCanceledException when the batch token is cancelled, which jumps
                // to the handler below while children may still be running.
                Task.WaitAll
                (
                    batchJob.ChildJobs
                        .Select(x => x.Task)
                        .Where(x => x != null)
                        .ToArray()!,
                    cancellationTokenSource?.Token ?? default
                );
                
                if (MaxTries > 0)
                {
                    // Example with MaxTries 2 and no JobTask MaxRetries: a child failing every
                    // time has Retries 0 after its first run, is rerun to Retries 1 and again to
                    // Retries 2, then drops out.
                    List<Job> jobs = batchJob.ChildJobs.Where(x => x.JobStatus == JobStatus.Failed && x.Retries < MaxTries).ToList();

                    while (jobs.Any())
                    {
                        foreach (var job in jobs)
                        {
                            // Reuses the same Job, so its Id is kept and Retries keeps counting;
                            // the rerun gets the batch's source rather than a fresh one.
                            JobTask.RunAsync((TInputData)job.InputData!, cancellationTokenSource, job);
                        }
                    
                        Task.WaitAll
                        (
                            jobs.Select(x => x.Task)
                                .Where(x => x != null)
                                .ToArray()!,
                            cancellationTokenSource?.Token ?? default
                        );

                        jobs = batchJob.ChildJobs.Where(x => x.JobStatus == JobStatus.Failed && x.Retries < MaxTries).ToList();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (batchJob.JobStatus != JobStatus.Cancelled)
                {
                    JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Cancelled, "cancelled");
                }

                // since the cancellationTokenSource has not been tied to the all childJobs,
                // all job that are not done have to do be marked as cancelled
                foreach (var childJob in batchJob.ChildJobs)
                {
                    if (childJob.JobStatus == JobStatus.Pending || childJob.JobStatus == JobStatus.Running)
                    {
                        JobTask<TInputData, TResource>.SetJobStatus(childJob, JobStatus.Cancelled, "cancelled from BatchJob.RunAsync");
                        childJob.CancellationTokenSource?.Cancel();
                    }
                }
            }
            catch (Exception e)
            {
                JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Failed, $"failed with '{e.GetType().Name}' '{e.Message}' '{e.StackTrace}'");
            }
        });

        var continuation = task.ContinueWith(x =>
        {
            try
            {
                // Only a batch still Running gets a derived status; a batch already set to Failed
                // or Cancelled by the handlers keeps it.
                if (batchJob.JobStatus == JobStatus.Running)
                {
                    var jobStatus = JobStatus.Successful;
                    // Later checks win: children [Successful, Cancelled, Failed] give Failed,
                    // while a cancelled batch token overrides everything to Cancelled.
                    if (batchJob.ChildJobs.Any(x => x.JobStatus == JobStatus.Cancelled))
                        jobStatus = JobStatus.Cancelled;
                    if (batchJob.ChildJobs.Any(x => x.JobStatus == JobStatus.Failed))
                        jobStatus = JobStatus.Failed;
                        
                    if (cancellationTokenSource?.Token.IsCancellationRequested == true)
                        jobStatus = JobStatus.Cancelled;

                    JobTask<TInputData, TResource>.SetJobStatus(batchJob, jobStatus, null);
                }
                else if (batchJob.JobStatus == JobStatus.Pending)
                {
                    JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Failed, null);
                }

                After?.Invoke(batchJob);
            }
            catch (Exception e)
            {
                JobTask<TInputData, TResource>.SetJobStatus(batchJob, JobStatus.Failed, $"continue with failed with '{e.GetType().Name}' '{e.Message}' '{e.StackTrace}'");
            }
        });

        batchJob.Task = continuation;

        task.Start();

        return batchJob;
    }
}
