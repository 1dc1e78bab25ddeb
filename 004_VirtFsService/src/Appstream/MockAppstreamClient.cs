/*
 * Acts as an Appstream client that records work locally instead of calling the catalog service for
 * adds. AddApps decodes each application's base64 icon, saves it as a PNG under a fixed folder and
 * records (user SID, application) pairs in a static set. RemoveApps deletes those PNGs and drops
 * the matching pairs, and GetCurrentApplications returns a snapshot of the set. Every public
 * method runs under one static lock, so all instances share that lock and that set. RemoveApp is
 * the only method that opens the transport and sends a request through the client.
 */
using System.Drawing;
using System.Drawing.Imaging;
using AppStream.ApplicationCatalogService.Model;
using log4net;
using Thrift.Transport;
using VirtFsService.EventSource;

namespace VirtFsService.Appstream;

public class MockAppstreamClient : IAppstreamClient
{
    private static readonly log4net.ILog Logger = LogManager.GetLogger("AppstreamLogger");
    private static object _lockObject = new object();
    /// <summary>
    /// Holds (user SID, application) pairs across all instances; RemoveApps matches them by SID and
    /// display name rather than by the whole application.
    /// </summary>
    private static readonly HashSet<Tuple<string, Application>> _addedApplications = new();

    private AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client client;
    private TTransport transport;

    /// <summary>
    /// Icons are written here as "&lt;sid&gt;-&lt;DisplayName&gt;.png".
    /// </summary>
    private const string saveDirectory = @"c:\appstreams";

