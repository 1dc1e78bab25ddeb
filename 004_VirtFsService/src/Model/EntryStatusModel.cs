/*
 * Tracks progress of a diff pass. Callers set the number of entries, each worker calls
 * IncrementTotalEntriesProcessed, and readers get a percentage.
 */
namespace VirtFsService.Model;

public class EntryStatusModel
{
    private int _entriesToProcess;
    private long _totalEntriesProcessed;
    
    public int DiffEntriesToProcess
    {
        get => _entriesToProcess;
        set => _entriesToProcess = value;
    }

    public DateTime StartTime { get; set; }
    public string Status { get; set; } = "Initializing";
    public string CurrentEntry { get; set; }
    public long TotalDiffEntriesProcessed => _totalEntriesProcessed;
    public float DiffProgressPercent
    {
        get
        {
            // A zero total reports 0% instead of dividing by zero; otherwise, for example, 25 of
            // 200 gives 12.5.
            if (DiffEntriesToProcess == 0)
            {
                return 0;
            }

            return (float) TotalDiffEntriesProcessed / DiffEntriesToProcess * 100;
        }
    }

    public EntryStatusModel()
    {
        StartTime = DateTime.Now;
    }

    public void IncrementTotalEntriesProcessed()
    {
        // Interlocked keeps concurrent increments from losing counts.
        Interlocked.Increment(ref _totalEntriesProcessed);
    }
}
