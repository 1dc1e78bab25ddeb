using System.Drawing.Imaging;
using System.Reflection;
using AppStream.ApplicationCatalogService.Model;
using log4net;
using Thrift.Transport;
using VirtFsService.EventSource;

namespace VirtFsService.Appstream;

public class LnkFilter
{
    private static readonly log4net.ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Returns desktop entries alone when any exist; otherwise keeps only entries under startDir at
    /// most three backslashes deep, and mutates initialList in place.
    /// </summary>
    public static List<Tuple<string, int>> FilterList(string startDir, List<Tuple<string, int>> initialList)
    {
        // The match is a case-insensitive substring test anywhere in the path, so a folder merely
        // named with "desktop" also counts.
        var desktopItems = initialList.FindAll(l => l.Item1.ToUpper().Contains("DESKTOP"));
        if (desktopItems.Any())
        {
            return desktopItems;
        }
        
        /* remove items that are not directly under \programs or too
             * deep under programs. It is okay to have some directories under
             * \programs so they aren't flat however, if they are too deep then
             * filter them. */
        initialList.RemoveAll(s =>
            {
                if (!s.Item1.StartsWith(startDir, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug("Item: " + s.Item1 +
                                 " does not appear to be in the start menu. Filtering it out.");
                    return true;
                }

                // Counts separators after the prefix: "\Company\Sub\App.lnk" has three and is
                // kept, "\A\B\C\App.lnk" has four and is dropped.
                if (s.Item1.Substring(startDir.Length).Count(c => c == '\\') > 3)
                {
                    Logger.Debug("Item: " + s.Item1 +
                                 " is too deep in the start menu (ex. start\\programs\\company\\additionalstuff). Filtering it out.");
                    return true;
                }

                return false;
            }
        );
        return initialList;
    }
}
