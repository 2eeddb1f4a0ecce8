using System.Collections.Generic;

namespace Cyvevio.Core.Config;

/// <summary>The type discriminator of a preset parameter. Each kind
/// carries its own metadata fields; invalid combinations are unrepresentable by construction.</summary>
public abstract record ConfigKind
{
    /// <summary>
    /// Min and Max may arrive in either order; Typed clamps between the smaller and the larger.
    /// </summary>
    public sealed record Float(double Min, double Max, double Default) : ConfigKind;

    public sealed record Bool(bool Default) : ConfigKind;

    public sealed record Color(string Default) : ConfigKind;

    /// <summary>
    /// A saved string outside Options is rejected, so Default should be one of them.
    /// </summary>
    public sealed record Choice(IReadOnlyList<string> Options, string Default) : ConfigKind;
}
