/*
 * Fixed-layout records of a binary capture format and of a few Windows structures, laid out field
 * by field in declaration order. Without explicit packing, their marshaled sizes include alignment
 * padding.
 */
using System.Runtime.InteropServices;
using cs_cap.Util.Native;

namespace cs_cap;

/// <summary>
/// Matches the Windows ACL header: revision, a padding byte, total size, ACE count and a padding
/// word, 8 bytes in all.
/// </summary>
public struct Acl
{
   public byte AclRevision;
   public byte Sbz1;
   public ushort AclSize;
   public ushort AceCount;
   public ushort Sbz2;
}

/// <summary>
/// With default packing the int is followed by 4 padding bytes, so the marshaled size is 32 bytes
/// rather than 28.
/// </summary>
public struct CapFooter
{
   public ulong MetadataMagic;
   public int Metadatasize;
   public ulong DirectoryOffset;
   public ulong OperationCount;
}

public struct CapHeader
{
   public ulong Magic;
   public uint Version;
   public uint CompressionType;
}

/// <summary>
/// Marshaled size is 24 bytes, because 4 padding bytes follow EntryType.
/// </summary>
public struct EntryHeader
{
   public uint EntryType;
   public ulong DataSize;
   public ulong Offset;
}

public struct OptBlockHeader
{
   public uint CompressedSize;
   public uint UncompressedSize;
}

public enum OptCompressionKind
{
   None = 0,
   Lz4 = 1
}

public struct OptHeader
{
   public ulong Magic;
   public ulong InputSize;
   public uint Version;
   public uint CompressionType;
}

/// <summary>
/// Same layout as the Windows POINTL: two 32-bit coordinates.
/// </summary>
public struct POINTL
{
   public int x;
   public int y;
}

/// <summary>
/// Fourteen size fields come before the version and date, followed by the same fourteen strings in
/// the same order. Each string marshals as a pointer to a NUL-terminated UTF-16 string.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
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
   public Win32FindFile.FILETIME driver_date;
   public ulong driver_version;
   
   [MarshalAs(UnmanagedType.LPWStr)]
   public string name;
   
   [MarshalAs(UnmanagedType.LPWStr)]
   public string environment;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string driver_path;
   
   [MarshalAs(UnmanagedType.LPWStr)]
   public string data_file;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string config_file;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string help_file;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string dependent_files;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string monitor_name;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string default_data;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string previous_names;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string mfg_name;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string oem_url;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string hardware_id;

   [MarshalAs(UnmanagedType.LPWStr)]
   public string provider;
}
