/*
 * Reads and writes PackageXml records as indented XML files or strings through XmlSerializer,
 * without namespace declarations on the root. Load and Delete require the file to exist, and
 * LoadFromString returns null for empty text. While Save writes, the previous file is kept beside
 * it as ".old" and deleted only after the new file exists. Reading checks the first line for a
 * Windows-1252 declaration to choose the decoding.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using garretec.log;

namespace obdetia_model
{
	public static class PackageXmlSerializer
	{
        public static PackageXml? Load
        (
            string xmlFile
        )
        {
			Log.Info("fp_model.PackageXmlSerializer.Load");
			Log.Debug("   xmlFile : " + xmlFile);
			if (!File.Exists(xmlFile)) {
                throw new ArgumentException("xmlFile: '" + xmlFile + "' does not exist");
			}
			var result = Deserialize<PackageXml?>(xmlFile);
			return result;
		}

        public static PackageXml? LoadFromString
        (
            string content
        )
        {
			Log.Info("fp_model.PackageXmlSerializer.LoadFromString");
			if (string.IsNullOrEmpty(content)) return null;
			var result = DeserializeFromString<PackageXml?>(content);
			return result;
		}

		public static void Save
		(
			PackageXml packageXml,
            string xmlFile
		)
		{
			Log.Info("fp_model.PackageXmlSerializer.Save");
			Log.Debug("   xmlFile       : " + xmlFile);
			Log.Debug("   Id            : " + packageXml.Id);
			// If Serialize throws, the earlier contents remain in the .old file.
			if (File.Exists(xmlFile)) File.Move(xmlFile, xmlFile + ".old");
			var localDir = Path.GetDirectoryName(xmlFile) ?? "";
			// A bare file name yields an empty directory, so the file is written relative to the
			// working directory.
			if (localDir != "" && !Directory.Exists(localDir)) Directory.CreateDirectory(localDir);
			Serialize(packageXml, xmlFile);
			if (!File.Exists(xmlFile)) {
                throw new FileNotFoundException("xmlFile: '" + xmlFile + "' was not found");
			}
			if (File.Exists(xmlFile + ".old")) File.Delete(xmlFile + ".old");
		}

		public static string? SaveToString
		(
			PackageXml packageXml
		)
		{
			Log.Info("fp_model.PackageXmlSerializer.SaveToString");
			Log.Debug("   Id            : " + packageXml.Id);
			return SerializeToString(packageXml);
		}

		public static void Delete
        (
            string xmlFile
        )
        {
			Log.Info("fp_model.PackageXmlSerializer.Delete");
			Log.Debug("   xmlFile : " + xmlFile);
			if (!File.Exists(xmlFile)) {
                throw new ArgumentException("xmlFile: '" + xmlFile + "' does not exist");
			}
			File.Delete(xmlFile);
		}

		private static void Serialize<T>
		(
			T obj,
			string file
		)
		{
			var xmlSettings = new XmlWriterSettings
			{
				Indent = true,
				Encoding = Encoding.UTF8
			};
			var serializer = new XmlSerializer(typeof(T));
			var ns = new XmlSerializerNamespaces();
			// The empty prefix and namespace pair keeps the xmlns:xsi and xmlns:xsd attributes off
			// the root element.
			ns.Add(string.Empty, string.Empty);
			using var writer = XmlWriter.Create(file, xmlSettings);
			serializer.Serialize(writer, obj, ns);
		}

		private static string? SerializeToString<T>
		(
			T obj
		)
		{
			var serializer = new XmlSerializer(typeof(T));
			var ns = new XmlSerializerNamespaces();
			ns.Add(string.Empty, string.Empty);
			// A plain StringWriter reports UTF-16, so the declaration would say utf-16; this
			// subclass makes it say utf-8.
			using var writer = new Utf8StringWriter();
			serializer.Serialize(writer, obj, ns);
			return writer.ToString();
		}

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

		private static T? Deserialize<T>
		(
			string file
		) where T : class
		{
			var serializer = new XmlSerializer(typeof(T));
			T? result;
			// Only the first line is checked, for this exact, case-sensitive text. An empty file
			// makes First throw. The code-page provider must be registered before
			// GetEncoding(1252) can work on .NET Core. Otherwise StreamReader reads as UTF-8,
			// honouring a byte-order mark if one is present.
			if (File.ReadLines(file).First().Contains("encoding=\"Windows-1252\"?>"))
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				using var reader = new StreamReader(file, Encoding.GetEncoding(1252));
				result = (T?)serializer.Deserialize(reader);
			}
			else
			{
				using var reader = new StreamReader(file);
				result = (T?)serializer.Deserialize(reader);
			}
			return result;
		}

		private static T? DeserializeFromString<T>
		(
			string content
		) where T : class
		{
			var serializer = new XmlSerializer(typeof(T));
			using var reader = new StringReader(content);
			return (T?)serializer.Deserialize(reader);
		}
	}
}
