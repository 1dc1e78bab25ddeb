/*
 * Drives a package creation run against the primary service. CreatePackages reads the packages
 * file and an optional arguments file, fills in the connection and mail settings from explicit
 * values first and the arguments file second, and turns each packages file entry into one
 * CreatePackage before sending them all in a single request. If asked to wait, it polls through
 * Wait, which reports progress and downloads each finished child job's log once, tracked in a set
 * shared with a final copy pass. Status reports one or all batch jobs without waiting.
 */
using obdetia_model.PrimaryService;
using garretec.log;
using garretec.system.job_management;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.validation;
using primary_client.Internal;
using System.Text;

namespace primary_client;

public static class PackageCreator
{
    /// <summary>
    /// Precedence is explicit argument, then arguments file, then built-in default; for example a
    /// null primaryAddress with an arguments file that has none resolves to
    /// CommandArgs.DefaultPrimaryAddress.
    /// </summary>
    public static BatchJob? CreatePackages(CreatePackagesArgs createPackageArgs,
        string? primaryAddress, string? primaryUsername, string? primaryPassword,
        string? packagesFile, string? argFile, CryptoType? crypto, string? cryptoKey, bool? waitForDone,
        string? mailServer, int? mailPort, bool? mailSsl, string? mailUsername, string? mailPassword,
        string? mailTo, string? mailFrom, string? packageVersion, string? jobFilter, int? captureRetryCount)
    {
        Log.MethodParams(createPackageArgs.Name, primaryAddress, primaryUsername, primaryPassword, packagesFile, argFile, crypto, cryptoKey,
            waitForDone, mailServer, mailPort, mailSsl, mailUsername, mailPassword, mailTo, mailFrom, packageVersion, jobFilter, captureRetryCount);

        Validate.IsNotNullOrEmpty(packagesFile, nameof(packagesFile)); // needed for the application name so for now required
        var packagesFileEntries = PackagesFileDb.Get(packagesFile, crypto, cryptoKey, false);
        Validate.IsNotNullOrEmpty(packagesFileEntries, nameof(packagesFileEntries));
        // The loaded entries are saved back to the same path with the same crypto type and key.
        if (packagesFileEntries != null && !string.IsNullOrEmpty(packagesFile))
        {
            PackagesFileDb.Save(packagesFile, packagesFileEntries, crypto, cryptoKey);
        }
        Printer.Print(packagesFileEntries, Log.DebugWriter, nameof(packagesFileEntries));

        ArgumentsFile? argumentsFile = null;
        // The arguments file is optional; without it every fallback below is null, except the
        // primary address default.
        if (!string.IsNullOrEmpty(argFile))
        {
            argumentsFile = ArgumentsFileDb.Get(argFile, crypto, cryptoKey, false);
            if (argumentsFile != null)
            {
                // The loaded file is passed back to ArgumentsFileDb.Create with its own path and
                // crypto settings.
                ArgumentsFileDb.Create(argumentsFile, argFile, crypto, cryptoKey);
            }
            Printer.Print(argumentsFile, Log.DebugWriter, nameof(ArgumentsFile));
        }

        if (primaryAddress == null)
        {
            primaryAddress = argumentsFile?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress;
        }

        if (primaryUsername == null)
        {
            // Username and password have no default and can stay null when neither source gives
            // them.
            primaryUsername = argumentsFile?.PrimaryUsername;
        }

        if (primaryPassword == null)
        {
            primaryPassword = argumentsFile?.PrimaryPassword;
        }

        // One CreatePackage per packages file entry, in file order, each a fresh object filled by
        // Copier.Copy.
        var list = packagesFileEntries.Select((PackagesFileEntry pfe) => Copier.Copy(pfe, new CreatePackage())).ToList();
        Printer.Print(list, Log.DebugWriter, nameof(list));

        // Each mail field is resolved on its own: an explicit mailPort wins, otherwise the
        // arguments file's MailPort, otherwise null.
        EmailInfo emailInfo = new EmailInfo
        {
            MailServer = mailServer ?? argumentsFile?.MailServer,
            MailPort = mailPort ?? argumentsFile?.MailPort,
            MailSsl = mailSsl ?? argumentsFile?.MailSsl,
            MailUsername = mailUsername ?? argumentsFile?.MailUsername,
            MailPassword = mailPassword ?? argumentsFile?.MailPassword,
            MailTo = mailTo ?? argumentsFile?.MailTo,
            MailFrom = mailFrom ?? argumentsFile?.MailFrom
        };

        // Three passes run in this order: arguments file merge, initiating user stamp, then
        // coalesce from createPackageArgs, so the coalesce sees the merged values.
        list.ForEach(delegate (CreatePackage createPackage)
        {
            Copier.Merge(argumentsFile, createPackage);
        });

        var username = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName;
        list.ForEach(delegate (CreatePackage createPackage)
        {
            createPackage.InitiatingUsername = username;
        });

        list.ForEach(delegate (CreatePackage createPackage)
        {
            Copier.Coalesce(createPackageArgs, createPackage);
        });

        Printer.Print(list, Log.DebugWriter, nameof(list));
        // A single call carries every package, the resolved mail settings and the retry count.
        var batchJob = PrimaryClient.CreatePackages(new CreatePackagesParams { CreatePackages = list, EmailInfo = emailInfo, CaptureRetryCount = captureRetryCount },
            primaryAddress, primaryUsername, primaryPassword);

        // A null batch job or a waitForDone that is null or false returns at once without polling.
        if (batchJob is null || !(waitForDone ?? false))
        {
            return batchJob;
        }

        // Shared by Wait and the final copy so a child log already written during polling is not
        // downloaded again.
        var copiedLogJobIds = new HashSet<string>();
        Wait(primaryAddress, primaryUsername, primaryPassword, batchJob.Id.ToString()!, jobFilter, copiedLogJobIds);

        // Download the log again at the end to get any new content
        batchJob = PrimaryClient.GetBatchJob(batchJob.Id.ToString()!, primaryAddress, primaryUsername, primaryPassword);
        // Wait returns on success or completion before copying logs in that round, so this pass
        // writes the logs of children that finished last.
        CopyLogsToLocal(batchJob, copiedLogJobIds, primaryAddress, primaryUsername, primaryPassword);

        return batchJob;
    }

