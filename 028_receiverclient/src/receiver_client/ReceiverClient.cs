/*
 * Assembles an import record about an installer and posts it to the receiver service.
 * BuildObdetiaDataImport takes explicit arguments first; version fields then fall back to the
 * file's version resource and then its Shell detail columns, and license fields fall back to an
 * optional license server. Each lookup that throws is logged as a warning and treated as missing,
 * so a bad path still yields a record. AddObdetiaDataImport logs the record and sends it through
 * ReceiverWebClient.
 */
namespace receiver_client;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using garretec.log;
using garretec.system.reflection;
using garretec.system.net;
using Internal;
using pu_client;
using Shell32;

public static class ReceiverClient
{
   public const string DefaultAddress = "https://prou-stats.example";

   /// <summary>
   /// Every parameter but installer is optional; a null installer skips both file lookups, leaving
   /// only argument and license values.
   /// </summary>
   public static ObdetiaDataImport BuildObdetiaDataImport(
      string?  installer,
      string?  args = null,
      string?  fileVersion = null,
      string?  productVersion = null,
      string?  organization = null,
      string?  contactName = null,
      string?  licenseType = null,
      int?     maxUsers = null,
      string?  concurrentLicense = null,
      string?  licenseVersion = null,
      string?  supportExpires = null,
      string?  detailName1 = null,
      string?  detailValue1 = null,
      string?  detailName2 = null,
      string?  detailValue2 = null,
      string?  puAddress = null,
      string?  puUsername = null,
      string?  puPassword = null)
   {
      Log.MethodParams(installer, Log.Redact(args), fileVersion, productVersion, organization, contactName, licenseType, maxUsers, concurrentLicense, licenseVersion, supportExpires, detailName1, detailValue1, detailName2, detailValue2, puAddress, puUsername, Log.Redact(puPassword));
      // Stays null if GetFileDetails throws or returns null, and is created on demand below when
      // extra detail pairs are given.
      List<Tuple<string, string>>? fileDetails = null;
      try
      {
         fileDetails = GetFileDetails(installer);
      }
      catch (Exception ex)
      {
         Log.Warn($"unable to get file details, '{ex.GetType().Name}' '{ex.Message}'");
      }
      FileVersionInfo? fileVersionInfo = null;
      try
      {
         if (installer != null)
         {
            fileVersionInfo = FileVersionInfo.GetVersionInfo(installer);
         }
      }
      catch (Exception ex)
      {
         Log.Warn($"unable to get file version info, '{ex.GetType().Name}' '{ex.Message}'");
      }

      LicenseInfo2? licenseInfo2 = null;
      // The license server is consulted only when puAddress is non-empty, and its failures only
      // produce a warning.
      if (!string.IsNullOrEmpty(puAddress))
      {
         try
         {
            licenseInfo2 = PuClient.LicenseInfo2(puAddress, puUsername, puPassword);
         }
         catch (Exception ex)
         {
            Log.Warn($"unable to access prou server license info, '{ex.GetType().Name}' '{ex.Message}'");
         }
      }

      // Extra pairs go after the Shell columns, so a Shell column named "file version" still wins
      // the FirstOrDefault lookups below over an extra pair of the same name.
      if (!string.IsNullOrEmpty(detailName1) && !string.IsNullOrEmpty(detailValue1))
      {
         fileDetails              = fileDetails ?? new List<Tuple<string, string>>();
         fileDetails.Add(new Tuple<string, string>(detailName1, detailValue1));
      }
      if (!string.IsNullOrEmpty(detailName2) && !string.IsNullOrEmpty(detailValue2))
      {
         fileDetails              = fileDetails ?? new List<Tuple<string, string>>();
         fileDetails.Add(new Tuple<string, string>(detailName2, detailValue2));
      }

      // DateTime.TryParse uses the current culture, so the same text may parse differently or fail
      // on another machine; failure or null falls back to the license ValidUntil text, then to
      // null.
      var os_supportExpires         = DateTime.TryParse(supportExpires, out var os_sytemSupportExpires) ? os_sytemSupportExpires : (DateTime?)null;
      DateTime parsed_expires;
      var ls_supportExpires         = os_supportExpires   ?? (DateTime.TryParse(licenseInfo2?.ValidUntil?.Value, out parsed_expires) ? parsed_expires : (DateTime?)null);

      // An explicit maxUsers wins; otherwise license text such as "250" becomes 250, and
      // unparseable or missing text leaves null.
      var os_maxUsers               = maxUsers            ?? (int.TryParse(licenseInfo2?.MaxUsers?.Value, out int parsed_maxUsers) ? parsed_maxUsers : (int?)null);

      // Each field takes the first non-null source in its ?? chain; with no fileVersion argument
      // and a version resource present, FileVersion comes from FileVersionInfo and the Shell
      // column is ignored. InstallerName keeps only the file name, dropping the directory.
      ObdetiaDataImport obdetiaDataImport = new ObdetiaDataImport()
      {
         InstallerName        = Path.GetFileName(installer),
         Args                 = args,
         FileVersion          =                                                        fileVersion                                                                                      ?? fileVersionInfo?.FileVersion?.ToString()    ?? fileDetails?.FirstOrDefault(x=>x.Item1.Equals("file version"   , StringComparison.InvariantCultureIgnoreCase))?.Item2,
         ProductVersion       =                                                        productVersion                                                                                   ?? fileVersionInfo?.ProductVersion             ?? fileDetails?.FirstOrDefault(x=>x.Item1.Equals("product version", StringComparison.InvariantCultureIgnoreCase))?.Item2,
         DetailNames          = fileDetails                                                                                                                                                     ?.Select(x=>x.Item1).ToList(),
         DetailValues         = fileDetails                                                                                                                                                     ?.Select(x=>x.Item2).ToList(),
         Organization         =                                                        organization       ?? licenseInfo2?.Organization?.Value     ?? fileDetails?.FirstOrDefault(x=>x.Item1.Equals("organization"   , StringComparison.InvariantCultureIgnoreCase))?.Item2,
         ContactName          = contactName         ?? licenseInfo2?.ContactName?.Value,
         LicenseType          = licenseType         ?? licenseInfo2?.LicenseType?.Value,
         MaxUsers             = os_maxUsers,
         ConcurrentLicense    = concurrentLicense   ?? licenseInfo2?.UsedLicensed?.Value,
         LicenseVersion       = licenseVersion      ?? licenseInfo2?.Mode?.Value,
         SupportExpires       = ls_supportExpires,
      };
      return obdetiaDataImport;
   }

