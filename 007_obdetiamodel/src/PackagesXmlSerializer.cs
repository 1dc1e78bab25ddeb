/*
 * Reads and writes a whole list of PackageXml records as one XML document, either in a file or in
 * a string. Add is a read-modify-write: it loads the existing file, appends one record and saves
 * the entire list again. Save moves the current file aside as ".old", writes the new file, and
 * deletes the backup only once the new file exists. Loading checks the first line for a
 * Windows-1252 declaration and picks the reader's encoding from that.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using garretec.log;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace obdetia_model;

public static class PackagesXmlSerializer
{
    /// <summary>
    /// Ids are not checked, so adding a package whose Id is already present gives two entries. A
    /// missing file starts a new list.
    /// </summary>
    public static void Add(PackageXml package, string xmlFile)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(Add)}");
        Log.Debug($"   {nameof(xmlFile)}       : {xmlFile}");
        Log.Debug($"   {nameof(package.Id)}            : {package.Id}");

        var packages = new List<PackageXml>();
        if (File.Exists(xmlFile))
        {
            // The ?? covers a null result from deserialization, so Add still has a list to append
            // to.
            packages = Load(xmlFile) ?? new List<PackageXml>();
        }
        packages.Add(package);
        Save(packages, xmlFile);
    }

    /// <summary>
    /// A missing file throws ArgumentException rather than FileNotFoundException.
    /// </summary>
    public static List<PackageXml> Load(string xmlFile)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(Load)}");
        Log.Debug($"   {nameof(xmlFile)} : {xmlFile}");

        if (!File.Exists(xmlFile)) { throw new ArgumentException($"{nameof(xmlFile)}: '{xmlFile}' does not exist"); }

        return Deserialize<List<PackageXml>>(xmlFile);
    }

    /// <summary>
    /// Null or empty content returns null, not an empty list.
    /// </summary>
    public static List<PackageXml> LoadFromString(string content)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(LoadFromString)}");

        if (string.IsNullOrEmpty(content)) { return null; }

        return DeserializeFromString<List<PackageXml>>(content);
    }

    /// <summary>
    /// If a ".old" file from an earlier failed save is still present, File.Move throws IOException
    /// before anything is written.
    /// </summary>
    public static void Save(List<PackageXml> packagesXml, string xmlFile)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(Save)}");
        Log.Debug($"   {nameof(xmlFile)}       : {xmlFile}");
        Log.Debug($"   Ids           : {string.Join(',', packagesXml.Select(x=>x.Id))}");

        if (File.Exists(xmlFile))
        {
            File.Move(xmlFile, xmlFile + ".old");
        }

        // A bare file name gives an empty directory, which means the current directory and
        // needs no creation.
        var localDir = Path.GetDirectoryName(xmlFile) ?? "";
        if (localDir.Length > 0 && !Directory.Exists(localDir)) { Directory.CreateDirectory(localDir); }

        Serialize(packagesXml, xmlFile);

        // If this check fails, the ".old" backup stays in place.
        if (!File.Exists(xmlFile)) { throw new FileNotFoundException($"{nameof(xmlFile)}: '{xmlFile}' was not found"); }

        if (File.Exists(xmlFile + ".old"))
        {
            File.Delete(xmlFile + ".old");
        }
    }

    /// <summary>
    /// Utf8StringWriter makes the XML declaration say utf-8 even though the result is a .NET
    /// string.
    /// </summary>
    public static string SaveToString(List<PackageXml> packagesXml)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(SaveToString)}");
        Log.Debug($"   Ids           : {string.Join(',', packagesXml.Select(x=>x.Id))}");

        return SerializeToString(packagesXml);
    }

    public static void Delete(string xmlFile)
    {
        Log.Info($"fp_model.{nameof(PackagesXmlSerializer)}.{nameof(Delete)}");
        Log.Debug($"   {nameof(xmlFile)} : {xmlFile}");

        if (!File.Exists(xmlFile)) { throw new ArgumentException($"{nameof(xmlFile)}: '{xmlFile}' does not exist"); }

        File.Delete(xmlFile);
    }

    private static void Serialize<T>(T obj, string file)
    {
        var xmlWriterSettings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = Encoding.UTF8
        };
        var xmlSerializer = new XmlSerializer(typeof(T));
        // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding xsi and
        // xsd declarations to the root.
        var ns = new XmlSerializerNamespaces();
        ns.Add(string.Empty, string.Empty);

        // The using declaration disposes the writer when the method returns, which flushes and
        // closes the file.
        using var writer = XmlWriter.Create(file, xmlWriterSettings);
        xmlSerializer.Serialize(writer, obj, ns);
    }

    private static string SerializeToString<T>(T obj)
    {
        var xmlSerializer = new XmlSerializer(typeof(T));
        var ns = new XmlSerializerNamespaces();
        ns.Add(string.Empty, string.Empty);

        using var writer = new Utf8StringWriter();
        xmlSerializer.Serialize(writer, obj, ns);
        return writer.ToString();
    }

    private static T Deserialize<T>(string file) where T : class
    {
        var xmlSerializer = new XmlSerializer(typeof(T));

        // Only the first line is checked, with an exact, case-sensitive match. An empty file makes
        // First() throw InvalidOperationException.
        if (File.ReadLines(file).First().Contains("encoding=\"Windows-1252\"?>"))
        {
            // Code page 1252 on .NET needs CodePagesEncodingProvider registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var reader = new StreamReader(file, Encoding.GetEncoding(1252));
            return (T)xmlSerializer.Deserialize(reader);
        }
        else
        {
            // StreamReader's default is UTF-8, with byte-order-mark detection for other Unicode
            // encodings.
            using var reader = new StreamReader(file);
            return (T)xmlSerializer.Deserialize(reader);
        }
    }

    private static T DeserializeFromString<T>(string content) where T : class
    {
        var xmlSerializer = new XmlSerializer(typeof(T));
        using var reader = new StringReader(content);
        return (T)xmlSerializer.Deserialize(reader);
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, and XmlSerializer copies the writer's encoding into
    /// the XML declaration. Overriding Encoding makes the declaration say utf-8 instead.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
