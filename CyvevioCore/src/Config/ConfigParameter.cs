/*
 * Describes one effect setting by key, label and kind, with optional group, step, show-if
 * conditions and note, and derives its default value from the kind.
 */
namespace Cyvevio.Core.Config;

/// A configurable parameter of an effect, with its kind and default value.
public sealed record ConfigParameter(
    string Key,
    string Label,
    ConfigKind Kind)
{
    public string? Group { get; init; }

    public double? Step { get; init; }

    public IReadOnlyDictionary<string, string>? ShowIf { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Built afresh on each read; a kind outside the four matched variants throws
    /// InvalidOperationException.
    /// </summary>
    public ConfigValue DefaultValue => Kind switch
    {
        ConfigKind.Float f => new ConfigValue.Float(f.Default),
        ConfigKind.Bool b => new ConfigValue.Bool(b.Default),
        ConfigKind.Color c => new ConfigValue.Color(c.Default),
        ConfigKind.Choice c => new ConfigValue.Choice(c.Default),
        _ => throw new InvalidOperationException(),
    };
}
