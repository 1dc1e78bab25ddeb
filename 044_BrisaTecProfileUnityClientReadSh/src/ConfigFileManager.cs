/*
 * Reads, writes and deletes an XML file holding a ConfigFile, and copies its non-empty string
 * values onto any object by matching property names. Every file operation resolves its path
 * through GetFile, which uses the caller's path or else a fixed file name next to the running
 * assembly. Load returns null when the file is absent, which makes Update a no-op. Text goes
 * through XmlSerializer in both directions: Serialize writes UTF-8 XML without namespace
 * declarations, and Deserialize turns the string into UTF-8 bytes before reading it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace BrisaTec.ProfileUnity.Client.ReadShadow
{
    public interface IConfigFileManager
    {
        /// <summary>
        /// Update properties to reflect values in config file
        /// </summary>
        void Update(object toObject, string file = null);
    }

    public class ConfigFileManager : IConfigFileManager
    {
        /// <summary>
        /// This name is joined onto the assembly's directory only when a caller passes no path.
        /// </summary>
        private const string FileName = "BrisaTec.ProfileUnity.Client.Common.config";

        public void Update(object toObject, string file = null)
        {
            var config = Load(file);
            // A missing file gives null here, so the target object keeps all of its current
            // values.
            if (config == null)
            {
                return;
            }

            Map(config, toObject);
        }

        public string GetLogLevel()
        {
            return Load().LogLevel;
        }

        public string GetLogPath()
        {
            return Load().LogPath;
        }

        /// <summary>
        /// A missing file returns null rather than throwing; a file that exists but holds malformed
        /// XML makes XmlSerializer throw an InvalidOperationException.
        /// </summary>
        public ConfigFile Load(string file = null)
        {
            var path = GetFile(file);
            if (!File.Exists(path))
            {
                return null;
            }

            var data = File.ReadAllText(path);
            var config = FromString(data);

            return config;
        }

        /// <summary>
        /// WriteAllText creates the file or replaces its whole content, so values not present in
        /// config are lost.
        /// </summary>
        public void Save(ConfigFile config, string file = null)
        {
            var data = ToString(config);

            File.WriteAllText(GetFile(file), data);
        }

        /// <summary>
        /// Deleting a file that is not there does nothing.
        /// </summary>
        public void Delete(string file = null)
        {
            var path = GetFile(file);
            if (!File.Exists(path))
            {
                return;
            }

            File.Delete(path);
        }

        public ConfigFile FromString(string data)
        {
            return Deserialize(data);
        }

        public string ToString(ConfigFile config)
        {
            return Serialize(config);
        }

        public string Serialize(ConfigFile obj)
        {
            var xs = new XmlSerializer(typeof(ConfigFile));
            var ns = new XmlSerializerNamespaces();

            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding the
            // xsi and xsd declarations to the root element.
            ns.Add("", "");

            // A plain StringWriter reports UTF-16, which would be written into the XML
            // declaration; this subclass makes the declaration say utf-8.
            using (var sw = new Utf8StringWriter())
            {
                xs.Serialize(sw, obj, ns);

                return sw.ToString();
            }
        }

        public static ConfigFile Deserialize(string data)
        {
            // The XML declaration written by Serialize says utf-8, so the string is encoded the
            // same way before the serializer reads it as a stream.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                var xs = new XmlSerializer(typeof(ConfigFile));
                var result = xs.Deserialize(ms);

                return (ConfigFile)result;
            }
        }

        /// <summary>
        /// Maps properties contained in ConfigFile to the supplied object.
        /// Anything config in the config file not found in the destination object is ignored.
        /// </summary>
        public void Map(ConfigFile fromConfig, object toObject)
        {
            // Both sides use only public instance properties; static or non-public members are
            // never read or set.
            var fromProperties = fromConfig.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var toProperties = toObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            //map each config file entry 
            foreach (var fromConfigPropertyInfo in fromProperties)
            {
                //all properties are strings - valid
                if (fromConfigPropertyInfo.PropertyType != typeof(string))
                {
                    continue;
                }

                //get the value
                var fromConfigValue = fromConfigPropertyInfo.GetValue(fromConfig);
                if (fromConfigValue == null)
                {
                    continue;
                }

                //set value on destination
                var fromConfigStringValue = Convert.ToString(fromConfigValue);
                if (string.IsNullOrEmpty(fromConfigStringValue))
                {
                    continue;
                }

                // The name match ignores case, so a target property called "loglevel" receives
                // ConfigFile.LogLevel.
                var toPropertyInfo = toProperties.FirstOrDefault(x =>
                    x.Name.Equals(fromConfigPropertyInfo.Name, StringComparison.OrdinalIgnoreCase));

                if (toPropertyInfo == null)
                {
                    continue;
                }

                toPropertyInfo.GetValue(toObject); //get method not exist exception if doesn't exist
                // The target property must accept a string and have a setter, or SetValue throws
                // and stops the remaining properties from being mapped.
                toPropertyInfo.SetValue(toObject, fromConfigStringValue);
            }
        }

        /// <summary>
        /// If file not set, retrieves command handler's exe config file
        /// </summary>
        private string GetFile(string file = null)
        {
            // A non-empty argument is used exactly as given; a relative path is resolved by the
            // File calls against the current directory.
            var result = file;
            if (string.IsNullOrEmpty(result))
            {
                var location = Assembly.GetExecutingAssembly()?.Location;

                //when it is a C++ wrapper, executing assembly is null; point to the entry assembly
                if (string.IsNullOrEmpty(location))
                {
                    location = Assembly.GetEntryAssembly()?.Location;
                }

                // For example, a location of C:\App\tool.dll gives C:\App, so the result is
                // C:\App\BrisaTec.ProfileUnity.Client.Common.config.
                result = Path.Combine(Path.GetDirectoryName(location), FileName);
            }

            return result;
        }

        /// <summary>
        /// Overriding Encoding changes only the encoding that the writer reports to XmlSerializer;
        /// the text itself is still held as a .NET string.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
