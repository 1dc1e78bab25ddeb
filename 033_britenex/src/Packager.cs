/*
 * Builds an application package by recording what one or more installers change on this machine
 * into a virtual disk. It then writes the package's description file, an icon resource and
 * optional .fa1 outputs, and uploads them to a local or cloud destination. Create drives every
 * step in a fixed order: defaults and validation, network, host and storage checks, staging setup,
 * capture around the installers, building the description, upload and host registration. One
 * PackagePaths value carries every staging, mount and final path, and the ICloudFileSystem from
 * GetIo is shared by the steps that touch the destination. Once the try block is entered, a
 * failure runs CreateUndo, and SystemRestoreUtil.Restore runs in finally.
 */
using System.IO;
using Directory = System.IO.Directory;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using Path = System.IO.Path;
using Trinet.Core.IO.Ntfs;
using cs_cap;
using cs_client;
using obdetia_model;
using britenex.Internal;
using ico;
using lnk;
using garretec.cloud.io;
using garretec.cloud.io.Cloud;
using Program = garretec.cloud.io.Program;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.log;
using garretec.system.io;
using garretec.system.reflection;
using garretec.system.runtime;
using OperatingSystem = garretec.system.runtime.OperatingSystem;
using garretec.system.validation;
using pu_client;
using vhd_df;
using receiver_client;
using system_restore;
using SearchOption = System.IO.SearchOption;
using Environment = System.Environment;
using SpecialFolder = System.Environment.SpecialFolder;
using CollectionsMarshal = System.Runtime.InteropServices.CollectionsMarshal;

namespace britenex;

/// <summary>
/// Holds no fields: every method works only on its arguments and the static clients it calls, so
/// one Create call leaves no state here for the next.
/// </summary>
public static class Packager
{
    /// <summary>
    /// Returns what InstallStuff returns, which is the result of the last installer run. It returns
    /// Program.TimeoutErrorCode after an InstallerTimeoutException and the ActualExitCode of an
    /// InstallerExitCodeException. Any other exception inside the try is rethrown wrapped, and
    /// exceptions before the try propagate unchanged. packageXml stays null until the description
    /// is built, so callers see null after early failures. With extend true, Path names an existing
    /// package file whose disk is reopened and captured into again instead of a new disk being
    /// created.
    /// </summary>
    public static int Create(PackageCreateArgs args, bool extend, out PackageXml? packageXml)
    {
        Log.MethodParams();

        packageXml = null;

        args.Print(Log.DebugWriter);

        // These three checks run before defaults and expansion, so an empty Name is refused here
        // even on extend.
        Validate.IsNotNullOrEmpty(args.Name, nameof(args.Name));
        Validate.IsNotNullOrEmpty(args.Path, nameof(args.Path));
        Validate.IsNotNullOrEmpty(args.Installer, nameof(args.Installer));

        // Must come first: SetNoSystemRestoreIf reads DontCapture.Value, and many later steps read
        // other options with .Value or !, which would throw on a null option.
        SetArgDefaults(args);
        SetNoSystemRestoreIf(args);
        // Expansion runs before the connections below, so the Path connection and every later path
        // check see the expanded folder.
        ExpandArgsEnvVars(args);
        // Each of the three lists has ten slots, and slot i of installers, installerArgs and
        // installerExitCodes describes the same installer.
        ConsolidateInstallerInfo(args, out var installers, out var installerArgs, out var installerExitCodes);

        Log.Debug("validating network connections");

        // The using declarations keep these connections open until Create returns, which covers
        // the upload, the undo and the restore in finally.
        using var connPath = new NetworkConnection(nameof(args.Path), args.Path, args.PathUsername, args.PathPassword);
        // The path returned by GetRemoteMsiInstallerFromArgs for the first installer gets its own
        // connection, opened with the installer credentials.
        var defaultInstallerPath = Installer.GetRemoteMsiInstallerFromArgs(args.Installer, args.InstallerArgs);
        using var connMsiInstaller0 = new NetworkConnection("msiInstaller0", defaultInstallerPath, args.InstallerUsername, args.InstallerPassword);
        using var connInstaller = new NetworkConnection(nameof(args.Installer), args.Installer, args.InstallerUsername, args.InstallerPassword);

        Log.Debug("validating prou host connection");

        // Host access is checked before any storage or disk work, so bad host settings fail while
        // there is still nothing to undo.
        PuClient.ValidateAccess(nameof(args.PuAddress), args.PuAddress, args.PuUsername, args.PuPassword);

        // cfs is the file system used for the destination probe, staging setup, downloads, uploads
        // and file checks in the rest of Create.
        GetIo(args.Path, args.PathUsername, args.PathPassword, args.CustomStorageUrl, args.AzureMaximumConcurrency,
            args.AzureInitialTransferSizeMb, args.AzureMaximumTransferSizeMb, out var cfs);

        ValidateArgs(args, extend);

        // For a new package Path is the destination folder. On extend it is the existing package
        // file, so its parent folder is probed instead: for example, a file D\App\App.vhdx probes
        // D\App.
        if (!extend)
        {
            ValidatePath(cfs, nameof(args.Path), args.Path);
        }
        else
        {
            ValidatePath(cfs, nameof(args.Path), cfs.Path.GetDirectoryName(args.Path));
        }

        ValidateArgsFiles(args, installers, installerArgs);
        // Runs after every argument and file check and before staging, so a duplicate name and
        // version is refused before anything is written.
        ValidPackageOnHost(args, extend);

        // Every staging, mount and final path used below comes from pp. On extend, CapFile on it
        // may be replaced after replay.
        var pp = PackagePaths.CalcPackagePaths(args, cfs, extend);

        // Empties the staging folders first. This is what lets ValidateStagingPathsAndFiles
        // require that no staging output exists yet.
        SetupStaging(pp, cfs);

        ValidateStagingPathsAndFiles(pp);
        PreValidateFinalPathsAndFiles(pp, cfs, extend);

        // Everything from here on is covered by CreateUndo on failure and by the restore in
        // finally.
        try
        {
            // With DontCapture, SetNoSystemRestoreIf has already switched the restore point off
            // and only the installers run. No disk, capture, description or upload is produced,
            // and the code comes straight from InstallStuff.
            if (args.DontCapture.Value)
            {
                return InstallStuff(args, pp.InstallerTempPath, installers, installerArgs, installerExitCodes, out _,
                    out _);
            }


            // Backup runs before any capture configuration or installer. Its matching Restore in
            // finally uses the same point name, the same NoSystemRestore flag and the same
            // alternative command.
            SystemRestoreUtil.Backup(args.NoSystemRestore.Value, "Obdetia System Restore Point", args.AltRestoreCmd,
                args.AltRestoreCmdArgs);

            // On extend the existing disk, description and icon are downloaded into staging here.
            // This must follow ValidateStagingPathsAndFiles, which requires those files to be
            // absent, and precede Vhd.Mount, which opens StagingVhdFile.
            CopyFilesLocalIfExtend(pp, cfs, extend);

            // Only a new package gets a fresh disk. Its size and fixed flag come from args and its
            // label from BuildVolumeLabel.
            if (!extend)
            {
                Vhd.Create(pp.StagingVhdFile,
                    BuildVolumeLabel(pp.ShortFileNameWoExt, pp.FullFileNameWoExt),
                    args.SizeGb.Value, false, args.Fixed.Value);
            }

            Vhd.Mount(pp.StagingVhdFile, pp.MountFolder);

            // The shortcut snapshot is taken before any installer runs, so GatherNetNewLnkFiles
            // can later keep only the shortcuts the installers added.
            var initialLnkFiles = GatherInitialLnkFiles();

            // Capture exclusions are applied before BeginCapture. UnConfigureCapture later removes
            // lists built from the same args.
            ConfigureCapture(args);

            if (extend)
            {
                // On extend the disk's existing content is replayed into the mount folder before
                // capture starts. The matching Reverse runs after EndCapture.
                CsWinClient.Replay(pp.MountFolder, false);
            }

            if (extend)
            {
                // An extended disk may already hold a cap file. If one is found it replaces the
                // computed CapFile; otherwise the computed path is kept.
                pp.CapFile = Cap.FindCapFile(pp.MountFolder) ?? pp.CapFile;
            }

            // Everything between here and EndCapture runs while capture is active: the installers,
            // icon extraction, hidden-folder cleanup on the disk, script copying and the optional
            // NGen update.
            CsWebClient.BeginCapture(pp.PackageFolder, args.NoHCCapture);

            // localInstallers and newArgs get one entry for each installer that actually ran.
            // CallToHome consumes them after upload.
            var retVal = InstallStuff(args, pp.InstallerTempPath, installers, installerArgs, installerExitCodes,
                out var localInstallers, out var newArgs);

            GatherNetNewLnkFiles(initialLnkFiles, out var netNewLnkFiles, out var netNewPackageLinks);

            // Returns an empty array when no primary shortcut exists. The bytes go into the
            // description and into the v1 .fa1 output.
            var primaryIcoBmpBytes = CreatePackageIco(netNewLnkFiles, pp, args.Test);

            // Removes every hidden top-level folder of the mounted disk, not only a recycle bin,
            // while the disk is still mounted.
            DeleteRecycleBin(pp.MountFolder);

            Scripts.AddScripts(pp.PackageFolder, args.PreActivationScript, args.PostActivationScript,
                args.PreDeactivationScript, args.PostDeactivationScript);

            NGenExeUpdate(args);

            CsWebClient.EndCapture();
            // The cap file is downloaded to pp.CapFile and then located again on the mounted disk.
            // The Cap steps below work on the file found there and on its folder.
            CsWebClient.DownloadCapFile(pp.CapFile);
            var capFile = Cap.FindCapFile(pp.MountFolder);
            var capDirectory = Cap.GetCapDirectory(capFile);

            // File associations are derived from that cap file together with the new package
            // links, and are later handed to CreatePackageXml.
            Cap.GatherExtensions(capFile, netNewPackageLinks, out var packageFileAssociations);

            // These three Cap calls change data on the still-mounted disk, so they must run before
            // the unmount below.
            Cap.CreateFileSuppressACL(capDirectory);
            Cap.CreateFileDisableShortPaths(capDirectory);
            Cap.UnTattooRegEntries(capFile);

            UnConfigureCapture(args);

            if (extend)
            {
                // Runs only on extend and pairs with the Replay done before capture.
                CsWinClient.Reverse(pp.MountFolder, true, false);
            }

            Vhd.Unmount(pp.StagingVhdFile, pp.MountFolder);
            // The mount folder is removed after unmount. GatherPrePlayBlocks creates it again if
            // it needs to mount the shadow disk.
            cfs.Directory.Delete(pp.MountFolder);

            // Runs after the main disk is unmounted because it mounts a shadow of that disk at the
            // same folder. It runs before CsWinClient.Stop because it still calls CsWinClient.
            var prePlayBlocks = GatherPrePlayBlocks(args, pp, cfs);

            CsWinClient.Stop();

            // A new package gets a description built from args. On extend, the description
            // downloaded into StagingXmlFile is loaded and updated.
            packageXml = CreatePackageXml(args, pp, cfs, extend, installers, installerArgs, primaryIcoBmpBytes,
                netNewPackageLinks, packageFileAssociations!, prePlayBlocks);

            // The first save puts the description into the staging folder before the .fa1 steps
            // run against StagingSubPath.
            SavePackageXmlToDisk(packageXml, pp.StagingXmlFile);

            CreateFlexAppOneV1(args, pp, primaryIcoBmpBytes, cfs);
            CreateFlexAppOneV2(args, pp, packageXml, cfs);

            // FixPackageXml sets the final file name and folder, and the host may hand back a
            // changed description. The second save below makes the uploaded file match that final
            // object.
            packageXml = FixPackageXml(packageXml, args, pp, cfs);
            packageXml = SavePackageXmlToHost(packageXml, args);

            SavePackageXmlToDisk(packageXml, pp.StagingXmlFile);

            // Fails here, before anything is uploaded, when an expected staging output is missing.
            PostValidateStagingPathsAndFiles(pp, cfs);
            LogFilesInPath(pp.StagingSubPath, cfs);

            // Replaces the final folder as a whole, so on extend its old contents are deleted
            // before the new files arrive.
            UploadToFinalPath(pp, packageXml.PackageType, cfs);
            LogFilesInPath(pp.FinalSubPath, cfs);

            // These steps run only after a successful upload. UpdateConfigWithFlexApp swallows its
            // own errors, but an exception from the other two reaches the catch below and runs
            // CreateUndo.
            WriteOurPackageXmlToAnotherPackageXml(args, packageXml);
            UpdateConfigWithFlexApp(args, packageXml);

            CallToHome(args, localInstallers, newArgs);

            // Staging is cleared only on success. On failure CreateUndo removes the same folders.
            TryDirectoryDelete(pp.StagingSubPath);
            TryDirectoryDelete(pp.InstallerTempPath);

            return retVal;
        }
        catch (Exception e)
        {
            Log.Error("---------------------------------------------------------------------------------------------------");
            Log.Error("--------------------------------------- ERROR -----------------------------------------------------");
            Log.Error("---------------------------------------------------------------------------------------------------");
            Log.Error($"error : {e.GetType().Name} {e.Message} {e.StackTrace}");
            Log.Error($"inner : {e.InnerException?.GetType().Name} {e.InnerException?.Message} {e.InnerException?.StackTrace}");
            // packageXml is still null here when the failure came before CreatePackageXml. For
            // extend the final folder argument is empty.
            CreateUndo(packageXml, pp.StagingSubPath, pp.InstallerTempPath, pp.StagingVhdFile, pp.StagingXmlFile, pp.StagingIcoFile, extend ? "" : pp.FinalSubPath, pp.MountFolder, args.PuAddress, args.PuUsername, args.PuPassword);

            // Installer timeouts and unexpected installer exit codes end as return codes after
            // cleanup instead of exceptions. For example, an InstallerExitCodeException with
            // ActualExitCode 1603 makes Create return 1603.
            switch (e)
            {
                case InstallerTimeoutException _:
                    return Program.TimeoutErrorCode;
                case InstallerExitCodeException iece:
                    return iece.ActualExitCode;
                default:
                    // Other failures are rethrown with the machine name before the message and the
                    // original exception as inner, e.g. "PC01 - StagingXmlFile: '...' was not
                    // found".
                    throw new Exception(Environment.MachineName + $" - {e.Message}", e);
            }
        }
        finally
        {
            // Runs after success, after a mapped return code and before a rethrow alike. The value
            // 10 and the flags are passed as given.
            SystemRestoreUtil.Restore(args.NoSystemRestore.Value, "Obdetia System Restore Point", 10, args.AltRestoreCmd, args.AltRestoreCmdArgs);
        }
    }

