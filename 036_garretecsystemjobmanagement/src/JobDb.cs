/*
 * Keeps jobs in a process-wide static dictionary keyed by the string form of their Id, logging
 * each add, delete, clear and lookup. Duplicates and missing keys only log a warning, and Get(id)
 * returns null when the Id is absent.
 */
using garretec.log;

namespace garretec.system.job_management;
public class JobDb
{
    private static readonly Dictionary<string, Job> Jobs = [];

    public static void Add(Job job)
    {
        Log.MethodParams(
            job.Id
        );

        // A second Add with the same Id keeps the first job.
        if (!Jobs.ContainsKey(job.Id.ToString()!))
        {
            Jobs.Add(job.Id.ToString()!, job);
        }
        else
        {
            Log.Warn($"   job was already added");
        }

        Log.Debug($"   Jobs.Count : {Jobs.Count}");
    }

    public static void Delete(string id)
    {
        Log.MethodParams(
            id
        );

        if (Jobs.ContainsKey(id))
        {
            Jobs.Remove(id);
        }
        else
        {
            Log.Warn($"   job was not found");
        }

        Log.Debug($"   Jobs.Count : {Jobs.Count}");
    }

    public static void Clear()
    {
        Log.MethodParams();

        Jobs.Clear();

        Log.Debug($"   Jobs.Count : {Jobs.Count}");
    }

    public static List<Job> Get()
    {
        Log.MethodParams();

        Log.Debug($"   Jobs.Count : {Jobs.Count}");

        // Returns a new list, so callers can change it without touching the store.
        return [.. Jobs.Values];
    }

    public static Job? Get(string id)
    {
        Log.MethodParams(
            id
        );

        if (Jobs.ContainsKey(id))
        {
            return Jobs[id];
        }
        else
        {
            Log.Warn($"   job was not found");

            return null;
        }
    }
}
