/*
 * Sets a Windows service's start mode through WMI. The constructor reads the service name and the
 * target mode. Execute checks the optional condition, maps the mode to its Win32_Service string
 * and invokes ChangeStartMode. A nonzero WMI return value is turned into an exception, so it is
 * logged as FAILURE like any other error.
 */
using System;
using System.Management;
using System.Xml;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    public class ServiceActionStep : ActionStep
    {
        public enum ServiceStartMode { Auto, Disabled, Manual }

        protected string ServiceName { get; }
        protected ServiceStartMode StartMode { get; }

        /// <summary>
        /// Start mode text is case-insensitive, and missing or unknown text leaves StartMode at
        /// Auto, its 0 value; a missing params or serviceName element is caught and logged, with
        /// ServiceName left null.
        /// </summary>
        public ServiceActionStep(XmlElement node, ILogManager logger) : base(node, logger)
        {
            ActionType = StepActionType.Service;
            try
            {
                var paramsNode = node.SelectSingleNode("action").SelectSingleNode("params");

                ServiceName = paramsNode.SelectSingleNode("serviceName").InnerText;

                switch (paramsNode.SelectSingleNode("startMode").InnerText.ToUpper())
                {
                    case "DISABLED":
                        StartMode = ServiceStartMode.Disabled;
                        break;
                    case "MANUAL":
                        StartMode = ServiceStartMode.Manual;
                        break;
                    case "AUTO":
                        StartMode = ServiceStartMode.Auto;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Creating {ActionType} action ({Name}) failed due to an error: {ex.Message}");
            }
        }

        public override void Execute(int timeout)
        {
            if (Condition != null && !Condition.AllowExecution())
            {
                Logger.WriteInfo($"SKIPPED\tCannot execute {ActionType} action: {Name}; Blocked by the defined condition.");
                return;
            }

            Logger.WriteInfo($"Execute {ActionType} action: {Name}");

            try
            {
                ChangeServiceStartMode(ServiceName, StartMode);
                // A nonzero ReturnValue from ChangeStartMode throws and is logged as FAILURE below.
                Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
            }
            catch (Exception ex)
            {
                Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the StartMode of the first service whose Name matches, or an empty string when
        /// none does; the name is escaped before it is placed in the WQL literal.
        /// </summary>
        public string GetStartupType(string serviceName)
        {
            var query = "Select StartMode from Win32_Service where Name=\'" + EscapeWqlValue(serviceName) + "\'";
            var searcher = new ManagementObjectSearcher(query);
            foreach (var mo in searcher.Get())
            {
                return mo["StartMode"].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Binds a ManagementObject to the service by its Name key under root\cimv2 on the given
        /// host, fills the ChangeStartMode input parameters and invokes the method; startMode takes
        /// the Win32_Service strings such as Automatic, Manual or Disabled.
        /// </summary>
        public void ChangeServiceStartMode(string serviceName, string startMode, string hostname = "localhost")
        {
            var strPath = "\\\\" + hostname + "\\root\\cimv2";

            using (var mo = new ManagementObject(strPath, $"Win32_Service.Name='{EscapeWqlValue(serviceName)}'", null))
            {
                var mp = mo.GetMethodParameters("ChangeStartMode");
                mp["StartMode"] = startMode;

                var ret = mo.InvokeMethod("ChangeStartMode", mp, null);
                // ReturnValue 0 means success in Win32_Service; any other code throws.
                Logger.WriteDebug(ret != null ? $"Service Action return value: {ret["ReturnValue"]}" : "Service Action return value: unknown");
                // A null output object passes without an exception.
                if (ret != null && Convert.ToUInt32(ret["ReturnValue"]) != 0)
                    throw new InvalidOperationException($"ChangeStartMode returned {ret["ReturnValue"]}");
            }
        }

        /// <summary>
        /// Maps the enum to WMI strings: Auto becomes Automatic, and Manual or any other value
        /// becomes Manual.
        /// </summary>
        private void ChangeServiceStartMode(string serviceName, ServiceStartMode startMode, string hostname = "localhost")
        {
            string mode;
            switch (startMode)
            {
                case ServiceStartMode.Disabled: mode = "Disabled"; break;
                case ServiceStartMode.Auto: mode = "Automatic"; break;
                case ServiceStartMode.Manual:
                default: mode = "Manual"; break;
            }
            ChangeServiceStartMode(serviceName, mode, hostname);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, because in the other order the
        /// backslash added before a quote would itself be doubled; e.g. a'b becomes a\'b and C:\x
        /// becomes C:\\x. A null name stays null and appears as an empty literal in the query
        /// strings built from it.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
