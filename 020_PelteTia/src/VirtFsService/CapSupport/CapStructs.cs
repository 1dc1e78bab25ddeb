using System.Runtime.InteropServices;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// The kinds of entry in a CAP file, by the number written in each entry header.
    /// </summary>
    public enum VirtKinds : uint
    {
        RegistryEntry = 0,
        MapEntry = 1,
        ComEntry = 2,
        ForkEntry = 3,
        ServiceEntry = 4,
        PrinterDriverEntry = 5,
        PrinterPortEntry = 6,
        PrinterEntry = 7
    }

    public struct CapHeader
    {
        public ulong Magic;
        public uint Version;
        public uint CompressionType;
    }

    public struct CapFooter
    {
        public ulong MetadataMagic;
        public int Metadatasize;
        public ulong DirectoryOffset;
        public ulong OperationCount;
    }

    public struct EntryHeader
    {
        public uint EntryType;
        public ulong DataSize;
        public ulong Offset;
    }

    public struct RegistryEntry
    {
        public uint operation;
        public uint data_type;
        public uint key_name_size;
        public uint value_name_size;
        public string value_name;
        public string key_name;
        public ulong data_size;
        public byte[] data;
    }

    /// <summary>
    /// A mapped file or directory. Id and ParentId (the original path and its parent) link the
    /// entries into a tree; they are not written to the CAP file.
    /// </summary>
    public struct MapEntry
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public uint link_kind;
        public uint kind;
        public uint target_size;
        public string target_path;
        public uint orig_path_size;
        public string orig_path;
    }

    public struct ServiceEntry
    {
        public uint service_type;
        public uint start_type;
        public uint error_control;
        public uint service_name_size;
        public uint display_name_size;
        public uint binary_path_size;
        public uint load_order_group_size;
        public uint dependencies_size;
        public uint service_start_name_size;
        public uint password_size;
        public string service_name;
        public string display_name;
        public string binary_path;
        public string load_order_group;
        public string dependencies;
        public string service_start_name;
        public string password;
    }

    public struct PrinterEntry
    {
        public uint dacl_present;
        public uint devmode_present;
        public uint server_name_size;
        public uint printer_name_size;
        public uint share_name_size;
        public uint port_name_size;
        public uint driver_name_size;
        public uint comment_size;
        public uint location_size;
        public uint sep_file_size;
        public uint print_processor_size;
        public uint data_type_size;
        public uint parameters_size;
        public ulong attributes;
        public ulong priority;
        public ulong default_priority;
        public ulong start_time;
        public ulong until_time;
        public ulong status;
        public ulong jobs;
        public ulong average_ppm;
        public string server_name;
        public string printer_name;
        public string share_name;
        public string port_name;
        public string driver_name;
        public string comment;
        public string location;
        public string sep_file;
        public string print_processor;
        public string data_type;
        public string parameters;
        public CapFileStream.PrinterPortEntry port;
        public CapFileStream.Acl dacl;
        public CapFileStream.DEVMODE dev_mode;
    }

    public struct PrinterDriverEntry
    {
        public uint name_size;
        public uint environment_size;
        public uint driver_path_size;
        public uint data_file_size;
        public uint config_file_size;
        public uint help_file_size;
        public uint dependent_files_size;
        public uint monitor_name_size;
        public uint default_data_size;
        public uint previous_names_size;
        public uint mfg_name_size;
        public uint oem_url_size;
        public uint hardware_id_size;
        public uint provider_size;
        public uint version;
        public System.Runtime.InteropServices.ComTypes.FILETIME driver_date;
        public ulong driver_version;
        public string name;
        public string environment;
        public string driver_path;
        public string data_file;
        public string config_file;
        public string help_file;
        public string dependent_files;
        public string monitor_name;
        public string default_data;
        public string previous_names;
        public string mfg_name;
        public string oem_url;
        public string hardware_id;
        public string provider;
    }

    /// <summary>
    /// Metadata written as JSON before the CAP footer.
    /// </summary>
    public class CapMetadata
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<DependentCapDescriptor> DependentCaps { get; set; } = new List<DependentCapDescriptor>();
    }

    public class DependentCapDescriptor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
    }
}
