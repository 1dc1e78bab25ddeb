/*
 * The payload posted to the receiver's relative path "obdetia"; BuildObdetiaDataImport fills it
 * from arguments, the installer file and license data.
 */
namespace receiver_client;

using garretec.system.reflection;

public class ObdetiaDataImport
{
   public string?               InstallerName     { get; set; }
   [PrintMask]
   public string?               Args              { get; set; }
   public string?               FileVersion       { get; set; }
   public string?               ProductVersion    { get; set; }
   public string?               Organization      { get; set; }
   public string?               ContactName       { get; set; }
   public string?               LicenseType       { get; set; }
   public int?                  MaxUsers          { get; set; }
   public string?               ConcurrentLicense { get; set; }
   public string?               LicenseVersion    { get; set; }
   public DateTime?             SupportExpires    { get; set; }
   /// <summary>
   /// Parallel lists: entry i of DetailNames names entry i of DetailValues, and both are built from
   /// one list of pairs.
   /// </summary>
   public List<string>?         DetailNames       { get; set; }
   public List<string>?         DetailValues      { get; set; }
}
