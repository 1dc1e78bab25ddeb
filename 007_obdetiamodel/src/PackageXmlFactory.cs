/*
 * Builds new PackageXml records from a staged disk file and its install inputs, and refreshes
 * existing records after a package is rebuilt. New and Update both log their inputs and fail if
 * the disk file is missing. Both then turn parallel installer and argument lists into "file args"
 * display strings, read the disk's size in bytes and write a history line through
 * BuildHistoryEntry. New also settles the stored package type and file name. Update changes the
 * given record in place, adding to its history and installer lists rather than replacing them.
 * Version text goes through ParseVersion into four integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Principal;
using garretec.log;
using garretec.cloud.io;

namespace obdetia_model
{
	public static class PackageXmlFactory
	{
        public static PackageXml New
        (
            string name,
			PackageType packageType,
            string stagingDiskFile,
            string finalDiskFile,
            List<string> installers,
            List<string> installerArgss,
            string initiatingUsername,
            string pathUsername,
            string installerUsername,
            int sizeGb,
            bool fixedType,
            byte[] icoBytes,
            string packageVersion,
            List<PackageLink>? links,
            List<PackageFileAssociation>? fileAssociations,
            string? prePlayBlocks
        )
        {
			Log.Info("fp_model.PackageXmlFactory.New");
			Log.Debug("   name               : " + name);
			Log.Debug($"   packageType        : {packageType}");
			Log.Debug("   stagingDiskFile    : " + stagingDiskFile);
			Log.Debug("   finalDiskFile      : " + finalDiskFile);
			Log.Debug("   installer          : " + string.Join(",", installers.Where(x => x != null) ?? []));
			Log.Debug("   installerArgs      : " + string.Join(",", installerArgss.Where(x => x != null) ?? []));
			Log.Debug("   initiatingUsername : " + initiatingUsername);
			Log.Debug("   pathUsername       : " + pathUsername);
			Log.Debug("   installerUsername  : " + installerUsername);
			Log.Debug($"   sizeGb             : {sizeGb}");
			Log.Debug($"   fixedType          : {fixedType}");
			Log.Debug("   packageVersion     : " + packageVersion);
			Log.Debug("   links              :");
			if (links?.Count == 0) Log.Debug("      <none>");
			links?.ForEach(x => Log.Debug("      " + x?.Location));
			Log.Debug("   fileAssociations   :");
			if (fileAssociations?.Count == 0) Log.Debug("      <none>");
			fileAssociations?.ForEach(x => Log.Debug($"      {x?.LinkIndex} {string.Join(", ", x?.Extensions ?? [])}"));
			// Long pre-play blocks are cut to their first 300 characters plus "..." so the log
			// line stays short.
			Log.Debug("   prePlayBlocks      : " + (prePlayBlocks == null ? null : prePlayBlocks.Length <= 300 ? prePlayBlocks : prePlayBlocks?.Substring(0, 300) + "..."));
			// Checked before any work, because the size read further down needs the staged file to
			// exist.
			if (!File.Exists(stagingDiskFile))
			{
                throw new ArgumentException("stagingDiskFile: '" + stagingDiskFile + "' does not exist");
			}
			var installerDisplayList = new List<string>();
			// installers and installerArgss are matched by index, so installerArgss must be at
			// least as long as installers or the indexing throws. A null installer is skipped
			// together with its arguments: ["C:\\x\\setup.exe", null] with ["/q", "/s"] gives
			// ["setup.exe /q"].
			for (var index = 0; index < installers.Count; index++)
			{
				if (installers[index] != null)
				{
					var installerFileName = Path.GetFileName(installers[index]) ?? "";
					installerDisplayList.Add(installerFileName + " " + installerArgss[index]);
				}
			}
			var historyEntry = BuildHistoryEntry(true, initiatingUsername, pathUsername, installerUsername);
			// The size is taken from the staged file as named by the caller, before the extension
			// is swapped below.
			var actualSizeInBytes = new FileInfo(stagingDiskFile).Length;
			// For these types the recorded file name gets .fa1 in place of a .vhdx or .vhd ending,
			// for example "D:\\p\\app.vhdx" becomes "D:\\p\\app.fa1". Names with any other ending
			// are left as they are.
			if (packageType == PackageType.VhdxO || packageType == PackageType.Cloud || packageType == PackageType.LwCloud)
			{
				Log.Debug("   package is vhdxo/cloud/lwcloud, adjusting stagingDiskFile");
				if (stagingDiskFile.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
					stagingDiskFile = stagingDiskFile.Substring(0, stagingDiskFile.Length - ".vhdx".Length) + ".fa1";
				else if (stagingDiskFile.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
					stagingDiskFile = stagingDiskFile.Substring(0, stagingDiskFile.Length - ".vhd".Length) + ".fa1";
				Log.Debug("   stagingDiskFile : " + stagingDiskFile);
			}
			if (packageType == PackageType.VhdxO)
			{
				Log.Debug("   package is vhdxo, so checking for .exe too");
				// The last four characters are cut off and ".exe" is added, so "app.fa1" leads to
				// "app.exe". When that file exists, its size counts toward the package total.
				var exeFile = stagingDiskFile.Substring(0, stagingDiskFile.Length - ".fa1".Length) + ".exe";
				if (File.Exists(exeFile))
				{
					Log.Debug("   .exe was found, adding it to size");
					actualSizeInBytes += new FileInfo(exeFile).Length;
				}
			}
			var virtualDiskType = fixedType ? VirtualDiskType.Fixed : VirtualDiskType.Expandable;
			// None and Process share Vhdx's value, so they are stored as Vhd too.
			if (packageType == PackageType.Vhdx)
			{
				packageType = PackageType.Vhd;
			}
			// A cloud destination overrides whatever type was passed in. This runs after the .fa1
			// rename, so a Vhd package sent to the cloud becomes Cloud but keeps its .vhd file
			// name.
			if (CPath.IsCloud(finalDiskFile))
			{
				packageType = PackageType.Cloud;
			}
			ParseVersion(packageVersion, out var versionMajor, out var versionMinor, out var versionBuild, out var versionRevision);
			// DateCreated and DateModified get the same UTC instant. Every call makes a fresh Uuid
			// and leaves the dependency and metadata ids null.
			var utcNow = DateTime.Now.ToUniversalTime();
			return new PackageXml
			{
                Uuid = Guid.NewGuid(),
                DisplayName = name,
                PackageType = packageType,
                History = [historyEntry],
                Installers = installerDisplayList,
                FilePath = Path.GetDirectoryName(stagingDiskFile) ?? "",
                FileName = Path.GetFileName(stagingDiskFile),
                Compression = false,
                VirtualDiskType = virtualDiskType,
                SizeInGb = sizeGb,
                ActualSizeInBytes = actualSizeInBytes,
                Icon = icoBytes,
                DateCreated = utcNow,
                DateModified = utcNow,
                FlexDiskId = null,
                CapMetadataId = null,
                DependencyIdList = null,
                DependencyNameList = null,
                Links = links,
                FileAssociations = fileAssociations,
                Disabled = false,
                Description = null,
                VersionMajor = versionMajor,
                VersionMinor = versionMinor,
                VersionBuild = versionBuild,
                VersionRevision = versionRevision,
                PrePlayBlocks = prePlayBlocks
			};
		}

        public static void Update
        (
            PackageXml packageXml,
            string name,
            string diskFile,
            List<string> installers,
            List<string> installerArgss,
            string initiatingUsername,
            string pathUsername,
            string installerUsername,
            string version,
            byte[] icoBytes,
            List<PackageLink>? links,
            List<PackageFileAssociation>? fileAssociations,
            string? prePlayBlocks
        )
        {
			Log.MethodParams(packageXml.Id, name, diskFile, string.Join(",", installers.Where(x => x != null) ?? []), string.Join(",", installerArgss.Where(x => x != null) ?? []), initiatingUsername, pathUsername, installerUsername, version);
			Log.Debug("   links              :");
			if (links?.Count == 0) Log.Debug("      <none>");
			links?.ForEach(x => Log.Debug("      " + x?.Location));
			Log.Debug("   fileAssociations   :");
			if (fileAssociations?.Count == 0) Log.Debug("      <none>");
			fileAssociations?.ForEach(x => Log.Debug($"      {x?.LinkIndex} {string.Join(", ", x?.Extensions ?? [])}"));
			Log.Debug("   prePlayBlocks      : " + (prePlayBlocks == null ? null : prePlayBlocks.Length <= 300 ? prePlayBlocks : prePlayBlocks?.Substring(0, 300) + "..."));
			// Update sends the same check to the caller under the name vhdFile.
			if (!File.Exists(diskFile))
			{
                throw new ArgumentException("vhdFile: '" + diskFile + "' does not exist");
			}
			var installerDisplayList = new List<string>();
			for (var index = 0; index < installers.Count; index++)
			{
				if (installers[index] != null)
				{
					var installerFileName = Path.GetFileName(installers[index]) ?? "";
					installerDisplayList.Add(installerFileName + " " + installerArgss[index]);
				}
			}
			var historyEntry = BuildHistoryEntry(false, initiatingUsername, pathUsername, installerUsername);
			var actualSizeInBytes = new FileInfo(diskFile).Length;
			// Update never renames the file. For VhdxO, a diskFile named "app.fa1" leads to a
			// check for "app.exe", whose size is added.
			if (packageXml.PackageType == PackageType.VhdxO)
			{
				Log.Debug("   package is vhdxo, so checking for .exe too");
				var exeFile = diskFile.Substring(0, diskFile.Length - ".fa1".Length) + ".exe";
				if (File.Exists(exeFile))
				{
					Log.Debug("   .exe was found, adding it to size");
					actualSizeInBytes += new FileInfo(exeFile).Length;
				}
			}
            // Uuid, PackageType, file location, SizeInGb and disk type are left as they were.
            packageXml.DisplayName = name;
            // A new entry is appended only when the record already has a list. If History or
            // Installers is null, the new entries are dropped.
            packageXml.History?.Add(historyEntry);
            packageXml.Installers?.AddRange(installerDisplayList);
            packageXml.Icon = icoBytes;
            // Links and file associations are replaced as a whole; passing null clears them.
            packageXml.Links = links;
            packageXml.FileAssociations = fileAssociations;
            packageXml.ActualSizeInBytes = actualSizeInBytes;
            packageXml.DateModified = DateTime.Now.ToUniversalTime();
            packageXml.PrePlayBlocks = prePlayBlocks;
			if (!string.IsNullOrEmpty(version))
			{
				ParseVersion(version, out var major, out var minor, out var build, out var revision);
				packageXml.VersionMajor = major;
				packageXml.VersionMinor = minor;
				packageXml.VersionBuild = build;
				packageXml.VersionRevision = revision;
			}
		}

		/// <summary>
		/// Returns "Package created on:MM/dd/yyyy HH:mm by:user with:version" in local time, while
		/// the record's dates are UTC. The user is the first non-null of the three names, so an
		/// empty string still wins. The current Windows account is used only when all three are
		/// null. The version is that of the assembly holding PackageXml.
		/// </summary>
		internal static string BuildHistoryEntry(bool created, string? initiatingUsername, string? pathUsername, string? installerUsername)
		{
			var action = created ? "created" : "updated";
			var username = initiatingUsername ?? pathUsername ?? installerUsername ?? WindowsIdentity.GetCurrent().Name;
			var version = typeof(PackageXml).Assembly.GetName().Version?.ToString();
			return $"Package {action} on:{DateTime.Now:MM/dd/yyyy HH:mm} by:{username} with:{version}";
		}

		public static void ParseVersion(string version, out int major, out int minor, out int build, out int revision)
		{
			major = minor = build = revision = 0;
			if (string.IsNullOrEmpty(version)) return;
			var parts = version.Split(['.'], StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0) return;
			if (parts.Length == 1) { if (!int.TryParse(parts[0], out major)) major = 0; return; }
			else if (parts.Length == 2) { if (!int.TryParse(parts[0], out major)) major = 0; if (!int.TryParse(parts[1], out minor)) minor = 0; return; }
			else if (parts.Length == 3) { if (!int.TryParse(parts[0], out major)) major = 0; if (!int.TryParse(parts[1], out minor)) minor = 0; if (!int.TryParse(parts[2], out build)) build = 0; return; }
			else if (parts.Length >= 4) { if (!int.TryParse(parts[0], out major)) major = 0; if (!int.TryParse(parts[1], out minor)) minor = 0; if (!int.TryParse(parts[2], out build)) build = 0; if (!int.TryParse(parts[3], out revision)) revision = 0; }
		}
	}
}
