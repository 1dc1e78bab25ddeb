using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrisaTec.ProfileUnity.Client.ReadShadow.Properties;

namespace BrisaTec.ProfileUnity.Client.ReadShadow
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Logger.Initialize();

                // Too few arguments only produces a Debug line, which a higher threshold hides.
                if (args.Length < 2)
                {
                    Logger.WriteDebug("Parameters are missing; filename and comma separated list of blocks required.");
                    return;
                }

                var fileName = args[0];
                var offsets = args[1];

                Logger.WriteDebug("fileName : " + fileName);
                Logger.WriteDebug("offsets  : " + offsets);

                ReadBlocks(fileName, offsets);
            }
            catch (Exception ex)
            {
                try
                {
                    Logger.WriteFatal(ex);
                }
                catch
                {
                    //that's rough
                    File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("temp") ?? Path.GetTempPath(), "prou.net.readshadow.error.log"), ex.ToString());
                }
            }
        }

        private static void ReadBlocks(string vhdFileName, string offsets)
        {
            var maxMultiPackageReads = Settings.Default.MaxMultiPackageReads;
            var multiPackageReadTimeoutSec = Settings.Default.MultiPackageReadTimeoutSec;

            Logger.WriteDebug($"maxMultiPackageReads       : {maxMultiPackageReads}");
            Logger.WriteDebug($"multiPackageReadTimeoutSec : {multiPackageReadTimeoutSec}");

            // Zero or a negative value turns off the cross-process limit entirely.
            if (maxMultiPackageReads <= 0)
            {
                ReadBlocksInternal(vhdFileName, offsets);
                return;
            }

            // The Global prefix shares the semaphore across all sessions on the machine, not just
            // the current one.
            SemaphoreLock("Global\\ReadShadow", multiPackageReadTimeoutSec * 1000, maxMultiPackageReads, () => ReadBlocksInternal(vhdFileName, offsets));
        }

        private static void ReadBlocksInternal(string vhdFileName, string offsets)
        {
            var batchPauseMs = Settings.Default.BatchPauseMs;
            var batchSize = Settings.Default.BatchSize;

            Logger.WriteDebug($"batchPauseMs : {batchPauseMs}");
            Logger.WriteDebug($"batchSize    : {batchSize}");

            var failedBlocks = new List<long>();
            Exception lastException = null;
            // One bad entry, such as a trailing comma, makes long.Parse throw before the file is
            // opened.
            var offsetList = offsets.Split(',').Select(long.Parse).ToList();

            Logger.WriteDebug($"offsetList.Count : {offsetList.Count}");

            var currentOffsetPosition = 0;

            // FileShare.Read lets other readers open the disk at the same time but refuses
            // writers.
            using (var stream = File.Open(vhdFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                foreach (var offset in offsetList)
                {
                    try
                    {
                        stream.Seek(offset, SeekOrigin.Begin);
                        stream.ReadByte();
                        currentOffsetPosition++;

                        // Sleeps after every batchSize successful reads; e.g. 250 offsets with the
                        // defaults 100 and 1 sleep twice. Failed reads do not count toward a
                        // batch.
                        if (batchSize > 0 && batchPauseMs > 0 && currentOffsetPosition >= batchSize)
                        {
                            currentOffsetPosition = 0;

                            Thread.Sleep(batchPauseMs);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded and the loop goes on, so one bad offset does not
                        // stop the others.
                        failedBlocks.Add(offset);
                        lastException = ex;
                    }
                }
            }

            var errorString = string.Empty;
            if (failedBlocks.Count > 0)
            {
                errorString = "the following blocks failed: " + string.Join(",", failedBlocks);
            }

            // Every offset is attempted before throwing; the message lists all failures but
            // carries only the last exception.
            if (lastException != null)
            {
                Logger.WriteDebug(errorString);

                throw new Exception(errorString, lastException);
            }
        }

        /// <summary>
        /// Creates a lock which ensures that no more than a specified number of threads can simultaneously enter the critical block.
        /// </summary>
        /// <param name="name">The name of the lock to be created.</param>
        /// <param name="timeoutInMs">The timeout in milliseconds for the lock. (Interpretation of this parameter depend on the lockname-implementation)</param>
        /// <param name="maxCount">The maximum number of threads that can simultaneously enter the critical block.</param>
        /// <param name="action">The method that must only be used by a specified number of threads.</param>
        public static void SemaphoreLock(string name, int timeoutInMs, int maxCount, Action action)
        {
            // maxCount only takes effect when the semaphore is first created; a later process with
            // a different setting joins the existing one.
            // Named semaphores are Windows-only; elsewhere a locked file per slot holds the same limit.
            var s = OperatingSystem.IsWindows() ? new Semaphore(maxCount, maxCount, name) : null;
            FileStream slot = null;
            var acquired = false;
            try
            {
                Logger.WriteDebug($"waiting for semaphore '{name}'");

                // Timeout is in milliseconds; a setting over about 2,147,483 seconds overflows the
                // int multiplication.
                if (s != null ? !s.WaitOne(timeoutInMs) : (slot = WaitForSlotFile(name, maxCount, timeoutInMs)) == null)
                {
                    Logger.WriteDebug($"TIMEOUT {timeoutInMs} while waiting for semaphore '{name}', blowing up");

                    throw new TimeoutException("Timeout waiting for access");
                }

                acquired = true;

                Logger.WriteDebug($"done waiting waiting for semaphore '{name}' beginning action");

                action.Invoke();
                
                Logger.WriteDebug($"semaphore action complete");
            }
            finally
            {
                // Release only on a successful wait, or the count would grow past its maximum and
                // throw.
                if (acquired)
                {
                    s?.Release();
                    slot?.Dispose();
                }
            }
        }

        /// <summary>
        /// Takes the first free of maxCount lock files in the temp folder, retrying until the timeout; null on timeout.
        /// </summary>
        private static FileStream WaitForSlotFile(string name, int maxCount, int timeoutInMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutInMs);
            var prefix = Path.Combine(Path.GetTempPath(), name.Replace('\\', '_'));
            while (true)
            {
                for (var i = 0; i < maxCount; i++)
                {
                    try { return new FileStream($"{prefix}.{i}.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { }
                }
                if (DateTime.UtcNow >= deadline) return null;
                Thread.Sleep(50);
            }
        }
    }
}
