/*
 * Gives the persisted shape of one package for XmlSerializer, written as a Package element. Lists
 * of strings become repeated child elements, and the Icon byte array becomes base64Binary text.
 * The constructor sets Version to 2, and deserialization replaces that value when the attribute is
 * present in the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace obdetia_model;

[XmlType("Package")]
public class PackageXml
{
    /// <summary>
    /// Written as an attribute on the Package element rather than as a child element.
    /// </summary>
    [XmlAttribute]
    public int Version { get; set; }
    public string Id { get; set; }
    public Guid Uuid { get; set; }
    public string DisplayName { get; set; }
    public PackageType PackageType { get; set; }
    public List<string> History { get; set; }
    public List<string> Installers { get; set; }
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public string AltDataFileName { get; set; }
    public bool Compression { get; set; }
    public VirtualDiskType VirtualDiskType { get; set; }
    public int SizeInGb { get; set; }
    public long ActualSizeInBytes { get; set; }
    public byte[] Icon { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateModified { get; set; }
    public string FlexDiskId { get; set; }
    public string CapMetadataId { get; set; }
    /// <summary>
    /// Paired by index with DependencyNameList, which is how PackageConverter rebuilds the
    /// dictionary.
    /// </summary>
    public List<string> DependencyIdList { get; set; }
    public List<string> DependencyNameList { get; set; }
    public List<PackageLink> Links { get; set; }
    public List<PackageFileAssociation> FileAssociations { get; set; }
    public int UseCount { get; set; } 
    public bool Disabled { get; set; }
    /// <summary>
    /// PackageConverter fills neither CreatedBy nor LastModifiedBy, so they keep whatever the XML
    /// held or stay null.
    /// </summary>
    public string CreatedBy { get; set; }
    public string LastModifiedBy { get; set; }
    public string Description { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public int VersionBuild { get; set; }
    public int VersionRevision { get; set; }
    public string PreCacheBlocks { get; set; }
    public string PrePlayBlocks { get; set; }

    public PackageXml()
    {
        Version = 2;
    }
}
