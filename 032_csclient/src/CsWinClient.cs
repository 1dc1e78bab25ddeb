/*
 * Carries out the client's local tasks: editing the service's config file, starting and stopping
 * the service, handing replay, reverse and package bundling to helper classes, and reading
 * disk-shadow cache state from disk. Methods that take an optional config file share one pattern.
 * They expand environment variables, fall back to the matching config class's default file when
 * the result is null or empty, then require the file to exist. GatherCachedBlocks combines two
 * such lookups, the sentinel block size and the cache folder, with a scan of cached block files.
 */
namespace cs_client;

using cs_client.Internal;

using ico;

using garretec.log;
using garretec.system.validation;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

public static class CsWinClient
{
    public static void Configure(List<string>? ignoredFsPaths, List<string>? ignoredRegPaths, List<string>? differentialPaths, bool? recordFlexappData, bool? enableDynamicPriorityManagement, bool? restart = false, string? configFile = null)
    {
        Log.MethodParams(ignoredFsPaths, ignoredRegPaths, differentialPaths, recordFlexappData, enableDynamicPriorityManagement, restart, configFile);

        // Expanding first and testing for null-or-empty afterwards means an empty argument also
        // falls back to the default config file.
        configFile = configFile == null ? null : Environment.ExpandEnvironmentVariables(configFile);

        if (string.IsNullOrEmpty(configFile))
        {
            configFile = VirtFsServiceExeConfig.GetConfigFile();
            Log.Debug($"   configFile : {configFile}");
        }
        Validate.FileExists(configFile == null ? null : Environment.ExpandEnvironmentVariables(configFile), nameof(configFile));

        // Each path is written by its own call with the resolved configFile; a null list leaves
        // that setting untouched.
        if (ignoredFsPaths != null)
        {
            ignoredFsPaths.ForEach(ignoreFsPath =>
            {
                VirtFsServiceExeConfig.AddIgnoredFsPaths(ignoreFsPath, configFile);
            });
        }

        if (ignoredRegPaths != null)
        {
            ignoredRegPaths.ForEach(ignoreRegPath =>
            {
                VirtFsServiceExeConfig.AddIgnoredRegPaths(ignoreRegPath, configFile);
            });
        }

        if (differentialPaths != null)
        {
            differentialPaths.ForEach(differentialPath =>
            {
                VirtFsServiceExeConfig.AddDifferentialPaths(differentialPath, configFile);
            });
        }

        // The flags are written only when given, so null keeps the file's current value rather
        // than writing false.
        if (recordFlexappData.HasValue)
        {
            VirtFsServiceExeConfig.SetRecordFlexappData(recordFlexappData.Value, configFile);
        }

        if (enableDynamicPriorityManagement.HasValue)
        {
            VirtFsServiceExeConfig.SetEnableDynamicPriorityManagement(enableDynamicPriorityManagement.Value, configFile);
        }

        // The restart runs after every edit has been made, and only when restart is true; null
        // counts as false.
        if (restart.GetValueOrDefault())
        {
            Restart();
        }
    }

    public static void Unconfigure(List<string>? ignoredFsPaths, List<string>? ignoredRegPaths, List<string>? differentialPaths, bool? recordFlexappData, bool? enableDynamicPriorityManagement, bool? restart = false, string? configFile = null)
    {
        Log.MethodParams(ignoredFsPaths, ignoredRegPaths, differentialPaths, recordFlexappData, enableDynamicPriorityManagement, restart, configFile);

        configFile = configFile == null ? null : Environment.ExpandEnvironmentVariables(configFile);

        if (string.IsNullOrEmpty(configFile))
        {
            configFile = VirtFsServiceExeConfig.GetConfigFile();
            Log.Debug($"   configFile : {configFile}");
        }
        Validate.FileExists(configFile == null ? null : Environment.ExpandEnvironmentVariables(configFile), nameof(configFile));

        // Mirrors Configure but removes each listed path, after the same config file fallback and
        // existence check.
        if (ignoredFsPaths != null)
        {
            ignoredFsPaths.ForEach(ignoreFsPath =>
            {
                VirtFsServiceExeConfig.RemoveIgnoredFsPaths(ignoreFsPath, configFile);
            });
        }

        if (ignoredRegPaths != null)
        {
            ignoredRegPaths.ForEach(ignoreRegPath =>
            {
                VirtFsServiceExeConfig.RemoveIgnoredRegPaths(ignoreRegPath, configFile);
            });
        }

        if (differentialPaths != null)
        {
            differentialPaths.ForEach(differentialPath =>
            {
                VirtFsServiceExeConfig.RemoveDifferentialPaths(differentialPath, configFile);
            });
        }

        // The flags use the same setters as Configure, so a given value is written as is rather
        // than removed or reverted.
        if (recordFlexappData.HasValue)
        {
            VirtFsServiceExeConfig.SetRecordFlexappData(recordFlexappData.Value, configFile);
        }

        if (enableDynamicPriorityManagement.HasValue)
        {
            VirtFsServiceExeConfig.SetEnableDynamicPriorityManagement(enableDynamicPriorityManagement.Value, configFile);
        }

        if (restart.GetValueOrDefault())
        {
            Restart();
        }
    }

