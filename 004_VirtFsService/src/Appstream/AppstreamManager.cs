/*
 * Turns Start-menu shortcut files into AppStream application entries and adds them for a user.
 * Each entry is tracked in a process-wide dictionary keyed by user SID plus the normalized launch
 * path, arguments and working directory. HandleAppstream filters and reads the shortcuts, extracts
 * icons and hands the results to SubmitApplications. That method deduplicates and reserves keys,
 * then either calls the client at once or leaves the entries Pending when the user has no active
 * session. SubmitPendingApplications later replays Pending entries, while RemoveApps and
 * ClearTrackedApplications remove entries remotely and locally. Client calls run through a retry
 * policy and are waited on synchronously.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using IconExtractor = ico.Internal.Extract;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using VirtFsService.Appstream;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using Application = AppStream.ApplicationCatalogService.Model.Application;

namespace VirtFsService.Appstream
{
	public class AppstreamManager
	{
		/// <summary>
		/// Base64 fallback icon data. It is decoded to bytes when icon extraction yields nothing,
		/// and stored directly as IconData when AddApplication receives an empty icon string.
		/// </summary>
		private const string lwDefaultIcon =
				"iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAYAAAAfrhY5AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAP8SURBVFhHtVdbSFRRFL2NUlFSQf5EfUQfQZFEBQUR+RH0oK8+6qfI30CdR5o1WVgR2YOIIpDyQ8geP1Efko8ZHzmTjmaUNEha9k7C0pqQxnK03drn3jveO3PuHR+1YMHMvfvsdc7e++xzrjI97E5T+f/hUNw1axW33wNWKk5fQHH5OgX5Nz8T72DDtv8E2y/PgtMcsEVx18dmHH5ESlGQlMJmmlscpDneACmHmsUz8Q42qi3G8Ngpw1m9SfHUtwoxFjjYANardPkp60IbLT3dAkH/+HO20SYjxrKPScPld8JR1FGElcUdG+j00dZrT2lL2VPxW2ajjm2ICl8Thtt/UgwsaExyGCcEd5Z3UnF1Lyl5dXIbJnwIX/CpebeBq8apChtCLKPLRxsud1Dg9XdyyN4bCV/CJ3xrKhLk124UYbJbsU7kedGJIA3+HKGNVzosQx+n8AnfrJGE7IrZWE27mifJYAnTsKLu/p90P/wltTiort7XLrRMyKvdLypUMsiS+XVUHuqjsT9Em68+wf/UExAarBVHdkm64qoNqdtJMsCKEN9zI0yM0LsIzS5EnXgkdkayBmuxpkB+9RrkMCb2qGyAFZH3JaceUWQ4JiZQWPXKvvIFocFarCngrvOI7iQ1TkFMwP9yUIj/wCRWnQulzL/aCes8qrjTd3PS+daJlRZhxTp8PYOUzqG3Cz9rsaaA2xecdL51YpW81bjodOTc6bIPP2uxpjgSXf5O5dBDuWEqIuyZx5upf+i3Jk3UOxCl+V748xh7voGsxZrTFgfTUOWdfUOatIoDd19Yr35cHJhO2JlYYRBt1oiWtxFKl9kyx8MOTKfgNLa9/6HJqoiOjNGyM4nHrUZzwdlstVRNA+/nHX1IHyO/NNlxbLv+TNr1zFvNosk4Cuop40iTfPY64ZzPdGO169h3C1WPLmgek9hkrNorRPPv9VDmMTzHzcX0jolcO2BT2z2gyZmxq+J58spZw9ReGbKDBdXqfdBLVV1faQFHIBerwDkuJoJ33EzON73XpMz4PTpGK7nbJU6aNUwHC0N2pGLgirOtNIqYhj8PUS62z7qL7bQad7e9lWFqfPVNk0oGXzJEpzMIWx+pDNllAh2srPWT5pLoD3LLk7ED2+woTyg228uEjsRrFHK6ENXc8cG8lexQ2vDOfLhM6BqlI/ECiTwvLglYObdetiaO4dgYldS8FkUY36LwIXxN6AKpI/HqjPzPxApybndRE3LNd7cYwj+MZvJmMEoV7X20/tJjNdSasDp2sldnHUkfDXCqOefLY9b5Nlpe2koZXuwEfi5CjXSxLY+Z8keDDqvPpQI+iCDKxKcTP1M717/6XDJD8qGIk4k5pQ9FRfkLvdjtb3KS1JQAAAAASUVORK5CYII=";
		private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Shared across all callers and threads. Entries move between Pending, InFlight and
		/// Submitted. Keys compare case-insensitively, though BuildSubmissionKey already
		/// upper-cases them. Concurrency relies on TryAdd, TryUpdate and TryRemove rather than
		/// locks.
		/// </summary>
		private static readonly ConcurrentDictionary<string, AppstreamSubmissionState> SubmissionStates = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Retries on any exception, since the final Or&lt;Exception&gt; covers every type. The
		/// delay doubles on each attempt starting from the configured base, so with a base of 100
		/// ms and three retries the waits are 100, 200 and 400 ms. After the last retry the
		/// exception reaches the caller's Wait.
		/// </summary>
		public static readonly AsyncRetryPolicy AppstreamPolicy =
				Policy
						.Handle<AppStream.ApplicationCatalogService.Model.AppStreamServerException>()
						.Or<AggregateException>()
						.Or<Exception>()
						.WaitAndRetryAsync(
								Properties.Settings.Default.AppstreamRetryCount,
								retryAttempt => TimeSpan.FromMilliseconds(
										Math.Pow(2, retryAttempt - 1) * Properties.Settings.Default.AppstreamWaitIntervalBaseMs),
								(exception, span, context) =>
								{
									Logger.Warn($"AppstreamServerException gotten on app submittal." +
											$" Appstream probably isn't ready because they don't handle thread synchronization well. Retrying in: {span.TotalMilliseconds} ms.");
								});


		public static List<Application> HandleAppstream(
				IAppstreamClient appstreamClient,
				string userSid,
				string startDir,
				List<Tuple<string, int>> lnkList,
				int sessionId = -1)
		{
			Logger.Debug($"Got {lnkList.Count} application entries before filtering for user: {userSid}.");
			var filtered = LnkFilter.FilterList(startDir, lnkList);
			Logger.Debug($"After filtering we will be sending: {filtered.Count} entries to Appstream.");
			var appList = new List<Application>();
			foreach (var lnkPath in filtered)
			{
				// Each filtered entry is a tuple whose first item is the shortcut path. Paths that
				// no longer exist are skipped rather than failing the whole batch.
				if (!File.Exists(lnkPath.Item1))
				{
					Logger.Debug($"The path: {lnkPath.Item1} does not appear to exist, skipping.");
					continue;
				}


				Logger.Debug($"Getting LNK information for path: {lnkPath}");
				var lnkInfo = LnkFile.GetLnkData(lnkPath.Item1);
				Logger.Debug($"LNK information gotten. Target: {lnkInfo.Target}");
				// Without a target there is nothing to launch, so the shortcut is skipped.
				if (string.IsNullOrEmpty(lnkInfo.Target))
				{
					Logger.Debug($"Failed to get target of LNK file path: {lnkPath}. Skipping Appstream client operation for it.");
					continue;
				}
				
				var found = false;
				// The suffix check is case-insensitive, so a target ending in ".EXE" passes, while
				// one ending in ".dll" or with no extension is skipped.
				foreach (var validExtension in _allowedExtensions)
				{
					if (lnkInfo.Target.EndsWith(validExtension, StringComparison.OrdinalIgnoreCase))
					{
						found = true;
						break;
					}
				}
				
				if(!found)
				{
					Logger.Debug($"Target: {lnkInfo.Target} does not point to a supported extension. Skipping Appstream client operation for it.");
					continue;
				}
				
				byte[]? iconBytes = null;
				try
				{
					Logger.Debug($"Getting ICON data for path: {lnkPath}. Icon location: {lnkInfo.IconLocation}. Icon index: {lnkInfo.IconIndex}");
					// Uses the shortcut's explicit icon location when it is set; otherwise the
					// icon is extracted from the target itself, using the same icon index.
					var extractionSource = string.IsNullOrEmpty(lnkInfo.IconLocation) ? lnkInfo.Target : lnkInfo.IconLocation;
					Logger.Debug($"Extracting ICON from source: {extractionSource}");
					// Combines the requested 48 by 48 size into the single numeric value passed as
					// the extractor's size argument.
					var sizeUnion = ico.Internal.Shell32.FromLoHi(48, 48);
					iconBytes = IconExtractor.ExtractSizeIcon(extractionSource, lnkInfo.IconIndex, sizeUnion.Number);
					Logger.Debug($"Icon data gotten. Size: {iconBytes?.Length} bytes.");
				}
				catch (NullReferenceException ex)
				{
					Logger.Error($"Failed to get icon data for LNK: {lnkPath}. Error: {ex}.");
				}
				catch (Exception exception)
				{
					Logger.Error($"Error in extracting ICON data. Error: {exception}");
				}
				finally
				{
					// The finally block runs on success and after either catch, so every shortcut
					// that reaches this point yields a candidate. The default icon is substituted
					// when extraction threw or returned null or empty bytes.
					if (iconBytes == null || iconBytes.Length == 0)
					{
						Logger.Debug($"No icon data gotten for path: {lnkPath}. Defaulting to default Icon.");
						iconBytes = Convert.FromBase64String(lwDefaultIcon);
					}

					var icon64 = Convert.ToBase64String(iconBytes);
					var displayName = Path.GetFileNameWithoutExtension(lnkPath.Item1);
					// A fresh GUID is generated per call, but deduplication and state tracking
					// ignore the Id, so a repeated call for the same shortcut is still recognized
					// as a duplicate. The display name comes from the shortcut file name, so
					// "Notepad.lnk" becomes "Notepad".
					var candidate = new Application(Guid.NewGuid().ToString(), displayName, lnkInfo.Target, icon64)
					{
							WorkingDirectory = lnkInfo.WorkingDirectory,
							LaunchParams = lnkInfo.Arguments
					};
					Logger.Debug($"Adding application candidate to the list to be sent to Appstream.");
					appList.Add(candidate);
				}
			}

			Logger.Debug($"Final Appstream application count: {appList.Count}.");
			if (appList.Count == 0)
			{
				Logger.Debug("No applications left to send to Appstream. Not performing submittal.");
				return appList;
			}

			return SubmitApplications(appstreamClient, userSid, appList);
		}

		/// <summary>
		/// Builds one application from caller-supplied values and sends it through the same
		/// deduplication and reservation path. The list returned by SubmitApplications is
		/// discarded, so the caller cannot tell whether the application was added, queued or
		/// skipped.
		/// </summary>
		public static void AddApplication(IAppstreamClient client, string userSid, string id, string displayName, string launchPath,
				string launchParams, string workingDirectory, string iconData)
		{
			var application = new Application()
			{
					Id = id,
					DisplayName = displayName,
					IconData = string.IsNullOrEmpty(iconData) ? lwDefaultIcon : iconData,
					LaunchPath = launchPath,
					LaunchParams = launchParams,
					WorkingDirectory = workingDirectory
			};

			SubmitApplications(client, userSid, new List<Application>() {application});
		}

		/// <summary>
		/// Replays entries left Pending for this SID. Claiming flips them to InFlight first, so a
		/// concurrent replay or submission cannot take them too. On success they become Submitted;
		/// on failure they return to Pending for a later attempt. Returns true only when something
		/// was replayed and the remote add succeeded.
		/// </summary>
		public static bool SubmitPendingApplications(IAppstreamClient client, string userSid)
		{
			var applications = ClaimPendingApplications(userSid);
			if (applications.Count == 0)
			{
				Logger.Debug($"No delayed applications present for SID: {userSid}. Nothing to do.");
				return false;
			}

			Logger.Debug($"Replaying {applications.Count} delayed Appstream applications for SID: {userSid}.");
			if (ExecuteAddApplications(client, userSid, applications))
			{
				FinalizeApplications(userSid, applications, AppstreamSubmissionStatus.Submitted);
				return true;
			}

			FinalizeApplications(userSid, applications, AppstreamSubmissionStatus.Pending);
			return false;
		}

		/// <summary>
		/// Runs in three passes. Pending entries are dropped locally because they were never sent;
		/// Submitted entries are removed remotely with one RemoveApps call per SID; remaining
		/// InFlight entries are discarded. Returns false if any SID's remote removal failed or
		/// threw, but the other groups are still processed.
		/// </summary>
		public static bool ClearTrackedApplications(IAppstreamClient client)
		{
			foreach (var key in SubmissionStates
				.Where(entry => entry.Value.Status == AppstreamSubmissionStatus.Pending)
				.Select(entry => entry.Key)
				.ToList())
			{
				SubmissionStates.TryRemove(key, out _);
			}

			var successfulCleanup = true;
			var submittedGroups = SubmissionStates
					.Where(entry => entry.Value.Status == AppstreamSubmissionStatus.Submitted)
					.GroupBy(entry => entry.Value.UserSid, StringComparer.OrdinalIgnoreCase)
					.ToList();

			foreach (var group in submittedGroups)
			{
				var apps = group.Select(entry => entry.Value.Application).ToList();
				if (apps.Count == 0)
				{
					continue;
				}

				bool result;
				try
				{
					// RemoveApps looks each application up by key again, so an entry whose status
					// changed since grouping is handled by its current status.
					result = RemoveApps(client, group.Key, apps);
				}
				catch (Exception exception)
				{
					Logger.Error($"Appstream removal failed during cleanup for SID: {group.Key}. Exception: {exception}");
					result = false;
				}
				// The &= keeps a single failure sticky: with three SIDs where only the second
				// fails, the result is true & false & true, which is false.
				successfulCleanup &= result;
			}

			// Runs after the remote pass, so entries whose add is still underway are never sent
			// for removal. A later FinalizeApplications call for them recreates the entries
			// through AddOrUpdate.
			foreach (var key in SubmissionStates
				.Where(entry => entry.Value.Status == AppstreamSubmissionStatus.InFlight)
				.Select(entry => entry.Key)
				.ToList())
			{
				Logger.Warn($"Clearing in-flight Appstream state during shutdown for key: {key}");
				SubmissionStates.TryRemove(key, out _);
			}

			return successfulCleanup;
		}

		/// <summary>
		/// Matches applications by submission key rather than by object. Pending entries are
		/// dropped locally only, Submitted ones are removed remotely using the stored Application,
		/// and InFlight ones are left alone. Returns true when nothing needed remote removal.
		/// </summary>
		public static bool RemoveApps(IAppstreamClient client, string userSid, List<Application> appList)
		{
			var distinctApps = DistinctApplications(userSid, appList);
			var submittedApps = new List<Application>();
			var localOnlyRemovals = 0;

			foreach (var targetApp in distinctApps)
			{
				var key = BuildSubmissionKey(userSid, targetApp);
				if (!SubmissionStates.TryGetValue(key, out var existing))
				{
					Logger.Debug($"No Appstream submission state found for key: {key}. Skipping state cleanup.");
					continue;
				}

				switch (existing.Status)
				{
					case AppstreamSubmissionStatus.Pending:
						if (SubmissionStates.TryRemove(key, out _))
						{
							localOnlyRemovals++;
						}
						break;

					case AppstreamSubmissionStatus.Submitted:
						submittedApps.Add(existing.Application);
						break;

					default:
						Logger.Warn($"Application with key: {key} is currently in-flight. Leaving state untouched.");
						break;
				}
			}

			if (submittedApps.Count == 0)
			{
				if (localOnlyRemovals > 0)
				{
					Logger.Info($"Removed {localOnlyRemovals} pending Appstream application(s) for SID: {userSid} without remote cleanup.");
				}

				return true;
			}

			// Waits synchronously. If every retry fails, Wait throws an AggregateException to the
			// caller, which ClearTrackedApplications catches.
			var removeAppsTask = AppstreamPolicy.ExecuteAsync(() => client.RemoveApps(userSid, submittedApps));
			Logger.Debug("Waiting for remove apps task to complete.");
			removeAppsTask.Wait();

			// On a false result the Submitted entries stay tracked, so a later cleanup can try
			// them again.
			if (!removeAppsTask.Result)
			{
				return false;
			}

			foreach (var app in submittedApps)
			{
				var key = BuildSubmissionKey(userSid, app);
				SubmissionStates.TryRemove(key, out _);
			}

			if (localOnlyRemovals > 0)
			{
				Logger.Info($"Removed {localOnlyRemovals} pending Appstream application(s) for SID: {userSid} during cleanup.");
			}

			return true;
		}

		/// <summary>
		/// Deduplicates within the batch, then reserves each key. With an active session, new keys
		/// become InFlight and Pending ones are promoted; without one, new keys become Pending.
		/// Only reserved applications are sent, so keys that are already Submitted or InFlight are
		/// never added twice.
		/// </summary>
		private static List<Application> SubmitApplications(IAppstreamClient client, string userSid, List<Application> appList)
		{
			var distinctApps = DistinctApplications(userSid, appList);
			if (distinctApps.Count == 0)
			{
				Logger.Debug($"No Appstream applications remain after deduplication for SID: {userSid}.");
				return distinctApps;
			}

			// The session check is made once for the whole batch, so every application in it gets
			// the same status.
			var hasActiveSession = HasActiveSession(userSid);
			var reservedApps = ReserveApplications(userSid, distinctApps, hasActiveSession);
			if (reservedApps.Count == 0)
			{
				Logger.Debug($"All Appstream applications were already tracked for SID: {userSid}. No action required.");
				return reservedApps;
			}

			if (!hasActiveSession)
			{
				Logger.Info($"Queued {reservedApps.Count} Appstream application(s) for delayed replay for SID: {userSid}.");
				return reservedApps;
			}

			if (ExecuteAddApplications(client, userSid, reservedApps))
			{
				FinalizeApplications(userSid, reservedApps, AppstreamSubmissionStatus.Submitted);
				return reservedApps;
			}

			// Every reserved key is removed, including keys that were Pending before this call and
			// were promoted to InFlight, so those are no longer queued for replay. The empty list
			// tells the caller nothing was added.
			ReleaseApplications(userSid, reservedApps);
			return new List<Application>();
		}

		/// <summary>
		/// Blocks until the retry policy finishes. Returns true only when the client reports
		/// success. A false result or any exception, including exhausted retries, is logged and
		/// yields false, leaving callers to set the tracked state.
		/// </summary>
		private static bool ExecuteAddApplications(IAppstreamClient client, string userSid, List<Application> appList)
		{
			Logger.Debug($"Starting Appstream submittal for {appList.Count} application(s) for SID: {userSid}.");
			try
			{
				var addAppsTask = AppstreamPolicy.ExecuteAsync(() => client.AddApps(userSid, appList));
				Logger.Debug("Waiting for Appstream task to complete.");
				addAppsTask.Wait();
				if (addAppsTask.Result)
				{
					Logger.Info("Appstream operations concluded successfully.");
					return true;
				}
			}
			catch (AggregateException aggregateException)
			{
				// Handle returns true for every inner exception, so all of them count as handled
				// and none is rethrown.
				aggregateException.Flatten().Handle(ex =>
				{
					if (ex is AppStream.ApplicationCatalogService.Model.AppStreamServerException appStreamServerException)
					{
						Logger.Error(
								$"Appstream operations failed. Error message: {appStreamServerException.ErrorMessage}. Code: {appStreamServerException.ErrorCode}. Exception: {ex}");
					}
					else
					{
						Logger.Error($"Appstream operations failed. Exception: {ex}");
					}

					return true;
				});
			}
			catch (AppStream.ApplicationCatalogService.Model.AppStreamServerException appStreamServerException)
			{
				Logger.Error(
						$"Appstream operations failed. Error message: {appStreamServerException.ErrorMessage}. Code: {appStreamServerException.ErrorCode}. Exception: {appStreamServerException}");
			}
			catch (Exception exception)
			{
				Logger.Error($"Appstream operations failed. Exception: {exception}");
			}

			return false;
		}

		/// <summary>
		/// Keeps the first application for each submission key and drops nulls; a null list is
		/// treated as empty. For example, "C:/Apps/x.exe" and "c:\apps\X.EXE", both with no
		/// arguments, share one key, so only the first is kept.
		/// </summary>
		private static List<Application> DistinctApplications(string userSid, IEnumerable<Application> appList)
		{
			var distinctApps = new List<Application>();
			var distinctKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var app in appList ?? Enumerable.Empty<Application>())
			{
				if (app == null)
				{
					continue;
				}

				var key = BuildSubmissionKey(userSid, app);
				if (!distinctKeys.Add(key))
				{
					Logger.Info($"Skipping duplicate Appstream application in current batch. Key: {key}");
					continue;
				}

				distinctApps.Add(app);
			}

			return distinctApps;
		}

		private static List<Application> ReserveApplications(string userSid, IEnumerable<Application> appList, bool hasActiveSession)
		{
			var reservedApps = new List<Application>();
			foreach (var app in appList)
			{
				if (TryReserveApplication(userSid, app, hasActiveSession))
				{
					reservedApps.Add(app);
				}
			}

			return reservedApps;
		}

		/// <summary>
		/// Loops until it acts on a consistent view. TryAdd fails when another thread added the key
		/// after the lookup, and TryUpdate fails when the entry changed since it was read; either
		/// case forces a fresh read. A Pending entry is promoted to InFlight only when a session is
		/// active.
		/// </summary>
		private static bool TryReserveApplication(string userSid, Application app, bool hasActiveSession)
		{
			var key = BuildSubmissionKey(userSid, app);
			while (true)
			{
				if (!SubmissionStates.TryGetValue(key, out var existing))
				{
					var status = hasActiveSession
							? AppstreamSubmissionStatus.InFlight
							: AppstreamSubmissionStatus.Pending;
					if (!SubmissionStates.TryAdd(key, CreateState(userSid, app, status)))
					{
						continue;
					}

					return true;
				}

				if (existing.Status == AppstreamSubmissionStatus.Submitted)
				{
					Logger.Info($"Skipping duplicate Appstream submission because the application is already submitted. Key: {key}");
					return false;
				}

				if (existing.Status == AppstreamSubmissionStatus.InFlight)
				{
					Logger.Info($"Skipping duplicate Appstream submission because the application is already being submitted. Key: {key}");
					return false;
				}

				if (!hasActiveSession)
				{
					Logger.Info($"Skipping duplicate Appstream submission because the application is already pending replay. Key: {key}");
					return false;
				}

				var updated = CreateState(userSid, app, AppstreamSubmissionStatus.InFlight);
				// Compares against the state object read above. CreateState always builds new
				// objects, so any concurrent change replaces that object and makes this call fail.
				if (SubmissionStates.TryUpdate(key, updated, existing))
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Takes a snapshot of this SID's Pending entries, compared case-insensitively. Each entry
		/// is re-read and switched to InFlight with TryUpdate, so one claimed or removed by another
		/// thread in between is skipped.
		/// </summary>
		private static List<Application> ClaimPendingApplications(string userSid)
		{
			var replayApps = new List<Application>();
			foreach (var entry in SubmissionStates
				.Where(entry => entry.Value.Status == AppstreamSubmissionStatus.Pending &&
						entry.Value.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase))
				.ToList())
			{
				if (!SubmissionStates.TryGetValue(entry.Key, out var current) ||
						current.Status != AppstreamSubmissionStatus.Pending)
				{
					continue;
				}

				var updated = CreateState(userSid, current.Application, AppstreamSubmissionStatus.InFlight);
				if (SubmissionStates.TryUpdate(entry.Key, updated, current))
				{
					replayApps.Add(current.Application);
				}
			}

			return replayApps;
		}

		/// <summary>
		/// Removal ignores the entry's current status.
		/// </summary>
		private static void ReleaseApplications(string userSid, IEnumerable<Application> appList)
		{
			foreach (var app in appList)
			{
				var key = BuildSubmissionKey(userSid, app);
				SubmissionStates.TryRemove(key, out _);
			}
		}

		/// <summary>
		/// AddOrUpdate overwrites whatever state is present, and recreates entries that were
		/// removed in the meantime, for example by ClearTrackedApplications.
		/// </summary>
		private static void FinalizeApplications(
				string userSid,
				IEnumerable<Application> appList,
				AppstreamSubmissionStatus status)
		{
			foreach (var app in appList)
			{
				var key = BuildSubmissionKey(userSid, app);
				SubmissionStates.AddOrUpdate(
						key,
						_ => CreateState(userSid, app, status),
						(_, __) => CreateState(userSid, app, status));
			}
		}

		private static AppstreamSubmissionState CreateState(
				string userSid,
				Application app,
				AppstreamSubmissionStatus status)
		{
			return new AppstreamSubmissionState
			{
					UserSid = userSid,
					Application = app,
					Status = status
			};
		}

		private static bool HasActiveSession(string userSid)
		{
			return ActiveSessionResolver(userSid);
		}

		/// <summary>
		/// Id, display name and icon are left out, so two entries that differ only in those count
		/// as the same application. For example, SID "s-1-5-21", path "c:/apps/x.exe" and no
		/// arguments or working directory give "S-1-5-21|C:\APPS\X.EXE||". A null app gives empty
		/// parts.
		/// </summary>
		private static string BuildSubmissionKey(string userSid, Application app)
		{
			const string separator = "|";
			var parts = new[]
			{
					NormalizeValue(userSid),
					NormalizePath(app?.LaunchPath),
					NormalizeValue(app?.LaunchParams),
					NormalizePath(app?.WorkingDirectory)
			};

			return string.Join(separator, parts);
		}

		/// <summary>
		/// Null or whitespace becomes empty. GetFullPath resolves relative paths against the
		/// process's current directory; a path it rejects keeps its trimmed, backslash form.
		/// </summary>
		private static string NormalizePath(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			var normalized = value.Trim().Replace('/', '\\');

			try
			{
				normalized = Path.GetFullPath(normalized);
			}
			catch (Exception)
			{
				// Keep the original normalized path when it cannot be resolved to a full path.
			}

			return normalized.ToUpperInvariant();
		}

		private static string NormalizeValue(string value)
		{
			return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
		}

		/// <summary>
		/// Keeps only active sessions whose ids are neither 0 nor above 6553. Returns true when any
		/// of them belongs to the given SID, compared case-insensitively.
		/// </summary>
		private static bool ResolveActiveSession(string userSid)
		{
			Logger.Debug("Determining if there are any active sessions on the system because Appstream does not support machine-level assignments.");
			var sessionList = SessionUtil.ListSessions();
			sessionList.RemoveAll(s => s.State != SessionUtil.WTS_CONNECTSTATE_CLASS.WTSActive);
			sessionList.RemoveAll(s => s.SessionId == 0 || s.SessionId > 6553);
			var resultString = Newtonsoft.Json.JsonConvert.SerializeObject(sessionList);
			Logger.Debug($"Final session list after trimming: {resultString}");
			return sessionList.Any(
					sess => SessionUtil.GetUserSid((uint) sess.SessionId).Equals(userSid, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Clears all tracked state and restores the default resolver in ActiveSessionResolver.
		/// </summary>
		internal static void ResetForTests()
		{
			SubmissionStates.Clear();
			ActiveSessionResolver = ResolveActiveSession;
		}

		/// <summary>
		/// Settable, so the session decision can be supplied without querying the system;
		/// HasActiveSession always goes through this property.
		/// </summary>
		internal static Func<string, bool> ActiveSessionResolver { get; set; } = ResolveActiveSession;

		/// <summary>
		/// Never modified after creation; every status change replaces the whole object, which the
		/// TryUpdate compare-and-swap calls depend on.
		/// </summary>
		private sealed class AppstreamSubmissionState
		{
			public string UserSid { get; init; }

			public Application Application { get; init; }

			public AppstreamSubmissionStatus Status { get; init; }
		}

		/// <summary>
		/// Pending means queued without being sent, InFlight means an add is being attempted, and
		/// Submitted means the client reported success.
		/// </summary>
		private enum AppstreamSubmissionStatus
		{
			Pending,
			InFlight,
			Submitted
		}

		/// <summary>
		/// Checked against the end of the shortcut's target in HandleAppstream; targets with any
		/// other extension are never sent.
		/// </summary>
		private static List<String> _allowedExtensions = new()
		{
			".cmd",
			".exe",
			".bat",
			".ps1",
			".vbs",
			".msc"
		};
	}
}
