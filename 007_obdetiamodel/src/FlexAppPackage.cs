/*
 * Holds one package record in a flat, editable form: history and installer lists are single
 * newline-joined strings, the icon is a Base64 string, and dependencies are an id-to-name
 * dictionary. PackageConverter maps it to and from PackageXml, the shape that is written to XML.
 */
using System;
using System.Collections.Generic;

namespace obdetia_model;

public class FlexAppPackage
{
    /// <summary>
    /// Only these strings and WorkingState get defaults. Id, AltDataFileName, CapMetadataId,
    /// Description, both block strings and all three collections start null, so readers of a new
    /// instance must handle null there.
    /// </summary>
    public FlexAppPackage()
    {
        Name = "";
        Image = "";
        History = "";
        InstallerNamesAndPaths = "";
        AdvancedModeInstallationPath = "";
        AdvancedModeInstallationSubFolder = "";
        VhdPath = "";
        VhdName = "";
        FlexDiskId = "";
        WorkingState = FlexAppPackageWorkingState.Unknown;
    }

    public string Id { get; set; }
    public Guid Uuid { get; set; }
    public string Name { get; set; }
    public PackageType PackageType { get; set; }
    /// <summary>
    /// Entries joined with Environment.NewLine. Converting back splits on it and drops empty
    /// entries.
    /// </summary>
    public string History { get; set; }
    public string InstallerNamesAndPaths { get; set; }
    public string VhdPath { get; set; }
    public string VhdName { get; set; }
    public string AltDataFileName { get; set; }
    public bool VhdCompression { get; set; }
    public VirtualDiskType VhdType { get; set; }
    public int VhdSizeInGb { get; set; }
    public long ActualSizeInBytes { get; set; }
    /// <summary>
    /// Base64 text of the icon bytes, or "" when there is no icon.
    /// </summary>
    public string Image { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateLastModified { get; set; }
    public string FlexDiskId { get; set; }
    /// <summary>
    /// PackageConverter does not map this property, so after a trip through PackageXml it is back
    /// to Unknown.
    /// </summary>
    public FlexAppPackageWorkingState WorkingState { get; set; }
    public string CapMetadataId { get; set; }
    /// <summary>
    /// Keys are dependency ids and values are names. They are stored in PackageXml as two lists
    /// paired by position.
    /// </summary>
    public Dictionary<string, string> Dependencies { get; set; }
    public List<PackageLink> Links { get; set; }
    public List<PackageFileAssociation> FileAssociations { get; set; }
    public bool Disabled { get; set; }
    public int UseCount { get; set; }
    public string AdvancedModeInstallationPath { get; set; }
    public string AdvancedModeInstallationSubFolder { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public int VersionBuild { get; set; }
    public int VersionRevision { get; set; }
    public string Description { get; set; }
    public string PreCacheBlocks { get; set; }
    public string PrePlayBlocks { get; set; }
}