    /// <summary>
    /// Fills only options left null, so values the caller supplied are kept. After this, every
    /// bool? option and the size, timeout, exit code and Azure transfer settings have values.
    /// </summary>
    private static void SetArgDefaults(PackageCreateArgs args)
    {
        Log.MethodParams();

        args.Type ??= PackageType.Composite;
        args.SizeGb ??= PackageCreateArgs.DefaultSizeGb;
        args.WaitAfterInstallerExitsMs ??= PackageCreateArgs.DefaultWaitAfterInstallerExitsMs;
        args.InstallerTimeoutMs ??= PackageCreateArgs.DefaultInstallerTimeoutMs;
        args.InstallerExitCode ??= PackageCreateArgs.DefaultInstallerExitCode;
        args.Fixed ??= false;
        args.Test ??= false;
        args.NoHCCapture ??= false;
        args.NoSystemRestore ??= false;
        args.DontCopyInstallerLocal ??= false;
        args.CopyInstallerFolderLocal ??= false;
        args.NoCallToHome ??= false;
        args.DontCreateFlexAppOne ??= false;
        args.DontCreateFlexAppOneV1 ??= false;
        args.DontCreateFlexAppOneV2 ??= false;
        args.RunNGen ??= false;
        args.NGenForce ??= false;
        args.DontCaptureUserProfileData ??= false;
        args.DontCaptureUserRegistry ??= false;
        args.DontCapture ??= false;
        args.AzureMaximumConcurrency ??= PackageCreateArgs.DefaultAzureMaximumConcurrency;
        args.AzureInitialTransferSizeMb ??= PackageCreateArgs.DefaultAzureInitialTransferSizeMb;
        args.AzureMaximumTransferSizeMb ??= PackageCreateArgs.DefaultAzureMaximumTransferSizeMb;
    }



    /// <summary>
    /// Forces NoSystemRestore to true on three older Windows versions and whenever DontCapture is
    /// set. It never sets the flag back to false.
    /// </summary>
    internal static void SetNoSystemRestoreIf(PackageCreateArgs args)
    {
        Log.MethodParams();

        // The version is read from the Windows registry; no other system is one of the versions below.
        var osVersion = System.OperatingSystem.IsWindows() ? OperatingSystem.Version() : (OsVersion?)null;

        Log.Debug($"   osVersion : {osVersion}");

        if (osVersion == OsVersion.WindowsServer2003 || osVersion == OsVersion.WindowsVista ||
            osVersion == OsVersion.WindowsServer2008)
        {
            Log.Debug("   setting NoSystemRestore to true because of os version");
            args.NoSystemRestore = true;
        }

        Log.Debug($"   DontCapture : {args.DontCapture}");

        // DontCapture.Value relies on SetArgDefaults having run first; a null DontCapture would
        // throw here.
        if (args.DontCapture.Value)
        {
            Log.Debug("   setting NoSystemRestore to true because dont capture is true");
            args.NoSystemRestore = true;
        }
    }

