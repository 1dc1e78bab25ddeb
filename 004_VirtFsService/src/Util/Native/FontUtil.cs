/*
 * Registers and unregisters font files that already sit in the system Fonts folder. Both methods
 * read the font's family name through PrivateFontCollection and use it as the value name under the
 * machine-wide Fonts registry key, so the name UnregisterFont deletes matches the one RegisterFont
 * wrote. RegisterFont adds the font resource and, when a family name is readable, records a value
 * mapping that family name to the file name. UnregisterFont removes the resource first and then
 * that registry value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32;
using uint32 = System.UInt32;

namespace VirtFsService.Util.Native
{
    internal class FontUtil
    {
        private static readonly ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [DllImport("gdi32", EntryPoint = "AddFontResource")]
        public static extern int AddFontResourceA(string lpFileName);

        [DllImport("gdi32.dll")]
        private static extern int AddFontResource(string lpszFilename);

        [DllImport("gdi32.dll")]
        private static extern int CreateScalableFontResource(uint32 fdwHidden, string lpszFontRes,
            string lpszFontFile, string lpszCurrentPath);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool RemoveFontResource(string lpszFilename);

        public static void RegisterFont(string contentFontName)
        {
            // contentFontName is a file name relative to the Fonts folder, so the file must
            // already be copied there before it is loaded into the collection.
            var pathToFont = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), contentFontName);
            var collection = new PrivateFontCollection();
            collection.AddFontFile(pathToFont);

            int numFontsInstalled;

            // Without a family name there is no registry value name, so the font is only added
            // through AddFontResource and no registry entry is written.
            if (collection.Families.Length == 0)
            {
                Logger.Warn("Error getting font family name from font file: " + contentFontName
                                                                              + ". Registering with API for this session only.");
                numFontsInstalled = AddFontResource(pathToFont);
                if (numFontsInstalled == 0) Logger.Error("No fonts were installed as a result of registration.");
            }
            else
            {
                var fontFamilyName = collection.Families[0].Name;
                Logger.Debug("Registering font: " + fontFamilyName);
                numFontsInstalled = AddFontResource(pathToFont);
                Logger.Debug("AddFontResource result: " + numFontsInstalled +
                             ". This is the number of new fonts that were registered.");
                // The value name is the family name and the data is the bare file name, for
                // example a family "Example Sans" stored as "ExampleSans.ttf".
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts",
                    fontFamilyName, contentFontName, RegistryValueKind.String);
                Logger.Debug("Font registration complete for: " + fontFamilyName);
            }
        }


        public static void UnregisterFont(string contentFontName)
        {
            var pathToFont = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), contentFontName);
            //We may have to remove the extension in order to remove from library correctly.
            var fontName = Path.GetFileNameWithoutExtension(contentFontName);
            // For "ExampleSans.ttf" the fallback name is "ExampleSans". That fallback stays in use
            // when the file yields no family, which is the case where RegisterFont wrote no
            // registry value.
            Logger.Debug("Initial font name: " + fontName + ".");

            // The value name is read from the font family, matching what RegisterFont wrote.
            // A file with no readable family keeps the file name without its extension.
            var pfc2 = new PrivateFontCollection();
            pfc2.AddFontFile(pathToFont);
            if (pfc2.Families.Length > 0)
            {
                fontName = pfc2.Families[0].Name;
            }

            Logger.Debug("Unregistering font: " + fontName);
            // A failed RemoveFontResource is only logged, with the Win32 message for the last
            // error, and the registry cleanup below still runs.
            if (!RemoveFontResource(pathToFont))
                Logger.Warn($"Failed to unregister font: {fontName}. " +
                            $"Error: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
            else
                Logger.Info("Font unregistration complete for: " + fontName);

            Logger.Info("Removing registry entry for font: " + fontName + ".");
            using (var fontKey = Registry.LocalMachine.OpenSubKey(
                       @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", true))
            {
                try
                {
                    // DeleteValue throws ArgumentException when the value is absent, and this is
                    // logged at debug level as an expected case. Any other failure is logged as an
                    // error and not rethrown, so this step does not make UnregisterFont throw.
                    fontKey.DeleteValue(fontName);
                    Logger.Info("Registry value delete operation complete for font: " + fontName + ".");
                }
                catch (ArgumentException e)
                {
                    Logger.Debug($"Value {fontName} does not exist in registry." +
                                 $"Error: {e.Message}");
                }
                catch (Exception e)
                {
                    Logger.Error($"Error unregistering font: {fontName}. Error: {e}");
                }
            }
        }
    }
}
