namespace VirtFsService.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.6.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:9072")]
        public string SiteUrl {
            get {
                return ((string)(this["SiteUrl"]));
            }
            set {
                this["SiteUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Pure {
            get {
                return ((bool)(this["Pure"]));
            }
            set {
                this["Pure"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection IncludedProcesses {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IncludedProcesses"]));
            }
            set {
                this["IncludedProcesses"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PersistUserSettings {
            get {
                return ((bool)(this["PersistUserSettings"]));
            }
            set {
                this["PersistUserSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool MultiUserSettings {
            get {
                return ((bool)(this["MultiUserSettings"]));
            }
            set {
                this["MultiUserSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3000")]
        public int RefreshWaitIntervalMs {
            get {
                return ((int)(this["RefreshWaitIntervalMs"]));
            }
            set {
                this["RefreshWaitIntervalMs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("c:\\DiskShadowData")]
        public string DiskShadowCachePath {
            get {
                return ((string)(this["DiskShadowCachePath"]));
            }
            set {
                this["DiskShadowCachePath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1048576")]
        public int DiskShadowBlockSizeBytes {
            get {
                return ((int)(this["DiskShadowBlockSizeBytes"]));
            }
            set {
                this["DiskShadowBlockSizeBytes"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AppstreamMode {
            get {
                return ((bool)(this["AppstreamMode"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int AppstreamSubmitDelayMs {
            get {
                return ((int)(this["AppstreamSubmitDelayMs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int AppstreamWaitIntervalBaseMs {
            get {
                return ((int)(this["AppstreamWaitIntervalBaseMs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int AppstreamRetryCount {
            get {
                return ((int)(this["AppstreamRetryCount"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public int DiskShadowCacheExpirationDays {
            get {
                return ((int)(this["DiskShadowCacheExpirationDays"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DisksPerSentinel {
            get {
                return ((int)(this["DisksPerSentinel"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableMsiTracking {
            get {
                return ((bool)(this["EnableMsiTracking"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool OneDriveHandlerEnabled {
            get {
                return ((bool)(this["OneDriveHandlerEnabled"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HandleUserData {
            get {
                return ((bool)(this["HandleUserData"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ProU_UserData")]
        public string UserDataDirectory {
            get {
                return ((string)(this["UserDataDirectory"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HandleBrowserData {
            get {
                return ((bool)(this["HandleBrowserData"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\" />")]
        public global::System.Collections.Specialized.StringCollection DifferentialPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["DifferentialPaths"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>msiexec.exe</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection MonitoredProcesses {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MonitoredProcesses"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>\\REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion" +
            "\\Installer\\UserData\\S-1-5-18\\Components</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredRegCreatePaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredRegCreatePaths"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool MiniFilterMode {
            get {
                return ((bool)(this["MiniFilterMode"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>\\REGISTRY\\MACHINE\\SYSTEM\\ControlSet00?\\Services\\W32Time</st" +
            "ring>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection PassthroughRegRules {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["PassthroughRegRules"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>osppsvc</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection StartedServices {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["StartedServices"]));
            }
            set {
                this["StartedServices"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>\\registry\\machine\\software\\microsoft\\officesoftwareprotectio" +
            "nplatform</string>\r\n  <string>\\registry\\machine\\software\\microsoft\\officesof" +
            "twareprotectionplatform\\data</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection SecuredRegKeys {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SecuredRegKeys"]));
            }
            set {
                this["SecuredRegKeys"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>c:\\windows\\winsxs</string>\r\n  <string>C:\\Users\\Public\\Desktop" +
            "</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection FsMicroIsolationExcludedPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["FsMicroIsolationExcludedPaths"]));
            }
            set {
                this["FsMicroIsolationExcludedPaths"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\" />")]
        public global::System.Collections.Specialized.StringCollection CloakRoots {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["CloakRoots"]));
            }
            set {
                this["CloakRoots"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\" />")]
        public global::System.Collections.Specialized.StringCollection IgnoredProcesses {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredProcesses"]));
            }
            set {
                this["IgnoredProcesses"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>\\registry\\machine\\SYSTEM\\ControlSet001\\Control\\Session Man" +
            "ager\\Environment\\Path</string>\r\n  <string>\\registry\\machine\\SOFTWARE\\Microso" +
            "ft\\Office\\ClickToRun\\Configuration\\ProductReleaseIds</string>\r\n</ArrayOfStrin" +
            "g>")]
        public global::System.Collections.Specialized.StringCollection RegMicroIsolationExcludedPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["RegMicroIsolationExcludedPaths"]));
            }
            set {
                this["RegMicroIsolationExcludedPaths"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>\\AppData\\Local\\TileDataLayer\\Database\\*</string>\r\n  <string" +
            ">\\AppData\\Local\\Microsoft\\Windows\\WebCache\\*</string>\r\n  <string>\\AppData\\" +
            "Local\\Microsoft\\Windows\\SettingSync\\metastore\\*</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection UserMoveHandlingPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["UserMoveHandlingPaths"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>c:\\users\\.*\\appdata\\local\\Application Data</string>\r\n  <stri" +
            "ng>c:\\users\\.*\\appdata\\local\\History</string>\r\n  <string>c:\\users\\.*\\appdata" +
            "\\local\\Temp</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\Comms</string>\r\n " +
            " <string>c:\\users\\.*\\appdata\\local\\Connecteddevicesplatform</string>\r\n  <strin" +
            "g>c:\\users\\.*\\appdata\\local\\CrashDumps</string>\r\n  <string>c:\\users\\.*\\appdata" +
            "\\local\\D3DSCAche</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\Diagnostics</s" +
            "tring>\r\n  <string>c:\\users\\.*\\appdata\\local\\Docker</string>\r\n  <string>c:\\use" +
            "rs\\.*\\appdata\\local\\GroupPolicy</string>\r\n  <string>c:\\users\\.*\\appdata\\local" +
            "\\Microsoft</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\MicrosoftEdge</string" +
            ">\r\n  <string>c:\\users\\.*\\appdata\\local\\Microsoft_Corporation</string>\r\n  <stri" +
            "ng>c:\\users\\.*\\appdata\\local\\Notepad</string>\r\n  <string>c:\\users\\.*\\appdata\\" +
            "local\\OneDrive</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\PackageAware</str" +
            "ing>\r\n  <string>c:\\users\\.*\\appdata\\local\\PackageManagement</string>\r\n  <strin" +
            "g>c:\\users\\.*\\appdata\\local\\Packages</string>\r\n  <string>c:\\users\\.*\\appdata\\l" +
            "ocal\\pcoip_client</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\PeerDistRepub</" +
            "string>\r\n  <string>c:\\users\\.*\\appdata\\local\\PlaceHolderTileLogoFolder</string>" +
            "\r\n  <string>c:\\users\\.*\\appdata\\local\\Programs</string>\r\n  <string>c:\\users\\.*" +
            "\\appdata\\local\\Publishers</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\Speec" +
            "h</string>\r\n  <string>c:\\users\\.*\\appdata\\local\\VirtualStore</string>\r\n  <strin" +
            "g>c:\\users\\.*\\appdata\\roaming\\Microsoft</string>\r\n  <string>c:\\users\\.*\\appdata" +
            "\\roaming\\Identities</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredDifferentialDirs {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredDifferentialDirs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>HKLM\\Software\\Microsoft\\Windows NT\\CurrentVersion\\ProductName" +
            "</string>\r\n  <string>HKLM\\SYSTEM\\ControlSet001\\Control\\Session Manager\\Pending" +
            "FileRenameOperations</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredPlaybackRegValues {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredPlaybackRegValues"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public string DisableMountBundleCheckImpersonation {
            get {
                return ((string)(this["DisableMountBundleCheckImpersonation"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public ulong PreCacheRateLimitKbps {
            get {
                return ((ulong)(this["PreCacheRateLimitKbps"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool RecordFlexappData {
            get {
                return ((bool)(this["RecordFlexappData"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint SentinelPriorityBoost {
            get {
                return ((uint)(this["SentinelPriorityBoost"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint PriorityBoost {
            get {
                return ((uint)(this["PriorityBoost"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint MaxSimultaneousPlaybacks {
            get {
                return ((uint)(this["MaxSimultaneousPlaybacks"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableDynamicPriorityManagement {
            get {
                return ((bool)(this["EnableDynamicPriorityManagement"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>brave.exe</string>\r\n  <string>firefox.exe</string>\r\n  <string>c" +
            "hrome.exe</string>\r\n  <string>opera.exe</string>\r\n  <string>msedge.exe</string>\r" +
            "\n  <string>safari.exe</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredDynamicPriorityProcesses {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredDynamicPriorityProcesses"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int DynamicPriorityCpuThreshold {
            get {
                return ((int)(this["DynamicPriorityCpuThreshold"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int DynamicPriorityUtilizationHoldTimeSeconds {
            get {
                return ((int)(this["DynamicPriorityUtilizationHoldTimeSeconds"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableDynamicPriorityManagementRds {
            get {
                return ((bool)(this["EnableDynamicPriorityManagementRds"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%programdata%\\Renvetor\\Flexapp\\CrashDumps")]
        public string CrashDumpDirectory {
            get {
                return ((string)(this["CrashDumpDirectory"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool InstallLegacyDriver {
            get {
                return ((bool)(this["InstallLegacyDriver"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AllowFaOneOutOfBandLaunch {
            get {
                return ((bool)(this["AllowFaOneOutOfBandLaunch"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>HKLM\\COMPONENTS</string>\r\n  <string>HKLM\\SECURITY</string>\r\n" +
            "  <string>HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer</string>\r\n  <" +
            "string>HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppModel</string>\r\n  <st" +
            "ring>HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppX</string>\r\n  <string>HK" +
            "LM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppReadiness</string>\r\n  <string>HK" +
            "U\\.DEFAULT\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer</string>\r\n</Array" +
            "OfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredPlaybackRegKeys {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredPlaybackRegKeys"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ProcessShortPaths {
            get {
                return ((bool)(this["ProcessShortPaths"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>Accountstate</string>
  <string>Action Center</string>
  <string>Appcompatflags</string>
  <string>Audiocompressionmanager</string>
  <string>Bagmru</string>
  <string>Bags</string>
  <string>Bcd00000000</string>
  <string>Bitbucket</string>
  <string>Bitdefender</string>
  <string>Classes.Local Settings</string>
  <string>Classes.Wdmam</string>
  <string>ClipSVC</string>
  <string>Component Based Servicing</string>
  <string>Components.6089e8fe884d1eb4d860104b109ced89</string>
  <string>Components.9d6ee2b1d0bfc1d4092f10f7ff74a179</string>
  <string>Components.D3377a9cc0b5f9b44be21834cf778f18</string>
  <string>Components.Deriveddata</string>
  <string>Connections</string>
  <string>Connectorid</string>
  <string>Control.Cryptography</string>
  <string>Control.Featuremanagement</string>
  <string>Control.Lsa</string>
  <string>Control.MUI</string>
  <string>Control.Nsi</string>
  <string>Control.Productoptions</string>
  <string>Control.SecureBoot</string>
  <string>Control.Terminal Server</string>
  <string>Control.Ubpm</string>
  <string>Controlset001.Policies</string>
  <string>Crowdstrike</string>
  <string>Ctf.Tip</string>
  <string>CurrentVersion.AppModel</string>
  <string>CurrentVersion.AppReadiness</string>
  <string>CurrentVersion.Applets</string>
  <string>CurrentVersion.Appx</string>
  <string>Currentversion.Authentication</string>
  <string>Currentversion.Bits</string>
  <string>Currentversion.Census</string>
  <string>Currentversion.Cloudstore</string>
  <string>Currentversion.Devicesetup</string>
  <string>Currentversion.Eas</string>
  <string>Currentversion.Fcon</string>
  <string>Currentversion.Gamedvr</string>
  <string>Currentversion.Group Policy</string>
  <string>Currentversion.Hostactivitymanager</string>
  <string>Currentversion.Immersiveshell</string>
  <string>Currentversion.Internet Settings</string>
  <string>Currentversion.Policies</string>
  <string>Currentversion.Profilelist</string>
  <string>Currentversion.Pushnotifications</string>
  <string>Currentversion.Search</string>
  <string>Currentversion.Secedit</string>
  <string>Currentversion.Secureboot</string>
  <string>Currentversion.Security And Maintenance</string>
  <string>Currentversion.Spp</string>
  <string>Currentversion.Storagesense</string>
  <string>Currentversion.Superfetch</string>
  <string>Currentversion.Systemrestore</string>
  <string>Currentversion.Themes</string>
  <string>Currentversion.Tiledatamodel</string>
  <string>Currentversion.Time Zones</string>
  <string>Currentversion.Update</string>
  <string>Currentversion.Winlogon</string>
  <string>Currentversion.Wosc</string>
  <string>Deliveryoptimization</string>
  <string>Deviceclasses</string>
  <string>Devicecontainers</string>
  <string>Devicemap.Keyboardclass</string>
  <string>Devicemap.Pointerclass</string>
  <string>Diagnostics</string>
  <string>Drivers.Driverdatabase</string>
  <string>Ec2config</string>
  <string>Edgeupdate</string>
  <string>Enableddenygp</string>
  <string>Enterprisecertificates</string>
  <string>Enum.Display</string>
  <string>Enum.ROOT</string>
  <string>Enum.Swd</string>
  <string>Enum.Terminput_Bus</string>
  <string>Explorer.Accent</string>
  <string>Explorer.Cd Burning</string>
  <string>Explorer.Sessioninfo</string>
  <string>Explorer.Shutdown</string>
  <string>Explorer.Streams</string>
  <string>Explorer.Stuckrects3</string>
  <string>Filerenameoperations</string>
  <string>Fslogix</string>
  <string>HKLM\\Security</string>
  <string>Identitycrl</string>
  <string>Identitystore</string>
  <string>Input.TypingInsights</string>
  <string>Intunemanagementextension</string>
  <string>Joystick</string>
  <string>Kaspersky</string>
  <string>Lanmanserver</string>
  <string>Lanmanworkstation</string>
  <string>Mcafee</string>
  <string>Mediaresources</string>
  <string>Microsoft Antimalware</string>
  <string>Microsoft.Amsi</string>
  <string>Microsoft.Authcookies</string>
  <string>Microsoft.Cryptography</string>
  <string>Microsoft.Dfrg</string>
  <string>Microsoft.Diagnosticlogcsp</string>
  <string>Microsoft.Fusion</string>
  <string>Microsoft.Guestagent</string>
  <string>Microsoft.Mdm</string>
  <string>Microsoft.Memorydiagnostic</string>
  <string>Microsoft.Mmc</string>
  <string>Microsoft.Mpsigstub</string>
  <string>Microsoft.Provisioning</string>
  <string>Microsoft.Radar</string>
  <string>Microsoft.Reliability Analysis</string>
  <string>Microsoft.Remediation</string>
  <string>Microsoft.Security Center</string>
  <string>Microsoft.Securitymanager</string>
  <string>Microsoft.Servermanager</string>
  <string>Microsoft.TIP</string>
  <string>Microsoft.Tip</string>
  <string>Microsoft.Wbem</string>
  <string>Microsoft.Windows Security Health</string>
  <string>Microsoft.Windowsupdate</string>
  <string>Mmdevices</string>
  <string>Msvhdhba</string>
  <string>Muicache</string>
  <string>Netlogon</string>
  <string>Networklist</string>
  <string>Ngenservice</string>
  <string>Omnissa</string>
  <string>Persistedsystemstate</string>
  <string>Policies.Microsoft</string>
  <string>Policies.Servicing</string>
  <string>Printenum</string>
  <string>Prod_Virtual_Disk</string>
  <string>Profileservice.References</string>
  <string>Rdinfraagent</string>
  <string>Rdmonitoringagent</string>
  <string>Rdpdd</string>
  <string>Runmru</string>
  <string>Sam.Sam</string>
  <string>Sentinel Labs</string>
  <string>Services.Bam</string>
  <string>Services.Bfe</string>
  <string>Services.Bits</string>
  <string>Services.Clipsvc</string>
  <string>Services.Deviceassociationservice</string>
  <string>Services.Dnscache</string>
  <string>Services.Dsmsvc</string>
  <string>Services.Eventlog</string>
  <string>Services.Fhsvc</string>
  <string>Services.Indirectkmd</string>
  <string>Services.Kbdclass</string>
  <string>Services.Licensemanager</string>
  <string>Services.Monitor</string>
  <string>Services.Mouclass</string>
  <string>Services.Mpssvc</string>
  <string>Services.Ncbservice</string>
  <string>Services.Ndisuio</string>
  <string>Services.Rdyboost</string>
  <string>Services.Securityhealthservice</string>
  <string>Services.Sharedaccess</string>
  <string>Services.Smsrouter</string>
  <string>Services.tap0901</string>
  <string>Services.Tcpip</string>
  <string>Services.Terminpt</string>
  <string>Services.Trustedinstaller</string>
  <string>Services.Vss</string>
  <string>Services.Wdboot</string>
  <string>Services.Wdfilter</string>
  <string>Services.Wdnisdrv</string>
  <string>Services.Wdnissvc</string>
  <string>Services.Windefend</string>
  <string>Services.wintun</string>
  <string>Services.Wmiaprpl</string>
  <string>Services.Wscsvc</string>
  <string>Services.Wsearch</string>
  <string>Services.Wudfrd</string>
  <string>Servicingstackversions</string>
  <string>Slideshow</string>
  <string>Software.ESET</string>
  <string>SoftwareProtectionPlatform</string>
  <string>Sophos</string>
  <string>Sqmclient</string>
  <string>Startpage</string>
  <string>Storage.Volume</string>
  <string>Symantec</string>
  <string>System.Setup</string>
  <string>System.Waas</string>
  <string>System.Wpa</string>
  <string>Systemcertificates</string>
  <string>Systemprotecteduserdata</string>
  <string>Taskband</string>
  <string>Taskcache</string>
  <string>Tcpip</string>
  <string>Terminal Server.Video</string>
  <string>Trendmicro</string>
  <string>TrustedInstaller</string>
  <string>UFH.ARP</string>
  <string>User.Powerschemes</string>
  <string>Userassist</string>
  <string>Virtual Machine.Auto</string>
  <string>Evteto Vdm</string>
  <string>Volumesnapshot</string>
  <string>W32time</string>
  <string>Windows Advanced Threat Protection</string>
  <string>Windows Defender</string>
  <string>Windows Error Reporting</string>
  <string>Windows Search</string>
  <string>Windows.Dwm</string>
  <string>Windowsselfhost</string>
  <string>Windowsupdate</string>
  <string>Winlogon.Gpextensions</string>
  <string>Winsock2</string>
  <string>Wmi.Autologger</string>
  <string>Wmi.Security</string>
  <string>Zonemap</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredRegPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredRegPaths"]));
            }
            set {
                this["IgnoredRegPaths"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>%APPDATA%\\FlexApp_Sandbox,C:\\Users\\WDAGUtilityAccount\\AppData" +
            "\\Roaming</string>\r\n  <string>%ONEDRIVECOMMERCIAL%,C:\\Users\\WDAGUtilityAccount\\O" +
            "neDrive - Renvetor</string>\r\n  <string>%USERPROFILE%\\Documents,C:\\Users\\WDA" +
            "GUtilityAccount\\Documents</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection MappedDirectories {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["MappedDirectories"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DisableRecycleBinOnVolumes {
            get {
                return ((bool)(this["DisableRecycleBinOnVolumes"]));
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http:" +
            "//www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instan" +
            "ce\">\r\n  <string>C:\\$Recycle.Bin\\*.*</string>\r\n  <string>C:\\*.Log</string>\r\n  " +
            "<string>C:\\Config.Msi\\*.*</string>\r\n  <string>C:\\OBDETIA\\*.*</string>\r\n  <string>C" +
            ":\\FPC\\*.*</string>\r\n  <string>C:\\Msocache\\*.*</string>\r\n  <string>C:\\Program " +
            "Files (X86)\\Microsoft\\Edgeupdate\\*.*</string>\r\n  <string>C:\\Program Files (X86)" +
            "\\Microsoft\\Temp\\*.*</string>\r\n  <string>C:\\Program Files\\Renvetor\\*.*</strin" +
            "g>\r\n  <string>C:\\Program Files\\Microsoft Office\\Updates\\Download\\*.*</string>\r\n" +
            "  <string>C:\\Program Files\\Microsoft Update Health Tools\\*.*</string>\r\n  <string>" +
            "C:\\Program Files\\ruxim\\*.*</string>\r\n  <string>C:\\Programdata\\Microsoft\\Crypto\\" +
            "Rsa\\Machinekeys\\*.*</string>\r\n  <string>C:\\Programdata\\Microsoft\\Diagnosis\\*.*</" +
            "string>\r\n  <string>C:\\Programdata\\Microsoft\\Event Viewer\\*.*</string>\r\n  <string" +
            ">C:\\Programdata\\Microsoft\\Network\\Downloader\\*.*</string>\r\n  <string>C:\\Progra" +
            "mdata\\Regid.1991-06.Com.Microsoft\\*.*</string>\r\n  <string>C:\\Programdata\\Teradic" +
            "i\\*.*</string>\r\n  <string>C:\\Programdata\\Usoshared\\Logs\\System\\*.*</string>\r\n  " +
            "<string>C:\\Programdata\\Usoshared\\Logs\\User\\*.*</string>\r\n  <string>C:\\ProgramDa" +
            "ta\\Microsoft\\Devicemetadatastore\\*.*</string>\r\n  <string>C:\\ProgramData\\Microso" +
            "ft\\Devicemetadatastore\\*\\Package Cache\\*.*</string>\r\n  <string>C:\\ProgramData\\M" +
            "icrosoft\\Diagnosticlogcsp\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Group" +
            " Policy\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Grouppolicy*.*</string" +
            ">\r\n  <string>C:\\ProgramData\\Microsoft\\Netframework\\*.*</string>\r\n  <string>C:\\Pro" +
            "gramData\\Microsoft\\Rac\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Search\\*" +
            ".*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Windows Defender\\*.*</string>\r\n " +
            " <string>C:\\ProgramData\\Microsoft\\Windows Security Health\\*.*</string>\r\n  <string" +
            ">C:\\ProgramData\\Microsoft\\Windows\\Ait\\*.*</string>\r\n  <string>C:\\ProgramData\\Mic" +
            "rosoft\\Windows\\Apprepository\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Wi" +
            "ndows\\Caches\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Windows\\Devicemeta" +
            "datacache\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Windows\\Drm\\*.*</strin" +
            "g>\r\n  <string>C:\\ProgramData\\Microsoft\\Windows\\Sqm\\*.*</string>\r\n  <string>C:\\Pro" +
            "gramData\\Microsoft\\Windows\\Templates\\*.*</string>\r\n  <string>C:\\ProgramData\\Micr" +
            "osoft\\Windows\\Wer\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Windowsfilteri" +
            "ng\\*.*</string>\r\n  <string>C:\\ProgramData\\Microsoft\\Windowssampling\\*.*</string" +
            ">\r\n  <string>C:\\ProgramData\\Nice</string>\r\n  <string>C:\\System Volume Information" +
            "\\*.*</string>\r\n  <string>C:\\Temp\\*.*</string>\r\n  <string>C:\\Windows\\Appreadiness" +
            "\\*.*</string>\r\n  <string>C:\\Windows\\Assembly\\Pub*</string>\r\n  <string>C:\\Window" +
            "s\\Assembly\\Temp*</string>\r\n  <string>C:\\Windows\\Assembly\\Tmp*</string>\r\n  <strin" +
            "g>C:\\Windows\\Cbstemp\\*.*</string>\r\n  <string>C:\\Windows\\Fonts\\*.*</string>\r\n  <" +
            "string>C:\\Windows\\Inf\\*.*</string>\r\n  <string>C:\\Windows\\Installer\\*.*</string>\r" +
            "\n  <string>C:\\Windows\\Logs\\*.*</string>\r\n  <string>C:\\Windows\\Performance\\*.*</st" +
            "ring>\r\n  <string>C:\\Windows\\Prefetch\\*.*</string>\r\n  <string>C:\\Windows\\Rescache\\" +
            "_Merged\\*.*</string>\r\n  <string>C:\\Windows\\Serviceprofiles\\*.*</string>\r\n  <strin" +
            "g>C:\\Windows\\Serviceprofiles\\Localservice\\*.*</string>\r\n  <string>C:\\Windows\\Serv" +
            "icing\\*.*</string>\r\n  <string>C:\\Windows\\Softwaredistribution\\*.*</string>\r\n  <st" +
            "ring>C:\\Windows\\System32\\Catroot</string>\r\n  <string>C:\\Windows\\System32\\Catroot2" +
            "</string>\r\n  <string>C:\\Windows\\System32\\Catroot2\\*.*</string>\r\n  <string>C:\\Win" +
            "dows\\System32\\Catroot\\*.*</string>\r\n  <string>C:\\Windows\\System32\\Config\\*.*</st" +
            "ring>\r\n  <string>C:\\Windows\\System32\\Driverstore\\Temp\\*.*</string>\r\n  <string>C:" +
            "\\Windows\\System32\\Grouppolicy*.*</string>\r\n  <string>C:\\Windows\\System32\\Logfiles" +
            "\\*.*</string>\r\n  <string>C:\\Windows\\System32\\Msdtc\\*.*</string>\r\n  <string>C:\\Wi" +
            "ndows\\System32\\Perftmp.Dat\\*.*</string>\r\n  <string>C:\\Windows\\System32\\Smi\\*.*</" +
            "string>\r\n  <string>C:\\Windows\\System32\\Spool</string>\r\n  <string>C:\\Windows\\Syst" +
            "em32\\Spool\\*.*</string>\r\n  <string>C:\\Windows\\System32\\Tasks</string>\r\n  <string" +
            ">C:\\Windows\\System32\\Tasks\\*.*</string>\r\n  <string>C:\\Windows\\System32\\Wbem\\*.*</" +
            "string>\r\n  <string>C:\\Windows\\System32\\Winevt\\*.*</string>\r\n  <string>C:\\Windows" +
            "\\Systemtemp\\*.*</string>\r\n  <string>C:\\Windows\\Syswow64\\Config\\*.*</string>\r\n  <" +
            "string>C:\\Windows\\Tasks\\*.*</string>\r\n  <string>C:\\Windows\\Temp\\*.*</string>\r\n  " +
            "<string>C:\\Windowsazure\\*.*</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection IgnoredFsPaths {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredFsPaths"]));
            }
            set {
                this["IgnoredFsPaths"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AdvancedStreamContextHandling {
            get {
                return ((bool)(this["AdvancedStreamContextHandling"]));
            }
        }
    }
}
