using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace garretec.system.text.json.Serialization;

/// <summary>
/// Dates in the form "/Date(milliseconds since 1970)/" that older Microsoft services exchange;
/// reads that form with an optional +hhmm/-hhmm offset, and ISO 8601.
/// </summary>
public class MicrosoftJsonDateFormatConverter : JsonConverter<DateTime>
{
    private static readonly Regex DateForm = new(@"^/Date\((-?\d+)([+-]\d{4})?\)/$");

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString() ?? "";
        var match = DateForm.Match(text);
        if (!match.Success)
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        // An offset only says in which zone the date was written; the milliseconds are UTC either way.
        return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)).UtcDateTime;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        var utc = value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        writer.WriteStringValue($"/Date({new DateTimeOffset(utc).ToUnixTimeMilliseconds()})/");
    }
}
