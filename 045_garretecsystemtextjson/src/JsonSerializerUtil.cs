using System.Text.Json;
using System.Text.Json.Serialization;

namespace garretec.system.text.json;

/// <summary>
/// The suite's one way of writing and reading JSON: written indented, read without regard to the
/// case of names and with enums taken by name or by number.
/// </summary>
public static class JsonSerializerUtil
{
    private static JsonSerializerOptions Options(JsonSerializerOptions? options = null)
    {
        var result = options == null ? new JsonSerializerOptions() : new JsonSerializerOptions(options);
        result.WriteIndented = true;
        result.PropertyNameCaseInsensitive = true;
        if (!result.Converters.Any(c => c is JsonStringEnumConverter))
            result.Converters.Add(new JsonStringEnumConverter());
        return result;
    }

    public static string SerializeToString(object? value)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options());
    }

    public static T? DeserializeString<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, Options());
    }

    public static object? DeserializeString(string json, Type type)
    {
        return JsonSerializer.Deserialize(json, type, Options());
    }

    public static T? DeserializeFile<T>(this string file, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options(options));
    }

    public static object? DeserializeFile(string file, Type type, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize(File.ReadAllText(file), type, Options(options));
    }

    public static void SerializeToFile(string file, object? value, JsonSerializerOptions? options = null)
    {
        File.WriteAllText(file, JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options(options)));
    }
}
