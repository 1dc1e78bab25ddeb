/*
 * Translates between the flat FlexAppPackage and the XML-persisted PackageXml in both directions.
 * Each direction turns lists into joined strings (or back), icon bytes into Base64 (or back), and
 * the paired dependency lists into a dictionary (or back). Links and file associations are
 * deep-copied through Clone, so the result shares no list or element with its source. Fix applies
 * the Vhdx-to-Vhd type correction in place to a package already in memory.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace obdetia_model;

public static class PackageConverter
{
    /// <summary>
    /// Mutates the given package. Every type other than Vhdx is left alone, so a second call
    /// changes nothing.
    /// </summary>
    public static void Fix(FlexAppPackage fap)
    {
        // existing packages in 5.7.1.x are persisted as vhdx/vhd
        // all package types got converted to cim, including vhd.
        // package type for existing packages need to be updated to vhd again
        fap.PackageType = fap.PackageType == PackageType.Vhdx ? PackageType.Vhd : fap.PackageType;
    }

    /// <summary>
    /// Null input gives null. Null or empty lists become "". Dependencies are paired by position
    /// with Zip, which stops at the shorter list: ids [a,b,c] with names [x,y] give {a:x, b:y}. If
    /// either list is null or empty, the result is an empty dictionary. A repeated id makes
    /// ToDictionary throw ArgumentException.
    /// </summary>
    public static FlexAppPackage Convert(PackageXml p)
    {
        if (p == null) { return null; }

        return new FlexAppPackage
        {
            Id = p.Id,
            Uuid = p.Uuid,
            Name = p.DisplayName,
            // existing packages in 5.7.1.x are persisted as vhdx/vhd
            // all package types got converted to cim, including vhd.
            // package type for existing packages need to be updated to vhd again
            PackageType = p.PackageType == PackageType.Vhdx ? PackageType.Vhd : p.PackageType,
            History = p.History == null || p.History.Count == 0 ? "" : string.Join(Environment.NewLine, p.History),
            InstallerNamesAndPaths = p.Installers == null || p.Installers.Count == 0 ? "" : string.Join(Environment.NewLine, p.Installers),
            VhdPath = p.FilePath,
            VhdName = p.FileName,
            AltDataFileName = p.AltDataFileName,
            VhdCompression = p.Compression,
            VhdType = p.VirtualDiskType,
            VhdSizeInGb = p.SizeInGb,
            ActualSizeInBytes = p.ActualSizeInBytes,
            Image = p.Icon == null || p.Icon.Length == 0 ? "" : System.Convert.ToBase64String(p.Icon),
            DateCreated = p.DateCreated,
            DateLastModified = p.DateModified,
            FlexDiskId = p.FlexDiskId,
            CapMetadataId = p.CapMetadataId,
            Dependencies = p.DependencyIdList == null || p.DependencyIdList.Count == 0 ||
                           p.DependencyNameList == null || p.DependencyNameList.Count == 0
                ? new Dictionary<string, string>()
                : p.DependencyIdList.Zip(p.DependencyNameList, (k, v) => new { k, v }).ToDictionary(x => x.k, x => x.v),
            Links = Clone(p.Links),
            FileAssociations = Clone(p.FileAssociations),
            Disabled = p.Disabled,
            UseCount = p.UseCount,
            Description = p.Description,
            VersionMajor = p.VersionMajor,
            VersionMinor = p.VersionMinor,
            VersionBuild = p.VersionBuild,
            VersionRevision = p.VersionRevision,
            PreCacheBlocks = p.PreCacheBlocks,
            PrePlayBlocks = p.PrePlayBlocks,
        };
    }

    /// <summary>
    /// Null input gives null. Splitting removes empty entries, so blank history or installer lines
    /// do not survive a round trip. An empty Image gives a null Icon, and text that is not valid
    /// Base64 makes FromBase64String throw FormatException. A null Dependencies gives null id and
    /// name lists. PackageType is copied unchanged. Version keeps the PackageXml constructor value
    /// of 2.
    /// </summary>
    public static PackageXml Convert(FlexAppPackage fap)
    {
        if (fap == null) { return null; }

        return new PackageXml
        {
            Id = fap.Id,
            Uuid = fap.Uuid,
            DisplayName = fap.Name,
            PackageType = fap.PackageType,
            History = string.IsNullOrEmpty(fap.History) ? new List<string>() : fap.History.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            Installers = string.IsNullOrEmpty(fap.InstallerNamesAndPaths) ? new List<string>() : fap.InstallerNamesAndPaths.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            FilePath = fap.VhdPath,
            FileName = fap.VhdName,
            AltDataFileName = fap.AltDataFileName,
            Compression = fap.VhdCompression,
            VirtualDiskType = fap.VhdType,
            SizeInGb = fap.VhdSizeInGb,
            ActualSizeInBytes = fap.ActualSizeInBytes,
            Icon = string.IsNullOrEmpty(fap.Image) ? null : System.Convert.FromBase64String(fap.Image),
            DateCreated = fap.DateCreated,
            DateModified = fap.DateLastModified,
            FlexDiskId = fap.FlexDiskId,
            CapMetadataId = fap.CapMetadataId,
            DependencyIdList = fap.Dependencies?.Keys.ToList(),
            DependencyNameList = fap.Dependencies?.Values.ToList(),
            Links = Clone(fap.Links),
            FileAssociations = Clone(fap.FileAssociations),
            Disabled = fap.Disabled,
            UseCount = fap.UseCount,
            Description = fap.Description,
            VersionMajor = fap.VersionMajor,
            VersionMinor = fap.VersionMinor,
            VersionBuild = fap.VersionBuild,
            VersionRevision = fap.VersionRevision,
            PreCacheBlocks = fap.PreCacheBlocks,
            PrePlayBlocks = fap.PrePlayBlocks
        };
    }

    private static List<T> Clone<T>(IEnumerable<T> list) where T : ICloneable
    {
        // Each element is cloned through ICloneable and cast back to T. A null list returns null
        // rather than an empty list, and a null element throws NullReferenceException.
        return list?.Select(x => (T)x.Clone()).ToList();
    }
}
