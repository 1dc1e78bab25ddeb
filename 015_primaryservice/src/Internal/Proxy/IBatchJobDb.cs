using garretec.system.job_management;

namespace primary_service.Internal.Proxy;

/// <summary>
/// Store of batch jobs, keyed by id.
/// </summary>
public interface IBatchJobDb
{
    /// <summary>
    /// Add a job
    /// </summary>
    void Add(BatchJob batchJob);

    /// <summary>
    /// Delete a job
    /// </summary>
    void Delete(string id);

    /// <summary>
    /// Delete all jobs
    /// </summary>
    void Clear();

    /// <summary>
    /// Get all jobs
    /// </summary>
    List<BatchJob> Get();

    /// <summary>
    /// Get a specific job
    /// </summary>
    BatchJob? Get(string id);
}