   public static void AddObdetiaDataImport(ObdetiaDataImport obdetiaDataImport, string address = DefaultAddress)
   {
      Log.MethodParams(obdetiaDataImport.InstallerName + " " + Log.Redact(obdetiaDataImport.Args), address);

      using (var client = new Internal.ReceiverWebClient(address))
      {
         obdetiaDataImport.Print(Log.DebugWriter);
         Log.Debug("fileDetails:");
         // A null DetailNames gives a bound of -1, so nothing is listed; DetailValues is indexed
         // by the same i because both lists come from one list of pairs.
         for (int i = 0; i < (obdetiaDataImport.DetailNames?.Count ?? -1); i++)
         {
            string? name = obdetiaDataImport.DetailNames?[i];
            string? value = obdetiaDataImport.DetailValues?[i];
            Log.Debug($"   {name} : {value}");
         }

         client.AddObdetiaDataImport(obdetiaDataImport);
      }
   }

   /// <summary>
   /// Reads a file's Shell detail columns as (column name, value) pairs in column order. Returns
   /// null when the path is null or empty, has no parent directory, or the Shell object, folder or
   /// item cannot be obtained; a file with no filled columns gives an empty list.
   /// </summary>
   internal static List<Tuple<string, string>>? GetFileDetails(string? file)
   {
      if (string.IsNullOrEmpty(file))
      {
         return null;
      }
      var parent = Path.GetDirectoryName(file);
      if(parent is null)
      {
         return null;
      }
      var self = Path.GetFileName(file);
      // The Shell object is resolved by ProgID and its NameSpace method is called late-bound; the
      // returned folder is then used through the Folder interface.
      var shellAppType = Type.GetTypeFromProgID("Shell.Application");
      if(shellAppType is null)
      {
         return null;
      }
      var activatedShellApp = Activator.CreateInstance(shellAppType);
      if(activatedShellApp is null)
      {
         return null;
      }
      Folder? folder = (Folder?)shellAppType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, activatedShellApp, new object[] { parent });
      if(folder is null)
      {
         return null;
      }
      var folderItem = folder.Items().Item(self);
      if(folderItem is null)
      {
         return null;
      }
      List<Tuple<string, string>> results = new();
      // Columns 0 to 999 are probed; a column is kept only when both its name and this item's
      // value are non-empty, so gaps in the numbering are skipped.
      for(int i=0;i<1000;i++)
      {
         var detail = folder.GetDetailsOf(null, i);   
         var val = folder.GetDetailsOf(folderItem, i);
         if(!string.IsNullOrEmpty(detail) && !string.IsNullOrEmpty(val))
         {
            results.Add(new Tuple<string, string>(detail, val));
         }
      }
      return results;
   }
}
