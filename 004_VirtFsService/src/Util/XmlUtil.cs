/*
 * Parses the XML and visits every setting element at any depth. It returns the text of the value
 * child of the first setting whose name attribute equals settingName and that has such a child,
 * and returns null otherwise. Malformed XML makes LoadXml throw.
 */
using System.Xml;
using log4net;

namespace VirtFsService.Util
{
    public class XmlUtil
    {
        private static readonly ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///     Extracts just the option <paramref name="settingName" /> from an application
        ///     setting configuration, wrapped in an XML <paramref name="xml" />.
        /// </summary>
        public static string ExtractSettingValue(string xml, string settingName)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            var settings = doc.SelectNodes("//setting");
            if (settings == null) return null;
            foreach (XmlElement setting in settings)
            {
                // A null settingName is compared as an empty string, so it matches only name="".
                if (setting.GetAttributeNode("name")?.Value != (settingName ?? "")) continue;
                var node = setting.SelectSingleNode("value");
                if (node != null) return node.InnerText;
            }

            return null;
        }
    }
}