    /// <summary>
    /// Replaces %NAME% references in Path, InstallerFolder, the four script paths and PackagesXml,
    /// in place. Null options stay null, and a reference with no matching variable stays as
    /// written, e.g. %NOPE%\x. Installer paths and arguments are expanded in
    /// ConsolidateInstallerInfo instead.
    /// </summary>
    private static void ExpandArgsEnvVars(PackageCreateArgs args)
    {
        Log.MethodParams();

        if (args.Path != null)
        {
            args.Path = Environment.ExpandEnvironmentVariables(args.Path);
        }

        if (args.InstallerFolder != null)
        {
            args.InstallerFolder = Environment.ExpandEnvironmentVariables(args.InstallerFolder);
        }

        if (args.PreActivationScript != null)
        {
            args.PreActivationScript = Environment.ExpandEnvironmentVariables(args.PreActivationScript);
        }

        if (args.PostActivationScript != null)
        {
            args.PostActivationScript = Environment.ExpandEnvironmentVariables(args.PostActivationScript);
        }

        if (args.PreDeactivationScript != null)
        {
            args.PreDeactivationScript = Environment.ExpandEnvironmentVariables(args.PreDeactivationScript);
        }

        if (args.PostDeactivationScript != null)
        {
            args.PostDeactivationScript = Environment.ExpandEnvironmentVariables(args.PostDeactivationScript);
        }

        if (args.PackagesXml != null)
        {
            args.PackagesXml = Environment.ExpandEnvironmentVariables(args.PackagesXml);
        }
    }

    /// <summary>
    /// Gathers the ten numbered installer slots into three lists of ten entries, keeping nulls so
    /// index i lines up across them. For example, with only Installer and Installer3 set,
    /// installers is [first, null, third] followed by seven nulls. Paths and arguments are
    /// expanded; exit codes are copied as given.
    /// </summary>
    private static void ConsolidateInstallerInfo(PackageCreateArgs args, out List<string?> installers,
        out List<string?> installerArgs, out List<int?> installerExitCodes)
    {
        Log.MethodParams();

        installers = new List<string?>
        {
            args.Installer, args.Installer2, args.Installer3, args.Installer4, args.Installer5, args.Installer6,
            args.Installer7, args.Installer8, args.Installer9, args.Installer10,
        }.Select(x => x == null ? null : Environment.ExpandEnvironmentVariables(x)).ToList();

        installerArgs = new List<string?>
        {
            args.InstallerArgs, args.InstallerArgs2, args.InstallerArgs3, args.InstallerArgs4, args.InstallerArgs5,
            args.InstallerArgs6, args.InstallerArgs7, args.InstallerArgs8, args.InstallerArgs9, args.InstallerArgs10,
        }.Select(x => x == null ? null : Environment.ExpandEnvironmentVariables(x)).ToList();

        installerExitCodes = new List<int?>
        {
            args.InstallerExitCode, args.InstallerExitCode2, args.InstallerExitCode3, args.InstallerExitCode4,
            args.InstallerExitCode5, args.InstallerExitCode6, args.InstallerExitCode7, args.InstallerExitCode8,
            args.InstallerExitCode9, args.InstallerExitCode10,
        };
    }

    /// <summary>
    /// Goes through all ten slots, naming them Installer0 to Installer9 in messages. For each it
    /// also checks the path GetRemoteMsiInstallerFromArgs derives from that installer and its
    /// arguments. The four scripts go through Validate.File, while PackagesXml goes through
    /// Validate.OptionalFile.
    /// </summary>
    private static void ValidateArgsFiles(PackageCreateArgs args, List<string?> installers,
        List<string?> installerArgs)
    {
        Log.MethodParams();

        for (var i = 0; i < installers.Count; i++)
        {
            Validate.File("Installer" + i, installers[i]);

            var remoteMsiInstaller = Installer.GetRemoteMsiInstallerFromArgs(installers[i]!, installerArgs[i]);

            Validate.File("msiInstaller" + i, remoteMsiInstaller);
        }

        Validate.File(nameof(args.PreActivationScript), args.PreActivationScript);
        Validate.File(nameof(args.PostActivationScript), args.PostActivationScript);
        Validate.File(nameof(args.PreDeactivationScript), args.PreDeactivationScript);
        Validate.File(nameof(args.PostDeactivationScript), args.PostDeactivationScript);
        Validate.OptionalFile(nameof(args.PackagesXml), args.PackagesXml);
    }

    private static void ValidPackageOnHost(PackageCreateArgs args, bool extend)
    {
        Log.MethodParams();

        if (string.IsNullOrEmpty(args.PuAddress))
        {
            Log.Debug("   PuAddress is empty, will not validate package does not exist");
            return;
        }

        if (extend)
        {
            Log.Debug("   extend is true, will not validate package exists");
            return;
        }

        var pu = PuClient.Get(args.PuAddress, args.PuUsername, args.PuPassword)!;

        if (pu != null)
        {
            var all = pu.Where(x => x.Name.Equals(args.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            if (all.Count() > 0)
            {
                PackageXmlFactory.ParseVersion(args.PackageVersion, out var majorFromArgsPackageVersion,
                    out var minorFromArgsPackageVersion, out var buildFromArgsPackageVersion,
                    out int revisionFromArgsPackageVersion);

                var existing = all.Where(x =>
                    x.VersionMajor == majorFromArgsPackageVersion &&
                    x.VersionMinor == minorFromArgsPackageVersion &&
                    x.VersionBuild == buildFromArgsPackageVersion &&
                    x.VersionRevision == revisionFromArgsPackageVersion).ToList();

                if (existing.Count > 0)
                {
                    throw new ArgumentException(
                        $"'{existing.Count}' package(s) with name '{args.Name}' and version '{args.PackageVersion}' already exists. package will not be created.");
                }
            }
        }
    }

    /// <summary>
    /// The path extension selects the mode. A new package needs a folder path, so a path ending
    /// .vhd, .vhdx or .fa1 in any case is refused, and an extend needs one of those endings. Only a
    /// new package checks Name, Type and SizeGb; on extend those options are reported as ignored.
    /// </summary>
    private static void ValidateArgs(PackageCreateArgs args, bool extend)
    {
        Log.MethodParams();

        if (string.IsNullOrEmpty(args.Path))
        {
            throw new ArgumentException("Path cannot be empty");
        }

        if (string.IsNullOrEmpty(args.Installer))
        {
            throw new ArgumentException("Installer cannot be empty");
        }

        if (!extend)
        {
            if (string.IsNullOrEmpty(args.Name))
            {
                throw new ArgumentException("Name cannot be empty");
            }

            if (args.Path.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase) ||
                args.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase) ||
                args.Path.EndsWith(".fa1", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("package path must be a path to folder, was " + args.Path);
            }

            // SetArgDefaults has already replaced a null Type with Composite, so only an explicit
            // other value can fail this check.
            var isComposite = args.Type == PackageType.Composite;
            var isProcess = args.Type == PackageType.Process;
            var isFileAssociation = args.Type == PackageType.FileAssociation;

            if (!isComposite && !isProcess && !isFileAssociation)
            {
                throw new Exception($"package type must be {PackageType.Composite} or {PackageType.Process} or {PackageType.FileAssociation}, was {args.Type}");
            }

            // Zero or negative sizes are refused here, before any disk is created.
            if (args.SizeGb <= 0)
            {
                throw new ArgumentException($"sizeGb '{args.SizeGb}' must be greater than zero");
            }
        }
        else
        {
            if (!args.Path.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase) &&
                !args.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase) &&
                !args.Path.EndsWith(".fa1", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception($"package path must be to a {PackageType.Composite} or {PackageType.Process} or {PackageType.FileAssociation}, was {args.Path}");
            }

            if (args.Type != null)
            {
                Log.Warn("Type is not supported for extend, will be ignored");
            }

            if (args.SizeGb != null)
            {
                Log.Warn("SizeGb is not supported for extend, will be ignored");
            }

            if (args.Fixed != null)
            {
                Log.Warn("Fixed is not supported for extend, will be ignored");
            }

            if (args.Test != null)
            {
                Log.Warn("Test is not supported for extend, will be ignored");
            }
        }
    }

    /// <summary>
    /// Deletes each of the three staging folders recursively when present and recreates it empty,
    /// so no file from an earlier run survives. The folders are handled parent first, StagingPath
    /// before StagingSubPath and InstallerTempPath.
    /// </summary>
    private static void SetupStaging(PackagePaths pp, ICloudFileSystem cfs)
    {
        Log.MethodParams();

        if (cfs.Directory.Exists(pp.StagingPath))
        {
            cfs.Directory.Delete(pp.StagingPath, true);
        }

        cfs.Directory.CreateDirectory(pp.StagingPath);

        if (cfs.Directory.Exists(pp.StagingSubPath))
        {
            cfs.Directory.Delete(pp.StagingSubPath, true);
        }

        cfs.Directory.CreateDirectory(pp.StagingSubPath);

        if (cfs.Directory.Exists(pp.InstallerTempPath))
        {
            cfs.Directory.Delete(pp.InstallerTempPath, true);
        }

        cfs.Directory.CreateDirectory(pp.InstallerTempPath);
    }

