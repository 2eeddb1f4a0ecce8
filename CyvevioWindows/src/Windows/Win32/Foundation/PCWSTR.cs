namespace Windows.Win32.Foundation;

/// <summary>
/// A pointer to a constant character string.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct PCWSTR
    : global::System.IEquatable<PCWSTR>
{
    /// <summary>
    /// A pointer to the first character in the string. The content should be considered readonly, as it was typed as constant in the SDK.
    /// </summary>
    public readonly char* Value;

    public PCWSTR(char* value) => this.Value = value;

    public static explicit operator char*(PCWSTR value) => value.Value;

    public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

    public bool Equals(PCWSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is PCWSTR other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// Returns a <see langword="string"/> with a copy of this character array, up to the first null character (exclusive).
    /// </summary>
    public override string? ToString() => this.Value is null ? null : new string(this.Value);
}
