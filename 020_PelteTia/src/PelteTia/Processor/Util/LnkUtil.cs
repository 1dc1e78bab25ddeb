/*
 * Collects shortcut details into Lnk objects from two sources: a .lnk file on disk, read through
 * the Shell.Application COM object, or an App-V user configuration XML document, read with
 * namespaced XPath. For on-disk links, the target of a Windows Installer advertised shortcut is
 * tried first, and the shell's own path is the fallback. Target and working directory paths are
 * then checked on disk and, if missing, retried with the first " (x86)" segment removed.
 */
namespace PelteTia.Processor.Util
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using Shell32;

    /// <summary>
    ///     ShortCut Linkfile (.lnk)
    /// </summary>
    public class Lnk
    {
        public string Location { get; set; }

        public int IconIndex { get; set; }

        public string IconLocation { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public int Hotkey { get; set; }

        public string Target { get; set; }

        public int ShowCommand { get; set; }

        public string WorkingDirectory { get; set; }
    }

    public static class LnkUtil
    {
        /// <summary>
        ///     This function returns the information from Shell Link (.lnk) files. The function returns a
        ///     <see cref="Lnk" /> class object which makes available the following information from the .lnk file.  The
        ///     path and file name, target, Working Directory, command line arguments, HotKey and ShowCommand,
        ///     if set, the File's Description, Icon location and Icon index.
        /// </summary>
        /// <param name="fileNameAndPath">The path and file name for the .lnk file</param>
        /// <returns>An object containing the file information, or null if the file is not a link.</returns>
        public static Lnk GetLnkData(string fileNameAndPath)
        {
            // Late-bound COM: the shell opens the link's folder as a namespace, then looks up the
            // item by file name.
            dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            Folder fl = app.NameSpace(System.IO.Path.GetDirectoryName(fileNameAndPath));
            FolderItem itm = fl.ParseName(System.IO.Path.GetFileName(fileNameAndPath));
            // A missing item or a non-link item falls through to the null return.
            if (itm != null)
            {
                if (itm.IsLink)
                {
                    var lnk = (ShellLinkObject)itm.GetLink;
                    string iconLoc;
                    // The icon index is the return value, and the icon path comes back through the
                    // out parameter.
                    var iconIndex = lnk.GetIconLocation(out iconLoc);

                    /* Shelllink doesn't return the target of advertised shortcuts. Fixing it here. */
                    var caTarget = GetAdvertisedShortcutTarget(fileNameAndPath);
                    // A null from the installer lookup means the shortcut was not resolved as
                    // advertised, so the shell-reported path is used instead.
                    var potentialTarget = caTarget ?? lnk.Path;
                    return new Lnk
                    {
                        Location = fileNameAndPath,
                        IconIndex = iconIndex,
                        IconLocation = iconLoc,
                        Arguments = lnk.Arguments,
                        Description = lnk.Description,
                        Hotkey = lnk.Hotkey,
                        Target = ReplaceX86IfExists(potentialTarget),
                        ShowCommand = lnk.ShowCommand,
                        WorkingDirectory = ReplaceX86IfExists(lnk.WorkingDirectory),
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Each Shortcut element under an AppV.Shortcut extension becomes one Lnk, filled from its
        /// child elements.
        /// </summary>
        public static List<Lnk> GetShortcutList(XDocument configDoc)
        {
            List<Lnk> lnkList = new List<Lnk>();
            string xmlNS = "http://schemas.microsoft.com/appv/2010/userconfiguration";
            // Binds the prefix "ns" to the App-V namespace so the XPath expressions below can
            // match namespaced elements.
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(configDoc.CreateReader().NameTable);
            xmlnsManager.AddNamespace("ns", xmlNS);
            // An empty list is returned if the Shortcuts element is absent.
            XElement shortcutElement = configDoc.XPathSelectElement("./ns:UserConfiguration/ns:Subsystems/ns:Shortcuts", xmlnsManager);
            if (shortcutElement == null)
            {
                return lnkList;
            }
            IEnumerable<XElement> shortcutList = shortcutElement.XPathSelectElements("./ns:Extensions/ns:Extension[@Category='AppV.Shortcut']/ns:Shortcut", xmlnsManager);
            foreach (XElement shortcutRoot in shortcutList)
            {
                // The configuration supplies no icon index or hotkey, so these stay at 0.
                Lnk shortcutData = new Lnk { IconIndex = 0 };
                foreach (XElement shortcutItem in shortcutRoot.Elements())
                {
                    // Lower-casing makes element-name matching case-insensitive, and unrecognized
                    // elements are skipped.
                    switch (shortcutItem.Name.LocalName.ToLower())
                    {
                        case "file": shortcutData.Location = shortcutItem.Value; break;
                        case "target": shortcutData.Target = shortcutItem.Value; break;
                        case "icon": shortcutData.IconLocation = shortcutItem.Value; break;
                        case "arguments": shortcutData.Arguments = shortcutItem.Value; break;
                        case "workingdirectory": shortcutData.WorkingDirectory = shortcutItem.Value; break;
                        case "description": shortcutData.Description = shortcutItem.Value; break;
                        // Convert.ToInt32 throws FormatException for empty or non-numeric text,
                        // and nothing here catches it.
                        case "showcommand": shortcutData.ShowCommand = Convert.ToInt32(shortcutItem.Value); break;
                        default:
                            break;
                    }
                }              
                                
                // Added even when some children were absent; the matching properties stay null.
                lnkList.Add(shortcutData);
            }

            return lnkList;
        }

        /// <summary>
        /// Asks Windows Installer for the record describing an advertised shortcut, takes the
        /// product code (field 1) and component code (field 3), and resolves the component's
        /// installed path.
        /// </summary>
        public static string GetAdvertisedShortcutTarget(string file)
        {
            try
            {
                dynamic installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
                var record = installer.GetShortcutTarget(file);
                string productCode = record[1], componentCode = record[3];
                string targetPath = installer.ComponentPath(productCode, componentCode);

                return targetPath;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // A COMException from any of these calls yields null, which GetLnkData treats as
                // "use the shell path".
                return null;
            }
        }

        /// <summary>
        /// Returns the input unchanged unless it does not exist on disk and the version without "
        /// (x86)" does. Example: if "C:\Program Files (x86)\App" is missing but "C:\Program
        /// Files\App" exists, the latter is returned.
        /// </summary>
        public static string ReplaceX86IfExists(string input)
        {
            string sanitized = input;
            if (!System.IO.File.Exists(sanitized) && !System.IO.Directory.Exists(sanitized))
            {
                // Only the first occurrence is replaced, and matching ignores case.
                var maybeFixedPath = ReplaceFirst(sanitized, " (x86)\\", "\\");
                if (System.IO.File.Exists(maybeFixedPath) || System.IO.Directory.Exists(maybeFixedPath))
                {
                    sanitized = maybeFixedPath;
                }
            }

            return sanitized;            
        }

        /// <summary>
        /// Example: in "C:\Program Files (x86)\A", the 7-character search " (x86)\" is found at
        /// index 16, so the result is "C:\Program Files" + "\" + "A".
        /// </summary>
        private static string ReplaceFirst(string text, string search, string replace)
        {
            var indexOfSearchText = text.IndexOf(search, StringComparison.InvariantCultureIgnoreCase);
            // With no match, the original string comes back unchanged.
            if (indexOfSearchText < 0)
            {
                return text;
            }

            return string.Concat(text.Substring(0, indexOfSearchText), replace, text.Substring(indexOfSearchText + search.Length));
        }
    }
}
