/*
 * Reads JSON files and strings into typed values, returning default instead of throwing when input
 * is missing, blank or unparsable. ReadList builds on the path overload of Deserialize, which
 * builds on ReadTextOrNull. As a result, an absent file, a whitespace-only file and malformed JSON
 * all become an empty list. The two converters turn JSON values into strings:
 * JsonFlexibleStringConverter flattens any value kind, while JsonStringOrNumberConverter takes
 * only scalar tokens.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaLio.App.Helpers;

/// <summary>Shared JSON read/write helpers.</summary>
public static class JsonFile
{
    /// <summary>
    /// An absent file and a whitespace-only file both give null, so callers treat them the same as
    /// "no data".
    /// </summary>
    public static string? ReadTextOrNull(string path)
    {
        if (!File.Exists(path))
            return null;
        var raw = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    /// <summary>
    /// Takes a file path and uses default serializer options, so property names must match
    /// case-sensitively.
    /// </summary>
    public static T? Deserialize<T>(string path)
    {
        var raw = ReadTextOrNull(path);
        if (raw is null)
            return default;
        // Any exception, not only a JSON format error, is turned into default.
        try
        {
            return JsonSerializer.Deserialize<T>(raw);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Takes JSON text rather than a path. A call with one string argument resolves to the path
    /// overload instead.
    /// </summary>
    public static T? Deserialize<T>(string json, JsonSerializerOptions? options)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Never returns null, so callers can enumerate the result directly.
    /// </summary>
    public static List<T> ReadList<T>(string path) =>
        Deserialize<List<T>>(path) ?? new List<T>();
}

/// <summary>Accepts JSON strings, numbers, or booleans into a string property.</summary>
public sealed class JsonFlexibleStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue reads the entire current value and leaves the reader past it, which the
        // serializer requires of a converter.
        using var doc = JsonDocument.ParseValue(ref reader);
        return ReadElement(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }

    private static string? ReadElement(JsonElement el)
    {
        // Nested values are flattened recursively, and blank items are dropped. For example, [1,
        // "a", null] gives "1, a", and {"x":2,"y":null} gives "x → 2, y".
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.TryGetInt64(out var l)
                ? l.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : el.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.Array => string.Join(", ",
                el.EnumerateArray().Select(ReadElement).Where(s => !string.IsNullOrWhiteSpace(s))),
            JsonValueKind.Object => string.Join(", ",
                el.EnumerateObject().Select(p =>
                {
                    var value = ReadElement(p.Value);
                    return string.IsNullOrWhiteSpace(value) ? p.Name : p.Name + " → " + value;
                })),
            _ => null,
        };
    }
}

/// <summary>Deserializes a JSON number or string into <see cref="string"/>.</summary>
public sealed class JsonStringOrNumberConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only scalar tokens are accepted, so an array or object throws JsonException. A JSON null
        // maps to an empty string rather than to null.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? "",
            JsonTokenType.Number => reader.TryGetInt64(out var l)
                ? l.ToString()
                : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => "",
            _ => throw new JsonException($"Cannot convert {reader.TokenType} to string."),
        };
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