    /// <summary>
    /// Checks the local file system directly rather than through cfs. Both working folders must
    /// exist, and none of the eight staging outputs may exist yet, so no later step can pick up a
    /// file from an earlier run.
    /// </summary>
    private static void ValidateStagingPathsAndFiles(PackagePaths pp)
    {
        Log.MethodParams();

        if (!Directory.Exists(pp.InstallerTempPath))
        {
            throw new DirectoryNotFoundException("InstallerTempPath: '" + pp.InstallerTempPath + "' does not exist");
        }

        if (!Directory.Exists(pp.StagingSubPath))
        {
            throw new DirectoryNotFoundException("StagingSubPath: '" + pp.StagingSubPath + "' does not exist");
        }

        if (File.Exists(pp.StagingVhdFile))
        {
            throw new Exception("StagingVhdFile: '" + pp.StagingVhdFile + "' already exists");
        }

        if (File.Exists(pp.StagingShadowVhdFile))
        {
            throw new Exception("StagingShadowVhdFile: '" + pp.StagingShadowVhdFile + "' already exists");
        }

        if (File.Exists(pp.StagingXmlFile))
        {
            throw new Exception("StagingXmlFile: '" + pp.StagingXmlFile + "' already exists");
        }

        if (File.Exists(pp.StagingIcoFile))
        {
            throw new Exception("StagingIcoFile: '" + pp.StagingIcoFile + "' already exists");
        }

        if (File.Exists(pp.StagingFA1V1File))
        {
            throw new Exception("StagingFA1V1File: '" + pp.StagingFA1V1File + "' already exists");
        }

        if (File.Exists(pp.StagingFA1ExeV1File))
        {
            throw new Exception("StagingFA1ExeV1File: '" + pp.StagingFA1ExeV1File + "' already exists");
        }

        if (File.Exists(pp.StagingFA1V2File))
        {
            throw new Exception("StagingFA1V2File: '" + pp.StagingFA1V2File + "' already exists");
        }

        if (File.Exists(pp.StagingFA1ExeV2File))
        {
            throw new Exception("StagingFA1ExeV2File: '" + pp.StagingFA1ExeV2File + "' already exists");
        }
    }

    /// <summary>
    /// A new package must not overwrite an existing final folder. An extend needs the final folder
    /// and its description file to exist, plus either the disk or both v2 .fa1 outputs.
    /// </summary>
    private static void PreValidateFinalPathsAndFiles(PackagePaths pp, ICloudFileSystem cfs, bool extend)
    {
        Log.MethodParams();

        if (!extend)
        {
            if (cfs.Directory.Exists(pp.FinalSubPath))
            {
                throw new Exception("FinalSubPath: '" + pp.FinalSubPath + "' already exists");
            }
        }
        else
        {
            if (!cfs.Directory.Exists(pp.FinalSubPath))
            {
                throw new DirectoryNotFoundException("FinalSubPath: '" + pp.FinalSubPath + "' does not exist");
            }

            if (!cfs.File.Exists(pp.FinalXmlFile))
            {
                throw new FileNotFoundException("FinalXmlFile: '" + pp.FinalXmlFile + "' does not exist");
            }

            // For example, a final folder holding the description and the v2 .fa1 without its exe
            // fails here, while one with the description and the disk passes.
            if (!cfs.File.Exists(pp.FinalVhdFile) && (!cfs.File.Exists(pp.FinalFA1V2File) ||
                !cfs.File.Exists(pp.FinalFA1ExeV2File)))
            {
                throw new FileNotFoundException($"FinalVhdFile does not exist AND neither does FinalFA1V2File, FinalFA1ExeV2File!");
            }
        }
    }

    /// <summary>
    /// Runs only on extend and copies whichever of the final disk, description and icon exist into
    /// staging. When the disk is absent but the v2 exe exists, the v2 files are downloaded and the
    /// exe is extracted into StagingSubPath. That extraction must yield StagingVhdFile; otherwise
    /// both folder listings are logged and an ArgumentException is thrown.
    /// </summary>
    private static void CopyFilesLocalIfExtend(PackagePaths pp, ICloudFileSystem cfs, bool extend)
    {
        Log.MethodParams();

        if (!extend)
        {
            Log.Debug(
                "   create (not extend) so nothing to download");
            return;
        }

        if (cfs.File.Exists(pp.FinalVhdFile))
        {
            cfs.File.Download(pp.FinalVhdFile, pp.StagingVhdFile, true);
        }

        if (cfs.File.Exists(pp.FinalXmlFile))
        {
            cfs.File.Download(pp.FinalXmlFile, pp.StagingXmlFile, true);
        }

        if (cfs.File.Exists(pp.FinalIcoFile))
        {
            cfs.File.Download(pp.FinalIcoFile, pp.StagingIcoFile, true);
        }

        // This branch is the only way a package stored as v2 .fa1 outputs gets a disk, which
        // Vhd.Mount needs later.
        if (!cfs.File.Exists(pp.FinalVhdFile) && cfs.File.Exists(pp.FinalFA1ExeV2File))
        {
            if (cfs.File.Exists(pp.FinalFA1V2File))
            {
                cfs.File.Download(pp.FinalFA1V2File, pp.StagingFA1V2File, true);
            }

            if (cfs.File.Exists(pp.FinalFA1ExeV2File))
            {
                cfs.File.Download(pp.FinalFA1ExeV2File, pp.StagingFA1ExeV2File, true);
            }

            CsWinClient.Extract(pp.StagingFA1ExeV2File, pp.StagingSubPath);

            if (!cfs.File.Exists(pp.StagingVhdFile))
            {
                Log.Error(
                    $"   vhd file '{pp.FinalVhdFile}' did not exist but fa1 exe file '{pp.FinalFA1ExeV2File}' did, but extract did not created expected file '{pp.StagingVhdFile}'");
                Log.Error("   list of remote files in '" + pp.FinalSubPath + "' for debugging:");
                cfs.Directory.GetFiles(pp.FinalSubPath).ToList().ForEach(x => Log.Debug("      " + x));

                Log.Error("   list of local files in '" + pp.StagingSubPath + "' for debugging:");
                cfs.Directory.GetFiles(pp.StagingSubPath).ToList().ForEach(x => Log.Debug("      " + x));

                throw new ArgumentException("StagingVhdFile: '" + pp.StagingVhdFile + "' does not exist");
            }
        }
    }

    /// <summary>
    /// Applies the lists from GetConfigureCaptureData. UnConfigureCapture passes lists built the
    /// same way, so the two calls cover the same entries.
    /// </summary>
    internal static void ConfigureCapture(PackageCreateArgs args)
    {
        Log.MethodParams();

        GetConfigureCaptureData(args, out var ignoredFsPaths, out var ignoredRegPaths, out var differentialPaths);

        CsWinClient.Configure(ignoredFsPaths, ignoredRegPaths, differentialPaths, false, false, true);
    }

    /// <summary>
    /// Returns the capture exclusions: the user profile, the c:\obdetia tree, and optionally the
    /// per-user registry. APPDATA and LOCALAPPDATA are treated as differential paths unless user
    /// profile data is excluded. The lists are sized and filled through spans, two entries each.
    /// </summary>
    private static void GetConfigureCaptureData(PackageCreateArgs args, out List<string>? ignoredFsPaths,
        out List<string>? ignoredRegPaths, out List<string>? differentialPaths)
    {
        // SetCount sizes the list to two empty slots so the span can fill them by index. Each list
        // built this way ends with exactly two entries.
        var ignoredFsPathList = new List<string>(2);
        CollectionsMarshal.SetCount(ignoredFsPathList, 2);
        var ignoredFsPathSpan =
            CollectionsMarshal.AsSpan(ignoredFsPathList);
        ignoredFsPathSpan[0] = Environment.ExpandEnvironmentVariables(@"%userprofile%\*.*");
        ignoredFsPathSpan[1] = @"c:\obdetia\*.*";
        ignoredFsPaths = ignoredFsPathList;

        List<string>? ignoredRegPathList;
        // A null DontCaptureUserRegistry also counts as set here. Only an explicit false keeps the
        // user registry in the capture.
        if (args.DontCaptureUserRegistry != false)
        {
            ignoredRegPathList = new List<string>(2);
            CollectionsMarshal.SetCount(ignoredRegPathList, 2);
            var ignoredRegPathSpan =
                CollectionsMarshal.AsSpan(ignoredRegPathList);
            ignoredRegPathSpan[0] = @"Registry.User";
            ignoredRegPathSpan[1] = @"HKCU";
        }
        else
        {
            ignoredRegPathList = null;
        }

        ignoredRegPaths = ignoredRegPathList;

        List<string>? differentialPathList;
        // Here null counts as false: the differential paths are used unless
        // DontCaptureUserProfileData is explicitly true.
        if (args.DontCaptureUserProfileData != true)
        {
            differentialPathList = new List<string>(2);
            CollectionsMarshal.SetCount(differentialPathList, 2);
            var differentialPathSpan =
                CollectionsMarshal.AsSpan(differentialPathList);
            // An unset APPDATA or LOCALAPPDATA gives an empty-string entry rather than dropping
            // the slot.
            differentialPathSpan[0] = Environment.GetEnvironmentVariable("APPDATA") ?? "";
            differentialPathSpan[1] = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        }
        else
        {
            differentialPathList = null;
        }

        differentialPaths = differentialPathList;
    }

    /// <summary>
    /// Rebuilds the lists from the same args, so the entries removed match those ConfigureCapture
    /// added. The three trailing flags are the reverse of the ones passed there.
    /// </summary>
    internal static void UnConfigureCapture(PackageCreateArgs args)
    {
        Log.MethodParams();

        GetConfigureCaptureData(args, out var ignoredFsPaths, out var ignoredRegPaths, out var differentialPaths);

        CsWinClient.Unconfigure(ignoredFsPaths, ignoredRegPaths, differentialPaths, true, true, false);
    }

