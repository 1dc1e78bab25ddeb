/*
 * Sends application add and remove requests to the Appstream catalog service over a Thrift
 * named-pipe connection, and keeps a record shared by the whole process of which applications were
 * added for which user SID. Each call opens its own pipe transport, wraps it in a binary-protocol
 * catalog client, sends one request and closes the transport in a finally block. The single-item
 * methods are synchronous. They block on the async Thrift calls and hold one static lock for the
 * whole exchange, so they run one at a time. The list methods are async and take that lock only
 * around set updates. The static set is filled only by AddApps after a successful response,
 * trimmed by both remove methods and copied out by GetCurrentApplications.
 */
using log4net;

namespace VirtFsService.Appstream
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using global::AppStream.ApplicationCatalogService.Model;

    using global::VirtFsService.EventSource;

    using Thrift;
    using Thrift.Protocol;
    using Thrift.Transport;
    using Thrift.Transport.Client;

    /// <summary>
    /// Client for interfacing with the Appstream service through thrift.
    /// </summary>
    public class AppstreamClient : IAppstreamClient
    {
        /// <summary>
        /// Name of the pipe every method connects to; each request opens a fresh connection to it
        /// rather than reusing one.
        /// </summary>
        private const string AppStreamPipeName = "D56C0258-2173-48D5-B0E6-1EC85AC67893";

        /// <summary>
        /// Milliseconds the synchronous methods wait for the pipe to open; 10000 gives 10 seconds
        /// before they log a timeout and return without sending anything. The async methods do not
        /// use it and simply await the open.
        /// </summary>
        private const int OpenTimeout = 10000;

        private static readonly ILog Logger = LogManager.GetLogger("AppstreamLogger");

        /// <summary>
        /// Keeps track of application <see><cref>Tuple</cref></see> containing the user SID and
        /// <see><cref>Application</cref></see> data.
        /// </summary>
        private static readonly HashSet<Tuple<string, Application>> _addedApplications =
            new HashSet<Tuple<string, Application>>();

        /// <summary>
        /// Guards _addedApplications and also serializes AddApp and RemoveApp, which hold it for
        /// their whole pipe exchange; because it is static, that serialization spans every instance
        /// of the class.
        /// </summary>
        private static object _lockObject = new object();

        /// <summary>
        /// Add an application to Appstream virtualization.
        /// </summary>
        /// <param name="appId">
        /// The value unique to an application to identify in app stream.
        /// </param>
        /// <param name="userSid">
        /// The Appstream SID of the user.
        /// </param>
        /// <param name="displayName">
        /// The application name.
        /// </param>
        /// <param name="launchPath">
        /// The path to the application executable.
        /// </param>
        /// <param name="launchParams">
        /// Any parameters that need to be passed to the application at startup.
        /// </param>
        /// <param name="workingDirectory">
        /// The file system path to launch the application.
        /// </param>
        /// <param name="iconData">
        /// The icon data used as the application image.
        /// </param>
        public void AddApp(
            string appId,
            string userSid,
            string displayName,
            string launchPath,
            string launchParams,
            string workingDirectory,
            string iconData)
        {
            // Holding the lock across open, send and wait means a second AddApp or RemoveApp
            // caller blocks for this full exchange, including any wait on the service.
            lock (_lockObject)
            {
                Logger.Info("Adding application with launch path: " + launchPath + " using Appstream interface.");

                TNamedPipeTransport pipe = null;

                try
                {
                    // The start time is taken before opening, so the logged elapsed time includes
                    // connecting.
                    var start = DateTime.Now;

                    Logger.Info("Opening Appstream transport connection");
                    pipe = new TNamedPipeTransport(AppStreamPipeName, new TConfiguration(), 60000);
                    var cts = CancellationToken.None;

                    // Wait(int) returns false when the open has not completed within OpenTimeout;
                    // if the open task throws instead, Wait raises an AggregateException, which
                    // the catch below handles.
                    if (!pipe.OpenAsync(cts).Wait(OpenTimeout))
                    {
                        Logger.Error("Timeout waiting for Appstream transport to open.");
                        EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, "Timeout waiting for Appstream transport to open."));
                        return;
                    }

                    // A completed open is still checked, because only IsOpen confirms the pipe is
                    // usable before a request is built on it.
                    if (!pipe.IsOpen)
                    {
                        Logger.Error("Failed to open Appstream transport.");
                        EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, "Failed to open Appstream transport."));
                        return;
                    }

                    Logger.Info("Appstream transport opened.");
                    var client = new AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client(new TBinaryProtocol(pipe));

                    // The request carries exactly one application built from the parameters. This
                    // path never records it in _addedApplications, so GetCurrentApplications will
                    // not list it.
                    var request = new AddApplicationsRequest
                    {
                        UserSid = userSid,
                        Applications = new List<Application>
                                       {
                                               new Application
                                               {
                                                       Id = appId,
                                                       DisplayName = displayName,
                                                       LaunchPath = launchPath,
                                                       LaunchParams = launchParams,
                                                       WorkingDirectory = workingDirectory,
                                                       IconData = iconData
                                               }
                                       }
                    };

                    Logger.Info("Submitting Appstream add application request.");
                    // Waiting blocks this thread while the lock is held; an exception from the
                    // call arrives wrapped in an AggregateException and is handled below.
                    var task = client.AddApplications(request, cts);
                    task.Wait();

                    var result = task.Result;

                    Logger.Info(
                        $"Add application request completed for application: {displayName}. "
                        + $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");
                }
                catch (AppStreamClientException ex)
                {
                    Logger.Error($"Error in add application request for application. Error: {ex}");
                }
                catch (AggregateException ex)
                {
                    // Flatten unwraps nested AggregateExceptions. Handle swallows the inner
                    // exceptions for which the callback returns true. It rethrows a new
                    // AggregateException holding the rest. So server and client exceptions are only
                    // logged, while any other failure still reaches the caller after being logged.
                    ex.Flatten().Handle(
                        x =>
                        {
                            if (x is AppStreamServerException)
                            {
                                Logger.Error($"Server exception in add application request. Error: {x}");
                                return true;
                            }

                            // Anything that is not a server exception is logged with the client
                            // wording, even when it is some other type that Handle then rethrows.
                            Logger.Error($"Client exception in add application request. Error: {x}");
                            return x is AppStreamClientException;
                        });
                }
                finally
                {
                    if (pipe?.IsOpen != false)
                    {
                        Logger.Info("Closing Appstream transport connection");
                        pipe.Close();
                    }
                }
            }
        }

        /// <summary>
        /// make a request to add multiple applications to appstream.
        /// </summary>
        /// <param name="userSid">
        /// Appstream sid.
        /// </param>
        /// <param name="appList">
        /// List of applications to add.
        /// </param>
        /// <returns>
        /// True if the applications were added; false on a client error.
        /// </returns>
        /// <exception cref="AppStreamServerException">
        /// The Appstream service returned an error condition.
        /// </exception>
        public async Task<bool> AddApps(string userSid, List<Application> appList)
        {
            // Id 1 tags this request on the event source; the matching RequestStop(1) sits in the
            // finally block, so the pair is emitted on success, on a handled client error and on a
            // rethrow alike.
            EventLogEventSource.LogInstance.RequestStart(1, "AddApplications");

            // appList must be non-null: Count is read here, outside the try, so a null list throws
            // before the transport is created.
            Logger.Info($"Adding {appList.Count} applications using Appstream interface for user: {userSid}. Applist:");
            foreach (var app in appList)
            {
                Logger.Info("  - " + app.DisplayName);
            }

            TNamedPipeTransport transport = null;
            try
            {
                Logger.Info("Opening Appstream transport connection");
                transport = new TNamedPipeTransport(AppStreamPipeName, new TConfiguration(), 60000);

                var cts = CancellationToken.None;
                // There is no open timeout or IsOpen check here, unlike AddApp. Any exception from
                // the open passes through the catch blocks below, which handle only the two
                // Appstream exception types.
                await transport.OpenAsync(cts);
                // Timing starts after the pipe is open, so the latency metric covers only the
                // request itself.
                var start = DateTime.Now;

                Logger.Info("Appstream transport opened.");
                var request = new AddApplicationsRequest
                                  {
                                      UserSid = userSid,
                                      Applications = appList
                                  };
                var client = new AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client(new TBinaryProtocol(transport));
                Logger.Info("Submitting Appstream add application request.");
                var result = await client.AddApplications(request, CancellationToken.None);

                Logger.Info($"Response from Appstream service: {result}.");

                var elapsedTime = (DateTime.Now - start).TotalMilliseconds;
                Logger.Info($"Add application request completed for multiple applications. First app: {appList.FirstOrDefault()?.DisplayName}. "
                            +
                            $"Elapsed milliseconds: {elapsedTime}");

                EventLogEventSource.LogInstance.Log(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppSuccess,
                        $"Added {appList.Count} applications to Appstream."));
                // The elapsed milliseconds go through MetricEntryFormat; a 250 ms call is written
                // as [Metric] [AddApplications_Latency] [250].
                EventLogEventSource.LogInstance.Metric(
                    string.Format(
                        AppstreamConstants.MetricEntryFormat,
                        AppstreamConstants.LogTypes.AddAppLatency,
                        elapsedTime));

                // The set is updated only after the service call returned. An await is not allowed
                // inside a lock body, so the lock is taken per item here rather than around the
                // whole method. Adding a pair the set already holds leaves it unchanged.
                foreach (var app in appList)
                {
                    lock (_lockObject)
                    {
                        _addedApplications.Add(new Tuple<string, Application>(userSid, app));
                    }
                }

                return true;
            }
            catch (AppStreamClientException ex)
            {
                Logger.Error($"Client exception in add application request (multi). Error: {ex}");
                EventLogEventSource.LogInstance.Error(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppFailure,
                        $"Error adding applications to Appstream: {ex}"));

                // A client exception is reported as false so the caller can carry on; the set is
                // untouched because the loop above was not reached.
                return false;
            }
            catch (AppStreamServerException ex)
            {
                Logger.Error($"Server exception in add application request (multi). Error: {ex}");
                EventLogEventSource.LogInstance.Error(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.AddAppFailure,
                        $"Error adding applications to Appstream: {ex.ErrorMessage}. Code: {ex.ErrorCode}"));
                // Server exceptions are logged with their code and message, then rethrown
                // unchanged, so callers see the documented exception type.
                throw;
            }
            finally
            {
                if (transport?.IsOpen != false)
                {
                    Logger.Info("Closing Appstream transport connection");
                    transport.Close();
                }

                EventLogEventSource.LogInstance.RequestStop(1);
            }
        }

        /// <summary>
        /// Return a list of <see><cref>Tuple</cref></see>s of user SIDs and their published applications.
        /// </summary>
        /// <returns>
        /// <see><cref>List</cref></see> of <see><cref>Tuple</cref></see>s contaiing user
        /// SIDs and <see><cref>Application</cref></see> instances.
        /// </returns>
        public List<Tuple<string, Application>> GetCurrentApplications()
        {
            lock (_lockObject)
            {
                // ToList copies the set under the lock, so callers get a snapshot they can
                // enumerate while other threads add or remove entries. Changing the returned list
                // does not touch the set, but the tuples and Application objects in it are the
                // same instances.
                return _addedApplications.ToList();
            }
        }

        /// <summary>
        /// Remove an application for the specified user.
        /// </summary>
        /// <param name="userSid">
        /// Appstream SID of the user.
        /// </param>
        /// <param name="appId">
        /// Guid of application.
        /// </param>
        /// <exception cref="AppStreamServerException">
        /// Issue with service request.
        /// </exception>
        public void RemoveApp(string userSid, string appId)
        {
            // As in AddApp, the whole exchange runs under the static lock, and that lock also
            // covers the set update at the end.
            lock (_lockObject)
            {
                Logger.Info("Removing application with ID: " + appId + " for user: " + userSid);
                // openedSocket becomes true only after IsOpen is confirmed, so the finally block
                // closes only a transport that actually opened; on a timeout or a failed open it
                // stays false and nothing is closed.
                var openedSocket = false;
                TNamedPipeTransport transport = null;
                try
                {
                    Logger.Info("Opening Appstream transport connection");
                    transport = new TNamedPipeTransport(
                        AppStreamPipeName,
                        new TConfiguration(),
                        60000);
                    var cts = CancellationToken.None;
                    // The timer starts before the open here, so the logged time includes
                    // connecting.
                    var start = DateTime.Now;

                    if (!transport.OpenAsync(cts).Wait(OpenTimeout))
                    {
                        Logger.Error("Timeout waiting for Appstream transport to open.");
                        EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, "Timeout waiting for Appstream transport to open."));
                        return;
                    }

                    if (!transport.IsOpen)
                    {
                        Logger.Error("Failed to open Appstream transport.");
                        EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.AddAppFailure, "Failed to open Appstream transport."));
                        return;
                    }

                    openedSocket = true;
                    var client = new AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client(new TBinaryProtocol(transport));

                    Logger.Info("Appstream transport opened. Issuing application removal request.");
                    var request = new RemoveApplicationsRequest(
                        userSid,
                        new List<string>
                        {
                            appId
                        });
                    var task = client.RemoveApplications(request, CancellationToken.None);

                    Logger.Info("Application removal request issued. Waiting for completion.");
                    // GetResult blocks like Wait but rethrows the call's own exception instead of
                    // an AggregateException. An AppStreamClientException therefore reaches the
                    // catch below directly, and a server exception leaves the method.
                    task.GetAwaiter().GetResult();

                    // An entry matches when both SID and application id are equal ignoring case; a
                    // stored (S-1-5-21-X, APP1) is removed for userSid s-1-5-21-x and appId app1.
                    // The set is trimmed only after the service accepted the removal.
                    var removedCount = _addedApplications.RemoveWhere(a => a.Item1.Equals(userSid, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Item2.Id, appId, StringComparison.OrdinalIgnoreCase));
                    Logger.Info($"Removed: {removedCount} items from global added application list matching sid: {userSid} and app id: {appId}.");

                    Logger.Info($"Add application request completed for user: {userSid}. App Id: {appId}"
                                + $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");

                    return;
                }
                catch (AppStreamClientException ex)
                {
                    // A client error is only logged; the method returns normally and the set keeps
                    // the entry.
                    Logger.Error($"Error in remove application request for application. Error: {ex}");
                }
                finally
                {
                    if (openedSocket)
                    {
                        transport.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Remove applications for the specified user.
        /// </summary>
        /// <param name="userSid">
        /// Appstream SID of the user.
        /// </param>
        /// <param name="appList">
        /// removed applications list.
        /// </param>
        /// <exception cref="AppStreamServerException">
        /// Issue with service request.
        /// </exception>
        public async Task<bool> RemoveApps(string userSid, List<Application> appList)
        {
            // appList must be non-null, since its Count is read before the try.
            Logger.Info($"Removing {appList.Count} applications using Appstream interface for user: {userSid}. Applist:");
            foreach (var app in appList)
            {
                Logger.Info("  - " + app.DisplayName);
            }

            // Marks the start of the removal request under id 2, separate from the add requests'
            // id 1.
            EventLogEventSource.LogInstance.RequestStart(2, "RemoveApplications");
            TNamedPipeTransport transport = null;

            try
            {
                Logger.Info("Opening Appstream transport connection");
                transport = new TNamedPipeTransport(AppStreamPipeName, new TConfiguration(), 60000);
                var cts = CancellationToken.None;
                // The timer starts before the open, so this latency metric includes connecting,
                // unlike AddApps.
                var start = DateTime.Now;
                await transport.OpenAsync(cts);

                // An open that completed but left the pipe closed is reported as false, the same
                // result a client exception gives.
                if (!transport.IsOpen)
                {
                    Logger.Error("Failed to open Appstream transport.");
                    EventLogEventSource.LogInstance.Error(string.Format(AppstreamConstants.LogEntryFormat, AppstreamConstants.LogTypes.RemoveAppFailure, "Failed to open Appstream transport."));
                    return false;
                }

                Logger.Info("Appstream transport opened.");
                var client = new AppStream.ApplicationCatalogService.Model.ApplicationCatalogService.Client(new TBinaryProtocol(transport));

                var request = new RemoveApplicationsRequest
                {
                    UserSid = userSid,
                    ApplicationIds = appList.Select(l => l.Id).ToList()
                };


                Logger.Info("Submitting Appstream remove application request.");
                await client.RemoveApplications(request, CancellationToken.None);
                var elapsedTime = (DateTime.Now - start).TotalMilliseconds;

                Logger.Info(
                    $"Remove application request completed for multiple applications. First app: {appList.FirstOrDefault()?.DisplayName}. "
                    + $"Elapsed milliseconds: {(DateTime.Now - start).TotalMilliseconds}");

                EventLogEventSource.LogInstance.Log(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppSuccess,
                        $"Added {appList.Count} applications to Appstream."));
                // Writes the removal latency in milliseconds through MetricEntryFormat under the
                // RemoveApplications_Latency type.
                EventLogEventSource.LogInstance.Metric(
                    string.Format(
                        AppstreamConstants.MetricEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppLatency,
                        elapsedTime));

                // Each id is matched case-insensitively against the stored pairs for this SID. The
                // lock is taken per item because the method awaited above. An id with no stored
                // pair removes zero entries and is only logged.
                foreach (var removed in appList)
                {
                    lock (_lockObject)
                    {
                        var removeAmount = _addedApplications.RemoveWhere(
                            a => a.Item1.Equals(userSid, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(a.Item2.Id, removed.Id, StringComparison.OrdinalIgnoreCase));
                        Logger.Info(
                            $"Removed: {removeAmount} items from global added application list matching "
                            + $"sid: {userSid} and app id: {removed.Id}.");
                    }
                }

                return true;
            }
            catch (AppStreamClientException ex)
            {
                Logger.Error($"Error in remove application request (multi). Error: {ex}");
                EventLogEventSource.LogInstance.Error(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppFailure,
                        $"Error removing applications from Appstream: {ex}"));
                // A client exception returns false, and the set keeps its entries because the
                // removal loop was not reached.
                return false;
            }
            catch (AppStreamServerException ex)
            {
                Logger.Error($"Server exception in remove application request (multi). Error: {ex}");
                EventLogEventSource.LogInstance.Error(
                    string.Format(
                        AppstreamConstants.LogEntryFormat,
                        AppstreamConstants.LogTypes.RemoveAppFailure,
                        $"Error removing applications from Appstream: {ex.ErrorMessage}. Code: {ex.ErrorCode}"));
                // Server exceptions are logged with code and message, then rethrown to the caller
                // unchanged.
                throw;
            }
            finally
            {
                if (transport?.IsOpen != false)
                {
                    Logger.Error("Closing Appstream transport connection");
                    transport.Close();
                }
            }
        }
    }
}
