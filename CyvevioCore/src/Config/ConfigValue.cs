using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyvevio.Core.Config;

/// <summary>A typed parameter value; kinds match <see cref="ConfigKind"/>.</summary>
public abstract record ConfigValue
{
    /// <summary>
    /// Holds the clamped number; show-if compares it through MatchString, so 2.0 matches the rule
    /// value "2".
    /// </summary>
    public sealed record Float(double Value) : ConfigValue;

    public sealed record Bool(bool Value) : ConfigValue;

    public sealed record Color(string Hex) : ConfigValue;

    public sealed record Choice(string Option) : ConfigValue;

    /// <summary>Canonical string form for show-if equality: integral floats print "1", not "1.0";
    /// booleans print "true"/"false".</summary>
    public string MatchString => this switch
    {
        Float f => f.Value == Math.Round(f.Value)
            ? ((long)f.Value).ToString(CultureInfo.InvariantCulture)
            : f.Value.ToString("R", CultureInfo.InvariantCulture),
        Bool b => b.Value ? "true" : "false",
        Color c => c.Hex,
        Choice c => c.Option,
        _ => "",
    };

    /// <summary>Typed defaults in schema order (consumers never re-derive).</summary>
    public static IReadOnlyDictionary<string, ConfigValue> Defaults(IEnumerable<ConfigParameter> schema)
        => System.Linq.Enumerable.ToDictionary(schema, p => p.Key, p => p.DefaultValue);
}