    /// <summary>
    /// Records the shortcut files in Lnk's default special folders before any installer runs.
    /// </summary>
    private static List<string> GatherInitialLnkFiles()
    {
        Log.MethodParams();

        var startingSpecialFolders = Lnk.DefaultSpecialFolders();

        var initialLnkFiles = Lnk.Find(startingSpecialFolders)!;

        Log.Debug("   initialLnkFiles:");
        initialLnkFiles.ForEach(lnk => Log.Debug("      " + lnk));

        return initialLnkFiles;
    }

    /// <summary>
    /// Finds shortcuts present now but absent from the snapshot, loads each with its icon and
    /// converts them to package links. Null results from Lnk or LnkUtil become empty lists, so
    /// callers can use Count and iterate without null checks.
    /// </summary>
    private static void GatherNetNewLnkFiles(List<string> initialLnkFiles, out List<string>? netNewLnkFiles,
        out List<PackageLink>? netNewPackageLinks)
    {
        Log.MethodParams();

        var startingSpecialFolders = Lnk.DefaultSpecialFolders();

        netNewLnkFiles = Lnk.FindExcept(initialLnkFiles, startingSpecialFolders) ?? new List<string>();
        var netNewWinLinks = Lnk.GetAll(netNewLnkFiles, GetShortcutMode.ForceLoadIcon) ?? new List<WinLink>();
        netNewPackageLinks = LnkUtil.ToPackageLink(netNewWinLinks) ?? new List<PackageLink>();

        Log.Debug("   netNewLnkFiles:");
        netNewLnkFiles.ForEach(lnk => Log.Debug("      " + lnk));
    }

    /// <summary>
    /// Picks one primary shortcut and extracts its icon as BMP bytes, returning an empty array when
    /// there is no primary or extraction yields null. With test true it also writes debug BMPs into
    /// staging. The icon resource file is written only when at least one new shortcut exists, which
    /// is why the upload checks for StagingIcoFile.
    /// </summary>
    private static byte[] CreatePackageIco(List<string>? netNewLnkFiles, PackagePaths pp, bool? test)
    {
        Log.MethodParams();

        var primaryLnkFile = Lnk.PickPrimary(netNewLnkFiles!) ?? "";

        var primaryIcoBmpBytes = Array.Empty<byte>();
        if (!string.IsNullOrEmpty(primaryLnkFile))
        {
            primaryIcoBmpBytes = Ico.ExtractBmp(primaryLnkFile) ?? new byte[0];

            if (test == true)
            {
                WriteIcoBmp(pp.StagingSubPath, netNewLnkFiles!, primaryLnkFile, ref primaryIcoBmpBytes);
            }
        }

        if (netNewLnkFiles!.Count > 0)
        {
            Ico.CreateResourceDll(netNewLnkFiles!, pp.StagingIcoFile);
        }

        return primaryIcoBmpBytes;
    }

    /// <summary>
    /// Runs only when pp.GatherPrePlayBlocks is set. It makes a shadow of the finished staging
    /// disk, mounts it, replays and reverses it, and reads the cached blocks for the first shadow's
    /// hash key. Any failure is logged as a warning and gives null, so the package is still built,
    /// just without this data.
    /// </summary>
    private static string? GatherPrePlayBlocks(PackageCreateArgs args, PackagePaths pp, ICloudFileSystem cfs)
    {
        Log.MethodParams();

        if (!pp.GatherPrePlayBlocks)
        {
            Log.Debug("   GatherPrePlayBlocks is false, will not gather pre play blocks");
            return null;
        }

        try
        {
            CsWebClient.CreateDiskShadow(pp.StagingShadowVhdFile, pp.StagingVhdFile);
            // Only the first entry of GetDiskShadows is used. A null list gives a null key, which
            // is passed on as an empty string.
            var diskShadowHashKey = CsWebClient.GetDiskShadows()?[0].HashKey;

            Log.Debug("   diskShadowHashKey : " + diskShadowHashKey);

            // Create deleted the mount folder after the main unmount, so it is recreated before
            // the shadow is mounted.
            if (!cfs.Directory.Exists(pp.MountFolder))
            {
                cfs.Directory.CreateDirectory(pp.MountFolder);
            }

            Vhd.Mount(pp.StagingShadowVhdFile, pp.MountFolder);
            CsWinClient.Replay(pp.MountFolder, false);
            CsWinClient.Reverse(pp.MountFolder, true, false);

            var prePlayBlocks = CsWinClient.GatherCachedBlocksAsString(diskShadowHashKey ?? "");

            // Long block strings are cut to their first 300 characters plus "..." in the log; for
            // example, a 1,000-character string logs 303 characters.
            Log.Debug(
                "   prePlayBlocks     : " + (prePlayBlocks == null
                    ? null
                    : prePlayBlocks.Length <= 300
                        ? prePlayBlocks
                        : prePlayBlocks?.Substring(0, 300) + "..."));

            // The shadow is unmounted, its mount folder removed and the shadow deleted through
            // CsWebClient. The direct file delete below runs only if the file is still there.
            Vhd.Unmount(pp.StagingShadowVhdFile, pp.MountFolder);
            cfs.Directory.Delete(pp.MountFolder);

            CsWebClient.DeleteDiskShadow(pp.StagingShadowVhdFile);
            if (cfs.File.Exists(pp.StagingShadowVhdFile))
            {
                cfs.File.Delete(pp.StagingShadowVhdFile);
            }

            Log.Debug("   finished gathering pre play blocks");
            return prePlayBlocks;
        }
        catch (Exception e)
        {
            Log.Warn("error gathering pre play blocks " + e.GetType().Name + " " + e.Message);

            return null;
        }
    }

    /// <summary>
    /// A new package gets a description built from args, paths, installers, the icon, links,
    /// associations and pre-play blocks. On extend the description downloaded into StagingXmlFile
    /// is loaded and updated with the same kinds of data. Type, SizeGb and Fixed are used only for
    /// a new package.
    /// </summary>
    private static PackageXml CreatePackageXml(PackageCreateArgs args, PackagePaths pp, ICloudFileSystem cfs,
        bool extend,
        List<string?> installers,
        List<string?> installerArgs, byte[] primaryIcoBmpBytes, List<PackageLink>? netNewPackageLinks,
        List<PackageFileAssociation> packageFileAssociations,
        string? prePlayBlocks)
    {
        Log.MethodParams();

        PackageXml packageXml;

        if (!extend)
        {
            packageXml = PackageXmlFactory.New
            (
                args.Name!,
                args.Type!.Value,
                pp.StagingVhdFile,
                pp.FinalVhdFile,
                installers,
                installerArgs,
                args.InitiatingUsername,
                args.PathUsername,
                args.InstallerUsername,
                args.SizeGb!.Value,
                args.Fixed!.Value,
                primaryIcoBmpBytes,
                args.PackageVersion,
                netNewPackageLinks,
                packageFileAssociations,
                prePlayBlocks
            );
        }
        else
        {
            packageXml = PackageXmlSerializer.Load(pp.StagingXmlFile);

            PackageXmlFactory.Update
            (
                packageXml,
                args.Name!,
                pp.StagingVhdFile,
                installers,
                installerArgs,
                args.InitiatingUsername,
                args.PathUsername,
                args.InstallerUsername,
                args.PackageVersion,
                primaryIcoBmpBytes,
                netNewPackageLinks,
                packageFileAssociations,
                prePlayBlocks
            );
        }

        return packageXml;
    }

    /// <summary>
    /// When PuAddress is set, the description is sent with PuClient.Add, and the object it returns
    /// replaces the local one. AltDataFileName is read first and copied back onto the result when
    /// it was non-empty, so the .fa1 name set by FixPackageXml is kept after this call.
    /// </summary>
    private static PackageXml SavePackageXmlToHost(PackageXml packageXml, PackageCreateArgs args)
    {
        var altDataFileName = packageXml.AltDataFileName;
        if (!string.IsNullOrEmpty(args.PuAddress))
        {
            packageXml = PuClient.Add(packageXml, args.PuAddress, args.PuUsername, args.PuPassword);
        }

        if (!string.IsNullOrEmpty(altDataFileName))
        {
            packageXml.AltDataFileName = altDataFileName;
        }

        return packageXml;
    }

    private static void SavePackageXmlToDisk(PackageXml packageXml, string xmlFile)
    {
        PackageXmlSerializer.Save(packageXml, xmlFile);
    }

    /// <summary>
    /// Sets the names the uploaded description carries. FileName is the v2 .fa1 file name when the
    /// final type is fa1 and the disk file name otherwise; FilePath is always the folder of
    /// FinalVhdFile; AltDataFileName is set only for fa1. For example, FinalVhdFile D\App.vhdx with
    /// fa1 type and v2 file D\App.fa1 gives FileName App.fa1, FilePath D and AltDataFileName
    /// App.fa1.
    /// </summary>
    private static PackageXml FixPackageXml(PackageXml packageXml, PackageCreateArgs args, PackagePaths pp, ICloudFileSystem cfs)
    {
        if (pp.FinalPackageTypeIsFa1)
        {
            packageXml.FileName = cfs.Path.GetFileName(pp.FinalFA1V2File);
        }
        else
        {
            packageXml.FileName = cfs.Path.GetFileName(pp.FinalVhdFile);
        }

        packageXml.FilePath = cfs.Path.GetDirectoryName(pp.FinalVhdFile) ?? "";

        if (pp.FinalPackageTypeIsFa1)
        {
            packageXml.AltDataFileName = cfs.Path.GetFileName(pp.FinalFA1V2File);
        }

        if (pp.FinalPackageTypeIsFa1)
        {
            var fA1V2Length = new FileInfo(pp.StagingFA1V2File).Length;
            var fA1ExeV2Length = new FileInfo(pp.StagingFA1ExeV2File).Length;
        }
        else
        {
            var vhdLength = new FileInfo(pp.StagingVhdFile).Length;
        }

        return packageXml;
    }

