/*
 * Plain data holder for two string settings that ConfigFileManager serializes as XML.
 */
namespace BrisaTec.ProfileUnity.Client.ReadShadow
{
    public class ConfigFile
    {
        public string LogLevel { get; set; }
        public string LogPath { get; set; }
    }
}
