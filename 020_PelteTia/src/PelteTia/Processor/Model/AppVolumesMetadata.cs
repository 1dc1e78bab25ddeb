/*
 * Defines the shape of AppVolumes metadata for YAML through YamlDotNet: a root holding a list of
 * volumes and a list of applications, each entry made of scalar fields bound to fixed YAML keys.
 */
namespace PelteTia.Processor.Model
{
    using System.Collections.Generic;

    using YamlDotNet.Serialization;

    // Define the schema for AppVolumes Metadata
    public class AppVolumesMetadata
    {
        /// <summary>
        /// Both lists start empty, so a freshly constructed instance never exposes a null list.
        /// </summary>
        public List<VolumeInfo> Volumes { get; set; } = new List<VolumeInfo>();

        public List<ApplicationInfo> Applications { get; set; } = new List<ApplicationInfo>();

    }


    public class VolumeInfo
    {
        /// <summary>
        /// An explicit alias pins the YAML key to this exact spelling, whatever naming convention
        /// the serializer is configured with.
        /// </summary>
        [YamlMember(Alias = "VolumeType")]
        public string VolumeType { get; set; }

        [YamlMember(Alias = "VolumeID")]
        public string VolumeID { get; set; }
    }

    public class ApplicationInfo
    {
        [YamlMember(Alias = "ApplicationID")]
        public string ApplicationID { get; set; }

        [YamlMember(Alias = "DisplayName")]
        public string DisplayName { get; set; }

        [YamlMember(Alias = "DisplayIcon")]
        public string DisplayIcon { get; set; }

        [YamlMember(Alias = "DisplayVersion")]
        public string DisplayVersion { get; set; }

        [YamlMember(Alias = "InstallLocation")]
        public string InstallLocation { get; set; }

        [YamlMember(Alias = "Publisher")]
        public string Publisher { get; set; }

        /// <summary>
        /// This key is read as an integer, so a non-numeric YAML value cannot be bound to it.
        /// </summary>
        [YamlMember(Alias = "SystemComponent")]
        public int SystemComponent { get; set; }
    }
}
