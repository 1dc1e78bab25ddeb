/*
 * Locates the config file of a companion component and reads one integer setting from it.
 * GetConfigFile tries a .dll.config name first and then a .exe.config name, searching four folders
 * in turn for each. GetSentinelBlockSize then walks the XML from applicationSettings down to the
 * setting named DiskShadowBlockSizeBytes and parses its value element.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace cs_client.Internal
{
    internal static class ZenroRioExeConfig
    {
        /// <summary>
        /// A null path, which GetConfigFile returns when nothing is found, yields -1. A missing
        /// element makes First throw InvalidOperationException, and non-numeric text makes
        /// int.Parse throw FormatException.
        /// </summary>
        public static int GetSentinelBlockSize(string configFile)
        {
            if (configFile == null)
            {
                return -1;
            }
            return int.Parse(XDocument.Load(configFile).Descendants("applicationSettings").First().Descendants("ZenroRio.Properties.Settings").First().Descendants("setting").First(x => x.Attribute("name") != null && x.Attribute("name").Value == "DiskShadowBlockSizeBytes").Descendants("value").First().Value);
        }

        internal static string GetConfigFile()
        {
            // The .dll.config name wins whenever it exists in any of the four folders, even if a
            // .exe.config sits in an earlier folder.
            return GetConfigFileWithName("ZenroRio.dll.config") ?? GetConfigFileWithName("ZenroRio.exe.config");
        }
        
        /// <summary>
        /// Search order is the working-directory-relative folder, the Program Files install folder,
        /// the current directory, then the application base directory. The first existing file
        /// wins, and null means none was found.
        /// </summary>
        private static string GetConfigFileWithName(string fileName)
        {
            var configFile = Path.Combine(ServiceRelativePath(), fileName);
            if (File.Exists(configFile))
            {
                return configFile;
            }
            configFile = Path.Combine(ServiceAbsolutePath(), fileName);
            if (File.Exists(configFile))
            {
                return configFile;
            }
            configFile = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(configFile))
            {
                return configFile;
            }
            configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(configFile))
            {
                return configFile;
            }
            return null;
        }

        private static string ServiceRelativePath()
        {
            // The x64 or x86 subfolder follows the bitness of the operating system, not that of
            // the process.
            if (Environment.Is64BitOperatingSystem)
            {
                return Path.Combine("FlexApp", "ContainerService", "x64", "Sentinel");
            }
            return Path.Combine("FlexApp", "ContainerService", "x86", "Sentinel");
        }

        private static string ServiceAbsolutePath()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%programfiles%"), "Renvetor Labs", "FlexApp Packaging Automation", ServiceRelativePath());
        }
    }
}
