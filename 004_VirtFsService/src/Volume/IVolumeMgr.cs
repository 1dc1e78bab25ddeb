namespace VirtFsService.Volume
{
  /// <summary>
  /// The VHD file a path's volume is mounted from (VolumeMgr).
  /// </summary>
  public interface IVolumeMgr
  {
    string GetVhdFileNameForPath(string inputPath);
  }
}