    /// <summary>
    /// Only writes log entries and times the call; it saves no icon and adds nothing to the
    /// recorded set.
    /// </summary>
    public void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams,
        string workingDirectory, string iconData)
    {
        lock (_lockObject)
        {
            Logger.Info("Adding application with launch path: " + launchPath + " using Appstream interface.");
            var start = DateTime.Now;

            bool isOpen = false;
            try
            {
                Logger.Info("Opening Appstream transport connection");
                Logger.Info("Appstream transport opened.");
                Logger.Info("Submitting Appstream add application request.");

                Logger.Info("Add application request completed for application: " +
                            displayName + ". " + "Elapsed milliseconds: " +
                            (DateTime.Now - start).TotalMilliseconds);
            }
            catch (AppStreamClientException e)
            {
                Logger.Error(
                    $"Error in add application request for application. Error: {e}");
            }
            finally
            {
                if (isOpen)
                {
                    transport.Close();
                }
            }
        }
    }

    /// <summary>
    /// The whole body runs under the static lock and contains no await, so the work finishes before
    /// the task is returned.
    /// </summary>
    public async Task<bool> AddApps(string userSid, List<Application> appList)
    {
        lock (_lockObject)
        {
            EventLogEventSource.LogInstance.RequestStart(1, "AddApplications");
            Logger.Info($"Adding {appList.Count} applications using Appstream interface for user: " +
                        userSid + ". Applist:");
            foreach (var app in appList)
            {
                Logger.Info("  - " + app.DisplayName);
            }

            var isOpen = false;
            try
            {
                var start = DateTime.Now;
                Logger.Info("Opening Appstream transport connection");
                Logger.Info("Appstream transport opened.");
                Logger.Info("Submitting Appstream add application request.");

                Directory.CreateDirectory(saveDirectory);

                foreach (var app in appList)
                {
                    // Invalid base64 throws FormatException, and bad image data throws
                    // ArgumentException. Neither is caught here, so both leave the method, though
                    // the finally block still runs.
                    var bitmap = BytesToIcon(Convert.FromBase64String(app.IconData));
                    // An application with the same SID and display name overwrites the earlier
                    // file. Icons saved before a failure stay on disk.
                    bitmap.Save(Path.Combine(saveDirectory,
                            userSid + "-" + app.DisplayName + ".png"),
                        ImageFormat.Png);
                }

                var elapsedTime = (DateTime.Now - start).TotalMilliseconds;
                Logger.Info($"Add application request completed for multiple applications. First app: {appList.FirstOrDefault()?.DisplayName}. " +
                            $"Elapsed milliseconds: {elapsedTime}");
                EventLogEventSource.LogInstance.Log(string.Format("[Log] [{0}] [{1}]", "AddApplications_Success",
                    $"Added {appList.Count} applications to Appstream."));
                EventLogEventSource.LogInstance.Metric(string.Format("[Metric] [{0}] [{1}]", "AddApplications_Latency",
                    elapsedTime));
                // Pairs are recorded only after every icon has been saved, so a failure partway
                // through the loop records none of them.
                foreach (var application in appList)
                {
                    _addedApplications.Add(new Tuple<string, Application>(userSid, application));
                }

                return true;
            }
            catch (AppStreamClientException e)
            {
                Logger.Error($"Client exception in add application request (multi). Error: {e}");
                EventLogEventSource.LogInstance.Error(string.Format("[Log] [{0}] [{1}]", "AddApplications_Failure",
                    $"Error adding applications to Appstream: {e}"));
                return false;
            }
            catch (AppStreamServerException e)
            {
                // Server exceptions are logged and then rethrown, while client exceptions above
                // become a false result.
                Logger.Error($"Server exception in add application request (multi). Error: {e}");
                EventLogEventSource.LogInstance.Error(string.Format("[Log] [{0}] [{1}]", "AddApplications_Failure",
                    $"Error adding applications to Appstream: {e.ErrorMessage} code: {e.ErrorCode}. Exception stack: {e}"));
                throw;
            }
            finally
            {
                if (isOpen)
                {
                    transport.Close();
                }

                // Ends the request event started above for ID 1 on the success, failure and
                // rethrow paths alike.
                EventLogEventSource.LogInstance.RequestStop(1);
            }
        }
    }

    public List<Tuple<string, AppStream.ApplicationCatalogService.Model.Application>> GetCurrentApplications()
    {
        lock (_lockObject)
        {
            // Copies the set under the lock, so callers can enumerate the result while other
            // threads add or remove pairs.
            return _addedApplications.ToList();
        }
    }

    public void RemoveApp(string userSid, string appId)
    {
        lock (_lockObject)
        {
            Logger.Info("Removing application with ID: " + appId + " for user: " + userSid);

            bool isOpen = false;
            try
            {
                var start = DateTime.Now;
                // Waits up to 10 seconds for the transport to open. On a timeout the method logs
                // and returns without raising an error.
                if (!transport.OpenAsync().Wait(10000))
                {
                    Logger.Error("Timeout waiting for Appstream transport to open.");
                    EventLogEventSource.LogInstance.Error(string.Format("[Log] [{0}] [{1}]", "AddApplications_Failure",
                        "Timeout waiting for Appstream transport to open."));
                    return;
                }

                // isOpen becomes true only after the open succeeds, so the finally block closes
                // only a transport that was actually opened.
                isOpen = true;
                //Removing application
                AppStream.ApplicationCatalogService.Model.RemoveApplicationsRequest removeApplication = new
                    AppStream.ApplicationCatalogService.Model.RemoveApplicationsRequest(userSid,
                        new List<String> { appId });
                client.RemoveApplications(removeApplication);

                Logger.Info("Add application request completed for user: " +
                            userSid + ". App Id: " + appId +
                            "Elapsed milliseconds: " + (DateTime.Now - start).TotalMilliseconds);
            }
            catch (AppStreamClientException e)
            {
                Logger.Error(
                    $"Error in remove application request for application. Error: {e}");
            }
            finally
            {
                if (isOpen)
                {
                    transport.Close();
                }
            }
        }
    }

    public async Task<bool> RemoveApps(string userSid, List<Application> appList)
    {
        lock (_lockObject)
        {
            Logger.Info($"Removing {appList.Count} applications using Appstream interface for user: " +
                        userSid + ". Applist:");
            foreach (var app in appList)
            {
                Logger.Info("  - " + app.DisplayName);
            }

            EventLogEventSource.LogInstance.RequestStart(2, "RemoveApplications");
            try
            {
                Logger.Info("Opening Appstream transport connection");
                var start = DateTime.Now;
                Logger.Info("Appstream transport opened.");

                Directory.CreateDirectory(saveDirectory);

                foreach (var app in appList)
                {
                    var filePath = Path.Combine(saveDirectory,
                        userSid + "-" + app.DisplayName + ".png");
                    // Missing files are skipped, so removing an application whose icon was never
                    // saved raises no error.
                    if (File.Exists(filePath))
                    {
                        Logger.Debug("Clearing icon for application: " + app.DisplayName);
                        File.Delete(filePath);
                    }
                }

                Logger.Info("Submitting Appstream remove application request.");
                var elapsedTime = (DateTime.Now - start).TotalMilliseconds;

                Logger.Info("Remove application request completed for multiple applications. First app: " + $"{appList.FirstOrDefault()?.DisplayName}. " +
                            "Elapsed milliseconds: " + (DateTime.Now - start).TotalMilliseconds);
                EventLogEventSource.LogInstance.Log(string.Format("[Log] [{0}] [{1}]",
                    "RemoveApplications_Success",
                    $"Added {appList.Count} applications to Appstream."));
                EventLogEventSource.LogInstance.Metric(string.Format("[Metric] [{0}] [{1}]",
                    "RemoveApplications_Latency", elapsedTime));

                foreach (var removed in appList)
                {
                    // Removes every recorded pair whose SID and display name match, ignoring case.
                    // Example: if ("S-1", "Word") and ("s-1", "WORD") were both recorded, removing
                    // "word" for "S-1" removes both, and removeCount is 2.
                    var removeCount = _addedApplications.RemoveWhere(a =>
                        a.Item1.Equals(userSid, StringComparison.OrdinalIgnoreCase) &&
                        a.Item2.DisplayName.Equals(removed.DisplayName, StringComparison.OrdinalIgnoreCase));
                    Logger.Info($"Removed: {removeCount} items from global added application list matching " +
                                $"sid: {userSid} and display: {removed.DisplayName}.");
                }

                return true;
            }
            catch (AppStreamClientException e)
            {
                Logger.Error($"Error in remove application request (multi). Error: {e}");
                EventLogEventSource.LogInstance.Error(string.Format("[Log] [{0}] [{1}]",
                    "RemoveApplications_Failure",
                    $"Error removing applications from Appstream: {e}"));
                return false;
            }
        }
    }

    /// <summary>
    /// Decodes any image format that System.Drawing's Bitmap can read, not only icons. Data it
    /// cannot decode makes the Bitmap constructor throw.
    /// </summary>
    public static Bitmap BytesToIcon(byte[] bytes)
    {
        // The stream is disposed right after construction; the returned Bitmap is a copy of the
        // decoded image, so it keeps no dependency on the stream.
        using (var ms = new MemoryStream(bytes))
        using (var source = new Bitmap(ms))
        {
            return new Bitmap(source);
        }
    }
}