    /// <summary>
    /// Polls every five seconds with no time limit; returns true only when the job reports
    /// Succeeded, false when it is not found or is Done without success. Succeeded is checked
    /// before Done, so a succeeded job returns true whatever Done says.
    /// </summary>
    public static bool Wait(string primaryAddress, string primaryUsername, string primaryPassword, string id, string? jobFilter, HashSet<string> copiedLogJobIds)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword, id);
        Validate.IsNotNullOrEmpty(id, nameof(id));

        while (true)
        {
            var batchJob = PrimaryClient.GetBatchJob(id, primaryAddress, primaryUsername, primaryPassword);

            if (batchJob is null)
            {
                Log.Warn("   batch job not found, done");
                return false;
            }

            if (batchJob.JobStatus == JobStatus.Succeeded)
            {
                Log.Info("  batch job successful, done");
                // The closing report passes no filter, so it covers all jobs, while in-progress
                // reports use jobFilter.
                LogBatchJob(batchJob, null);
                return true;
            }

            if (batchJob.Done)
            {
                Log.Info("  batch job done (not successful), done");
                LogBatchJob(batchJob, null);
                return false;
            }

            LogBatchJob(batchJob, jobFilter);

            // Logs are copied only in rounds where the job is still running; the returning rounds
            // skip this.
            CopyLogsToLocal(batchJob, copiedLogJobIds, primaryAddress, primaryUsername, primaryPassword);
            Thread.Sleep(5000);
        }
    }

    public static BatchJob? Status(string primaryAddress, string primaryUsername, string primaryPassword, string id, string? jobFilter)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword, id);
        Validate.IsNotNullOrEmpty(id, nameof(id));

        var batchJob = PrimaryClient.GetBatchJob(id, primaryAddress, primaryUsername, primaryPassword);
        if (batchJob != null) { LogBatchJob(batchJob, jobFilter); }

        return batchJob;
    }

    /// <summary>
    /// Lists every batch job; the report text for all of them is built in one StringBuilder and
    /// logged as a single entry.
    /// </summary>
    public static List<BatchJob>? Status(string primaryAddress, string primaryUsername, string primaryPassword, string? jobFilter)
    {
        Log.MethodParams(primaryAddress, primaryUsername, primaryPassword);

        var batchJobs = PrimaryClient.ListBatchJob(primaryAddress, primaryUsername, primaryPassword);
        if (batchJobs != null) { LogBatchJobs(batchJobs, jobFilter); }

        return batchJobs;
    }

    private static void LogBatchJobs(List<BatchJob> batchJobs, string? jobFilter)
    {
        var stringBuilder = new StringBuilder();
        foreach (var batchJob in batchJobs)
        {
            batchJob.BatchReport(stringBuilder, jobFilter);
        }
        Log.Info(stringBuilder.ToString());
    }

    private static void LogBatchJob(BatchJob batchJob, string? jobFilter)
    {
        var stringBuilder = new StringBuilder();
        batchJob.BatchReport(stringBuilder, jobFilter);
        Log.Info(stringBuilder.ToString());
    }

    /// <summary>
    /// Only entries with an InnerJob are treated as child jobs, and only finished ones whose id is
    /// not yet in copiedLogJobIds get their log fetched.
    /// </summary>
    private static void CopyLogsToLocal(BatchJob? batchJob, HashSet<string> copiedLogJobIds,
                                        string? primaryAddress, string? primaryUsername, string? primaryPassword)
    {
        if (batchJob is null) { return; }
        foreach (var batchJobChild in batchJob.ChildJobs)
        {
            if (batchJobChild.InnerJob != null) // this is actually how we know it is a child job
            {
                var childJobId = batchJobChild.InnerJob.Id.ToString()!;
                if (batchJobChild.InnerJob.Done && !copiedLogJobIds.Contains(childJobId))
                {
                    // The id is recorded before the log is fetched, so a child whose log comes
                    // back empty or null is not asked for again.
                    copiedLogJobIds.Add(childJobId);
                    var log = PrimaryClient.GetLog(childJobId, primaryAddress, primaryUsername, primaryPassword);
                    if (!string.IsNullOrEmpty(log))
                    {
                        // With no log path set, files go to the obdetia folder under the user's temp
                        // directory, expanded on the next line. The file name is the job name, an
                        // underscore and the job id.
                        var file = Path.Combine(Log.LogPath ?? @"%temp%\obdetia", SanitizeFilename(batchJobChild.InnerJob?.Name + "_" + childJobId + ".log"));
                        file = Environment.ExpandEnvironmentVariables(file);
                        Log.Debug("   writing log file '" + file + "'");
                        // An existing file of the same name is overwritten.
                        File.WriteAllText(file, log);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops every character the platform forbids in file names, then trailing dots; for example
    /// "x/y_7.log." becomes "xy_7.log", because '/' is invalid on every platform.
    /// </summary>
    private static string SanitizeFilename(string s)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        return string.Join("",s.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
    }
}
