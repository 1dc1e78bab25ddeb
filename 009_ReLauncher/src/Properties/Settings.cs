using System.Collections.Specialized;
using System.Configuration;

namespace ReLauncher.Properties
{
    /// <summary>
    /// The program's settings; the values stand in ReLauncher.exe.config (App.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>msiexec.exe</string>\r\n</ArrayOfString>")]
        public StringCollection HookProcess => (StringCollection)this[nameof(HookProcess)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>setup.exe</string>\r\n</ArrayOfString>")]
        public StringCollection ReTargetProcesses => (StringCollection)this[nameof(ReTargetProcesses)];
    }
}
