using System.Net;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace garretec.system.text.json;

/// <summary>
/// Writes a SecureString as its text and reads it back; argument files encrypt such members
/// before they are written.
/// </summary>
public class SecureStringConverter : JsonConverter<SecureString>
{
    public override SecureString? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        return value == null ? null : new NetworkCredential("", value).SecurePassword;
    }

    public override void Write(Utf8JsonWriter writer, SecureString value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(new NetworkCredential("", value).Password);
    }
}
