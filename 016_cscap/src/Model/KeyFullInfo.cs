/*
 * Plain summary of a registry key's counts, longest name and value sizes, and last write time; the
 * constructor zeroes every count and stamps the current local time.
 */
namespace cs_cap.Model;

public class KeyFullInfo
{
   public KeyFullInfo()
   {
      MaxNameLength = 0;
      ValueCount = 0;
      MaxValueNameLength = 0;
      MaxValueDataSizeBytes = 0;
      LastWriteTime = DateTime.Now;
      SubKeyCount = 0;
   }

   public DateTime LastWriteTime { get; set; }
   public uint SubKeyCount { get; set; }
   public uint MaxNameLength { get; set; }
   public uint ValueCount { get; set; }
   public uint MaxValueNameLength { get; set; }
   public uint MaxValueDataSizeBytes { get; set; }
}
