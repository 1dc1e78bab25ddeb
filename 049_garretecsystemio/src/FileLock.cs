using System.Diagnostics;
using garretec.log;

namespace garretec.system.io;

/// <summary>
/// A lock across processes on a file, held as '&lt;file&gt;.lock' opened for this process alone,
/// so that the file itself stays free to be read, replaced and written by the lock's holder.
/// </summary>
public static class FileLock
{
    /// <summary>
    /// Tries every pollMs for at most timeoutMs; returns the lock (dispose it to release) or null
    /// when another holder kept it for the whole time.
    /// </summary>
    public static IDisposable? WaitForLock(string file, int pollMs, int timeoutMs)
    {
        Log.MethodParams(file, pollMs, timeoutMs);

        var lockFile = file + ".lock";
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException e)
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    Log.Warn($"   could not lock '{file}' within '{timeoutMs}'ms: {e.Message}");
                    return null;
                }
            }
            Thread.Sleep(pollMs);
        }
    }
}
