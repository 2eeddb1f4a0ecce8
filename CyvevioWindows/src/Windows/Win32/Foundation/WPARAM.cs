/*
 * Wraps a pointer-sized unsigned message parameter, converting implicitly both ways with nuint and
 * comparing by value.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct WPARAM
    : global::System.IEquatable<WPARAM>
{
    public readonly nuint Value;

    public WPARAM(nuint value) => this.Value = value;

    public static implicit operator nuint(WPARAM value) => value.Value;

    /// <summary>
    /// Implicit in both directions, so any nuint can be passed where this type is expected without
    /// a cast.
    /// </summary>
    public static implicit operator WPARAM(nuint value) => new WPARAM(value);

    public static bool operator ==(WPARAM left, WPARAM right) => left.Value == right.Value;

    public static bool operator !=(WPARAM left, WPARAM right) => !(left == right);

    public bool Equals(WPARAM other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is WPARAM other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Lowercase hex with no padding or sign, e.g. 31 prints as 0x1f.
    /// </summary>
    public override string ToString() => $"0x{this.Value:x}";
}