    public static void Replay(string mountPath, bool copyMode)
    {
        Log.MethodParams(mountPath, copyMode);
        BrisaTecUserAppPlayerExe.Replay(mountPath, copyMode);
    }

    public static void Reverse(string mountPath, bool driver, bool removeSxs)
    {
        Log.MethodParams(mountPath, driver, removeSxs);
        BrisaTecUserAppPlayerExe.Reverse(mountPath, driver, removeSxs);
    }

    public static void CreateFa1V1(string packagePath, string flexAppOneCliOverride, byte[] icoBmpBytes, string currentPackageXmlName, string shortFileNameWoExt)
    {
        Log.MethodParams(packagePath, Log.Redact(flexAppOneCliOverride), icoBmpBytes, currentPackageXmlName, shortFileNameWoExt);

        // An icon file is made only when bitmap bytes are given; with none, the bundler receives a
        // null icon path.
        var skipIco = icoBmpBytes == null || icoBmpBytes.Length == 0;
        Log.Debug($"   skipIco : {skipIco}");
        var icoFile = skipIco ? null : Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}-temp.ico");

        try
        {
            if(icoFile != null)
            {
                if (File.Exists(icoFile))
                {
                    File.Delete(icoFile);
                }
                Ico.Save(icoFile, icoBmpBytes);
            }

            FA1BundlerExe.CreateV1(packagePath, flexAppOneCliOverride, icoFile, currentPackageXmlName, shortFileNameWoExt);
        }
        finally
        {
            // The temp icon is removed whether or not the bundler succeeds, so a failed run leaves
            // no temp icon behind.
            if(icoFile != null && File.Exists(icoFile))
            {
                File.Delete(icoFile);
            }
        }
    }

    public static void CreateFa1V2(string packagePath, string currentPackageXmlName, string longFileName)
    {
        Log.MethodParams(packagePath, currentPackageXmlName, longFileName);
        FA1BundlerExe.CreateV2(packagePath, currentPackageXmlName, longFileName);
    }

    public static void Extract(string fa1ExeFile, string extractToPath)
    {
        Log.MethodParams(fa1ExeFile, extractToPath);
        FA1BundlerExe.Extract(fa1ExeFile, extractToPath);
    }

    public static void Start()
    {
        Log.MethodParams();
        BrisatecContainerService.Start();
    }

    public static void Stop()
    {
        Log.MethodParams();
        BrisatecContainerService.Stop();
    }

    public static void Restart()
    {
        Log.MethodParams();
        // Stop comes before Start; Configure and Unconfigure call this to bring the service back
        // up after editing its config.
        BrisatecContainerService.Stop();
        BrisatecContainerService.Start();
    }

    public static int GetSentinelBlockSize(string? sentinelConfigFile = null)
    {
        Log.MethodParams(sentinelConfigFile);

        sentinelConfigFile = sentinelConfigFile == null ? null : Environment.ExpandEnvironmentVariables(sentinelConfigFile);

        // Same fallback as Configure, but using the sentinel tool's default config file.
        if (string.IsNullOrEmpty(sentinelConfigFile))
        {
            sentinelConfigFile = ZenroRioExeConfig.GetConfigFile();
            Log.Debug($"   sentinelConfigFile : {sentinelConfigFile}");
        }
        Validate.FileExists(sentinelConfigFile == null ? null : Environment.ExpandEnvironmentVariables(sentinelConfigFile), nameof(sentinelConfigFile));

        return ZenroRioExeConfig.GetSentinelBlockSize(sentinelConfigFile);
    }

    public static string? GetDiskShadowCachePath(string? virtFsConfigFile = null)
    {
        Log.MethodParams(virtFsConfigFile);

        virtFsConfigFile = virtFsConfigFile == null ? null : Environment.ExpandEnvironmentVariables(virtFsConfigFile);

        if (string.IsNullOrEmpty(virtFsConfigFile))
        {
            virtFsConfigFile = VirtFsServiceExeConfig.GetConfigFile();
            Log.Debug($"   virtFsConfigFile : {virtFsConfigFile}");
        }
        Validate.FileExists(virtFsConfigFile == null ? null : Environment.ExpandEnvironmentVariables(virtFsConfigFile), nameof(virtFsConfigFile));

        var directory = VirtFsServiceExeConfig.GetDiskShadowCachePath(virtFsConfigFile);
        // The cache is a "cache" subfolder of the configured directory; when none is configured,
        // the result is the relative path "cache".
        return Path.Combine(directory ?? "", "cache");
    }

    public static List<string> GatherCachedBlocks(string diskShadowHashKey, string? cachePath = null, int? blockSize = null, string? virtFsConfigFile = null, string? sentinelConfigFile = null)
    {
        Log.MethodParams(diskShadowHashKey, cachePath, blockSize, virtFsConfigFile, sentinelConfigFile);

        // Each lookup is skipped when the caller supplies the value, so passing blockSize and
        // cachePath avoids reading either config file.
        if (blockSize == null)
        {
            blockSize = GetSentinelBlockSize(sentinelConfigFile);
        }

        var blocksSuperset = new List<string>();

        if (string.IsNullOrEmpty(cachePath))
        {
            cachePath = GetDiskShadowCachePath(virtFsConfigFile);
            Log.Debug($"   cachePath : {cachePath}");
        }


        // In the interpolated string the doubled braces become literal ones, giving 0{0,19}. The
        // pattern skips word characters and a dash, strips up to 19 leading zeros, captures the
        // remaining digits as the block number and requires a dash, digits and .dat after it.
        // Example: "abc-0000000005-3.dat" yields block "5"; an all-zero number keeps one zero as
        // block "0".
        var filePattern = $@"(?:\w*\-)(0{{0,19}})(?<block>\d+)(\-\d*\.dat)";
        // Only top-level files named with the hash key, a dash and the .dat extension are scanned,
        // in the order Directory.GetFiles returns them, with no sorting or deduplication
        // afterwards.
        var files = Directory.GetFiles(cachePath ?? "", $"{diskShadowHashKey}-*.dat", SearchOption.TopDirectoryOnly);
        foreach (var file in files)
        {
            // The match runs against the full path returned by GetFiles and is not anchored, so it
            // uses the first position where the pattern fits.
            var m = System.Text.RegularExpressions.Regex.Match(file, filePattern);
            if (m.Success)
            {
                Log.Debug($"   matched file     : {file}"); 
                // The block number is multiplied by the block size, so block 5 with a block size
                // of 4096 becomes "20480" in the list; the product is a nullable long because
                // blockSize is int?.
                var val = long.Parse(m.Groups["block"].ToString()) * blockSize;
                if (val != null)
                {
                    blocksSuperset.Add(val.ToString());
                }
            }
            else
            {
                // Files that fit the glob but not the pattern are only logged and left out.
                Log.Debug($"   non matched file : {file}");
            }
        }

        return blocksSuperset;
    }

    public static string GatherCachedBlocksAsString(string diskShadowHashKey, string? cachePath = null, int? blockSize = null, string? virtFsConfigFile = null, string? sentinelConfigFile = null)
    {
        Log.MethodParams(diskShadowHashKey, cachePath, virtFsConfigFile);
        var blocksList = GatherCachedBlocks(diskShadowHashKey, cachePath, blockSize, virtFsConfigFile, sentinelConfigFile);
        // Joins with commas and no spaces, so blocks 0 and 5 at size 4096 give "0,20480"; an empty
        // list gives an empty string.
        return string.Join(",", blocksList);
    }

}
