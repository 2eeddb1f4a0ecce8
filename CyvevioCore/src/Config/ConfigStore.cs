using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Cyvevio.Core.Shader;

namespace Cyvevio.Core.Config;

/// <summary>Pure parameter-state logic: declaration-order defaults, persisted-value
/// merge with silent per-key fallback for stale/different-type/out-of-range values, raw serialization,
/// and show-if visibility. No I/O — persistence is the host's job.</summary>
public static class ConfigStore
{
    /// <summary>Defaults in schema order, overlaid with type-valid persisted raw values; anything missing
    /// or mismatched falls back silently to the parameter default.</summary>
    public static Dictionary<string, ConfigValue> Merge(
        IReadOnlyList<ConfigParameter> schema,
        IReadOnlyDictionary<string, JsonElement>? saved)
    {
        // Keys not declared in the schema are dropped, and a duplicate key in the schema keeps its
        // last entry.
        var values = new Dictionary<string, ConfigValue>();
        foreach (var p in schema)
        {
            // A null saved map, a missing key or a wrong-kind value all give the default, checked
            // per key, so one bad entry never discards the others.
            values[p.Key] = saved != null && saved.TryGetValue(p.Key, out var raw) && Typed(p.Kind, raw) is { } typed
                ? typed
                : p.DefaultValue;
        }
        // Built in schema order, which is the order the defaults promise.
        return values;
    }

    /// <summary>Type-validate a raw JSON value against its declared kind; clamps numbers into range.
    /// Null ⇒ mismatch ⇒ caller applies the default silently.</summary>
    public static ConfigValue? Typed(ConfigKind kind, JsonElement raw)
        => (kind, raw.ValueKind) switch
        {
            (ConfigKind.Float f, JsonValueKind.Number) when raw.TryGetDouble(out var d) && double.IsFinite(d) =>
                new ConfigValue.Float(Math.Clamp(d, Math.Min(f.Min, f.Max), Math.Max(f.Min, f.Max))),
            (ConfigKind.Bool, JsonValueKind.True) => new ConfigValue.Bool(true),
            (ConfigKind.Bool, JsonValueKind.False) => new ConfigValue.Bool(false),
            (ConfigKind.Color, JsonValueKind.String) when ShaderUniforms.Rgb(raw.GetString()!).HasValue =>
                new ConfigValue.Color(raw.GetString()!),
            (ConfigKind.Choice c, JsonValueKind.String) when c.Options.Contains(raw.GetString()) =>
                new ConfigValue.Choice(raw.GetString()!),
            _ => null,
        };

    /// <summary>The typed value as raw JSON for persistence.</summary>
    public static JsonElement Raw(ConfigValue value)
        => value switch
        {
            ConfigValue.Float f => JsonSerializer.SerializeToElement(f.Value),
            ConfigValue.Bool b => JsonSerializer.SerializeToElement(b.Value),
            ConfigValue.Color c => JsonSerializer.SerializeToElement(c.Hex),
            ConfigValue.Choice c => JsonSerializer.SerializeToElement(c.Option),
            _ => default,
        };

    /// <summary>Conjunctive activation: shown iff every show-if rule matches (equality on the other
    /// parameter's type-matched string form).</summary>
    public static bool Visible(ConfigParameter p, IReadOnlyDictionary<string, ConfigValue> values)
        => p.ShowIf == null || p.ShowIf.All(kv => values.TryGetValue(kv.Key, out var v) && v.MatchString == kv.Value);
}
