/*
 * Wraps a pointer-sized signed message parameter, converting implicitly both ways with nint and
 * comparing by value.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct LPARAM
    : global::System.IEquatable<LPARAM>
{
    public readonly nint Value;

    public LPARAM(nint value) => this.Value = value;

    public static implicit operator nint(LPARAM value) => value.Value;

    /// <summary>
    /// Implicit in both directions, so any nint can be passed where this type is expected without a
    /// cast.
    /// </summary>
    public static implicit operator LPARAM(nint value) => new LPARAM(value);

    public static bool operator ==(LPARAM left, LPARAM right) => left.Value == right.Value;

    public static bool operator !=(LPARAM left, LPARAM right) => !(left == right);

    public bool Equals(LPARAM other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is LPARAM other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Negative values print in two's complement, e.g. -1 on a 64-bit process gives
    /// 0xffffffffffffffff.
    /// </summary>
    public override string ToString() => $"0x{this.Value:x}";
}
