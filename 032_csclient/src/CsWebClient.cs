/*
 * Sends each command to the container service's web API through a
 * BrisatecContainerServiceWebClient that is created and disposed within that one call, so no
 * connection state outlives a method. Path arguments have environment variables expanded and pass
 * a non-empty check before use. Capture start creates its folder if it is missing, and the cap
 * download first clears old cap files so the later existence check reflects this download.
 */
namespace cs_client;

using cs_client.Internal;

using VirtFsService.Common.Model;

using garretec.log;
using garretec.system.validation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class CsWebClient
{
    public static void Ping()
    {
        Log.MethodParams();

        using (var web = new BrisatecContainerServiceWebClient())
        {
            web.Ping();
        }
    }

    public static void BeginCapture(string packageFolder, bool? noHCCapture)
    {
        Log.MethodParams(packageFolder, noHCCapture);
        packageFolder = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(packageFolder), nameof(packageFolder));
        if (!System.IO.Directory.Exists(packageFolder))
        {
            System.IO.Directory.CreateDirectory(packageFolder);
        }

        // PassiveMode is the inverse of noHCCapture, with null counted as false, so leaving out
        // the flag starts a passive capture.
        var model = new CaptureModeModel
        {
            Enabled = true,
            RedirectPath = packageFolder,
            PassiveMode = !(noHCCapture.GetValueOrDefault()),
        };

        using (var web = new BrisatecContainerServiceWebClient())
        {
            web.CaptureMode(model);
        }
    }

    public static void EndCapture()
    {
        Log.MethodParams();

        // Disables capture and asks for a flush in the same request; no folder is sent.
        var model = new CaptureModeModel { Enabled = false, Flush = true };

        using (var web = new BrisatecContainerServiceWebClient())
        {
            web.CaptureMode(model);
        }
    }

    public static void DownloadCapFile(string capFile)
    {
        Log.MethodParams(capFile);

        capFile = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(capFile), nameof(capFile));
        // The folder comes from the full path, so a relative capFile is resolved against the
        // current directory before its folder is created.
        string folder = Path.GetDirectoryName(Path.GetFullPath(capFile)) ?? "";
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Removing existing .cap and .cap.opt files first means an older file at capFile, when it
        // ends in .cap, can't satisfy the existence check below.
        DeleteCaps(folder);
       
        using (var web = new BrisatecContainerServiceWebClient())
        {
            web.CapFile(capFile);
            if (!File.Exists(capFile))
            {
                throw new Exception($"capFile '{capFile}' does not exist");
            }
        }
    }

    public static void CreateDiskShadow(string localPath, string remotePath)
    {
        Log.MethodParams(localPath, remotePath);

        localPath = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(localPath), nameof(localPath));
        remotePath = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(remotePath), nameof(remotePath));
        using (var web = new BrisatecContainerServiceWebClient())
        {
            // Kind is set to "cifs", replacing the spec's "s3" default; other fields keep their
            // defaults.
            var spec = new DiskShadowSpec
            {
                LocalPath = localPath,
                RemotePath = remotePath,
                Kind = "cifs",
            };
            web.CreateDiskShadow(spec);
        }
    }

    public static List<DiskShadowSpec> GetDiskShadows()
    {
        Log.MethodParams();

        using (var web = new BrisatecContainerServiceWebClient())
        {
            return web.GetDiskShadows();
        }
    }

    public static void DeleteDiskShadow(string localPath)
    {
        Log.MethodParams(localPath);

        localPath = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(localPath), nameof(localPath));
        using (var web = new BrisatecContainerServiceWebClient())
        {
            // Only LocalPath identifies the shadow to delete; every other field keeps its default.
            var spec = new DiskShadowSpec
            {
                LocalPath = localPath,
            };
            web.DeleteDiskShadow(spec);
        }
    }

    static void DeleteCaps(string path)
    {
        Log.MethodParams(path);
        path = Validate.IsNotNullOrEmpty(System.Environment.ExpandEnvironmentVariables(path), nameof(path));
        if (!Directory.Exists(path))
        {
            return;
        }

        // The EndsWith filters are needed because a Windows search pattern with a three-character
        // extension, such as "*.cap", also matches longer extensions, so "a.capx" is returned and
        // then dropped here. A "x.cap.opt" file does not end in ".cap", so the two lists never
        // share an entry.
        var capOptFiles = Directory.GetFiles(path, "*.cap.opt", SearchOption.TopDirectoryOnly)
            .Where(x => x.EndsWith(".cap.opt")).ToList();
        var capFiles = Directory.GetFiles(path, "*.cap", SearchOption.TopDirectoryOnly)
            .Where(x => x.EndsWith(".cap")).ToList();
        
        var files = new List<string>(capOptFiles);
        files.AddRange(capFiles);
        files.ForEach(File.Delete);
    }

}
