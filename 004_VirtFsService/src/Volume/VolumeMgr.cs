/*
 * Maps a path to the file name of the VHD whose volume contains it. The native interface supplies
 * a JSON list of VHDs, and the path is matched by prefix against the mount points of each VHD's
 * first volume. A matching name is cleaned and cached under the input path with a lifetime of 30.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using VirtFsService.Caching;
using VirtFsService.VirtualReg;
using VirtFsService.Util.Native;

namespace VirtFsService.Volume
{
  public class VolumeMgr : IVolumeMgr
  {
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly ITimedMemoryCache _cache = new TimedMemoryCache();

    public string GetVhdFileNameForPath(string inputPath)
    {
      // Starts with a 12288-character buffer. If GetVhdDetails reports it too small, the capacity
      // is raised to the required size and the call is tried once more.
      var sb = new StringBuilder(12288);
      try
      {
        // Try to locate something in cache to return quickly:
        var cacheResult = _cache.Get<string> (inputPath);
        // Only non-empty names are ever cached, so a path with no matching VHD is looked up
        // natively every time.
        if (!string.IsNullOrEmpty (cacheResult)) return cacheResult;

        if (!NativeRegInterface.GetVhdDetails (sb.Capacity, sb, out var requiredBufferSize))
        {
          Logger.Debug ($"Required buffer size to hold VHD information: {requiredBufferSize}.");
          sb.EnsureCapacity((int)requiredBufferSize);
          if (!NativeRegInterface.GetVhdDetails((int)requiredBufferSize, sb, out _))
          {
            var err = Marshal.GetLastWin32Error();
            throw new Win32Exception(err);
          }
        }
        
        dynamic vhdDetails = JsonConvert.DeserializeObject(sb.ToString()); 
        foreach (var obj in vhdDetails)
        {
          string volGuid = obj.first_vol_guid;
          string fileName = obj.path;
          var mountPoints = VolumeUtil.GetMountPoints(volGuid); 
          foreach(var mountPoint in mountPoints) {
            // The first matching mount point wins. The match is a case-insensitive string prefix,
            // with no check for a separator boundary.
            if (inputPath.StartsWith(mountPoint, StringComparison.OrdinalIgnoreCase)) {
              var baseFileName = System.IO.Path.GetFileName(fileName);
              // For example, a stored path ending in child-App_write.vhdx yields App.vhdx; both
              // markers are removed wherever they appear in the name.
              var vhdFileName = baseFileName.Replace("child-", "").Replace("_write", "");
              _cache.Set(inputPath, vhdFileName, 30);
              return vhdFileName;;
            }
          }
        }

        return string.Empty;
      }
      catch (Exception ex)
      {
        // Any failure, such as a native error or unparsable JSON, is logged and returns an empty
        // string, the same result as no match.
        Logger.Error ($"Failed to get VHD details for path: {inputPath}. Error: {ex.Message}");
        return string.Empty;
      }
    }
  }
}
