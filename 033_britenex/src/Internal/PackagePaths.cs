/*
 * Computes, in one pass, every path and flag a package build needs from PackageCreateArgs, either
 * for a new package (extend false) or for an existing one being extended (extend true). Files are
 * first built under a staging folder in the system temp directory. The final paths reuse the same
 * file names under the target location, so staging and final names match. The mount folder,
 * package folder, FA1 flags and cloud flags are derived last, and the whole result is printed to
 * the debug log.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using obdetia_model;
using garretec.cloud.io;
using garretec.log;
using garretec.system.reflection;

namespace britenex.Internal;

internal class PackagePaths
{
	public string FullFileName { get; set; } = "";
	public string FullFileNameWoExt { get; set; } = "";
	public string ShortFileNameWoExt { get; set; } = "";
	public string ShortFA1V1FileNameWoExt { get; set; } = "";
	public string StagingPath { get; set; } = "";
	public string InstallerTempPath { get; set; } = "";
	public string StagingSubPath { get; set; } = "";
	public string StagingVhdFile { get; set; } = "";
	public string StagingShadowVhdFile { get; set; } = "";
	public string StagingXmlFile { get; set; } = "";
	public string StagingIcoFile { get; set; } = "";
	public string StagingFA1V1File { get; set; } = "";
	public string StagingFA1ExeV1File { get; set; } = "";
	public string StagingFA1V2File { get; set; } = "";
	public string StagingFA1ExeV2File { get; set; } = "";
	public string FinalSubPath { get; set; } = "";
	public string FinalVhdFile { get; set; } = "";
	public string FinalXmlFile { get; set; } = "";
	public string FinalIcoFile { get; set; } = "";
	public string FinalFA1V1File { get; set; } = "";
	public string FinalFA1ExeV1File { get; set; } = "";
	public string FinalFA1V2File { get; set; } = "";
	public string FinalFA1ExeV2File { get; set; } = "";
	public string MountFolder { get; set; } = "";
	public string PackageFolder { get; set; } = "";
	public string CapFile { get; set; } = "";
	public bool CreateFlexAppOneV1 { get; set; }
	public bool CreateFlexAppOneV2 { get; set; }
	public bool FinalPackageTypeIsFa1 { get; set; }
	public bool GatherPrePlayBlocks { get; set; }

	internal static PackagePaths CalcPackagePaths(PackageCreateArgs args, garretec.cloud.io.Cloud.ICloudFileSystem cfs, bool extend)
	{
		Log.MethodParams();
		var paths = new PackagePaths();
		if (extend == false)
		{
			// Invalid file name characters are removed rather than replaced. The name then gets a
			// 14-digit local-time timestamp, and the extension .vhd or .vhdx depends on the
			// package type.
			paths.ShortFileNameWoExt = string.Concat(args.Name!.Split(Path.GetInvalidFileNameChars()));
			paths.FullFileNameWoExt = $"{paths.ShortFileNameWoExt}_{System.DateTime.Now:yyyyMMddHHmmss}";
			paths.FullFileName = $"{paths.FullFileNameWoExt}{(args.Type == PackageType.Vhd ? ".vhd" : ".vhdx")}";
			paths.ShortFA1V1FileNameWoExt = paths.ShortFileNameWoExt;
		}
		else
		{
			paths.FullFileName = cfs.Path.GetFileName(args.Path!);
			if (paths.FullFileName.EndsWith(".fa1"))
			{
				// An existing .fa1 package path is treated as the .vhdx of the same name.
				paths.FullFileName = $"{paths.FullFileName.Substring(0, paths.FullFileName.Length - ".fa1".Length)}.vhdx";
			}
			paths.FullFileNameWoExt = Path.GetFileNameWithoutExtension(paths.FullFileName);
			// Strips the trailing underscore and 14-digit timestamp by length alone (15
			// characters) without checking their content. For example, App_ plus 14 digits (18
			// characters) becomes App. A name shorter than 15 characters makes Substring throw.
			paths.ShortFileNameWoExt = paths.FullFileNameWoExt.Substring(0, paths.FullFileNameWoExt.Length - "_yyyyMMddHHmmss".Length);
			// In extend mode the V1 name comes from args.Name, not from the existing file, so it
			// can differ from ShortFileNameWoExt.
			paths.ShortFA1V1FileNameWoExt = string.Concat(args.Name!.Split(Path.GetInvalidFileNameChars()));
		}
		paths.StagingPath = cfs.Path.Combine(Path.GetTempPath(), "ObdetiaStaging");
		paths.InstallerTempPath = cfs.Path.Combine(Path.GetTempPath(), "ObdetiaInstaller");
		paths.StagingSubPath = cfs.Path.Combine(paths.StagingPath, paths.FullFileNameWoExt);
		paths.StagingVhdFile = cfs.Path.Combine(paths.StagingSubPath, paths.FullFileName);
		paths.StagingShadowVhdFile = cfs.Path.Combine(paths.StagingSubPath, $"shadow-{paths.FullFileName}");
		paths.StagingXmlFile = cfs.Path.Combine(paths.StagingSubPath, $"{paths.FullFileNameWoExt}.package.xml");
		paths.StagingIcoFile = cfs.Path.Combine(paths.StagingSubPath, $"{paths.FullFileNameWoExt}.package.ico");
		// V1 FA1 files use the name without the timestamp; V2 files use the timestamped name.
		paths.StagingFA1V1File = cfs.Path.Combine(paths.StagingSubPath, $"{paths.ShortFA1V1FileNameWoExt}.fa1");
		paths.StagingFA1ExeV1File = cfs.Path.Combine(paths.StagingSubPath, $"{paths.ShortFA1V1FileNameWoExt}.exe");
		paths.StagingFA1V2File = cfs.Path.Combine(paths.StagingSubPath, $"{paths.FullFileNameWoExt}.fa1");
		paths.StagingFA1ExeV2File = cfs.Path.Combine(paths.StagingSubPath, $"{paths.FullFileNameWoExt}.exe");
		// A new package gets its own timestamped subfolder under args.Path; an extended package
		// stays in the folder of its existing file.
		if (extend == false)
		{
			paths.FinalSubPath = cfs.Path.Combine(args.Path!, paths.FullFileNameWoExt);
		}
		else
		{
			paths.FinalSubPath = cfs.Path.GetDirectoryName(args.Path!)!;
		}
		paths.FinalVhdFile = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingVhdFile));
		paths.FinalXmlFile = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingXmlFile));
		paths.FinalIcoFile = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingIcoFile));
		paths.FinalFA1V1File = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingFA1V1File));
		paths.FinalFA1ExeV1File = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingFA1ExeV1File));
		paths.FinalFA1V2File = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingFA1V2File));
		paths.FinalFA1ExeV2File = cfs.Path.Combine(paths.FinalSubPath, cfs.Path.GetFileName(paths.StagingFA1ExeV2File));
		paths.MountFolder = OperatingSystem.IsWindows() ? "c:\\obdetia\\" : Path.Combine(Path.GetTempPath(), "obdetia");
		// The short hash ties the mount folder to the staging disk path, so the same path always
		// gives the same folder.
		paths.MountFolder = cfs.Path.Combine(paths.MountFolder, ShortSha1Hash(paths.StagingVhdFile));
		paths.PackageFolder = GeneratePackageDir(paths.MountFolder, args.Name ?? "app");
		paths.CapFile = cfs.Path.Combine(cfs.Path.Combine(paths.PackageFolder, "Data"), "appinstall.cap");
		// Either the general opt-out or the version-specific opt-out disables an FA1 variant; a
		// null flag counts as not set.
		if (args.DontCreateFlexAppOne == true || args.DontCreateFlexAppOneV1 == true)
		{
			paths.CreateFlexAppOneV1 = false;
		}
		else
		{
			paths.CreateFlexAppOneV1 = true;
		}
		if (args.DontCreateFlexAppOne == true || args.DontCreateFlexAppOneV2 == true)
		{
			paths.CreateFlexAppOneV2 = false;
		}
		else
		{
			paths.CreateFlexAppOneV2 = true;
		}
		// VhdxCompoundLite packages and cloud targets force V2 back on, overriding both opt-outs,
		// and also make FA1 the final package type below.
		if (args.Type == PackageType.VhdxCompoundLite || cfs.Path.IsCloud(paths.FinalSubPath))
		{
			paths.CreateFlexAppOneV2 = true;
		}
		if (args.Type == PackageType.VhdxCompoundLite || cfs.Path.IsCloud(paths.FinalSubPath))
		{
			paths.FinalPackageTypeIsFa1 = true;
		}
		else
		{
			paths.FinalPackageTypeIsFa1 = false;
		}
		// Pre-play block gathering is tied only to the final location being in the cloud, not to
		// the package type.
		paths.GatherPrePlayBlocks = cfs.Path.IsCloud(paths.FinalSubPath);
		Printer.Print(paths, Log.DebugWriter);
		return paths;
	}

	/// <summary>
	/// The 20-byte digest as lowercase hex is 40 characters, and only the first 8 are kept. The
	/// input is UTF-8 encoded, so the result depends on the exact path string, including letter
	/// case.
	/// </summary>
	internal static string ShortSha1Hash(string input)
	{
		using (var sha1 = new SHA1Managed())
		{
			return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2"))).Substring(0, 8);
		}
	}

	internal static string GeneratePackageDir(string mountFolder, string packageName)
	{
		Log.MethodParams(mountFolder, packageName);
		// Combines the UTC time down to milliseconds, the sanitized package name and a fixed -1
		// suffix.
		var dirName = $"{System.DateTime.UtcNow:yyyy-MM-ddUTCHH-mm-ss-fff}-{GetSafeFilename(packageName)}-1";
		return Path.Combine(mountFolder, dirName);
	}

	private static string GetSafeFilename(string filename)
	{
		// Invalid characters become underscores (a/b gives a_b), whereas CalcPackagePaths removes
		// them from file names instead.
		return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
	}
}
