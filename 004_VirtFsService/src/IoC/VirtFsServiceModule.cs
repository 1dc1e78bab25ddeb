/*
 * Builds the Ninject bindings for the full service. It first reads exclusion, inclusion and path
 * lists from application settings, turning each missing collection into an empty list, and loads a
 * merged-registry key map from a custom configuration section. It also sets a process environment
 * variable that carries the registry log level. It then registers singletons for configuration,
 * disk shadow, bundles, users, process monitoring, volumes, the AppStream client and the virtual
 * file-system and registry managers. The prepared lists are injected into the two managers as
 * property values by name.
 */
using AppStream;
using log4net;
using Ninject.Modules;
using Ninject.Parameters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VirtFsService.Api;
using VirtFsService.Appstream;
using VirtFsService.Bundle;
using VirtFsService.Common.Win32;
using VirtFsService.Configuration;
using VirtFsService.CapSupport;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Notification;
using VirtFsService.Notification.PriorityManagement;
using VirtFsService.Properties;
using VirtFsService.Util;
using VirtFsService.Volume;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;
using VirtFsService.Common.Util;

namespace VirtFsService.IoC
{
    /// <summary>
    /// All settings are read once, inside Load, and copied into new lists or models, so later
    /// changes to the settings do not reach values that are already bound.
    /// </summary>
    public class VirtFsServiceModule : NinjectModule
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override void Load()
        {
            var registryExclusions = Settings.Default.IgnoredRegPaths;
            var processExclusions = Settings.Default.IgnoredProcesses;
            var startedServices = Settings.Default.StartedServices;
            
            var fsExclusions = Settings.Default.FsMicroIsolationExcludedPaths;
            var regCreateExclusions = Settings.Default.IgnoredRegCreatePaths;
            // Each settings collection is copied into a List<string> through Cast, and a null
            // setting yields an empty list, so every collection injected below is non-null.
            var ignoredRegCreatePaths = (regCreateExclusions == null ? new List<string>() : regCreateExclusions.Cast<string>().ToList());
            var regExclusions = Settings.Default.RegMicroIsolationExcludedPaths;
            var ignoredRegPaths = (registryExclusions == null ? new List<string>() : registryExclusions.Cast<string>().ToList());
            var ignoredProcesses = (processExclusions == null ? new List<string>() : processExclusions.Cast<string>().ToList());
            // ignoredFsPaths holds the FsMicroIsolationExcludedPaths setting and is injected as
            // FsIsolationExcludes, while the IgnoredFsPaths setting goes into ignoredFsPathsList.
            var ignoredFsPaths = (fsExclusions == null ? new List<string>() : fsExclusions.Cast<string>().ToList());
            var regIsolationExcludes = (regExclusions == null ? new List<string>() : regExclusions.Cast<string>().ToList());
            var startedServicesList = (startedServices == null ? new List<string>() : startedServices.Cast<string>().ToList());
            var includedProcesses = (Settings.Default.IncludedProcesses == null ? new List<string>() : Settings.Default.IncludedProcesses.Cast<string>().ToList());

            var ignoredFsPathsList = (Settings.Default.IgnoredFsPaths == null ? new List<string>() : Settings.Default.IgnoredFsPaths.Cast<string>().ToList());
            var differentialPaths = (Settings.Default.DifferentialPaths == null ? new List<string>() : Settings.Default.DifferentialPaths.Cast<string>().ToList());

            var passthroughRegRules = (Settings.Default.PassthroughRegRules == null ? new List<string>() : Settings.Default.PassthroughRegRules.Cast<string>().ToList());
            var ignoredPlaybackRegValues = Settings.Default.IgnoredPlaybackRegValues == null ? new List<string>(): Settings.Default.IgnoredPlaybackRegValues.Cast<string>().ToList();
            var ignoredPlaybackRegKeys = Settings.Default.IgnoredPlaybackRegKeys == null ? new List<string>() : Settings.Default.IgnoredPlaybackRegKeys.Cast<string>().ToList();
            var diffDirList = new List<string>();
            if (Settings.Default.IgnoredDifferentialDirs != null)
            {
                foreach (var clientStatePath in Settings.Default.IgnoredDifferentialDirs)
                {
                    // convert paths to list version with extra backslashes
                    diffDirList.Add(StringUtil.CleanTrailingSpecAndSlash(clientStatePath).Replace("\\", "\\\\"));
                }
            }

            var userMoveHandlingPaths = Settings.Default.UserMoveHandlingPaths == null ? new List<string>() : Settings.Default.UserMoveHandlingPaths.Cast<string>().ToList();

            // If reading the section below fails, this stays an empty dictionary, so the registry
            // manager still receives a non-null map.
            var mergedRegKeys = new Dictionary<string, string>();
            try
            {
                // GetSection returns null when the section is absent, and the as-cast gives null
                // for a non-Hashtable result; in either case Cast throws and control lands in the
                // catch. Keys compare ordinally, ignoring case, so two keys that differ only in
                // case make ToDictionary throw, and the map stays empty.
                mergedRegKeys = (System.Configuration.ConfigurationManager.GetSection("MergedRegistryPaths/KeyList") as Hashtable)
                    .Cast<DictionaryEntry>()
                    .ToDictionary(
                        n => n.Key.ToString(),
                        n => n.Value.ToString(),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch(Exception e)
            {
                // The failure is only logged and loading continues, which leaves the service with
                // no merged registry keys.
                Logger.Error("Failed to read merged registry key list from configuration file. "
                + $"Please ensure your configuration is up to date. Error: {e.Message}");
            }
            
            var regLogLevel = "INFORMATIONAL";

            if(Logger.IsDebugEnabled)
            {
                regLogLevel = "DEBUG";
            }
            
            // for log4net we can switch the level live by setting BRISATEC_REG_LOG_LEVEL
            Logger.Debug("Setting log level for reg: " + regLogLevel);
            // This sets the variable for the current process only. The value is fixed at load
            // time: DEBUG when this class's logger has debug enabled, INFORMATIONAL otherwise.
            Environment.SetEnvironmentVariable("BRISATEC_REG_LOG_LEVEL", regLogLevel);

            var isTerminalServer = IocHelper.HasTerminalServerFeature();
            Logger.Debug($"Is terminal server: {isTerminalServer}.");

            var enableDynamicPriorityManagement = Properties.Settings.Default.EnableDynamicPriorityManagement;
            // This is the same rule as in TrackerModeModule, but nothing is logged when the flag
            // is forced off.
            if (isTerminalServer && !Properties.Settings.Default.EnableDynamicPriorityManagementRds)
            {
                enableDynamicPriorityManagement = false;
            }

            var configModel = new ConfigModel
            {
                AppstreamMode = Properties.Settings.Default.AppstreamMode,
                HandleUserData = Properties.Settings.Default.HandleUserData,
                EnableDynamicPriorityManagement = enableDynamicPriorityManagement
            };

            // Both arguments are matched by name to ConfigurationManager's constructor parameters,
            // as in TrackerModeModule.
            Bind<IConfigurationManager>()
                .To<ConfigurationManager>()
                .InSingletonScope()
                .WithConstructorArgument("configModel", configModel)
                .WithConstructorArgument("isTerminalServer", isTerminalServer);

            Bind<ICapManager>().To<CapManager>().InSingletonScope();

            // Three settings are passed to SentinelDiskShadowManager's constructor by parameter
            // name. AdvancedStreamContextHandling is the same setting that the closing log line
            // reports.
            Bind<IDiskShadowManager>().To<SentinelDiskShadowManager>()
                .InSingletonScope()
                .WithConstructorArgument("advancedStreamContextHandling", Properties.Settings.Default.AdvancedStreamContextHandling)
                .WithConstructorArgument("rateLimitKbps", Properties.Settings.Default.PreCacheRateLimitKbps)
                .WithConstructorArgument("priorityBoost", Properties.Settings.Default.SentinelPriorityBoost);
                
            Bind<IBundleManager>().To<BundleManager>().InSingletonScope();

            Bind<ICurrentUserManager>().To<CurrentUserManager>().InSingletonScope();

            Bind<IProcessMonitorManager>().To<ProcessMonitorManager>().InSingletonScope();

            Bind<IServiceManager>().To<ServiceManager>().InSingletonScope();

            Bind<IVolumeMgr>().To<VolumeMgr>()
                .InSingletonScope();

            Bind<IAppstreamClient>().To<AppstreamClient>().InSingletonScope();
            
            // Ninject sets these values on the named properties when it activates the instance, so
            // each name must match a settable property of VirtualFsManager. The list instances
            // built above are handed to the singleton.
            Bind<IVirtualFsManager>().To<VirtualFsManager>()
            .InSingletonScope()
            .WithPropertyValue("IgnoredFsPaths", ignoredFsPathsList)
            .WithPropertyValue("FsIsolationExcludes", ignoredFsPaths)
            .WithPropertyValue("DifferentialDirectories", differentialPaths)
            .WithPropertyValue("IgnoredDifferentialDirectories", diffDirList)
            .WithPropertyValue("UserMoveHandlingPaths", userMoveHandlingPaths);

            // These work the same way as the file-system properties. MergedRegKeys receives the
            // case-insensitive dictionary, or the empty one if the section could not be read.
            Bind<IVirtualRegManager>()
                .To<VirtualRegManager>()
                .InSingletonScope()
                .WithPropertyValue("IgnoredRegPaths", ignoredRegPaths)
                .WithPropertyValue("IgnoredRegCreatePaths", ignoredRegCreatePaths)
                .WithPropertyValue("IgnoredProcesses", ignoredProcesses)
                .WithPropertyValue("IncludedProcesses", includedProcesses)
                .WithPropertyValue("StartedServices", startedServicesList)
                .WithPropertyValue("MergedRegKeys", mergedRegKeys)
                .WithPropertyValue("RegIsolationExcludes", regIsolationExcludes)
                .WithPropertyValue("RegPassThroughRules", passthroughRegRules)
                .WithPropertyValue("IgnoredPlaybackRegValues", ignoredPlaybackRegValues)
                .WithPropertyValue("IgnoredPlaybackRegKeys", ignoredPlaybackRegKeys);

            Bind<IRegistryCaptureManager>().To<RegistryCaptureManager>().InSingletonScope();
 
            Logger.Info($"HandleUserData value: {Settings.Default.HandleUserData}.");

            if (Settings.Default.AppstreamMode)
            {
                Logger.Info("Product is operating in AppStream mode.");
            }

            // The message states that PrepareFilesOnlyOnOpen and SkipPreparingFilesWithNoRules
            // both follow this one setting. Within this method, the setting otherwise only feeds
            // the disk shadow manager's constructor argument.
            var advancedStreamContextHandling = Settings.Default.AdvancedStreamContextHandling;

            Logger.Info($"Advanced stream context handling is {(advancedStreamContextHandling ? "enabled" : "disabled")}. " +
                $"PrepareFilesOnlyOnOpen={advancedStreamContextHandling}, SkipPreparingFilesWithNoRules={advancedStreamContextHandling}.");
        }
    }
}
