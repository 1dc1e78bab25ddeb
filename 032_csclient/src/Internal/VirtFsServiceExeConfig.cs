/*
 * Reads and edits the service's XML settings file in place with LINQ to XML. Each setting is found
 * by walking from a userSettings or applicationSettings section through the
 * VirtFsService.Properties.Settings element to a setting whose name attribute matches, then to its
 * value element. List settings keep their items as string children of an ArrayOfString under that
 * value. Every public method loads the file itself, and the editing methods save it back whole, so
 * no state is kept between calls. GetConfigFile locates the file whose path the other methods
 * take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace cs_client.Internal
{
    internal static class VirtFsServiceExeConfig
    {
        /// <summary>
        /// Only the direct string children are returned, in document order. A file that lacks any
        /// step of the path gives an empty list rather than null, while a missing or malformed file
        /// makes XDocument.Load throw.
        /// </summary>
        public static List<string> GetIgnoredFsPaths(string configFile)
        {
            var element = GetIgnoredFsPathsElement(XDocument.Load(configFile));
            if (element == null)
                return new();
            else
                return element.Elements("string").Select(e => e.Value).ToList();
        }

        public static void AddIgnoredFsPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlIgnored = GetIgnoredFsPathsElement(xml);
            // If the list element is absent, nothing is created and the file is not written.
            if (xmlIgnored == null)
                return;

            // The duplicate check ignores case. With "C:\Temp" already listed, adding "c:\temp"
            // returns before the save, so the file is left untouched.
            if ((from s in xmlIgnored.Elements("string").Select(e => e.Value) 
                 where s.Equals(path, StringComparison.OrdinalIgnoreCase)
                 select s).Count() > 0)
                return;

            // The new entry is appended after the existing ones, and Save rewrites the whole file.
            xmlIgnored.Add(new XElement("string", path));
            xml.Save(configFile);
        }

        public static void RemoveIgnoredFsPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlIgnored = GetIgnoredFsPathsElement(xml);
            if (xmlIgnored == null)
                return;

            // Only the first case-insensitive match is removed, so repeated entries need repeated
            // calls. Descendants also matches string elements nested deeper than direct children.
            var xmlFs = xmlIgnored.Descendants("string").FirstOrDefault(x => x.Value.Equals(path, StringComparison.OrdinalIgnoreCase));

            xmlFs?.Remove();
            // The save runs even when nothing matched, so the file is rewritten with unchanged
            // content.
            xml.Save(configFile);
        }

        public static void ClearIgnoredFsPaths(string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlFs = GetIgnoredFsPathsElement(xml);
            if (xmlFs == null)
                return;

            // RemoveAll drops every child node and any attributes of ArrayOfString but keeps the
            // element itself, so later Add calls still find a place to append.
            xmlFs.RemoveAll();
            xml.Save(configFile);
        }

        /// <summary>
        /// Each step takes the first match among all descendants, not only direct children, and any
        /// missing step yields null. This list is looked up under userSettings.
        /// </summary>
        private static XElement? GetIgnoredFsPathsElement(XDocument xmlFile)
        {
            var xmlVirtFs = xmlFile.Descendants("userSettings").FirstOrDefault();
            if (xmlVirtFs == null)
                return null;

            var xmlVirtFsProps = xmlVirtFs.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            if (xmlVirtFsProps == null)
                return null;

            // Settings without a name attribute are skipped, and the name comparison is exact and
            // case-sensitive.
            var xmlIgnoredFs = xmlVirtFsProps.Descendants("setting")
                .FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "IgnoredFsPaths");
            if (xmlIgnoredFs == null)
                return null;

            var xmlIgnoredFsVal = xmlIgnoredFs.Descendants("value").FirstOrDefault();
            if (xmlIgnoredFsVal == null)
                return null;

            var xmlIgnoredFsValStrings = xmlIgnoredFsVal.Descendants("ArrayOfString").FirstOrDefault();
            if (xmlIgnoredFsValStrings == null)
                return null;

            return xmlIgnoredFsValStrings;
        }



        /// <summary>
        /// Works like the file-system list but reads the IgnoredRegPaths setting, also under
        /// userSettings, and falls back to an empty list in the same way.
        /// </summary>
        public static List<string> GetIgnoredRegPaths(string configFile)
        {
            var element = GetIgnoredRegPathsElement(XDocument.Load(configFile));
            if (element == null)
                return new();
            else
                return element.Elements("string").Select(e => e.Value).ToList();
        }

        public static void AddIgnoredRegPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlIgnored = GetIgnoredRegPathsElement(xml);
            if (xmlIgnored == null)
                return;

            // The same case-insensitive duplicate check applies, so an existing entry returns
            // without saving.
            if ((from s in xmlIgnored.Elements("string").Select(e => e.Value)
                 where s.Equals(path, StringComparison.OrdinalIgnoreCase)
                 select s).Count() > 0)
                return;

            xmlIgnored.Add(new XElement("string", path));
            xml.Save(configFile);
        }

        public static void RemoveIgnoredRegPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlIgnored = GetIgnoredRegPathsElement(xml);
            if (xmlIgnored == null)
                return;

            // Uses the same first-match, case-insensitive removal as for file-system paths, and
            // the file is saved even with no match.
            var xmlReg = xmlIgnored.Descendants("string").FirstOrDefault(x => x.Value.Equals(path, StringComparison.OrdinalIgnoreCase));

            xmlReg?.Remove();
            xml.Save(configFile);
        }

        public static void ClearIgnoredRegPaths(string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlReg = GetIgnoredRegPathsElement(xml);
            if (xmlReg == null)
                return;

            // The ArrayOfString element stays, so registry paths can be added again afterwards.
            xmlReg.RemoveAll();
            xml.Save(configFile);
        }

        /// <summary>
        /// Differs from the file-system lookup only in the setting name it matches.
        /// </summary>
        private static XElement? GetIgnoredRegPathsElement(XDocument xmlFile)
        {
            var xmlVirtFs = xmlFile.Descendants("userSettings").FirstOrDefault();
            if (xmlVirtFs == null)
                return null;

            var xmlVirtFsProps = xmlVirtFs.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            if (xmlVirtFsProps == null)
                return null;

            var xmlIgnoredReg = xmlVirtFsProps.Descendants("setting")
                .FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "IgnoredRegPaths");
            if (xmlIgnoredReg == null)
                return null;

            var xmlIgnoredRegVal = xmlIgnoredReg.Descendants("value").FirstOrDefault();
            if (xmlIgnoredRegVal == null)
                return null;

            var xmlIgnoredRegValStrings = xmlIgnoredRegVal.Descendants("ArrayOfString").FirstOrDefault();
            if (xmlIgnoredRegValStrings == null)
                return null;

            return xmlIgnoredRegValStrings;
        }



        /// <summary>
        /// Differential paths are read from applicationSettings, not userSettings, so a file that
        /// holds this list only under userSettings returns an empty list.
        /// </summary>
        public static List<string> GetDifferentialPaths(string configFile)
        {
            var element = GetDifferentialPathsElement(XDocument.Load(configFile));
            if (element == null)
                return new();
            else
                return element.Elements("string").Select(e => e.Value).ToList();
        }

        public static void AddDifferentialPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlDifferential = GetDifferentialPathsElement(xml);
            if (xmlDifferential == null)
                return;

            // Duplicates are matched ignoring case, as in the other lists.
            if ((from s in xmlDifferential.Elements("string").Select(e => e.Value)
                 where s.Equals(path, StringComparison.OrdinalIgnoreCase)
                 select s).Count() > 0)
                return;

            xmlDifferential.Add(new XElement("string", path));
            xml.Save(configFile);
        }

        public static void RemoveDifferentialPaths(string path, string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlDifferential = GetDifferentialPathsElement(xml);
            if (xmlDifferential == null)
                return;

            var xmlDifferentialPath = xmlDifferential.Descendants("string").FirstOrDefault(x => x.Value.Equals(path, StringComparison.OrdinalIgnoreCase));

            xmlDifferentialPath?.Remove();
            xml.Save(configFile);
        }

        public static void ClearDifferentialPaths(string configFile)
        {
            var xml = XDocument.Load(configFile);
            var xmlDifferential = GetDifferentialPathsElement(xml);
            if (xmlDifferential == null)
                return;

            // Empties the differential list but keeps its ArrayOfString element.
            xmlDifferential.RemoveAll();
            xml.Save(configFile);
        }

        private static XElement? GetDifferentialPathsElement(XDocument xmlFile)
        {
            // Starts at applicationSettings, unlike the two ignored-path lookups.
            var xmlVirtFs = xmlFile.Descendants("applicationSettings").FirstOrDefault();
            if (xmlVirtFs == null)
                return null;

            var xmlVirtFsProps = xmlVirtFs.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            if (xmlVirtFsProps == null)
                return null;

            var xmlDifferential = xmlVirtFsProps.Descendants("setting")
                .FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "DifferentialPaths");
            if (xmlDifferential == null)
                return null;

            var xmlDifferentialVal = xmlDifferential.Descendants("value").FirstOrDefault();
            if (xmlDifferentialVal == null)
                return null;

            var xmlDifferentialValStrings = xmlDifferentialVal.Descendants("ArrayOfString").FirstOrDefault();
            if (xmlDifferentialValStrings == null)
                return null;

            return xmlDifferentialValStrings;
        }



        /// <summary>
        /// bool.Parse accepts "True" or "False" in any case, with surrounding whitespace, and
        /// throws FormatException on anything else, including an empty value. Null means the
        /// setting or its value element is absent.
        /// </summary>
        public static bool? GetRecordFlexappData(string configFile)
        {
            var value = GetRecordFlexappDataElement(XDocument.Load(configFile))?.Value;
            if (value != null)
                return bool.Parse(value);

            return null;
        }


        /// <summary>
        /// A null config path is a no-op, and so is a missing setting, which is never added.
        /// </summary>
        public static void SetRecordFlexappData(bool recordFlexappData, string? configFile)
        {
            if (configFile == null)
                return;

            var xml = XDocument.Load(configFile);
            var xmlRecordFlexappData = GetRecordFlexappDataElement(xml);
            if (xmlRecordFlexappData == null)
                return;

            // bool.ToString writes "True" or "False", which GetRecordFlexappData reads back
            // through bool.Parse.
            xmlRecordFlexappData.Value = recordFlexappData.ToString();
            xml.Save(configFile);
        }

        private static XElement? GetRecordFlexappDataElement(XDocument xmlFile)
        {
            var xmlVirtFs = xmlFile.Descendants("applicationSettings").FirstOrDefault();
            if (xmlVirtFs == null)
                return null;

            var xmlVirtFsProps = xmlVirtFs.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            if (xmlVirtFsProps == null)
                return null;

            var xmlRecordFlexappData = xmlVirtFsProps.Descendants("setting")
                .FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "RecordFlexappData");
            if (xmlRecordFlexappData == null)
                return null;

            // Unlike the list lookups, this stops at the value element, whose text is the setting
            // itself.
            var recordFlexappDataVal = xmlRecordFlexappData.Descendants("value").FirstOrDefault();
            return recordFlexappDataVal;
        }



        /// <summary>
        /// Follows the same parsing rules as GetRecordFlexappData: null when absent,
        /// FormatException on text that is not a boolean.
        /// </summary>
        public static bool? GetEnableDynamicPriorityManagement(string configFile)
        {
            var value = GetEnableDynamicPriorityManagementElement(XDocument.Load(configFile))?.Value;
            if (value != null)
                return bool.Parse(value);

            return null;
        }


        /// <summary>
        /// A null path is a no-op.
        /// </summary>
        public static void SetEnableDynamicPriorityManagement(bool enableDynamicPriorityManagement, string? configFile)
        {
            if (configFile == null)
                return;

            var xml = XDocument.Load(configFile);
            var xmlPriorityManagement = GetEnableDynamicPriorityManagementElement(xml);
            if (xmlPriorityManagement == null)
                return;

            // Setting Value replaces all of the element's content with the text "True" or "False".
            xmlPriorityManagement.Value = enableDynamicPriorityManagement.ToString();
            xml.Save(configFile);
        }

        private static XElement? GetEnableDynamicPriorityManagementElement(XDocument xmlFile)
        {
            var xmlVirtFs = xmlFile.Descendants("applicationSettings").FirstOrDefault();
            if (xmlVirtFs == null)
                return null;

            var xmlVirtFsProps = xmlVirtFs.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            if (xmlVirtFsProps == null)
                return null;

            var xmlPriorityManagement = xmlVirtFsProps.Descendants("setting")
                .FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "EnableDynamicPriorityManagement");
            if (xmlPriorityManagement == null)
                return null;

            var priorityManagementVal = xmlPriorityManagement.Descendants("value").FirstOrDefault();
            return priorityManagementVal;
        }



        /// <summary>
        /// Follows the same userSettings path as the ignored-path lookups, written as a
        /// null-conditional chain. Any missing step returns null, and an empty value element
        /// returns an empty string, not null.
        /// </summary>
        public static string? GetDiskShadowCachePath(string configFile)
        {
            var xmlVirtFsDef = XDocument.Load(configFile).Descendants("userSettings").FirstOrDefault();
            var xmlVirtFsPropsDef = xmlVirtFsDef?.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            var xmlDiskShadowDef = xmlVirtFsPropsDef?.Descendants("setting").FirstOrDefault(x => x.Attribute("name") != null && x.Attribute("name")?.Value == "DiskShadowCachePath");
            var diskShadowVal = xmlDiskShadowDef?.Descendants("value").FirstOrDefault();
            return diskShadowVal?.Value;
        }


        /// <summary>
        /// The address the service serves its REST API on (SiteUrl, userSettings); null without a
        /// settings file or without the setting.
        /// </summary>
        public static string? GetSiteUrl(string? configFile)
        {
            if (configFile == null)
                return null;

            var xmlVirtFsProps = XDocument.Load(configFile).Descendants("userSettings").FirstOrDefault()?.Descendants("VirtFsService.Properties.Settings").FirstOrDefault();
            // The ?. on the attribute skips settings with no name, so no separate null check is
            // needed here.
            var xmlSiteUrl = xmlVirtFsProps?.Descendants("setting").FirstOrDefault(x => x.Attribute("name")?.Value == "SiteUrl");
            return xmlSiteUrl?.Descendants("value").FirstOrDefault()?.Value;
        }


        public static string? GetConfigFile()
        {
            // The .dll.config name wins: all four locations are searched for it before any of them
            // is tried for the .exe.config name.
            return GetConfigFileWithName("VirtFsService.dll.config") ?? GetConfigFileWithName("VirtFsService.exe.config");
        }

        private static string? GetConfigFileWithName(string fileName)
        {
            // A relative path is resolved against the current directory when File.Exists checks
            // it, so this first probe looks in a subfolder of the working directory.
            var configFile = Path.Combine(ServiceRelativePath(), fileName);
            if (File.Exists(configFile))
                return configFile;

            // Next comes the installed location under the program files folder.
            configFile = Path.Combine(ServiceAbsolutePath(), fileName);
            if (File.Exists(configFile))
                return configFile;

            // Then the file is looked for directly in the working directory.
            configFile = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(configFile))
                return configFile;

            // BaseDirectory is the folder this client runs from, and it is tried last.
            configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(configFile))
                return configFile;

            return null;
        }

        private static string ServiceRelativePath()
        {
            // The choice depends on operating-system bitness, not on whether this process is
            // 64-bit, so a 32-bit client on 64-bit Windows still picks x64.
            if (!Environment.Is64BitOperatingSystem)
                return Path.Combine("FlexApp", "ContainerService", "x86");
            else
                return Path.Combine("FlexApp", "ContainerService", "x64");
        }

        private static string ServiceAbsolutePath()
        {
            // %programfiles% is expanded from this process's environment. If the variable is
            // undefined, the text stays unexpanded and this probe simply finds no file.
            return Path.Combine(Environment.ExpandEnvironmentVariables("%programfiles%"), "Renvetor Labs", "FlexApp Packaging Automation", ServiceRelativePath());
        }
    }
}
