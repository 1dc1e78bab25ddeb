/*
 * Keeps batch jobs in a process-wide static dictionary keyed by the string form of their Id, with
 * add, delete, clear and lookup operations that log each call. Add and Delete warn instead of
 * throwing on duplicates or missing keys, and after every change the remaining entries are logged
 * with their Id and inner job Id.
 */
using garretec.log;

namespace garretec.system.job_management;
public class BatchJobDb
{
    /// <summary>
    /// Static, so every caller in the process shares the same entries until Delete or Clear removes
    /// them.
    /// </summary>
    private static readonly Dictionary<string, BatchJob> BatchJobs = [];

    public static void Add(BatchJob batchJob)
    {
        Log.MethodParams(
            batchJob.Id
        );

        // A duplicate Id keeps the first batch job and only logs a warning.
        if (!BatchJobs.ContainsKey(batchJob.Id.ToString()!))
        {
            BatchJobs.Add(batchJob.Id.ToString()!, batchJob);
        }
        else
        {
            Log.Warn($"   batch job was already added");
        }

        Log.Debug($"   BatchJobs.Count : {BatchJobs.Count}");

        foreach (var job in BatchJobs)
        {
            Log.Debug($"      batch job : {job.Value.Id}   {job.Value.InnerJob?.Id}");
        }
    }

    public static void Delete(string id)
    {
        Log.MethodParams(
            id
        );

        if (BatchJobs.ContainsKey(id))
        {
            BatchJobs.Remove(id);
        }
        else
        {
            Log.Warn($"   batch job was not found");
        }

        Log.Debug($"   BatchJobs.Count : {BatchJobs.Count}");

        foreach (var job in BatchJobs)
        {
            Log.Debug($"      batch job : {job.Value.Id}   {job.Value.InnerJob?.Id}");
        }
    }

    public static void Clear()
    {
        Log.MethodParams();

        BatchJobs.Clear();

        Log.Debug($"   BatchJobs.Count : {BatchJobs.Count}");

        foreach (var job in BatchJobs)
        {
            Log.Debug($"      batch job : {job.Value.Id}   {job.Value.InnerJob?.Id}");
        }
    }

    public static List<BatchJob> Get()
    {
        Log.MethodParams();

        Log.Debug($"   BatchJobs.Count : {BatchJobs.Count}");

        foreach (var job in BatchJobs)
        {
            Log.Debug($"      batch job : {job.Value.Id}   {job.Value.InnerJob?.Id}");
        }

        // Copies the values into a new list, so changing the returned list does not change the
        // store.
        return [.. BatchJobs.Values];
    }

    public static BatchJob? Get(string id)
    {
        Log.MethodParams(
            id
        );

        if (BatchJobs.ContainsKey(id))
        {
            return BatchJobs[id];
        }
        else
        {
            Log.Warn($"   batch job was not found");

            return null;
        }
    }
}
