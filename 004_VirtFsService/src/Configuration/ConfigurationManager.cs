using VirtFsService.Model;

namespace VirtFsService.Configuration
{
    /// <summary>
    /// The service's configuration as the modules build it at start.
    /// </summary>
    public interface IConfigurationManager
    {
        ConfigModel CurrentConfig { get; }
    }

    public class ConfigurationManager : IConfigurationManager
    {
        public ConfigurationManager(ConfigModel configModel, bool isTerminalServer)
        {
            configModel.IsTerminalServer = isTerminalServer;
            CurrentConfig = configModel;
        }

        public ConfigModel CurrentConfig { get; }
    }
}