    /// <summary>
    /// Runs only when pp.CreateFlexAppOneV1 is set. Old v1 outputs are deleted first, so the
    /// existence check after creation reflects this run. A missing exe is logged with a folder
    /// listing but not thrown; PostValidateStagingPathsAndFiles decides later whether that is
    /// fatal.
    /// </summary>
    private static void CreateFlexAppOneV1(PackageCreateArgs args, PackagePaths pp, byte[] primaryIcoBmpBytes,
        ICloudFileSystem cfs)
    {
        Log.MethodParams();

        if (!pp.CreateFlexAppOneV1)
        {
            Log.Debug("   CreateFlexAppOneV1 is false, will not create");
            return;
        }

        if (cfs.File.Exists(pp.StagingFA1V1File))
        {
            cfs.File.Delete(pp.StagingFA1V1File);
        }

        if (cfs.File.Exists(pp.StagingFA1ExeV1File))
        {
            cfs.File.Delete(pp.StagingFA1ExeV1File);
        }

        CsWinClient.CreateFa1V1(pp.StagingSubPath, args.FlexAppOneCliOverride, primaryIcoBmpBytes, pp.ShortFA1V1FileNameWoExt, pp.ShortFA1V1FileNameWoExt);

        if (!cfs.File.Exists(pp.StagingFA1ExeV1File))
        {
            Log.Error("   attempted to create fa1 v1 exe '" + pp.StagingFA1ExeV1File + "', but it was not created");
            LogFilesInPath(pp.StagingSubPath, cfs);
        }
    }

