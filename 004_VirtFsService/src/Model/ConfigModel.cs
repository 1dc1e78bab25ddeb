/*
 * Holds service-wide mode switches: user data handling starts enabled, and PassiveMode can be set
 * only from inside this assembly.
 */
namespace VirtFsService.Model
{
	public class ConfigModel
	{
        public bool	AppstreamMode { get; set; }
		public string RedirectPath { get; set; }
		public bool	CaptureMode { get; set; }
		public bool	PassiveMode { get; internal set; }
		public bool	IsTerminalServer { get; set; }
		public bool HandleUserData { get; set; } = true;
		public bool EnableDynamicPriorityManagement { get; set; }
        public bool AdvancedStreamContextHandling { get; set; }
    }
}
