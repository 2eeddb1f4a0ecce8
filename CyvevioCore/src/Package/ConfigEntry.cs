using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevio.Core.Package;

/// <summary>
/// One item of the manifest's <c>"config"</c> array, as written. Only the key and
/// type are required, so <see cref="Manifest.ConfigSchema"/> can skip an entry it can't use
/// instead of the whole manifest failing.
/// </summary>
public sealed record ConfigEntry
{
    [JsonPropertyName("key")] public required string Key { get; init; }

    /// <summary>Shown name; the key when absent.</summary>
    [JsonPropertyName("label")] public string? Label { get; init; }

    /// <summary>float | int | bool | color | choice (legacy: enum).</summary>
    [JsonPropertyName("type")] public required string Type { get; init; }

    [JsonPropertyName("min")] public double? Min { get; init; }
    [JsonPropertyName("max")] public double? Max { get; init; }
    [JsonPropertyName("step")] public double? Step { get; init; }

    /// <summary>A number, a bool or a string, whichever the type takes.</summary>
    [JsonPropertyName("default")] public ConfigDefault? Default { get; init; }

    [JsonPropertyName("options")] public IReadOnlyList<string>? Options { get; init; }
    [JsonPropertyName("group")] public string? Group { get; init; }

    /// <summary>Other keys and the value each must have for this one to show.</summary>
    [JsonPropertyName("showIf")] public IReadOnlyDictionary<string, string>? ShowIf { get; init; }

    [JsonPropertyName("note")] public string? Note { get; init; }
}

/// <summary>A config default as the JSON scalar it was written as; exactly one member is set.</summary>
[JsonConverter(typeof(ConfigDefaultConverter))]
public sealed record ConfigDefault(double? Double = null, bool? Bool = null, string? String = null);

/// <summary>Number → <see cref="ConfigDefault.Double"/>, true/false → <see cref="ConfigDefault.Bool"/>,
/// string → <see cref="ConfigDefault.String"/>; anything else is a bad format.</summary>
public sealed class ConfigDefaultConverter : JsonConverter<ConfigDefault>
{
    public override ConfigDefault Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => new ConfigDefault(Double: reader.GetDouble()),
            JsonTokenType.True => new ConfigDefault(Bool: true),
            JsonTokenType.False => new ConfigDefault(Bool: false),
            JsonTokenType.String => new ConfigDefault(String: reader.GetString()),
            _ => throw new JsonException("config default is not a scalar"),
        };

    public override void Write(Utf8JsonWriter writer, ConfigDefault value, JsonSerializerOptions options)
    {
        if (value.Double is { } d) writer.WriteNumberValue(d);
        else if (value.Bool is { } b) writer.WriteBooleanValue(b);
        else if (value.String is { } s) writer.WriteStringValue(s);
        else writer.WriteNullValue();
    }
}
