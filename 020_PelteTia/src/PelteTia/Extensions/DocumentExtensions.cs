namespace PelteTia.Extensions
{
    using System.Xml;
    using System.Xml.Linq;

    public static class DocumentExtensions
    {
        /// <summary>
        /// Convert an XDocument to an XmlDocument
        /// </summary>
        /// <param name="xDocument">A Linq XDocument</param>
        /// <returns>a strongly-typed XmlDocument</returns>
        public static XmlDocument ToXmlDocument(this XDocument xDocument)
        {
            var xmlDoc = new XmlDocument();
            // The reader is disposed before the XmlDocument is returned; Load copies the whole
            // tree first.
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDoc.Load(xmlReader);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Convert an XmlDocument to an XDocument
        /// </summary>
        /// <param name="xmlDocument">A Strongly-Typed XmlDocument</param>
        /// <returns>a XDocument</returns>
        public static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // Skips the declaration and leading whitespace or comments, so these are not
                // carried into the XDocument.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }
    }
}