    /// <summary>
    /// Runs only when pp.CreateFlexAppOneV2 is set. Before CreateFa1V2, the description may be
    /// changed in memory and saved to staging: a FileName ending .fa1 becomes .vhdx, and
    /// DisplayName is set to ShortFileNameWoExt. The finally block restores both and saves again,
    /// so the object and the staging file return to their earlier values whether or not CreateFa1V2
    /// throws.
    /// </summary>
    private static void CreateFlexAppOneV2(PackageCreateArgs args, PackagePaths pp, PackageXml packageXml,
        ICloudFileSystem cfs)
    {
        Log.MethodParams();

        if (!pp.CreateFlexAppOneV2)
        {
            Log.Debug("   CreateFlexAppOneV2 is false, will not create");
            return;
        }

        if (cfs.File.Exists(pp.StagingFA1V2File))
        {
            cfs.File.Delete(pp.StagingFA1V2File);
        }

        if (cfs.File.Exists(pp.StagingFA1ExeV2File))
        {
            cfs.File.Delete(pp.StagingFA1ExeV2File);
        }

        var resave = false;
        var originalFileName = packageXml.FileName;
        var originalDisplayName = packageXml.DisplayName;

        // EndsWith with a string argument is case-sensitive and culture-based, so a name ending
        // .FA1 is left alone, and a null FileName counts as not matching.
        var doesFilenameEndWithFa1 = packageXml.FileName?.EndsWith(".fa1") ?? false;
        var hasPackageDisplayNameChanged = packageXml.DisplayName != pp.ShortFileNameWoExt;
        // The description is saved only when one of the two changes is made, so an unchanged
        // description is not rewritten before or after.
        resave = doesFilenameEndWithFa1 || hasPackageDisplayNameChanged;

        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} doesFilenameEndWithFa1       : {doesFilenameEndWithFa1}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} hasPackageDisplayNameChanged : {hasPackageDisplayNameChanged}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} resave                       : {resave}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} pp.ShortFileNameWoExt        : {pp.ShortFileNameWoExt}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} originalFileName             : {originalFileName}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} originalDisplayName          : {originalDisplayName}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} packageXml.FileName          : {packageXml.FileName}");
        Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} packageXml.DisplayName       : {packageXml.DisplayName}");

        try
        {
            if (doesFilenameEndWithFa1)
            {
                // For example, 'App_1.0.fa1' loses its last four characters and becomes
                // 'App_1.0.vhdx'.
                packageXml.FileName = packageXml.FileName!.Substring(0, packageXml.FileName.Length - ".fa1".Length) + ".vhdx";
            }

            if (hasPackageDisplayNameChanged)
            {
                packageXml.DisplayName = pp.ShortFileNameWoExt;
            }

            Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} packageXml.FileName          : {packageXml.FileName}");
            Log.Debug($" {nameof(Packager)}.{nameof(CreateFlexAppOneV2)} packageXml.DisplayName       : {packageXml.DisplayName}");

            if (resave)
            {
                SavePackageXmlToDisk(packageXml, pp.StagingXmlFile);
            }

            CsWinClient.CreateFa1V2(pp.StagingSubPath, pp.ShortFileNameWoExt!, pp.FullFileNameWoExt!);
        }
        finally
        {
            if (doesFilenameEndWithFa1)
            {
                packageXml.FileName = originalFileName;
            }

            if (hasPackageDisplayNameChanged)
            {
                packageXml.DisplayName = originalDisplayName;
            }

            if (resave)
            {
                SavePackageXmlToDisk(packageXml, pp.StagingXmlFile);
            }
        }

        // Missing outputs are only logged here. PostValidateStagingPathsAndFiles throws for them
        // when the final type is fa1.
        if (!cfs.File.Exists(pp.StagingFA1V2File))
        {
            Log.Error("attempted to create fa1 v2 fa1 '" + pp.StagingFA1V2File + "', but it was not created");
        }

        if (!cfs.File.Exists(pp.StagingFA1ExeV2File))
        {
            Log.Error("attempted to create fa1 v2 exe '" + pp.StagingFA1ExeV2File + "', but it was not created");
        }

        if (!cfs.File.Exists(pp.StagingFA1V2File) || !cfs.File.Exists(pp.StagingFA1ExeV2File))
        {
            Log.Error("   attempted to create fa1 v2 files but they were not created");
            LogFilesInPath(pp.StagingSubPath, cfs);
        }
    }

    /// <summary>
    /// Calls NGenExe.Update only when RunNGen is set, forwarding NGenForce. Create calls this while
    /// capture is still active.
    /// </summary>
    private static void NGenExeUpdate(PackageCreateArgs args)
    {
        Log.MethodParams();

        if (!args.RunNGen!.Value)
        {
            Log.Debug($"   {nameof(args.RunNGen)} is false, will not run");
            return;
        }

        NGenExe.Update(args.NGenForce!.Value);
    }

    /// <summary>
    /// This is the last check before upload. For an fa1 final type each enabled output must exist:
    /// the v1 exe when v1 is on, and both v2 files when v2 is on. Otherwise the staging disk must
    /// exist. The description file is required in every case.
    /// </summary>
    private static void PostValidateStagingPathsAndFiles(PackagePaths pp, ICloudFileSystem cfs)
    {
        Log.MethodParams();

        if (pp.FinalPackageTypeIsFa1)
        {
            if (pp.CreateFlexAppOneV1 && !cfs.File.Exists(pp.StagingFA1ExeV1File))
            {
                throw new FileNotFoundException("StagingFA1ExeV1File: '" + pp.StagingFA1ExeV1File + "' was not found");
            }

            if (pp.CreateFlexAppOneV2 && !cfs.File.Exists(pp.StagingFA1ExeV2File))
            {
                throw new FileNotFoundException("StagingFA1ExeV2File: '" + pp.StagingFA1ExeV2File + "' was not found");
            }

            if (pp.CreateFlexAppOneV2 && !cfs.File.Exists(pp.StagingFA1V2File))
            {
                throw new FileNotFoundException("StagingFA1V2File: '" + pp.StagingFA1V2File + "' was not found");
            }
        }
        else
        {
            if (!cfs.File.Exists(pp.StagingVhdFile))
            {
                throw new FileNotFoundException("StagingVhdFile: '" + pp.StagingVhdFile + "' was not found");
            }
        }

        if (!cfs.File.Exists(pp.StagingXmlFile))
        {
            throw new FileNotFoundException("StagingXmlFile: '" + pp.StagingXmlFile + "' was not found");
        }
    }

    /// <summary>
    /// Deletes the final folder recursively when present, recreates it and uploads the description
    /// first, then the disk unless the final type is fa1. The icon and each .fa1 output are
    /// uploaded only if they exist in staging, so an optional output that was not made causes no
    /// error here.
    /// </summary>
    private static void UploadToFinalPath(PackagePaths pp, PackageType packageType, ICloudFileSystem cfs)
    {
        Log.MethodParams();

        Log.Debug($"   Uploading from '{pp.StagingSubPath}' to '{pp.FinalSubPath}'");

        if (cfs.Directory.Exists(pp.FinalSubPath))
        {
            cfs.Directory.Delete(pp.FinalSubPath, true);
        }

        cfs.Directory.CreateDirectory(pp.FinalSubPath);

        Log.Debug($"   Uploading '{pp.StagingXmlFile}' to '{pp.FinalXmlFile}'");
        cfs.File.Upload(pp.StagingXmlFile, pp.FinalXmlFile, true);

        if (pp.FinalPackageTypeIsFa1)
        {
            Log.Debug("   FinalPackageTypeIsFa1 is true, so will not upload vhd(x) file");
        }
        else
        {
            Log.Debug($"   Uploading '{pp.StagingVhdFile}' to '{pp.FinalVhdFile}'");
            cfs.File.Upload(pp.StagingVhdFile, pp.FinalVhdFile, true);
        }

        if (cfs.File.Exists(pp.StagingIcoFile))
        {
            Log.Debug($"   Uploading '{pp.StagingIcoFile}' to '{pp.FinalIcoFile}'");
            cfs.File.Upload(pp.StagingIcoFile, pp.FinalIcoFile, true);
        }

        if (cfs.File.Exists(pp.StagingFA1V1File))
        {
            Log.Debug($"   Uploading '{pp.StagingFA1V1File}' to '{pp.FinalFA1V1File}'");
            cfs.File.Upload(pp.StagingFA1V1File, pp.FinalFA1V1File, true);
        }

        if (cfs.File.Exists(pp.StagingFA1ExeV1File))
        {
            Log.Debug($"   Uploading '{pp.StagingFA1ExeV1File}' to '{pp.FinalFA1ExeV1File}'");
            cfs.File.Upload(pp.StagingFA1ExeV1File, pp.FinalFA1ExeV1File, true);
        }

        if (cfs.File.Exists(pp.StagingFA1V2File))
        {
            Log.Debug($"   Uploading '{pp.StagingFA1V2File}' to '{pp.FinalFA1V2File}'");
            cfs.File.Upload(pp.StagingFA1V2File, pp.FinalFA1V2File, true);
        }

        if (cfs.File.Exists(pp.StagingFA1ExeV2File))
        {
            Log.Debug($"   Uploading '{pp.StagingFA1ExeV2File}' to '{pp.FinalFA1ExeV2File}'");
            cfs.File.Upload(pp.StagingFA1ExeV2File, pp.FinalFA1ExeV2File, true);
        }
    }

    /// <summary>
    /// Adds this description to the shared packages file named by PackagesXml while holding the
    /// lock from FileLock.WaitForLock. When no lock comes back, the add is skipped without an
    /// error. The using declaration disposes the lock when the method returns.
    /// </summary>
    private static void WriteOurPackageXmlToAnotherPackageXml(PackageCreateArgs args, PackageXml packageXml)
    {
        Log.MethodParams();

        if (args.PackagesXml == null)
        {
            Log.Debug("   args.PackageXml is null, skipping WriteOurPackageXmlToAnotherPackageXml");
            return;
        }

        using var fileLock = FileLock.WaitForLock(args.PackagesXml, 1000, 300000);
        if (fileLock != null)
        {
            PackagesXmlSerializer.Add(packageXml, args.PackagesXml);
        }
    }

    /// <summary>
    /// Needs both PuConfiguration and PuAddress. A failure from the host is logged as a warning, so
    /// it does not reach Create's catch and the uploaded package is not undone.
    /// </summary>
    private static void UpdateConfigWithFlexApp(PackageCreateArgs args, PackageXml packageXml)
    {
        Log.MethodParams();

        if ((string.IsNullOrEmpty(args.PuConfiguration) || string.IsNullOrEmpty(args.PuAddress)))
        {
            Log.Debug("   args.PuConfiguration is null and/or args.PuAddress is null, skipping UpdateConfigWithFlexApp");
            return;
        }

        try
        {
            PuClient.UpdateConfigWithFlexApp(args.PuConfiguration, args.PuFilter, args.PuDescription,
                packageXml?.DisplayName ?? "", packageXml?.Id ?? "", args.PuAddress ?? "", args.PuUsername,
                args.PuPassword);
        }
        catch (Exception e)
        {
            Log.Warn("   unable to update config with flexapp. " + e.GetType().Name + " " + e.Message);
        }
    }

    /// <summary>
    /// Does nothing without PuAddress. Otherwise it makes one Receiver.CallToHome call per
    /// installer that actually ran, pairing localInstallers[i] with newArgs[i]. NoCallToHome is
    /// forwarded rather than checked here, and ReceiverAddress is passed only when args is an
    /// Arguments instance, else null.
    /// </summary>
    private static void CallToHome(PackageCreateArgs args, List<string> localInstallers, List<string> newArgs)
    {
        Log.MethodParams();

        if (string.IsNullOrEmpty(args.PuAddress))
        {
            Log.Debug("   args.PuAddress is null, skipping CallToHome");
            return;
        }

        for (var i = 0; i < localInstallers.Count; i++)
        {
            Receiver.CallToHome
            (
                args.NoCallToHome,
                localInstallers[i],
                newArgs[i],
                args.PuAddress,
                args.PuUsername,
                args.PuPassword,
                (args as Arguments)?.ReceiverAddress
            );
        }
    }

    private static void LogLocalInstallersExist(List<string?> localInstallers, ICloudFileSystem cfs)
    {
        Log.MethodParams();

        for (var i = 0; i < localInstallers.Count; i++)
        {
            var localInstaller = localInstallers[i];
            if (localInstaller != null)
            {
                if (!cfs.File.Exists(localInstaller))
                {
                    Log.Warn($"localInstaller{i} '{localInstaller}' does not exist!");
                }
            }
        }
    }

    /// <summary>
    /// Lists every file under path, recursively, for diagnostics. Create calls it after staging and
    /// upload, and the .fa1 steps call it when an output is missing.
    /// </summary>
    private static void LogFilesInPath(string path, ICloudFileSystem cfs)
    {
        Log.MethodParams(path);

        Log.Error("   list of files in '" + path + "':");
        cfs.Directory.GetFiles(path, "*", SearchOption.AllDirectories).ToList().ForEach(x => Log.Debug("      " + x));
    }

    /// <summary>
    /// Cleans up after a failed Create as far as it can. Each step is wrapped in TryEat, so one
    /// failure does not stop the rest. It ends capture, removes the capture configuration, removes
    /// the package from the host when PuAddress is set, deletes the icon, description and disk, and
    /// then removes the folders. Credentials are masked in the log.
    /// </summary>
    private static void CreateUndo(PackageXml? packageXml, string stagingSubPath, string installerTempPath,
        string vhdFile, string xmlFile,
        string icoFile, string finalSubPath, string mountFolder, string puAddress, string puUsername,
        string puPassword)
    {
        Log.Info("PackageVhd.CreateUndo");
        Log.Debug($"   stagingSubPath    : {stagingSubPath}");
        Log.Debug($"   installerTempPath : {installerTempPath}");
        Log.Debug($"   vhdFile           : {vhdFile}");
        Log.Debug($"   xmlFile           : {xmlFile}");
        Log.Debug($"   icoFile           : {icoFile}");
        Log.Debug($"   finalSubPath      : {finalSubPath}");
        Log.Debug($"   mountFolder       : {mountFolder}");
        Log.Debug($"   puAddress         : {puAddress}");
        Log.Debug($"   puUsername        : xxx");
        Log.Debug($"   password          : xxx");

        TryEat(() => CsWebClient.EndCapture());

        TryEat(() =>
        {
            // args is not available here, so these lists are fixed. The user registry keys and
            // both differential paths are always included, with a one-entry folder list holding
            // the user profile.
            var areFolders = new List<string>(1);
            CollectionsMarshal.SetCount(areFolders, 1);
            var areFoldersAsSpan = CollectionsMarshal.AsSpan(areFolders);
            areFoldersAsSpan[0] = Environment.ExpandEnvironmentVariables(@"%userprofile%\*.*");

            var areRegistryKeys = new List<string>(2);
            CollectionsMarshal.SetCount(areRegistryKeys, 2);
            var areRegistryKeysAsSpan = CollectionsMarshal.AsSpan(areRegistryKeys);
            areRegistryKeysAsSpan[0] = @"Registry.User";
            areRegistryKeysAsSpan[1] = @"HKCU";

            var areDiffs = new List<string>(2);
            CollectionsMarshal.SetCount(areDiffs, 2);
            var areDiffsAsSpan = CollectionsMarshal.AsSpan(areDiffs);
            areDiffsAsSpan[0] = Environment.GetEnvironmentVariable("APPDATA") ?? "";
            areDiffsAsSpan[1] = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            
            CsWinClient.Unconfigure(areFolders, areRegistryKeys, areDiffs, true, true, false);
        });
        
        TryEat(() =>
        {
            if (!string.IsNullOrEmpty(puAddress))
            {
                // An empty Id is passed when packageXml is still null, which happens when the
                // failure came before CreatePackageXml.
                PuClient.Remove(packageXml?.Id ?? "", puAddress, puUsername, puPassword);
            }
        });

        TryEat(() => Ico.Delete(icoFile));
        TryEat(() => PackageXmlSerializer.Delete(xmlFile));
        // The disk is unmounted before its file is deleted, and the folders are removed after
        // both.
        TryEat(() => Vhd.Unmount(vhdFile, mountFolder));
        TryEat(() => Vhd.Delete(vhdFile));
        TryEat(() => TryDirectoryDelete(stagingSubPath));
        TryEat(() => TryDirectoryDelete(installerTempPath));
        TryEat(() => TryDirectoryDelete(mountFolder));
        // Deletes the final folder as well. For an extend the caller passes an empty path, so the
        // earlier package is kept.
        TryEat(() => TryDirectoryDelete(finalSubPath));

        TryEat(() =>
        {
            if (!string.IsNullOrEmpty(puAddress))
            {
                if (packageXml?.Id != null)
                {
                    PuClient.Remove(packageXml?.Id!, puAddress, puUsername, puPassword);
                }
            }
        });
    }

    /// <summary>
    /// Runs action and discards any exception it throws, which lets CreateUndo attempt every
    /// cleanup step in turn.
    /// </summary>
    internal static void TryEat(Action action)
    {
        try
        {
            action();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes each new shortcut's icon BMP to path as TEST-ONLY-&lt;name&gt;.icon.bmp, or an empty
    /// file when extraction returns null. It then writes the primary icon as
    /// TEST-ONLY-PRIMARY-&lt;name&gt;.icon.bmp; for example, Editor.lnk gives
    /// TEST-ONLY-Editor.icon.bmp. The ref array is only read.
    /// </summary>
    internal static void WriteIcoBmp(string path, IEnumerable<string> netNewLnkFiles, string primaryLnkFile,
        ref byte[] primaryIcoBytes)
    {
        foreach (var lnkFile in netNewLnkFiles)
        {
            var bytes = Ico.ExtractBmp(lnkFile);
            var primaryLnkFileNoExtFileName = Path.GetFileNameWithoutExtension(lnkFile);
            File.WriteAllBytes(Path.Combine(path, $"TEST-ONLY-{primaryLnkFileNoExtFileName}.icon.bmp"),
                bytes ?? new byte[0]);
        }

        var primaryLnkFileBaseName = Path.GetFileNameWithoutExtension(primaryLnkFile);
        File.WriteAllBytes(Path.Combine(path, $"TEST-ONLY-PRIMARY-{primaryLnkFileBaseName}.icon.bmp"),
            primaryIcoBytes);
    }

    private static string BuildVolumeLabel(string displayName, string fileName)
    {
        if (displayName.Length <= 32)
        {
            return displayName;
        }

        var pieces = fileName.Split('_');
        var wantMaxLength = 31 - pieces[1].Length;
        var file = pieces[0].Substring(0, wantMaxLength) + "_" + pieces[1];
        return file;
    }

    /// <summary>
    /// Builds a file system from FileSystemFactory.Cloud with NullS3Credential, NullAzureCredential
    /// and NullGoogleCredential, default configurations and LogAdapter for logging. It then passes
    /// the path, credentials, custom storage URL and Azure transfer settings to Credential.Assign
    /// along with that file system. The same username and password fill several Assign slots.
    /// </summary>
    internal static void GetIo(string path, string username, string password, string? customStorageUrl,
        int? azureMaximumConcurrency, int? azureInitialTransferSizeMb, int? azureMaximumTransferSizeMb,
        out ICloudFileSystem cfs)
    {
        cfs = FileSystemFactory.Cloud(new NullS3Credential(), new S3Configuration(), new NullAzureCredential(),
            new AzureConfiguration(), new NullGoogleCredential(), new GoogleConfiguration(), new LogAdapter());

        garretec.cloud.io.Program.Credential.Assign
        (
            path, username, password, customStorageUrl,
            username, password, null, customStorageUrl,
            azureMaximumConcurrency, azureInitialTransferSizeMb, azureMaximumTransferSizeMb,
            password, cfs
        );
    }

    /// <summary>
    /// Deletes every hidden top-level directory in mountFolder together with its contents. Visible
    /// directories and files are left alone, and nothing deeper is inspected. A failed delete is
    /// logged and the loop goes on, and a null or empty mountFolder returns at once.
    /// </summary>
    internal static void DeleteRecycleBin(string? mountFolder)
    {
        if (string.IsNullOrEmpty(mountFolder))
        {
            return;
        }

        Log.MethodParams(mountFolder);

        var dirs = Directory.GetDirectories(mountFolder);

        Log.Debug("   directories=");
        foreach (var dir in dirs)
        {
            Log.Debug("      " + dir);

            if ((new DirectoryInfo(dir).Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                Log.Debug("         deleting hidden directory");

                try
                {
                    Directory.Delete(dir, true);
                }
                catch
                {
                    Log.Warn($"         error attempting to delete hidden directory '{dir}'");
                }
            }
            else
            {
                Log.Debug("         skipping directory");
            }
        }
    }

    /// <summary>
    /// Runs the non-empty installer slots in order, each with its own arguments and expected exit
    /// code plus the shared timeout, wait and copy settings. It returns the value of the last Run,
    /// or 0 when every slot is empty. Empty slots add nothing to localInstallers and newArgs, so
    /// with slots 0 and 2 set each list has two entries. Exceptions from Run are not caught here.
    /// </summary>
    internal static int InstallStuff(PackageCreateArgs args, string installerTempPath,
        List<string?> installers,
        List<string?> installerArgs, List<int?> installerExitCodes,
        out List<string?> localInstallers,
        out List<string?> newArgs)

    {
        localInstallers = new List<string?>();
        newArgs = new List<string?>();

        var retVal = 0;

        for (var i = 0; i < installers.Count; i++)
        {
            var installer = installers[i];
            var installerArg = installerArgs[i];
            var installerExitCode = installerExitCodes[i];

            if (!string.IsNullOrEmpty(installer))
            {
                retVal = Installer.Run(installer, installerArg!, installerExitCode, args.InstallerTimeoutMs,
                    args.WaitAfterInstallerExitsMs, args.DontCopyInstallerLocal!.Value,
                    args.CopyInstallerFolderLocal!.Value, args.InstallerFolder, installerTempPath,
                    out var localInstaller, out var newArg);

                localInstallers.Add(localInstaller);
                newArgs.Add(newArg);
            }
        }

        return retVal;
    }

    /// <summary>
    /// Tests the destination by writing a deleteme.txt file and removing it. An existing folder
    /// gets the file written and then deleted. A missing folder is created, written to and then
    /// deleted with its contents, so the check leaves no folder behind. Access, create and write
    /// failures become ArgumentException carrying the error's type and message and those of its
    /// inner error; cleanup failures are only warned, and an empty path is not checked.
    /// </summary>
    internal static void ValidatePath(ICloudFileSystem cfs, string variableName, string? path)
    {
        Log.Debug($"PackageCreate.ValidatePath '{variableName}' '{path}'");

        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var exists = false;
        try
        {
            exists = cfs.Directory.Exists(path);
        }
        catch (Exception e)
        {
            throw new ArgumentException(
                $"{variableName} '{path}' cannot be accessed. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
        }

        if (exists)
        {
            var file = cfs.Path.Combine(path, "deleteme.txt");
            try
            {
                cfs.File.WriteAllText(file, variableName);
            }
            catch (Exception e)
            {
                throw new ArgumentException(
                    $"{variableName} '{path}' cannot write file 1. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
            }
            finally
            {
                try
                {
                    if (cfs.File.Exists(file))
                    {
                        cfs.File.Delete(file);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(
                        $"PackageCreate.ValidatePath unable to delete temp file '{file}'. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                }
            }
        }
        else
        {
            try
            {
                try
                {
                    cfs.Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    throw new ArgumentException(
                        $"{variableName} '{path}' cannot create. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                }

                try
                {
                    var file = cfs.Path.Combine(path, "deleteme.txt");
                    cfs.File.WriteAllText(file, variableName);
                }
                catch (Exception e)
                {
                    throw new ArgumentException(
                        $"{variableName} '{path}' cannot write file 2. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                }
            }
            finally
            {
                try
                {
                    if (cfs.Directory.Exists(path))
                    {
                        cfs.Directory.Delete(path, true);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(
                        $"PackageCreate.ValidatePath unable to delete temp dir '{path}'. '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                }
            }
        }
    }


    /// <summary>
    /// Deletes recursively through System.IO, logging and continuing on failure; a null path counts
    /// as not existing. Create uses it for staging cleanup and CreateUndo for each folder.
    /// </summary>
    internal static void TryDirectoryDelete(string? path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"could not delete '{path}', '{e.GetType().Name}' '{e.Message}'.  Continuing");
        }
    }

    /// <summary>
    /// Passes the cloud library's log calls to Log, writing each object's ToString text. GetIo
    /// hands an instance to FileSystemFactory.Cloud.
    /// </summary>
    public class LogAdapter : garretec.cloud.io.ILog
    {
        public TextWriter DebugWriter => Log.DebugWriter;
        public TextWriter ErrorWriter => Log.ErrorWriter;
        public void Debug(object obj)
        {
            Log.Debug(obj.ToString());
        }

        public void Error(object obj)
        {
            Log.Error(obj.ToString());
        }
    }
}
