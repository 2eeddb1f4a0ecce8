/*
 * Holds a Win32 BOOL as its raw int, so a native result keeps whatever value it came back with.
 * Converting to bool treats any nonzero as true; converting from bool stores 1 or 0.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct BOOL
    : global::System.IEquatable<BOOL>
{
    public readonly int Value;

    public BOOL(int value) => this.Value = value;

    public BOOL(bool value) => this.Value = value ? 1 : 0;

    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new BOOL(value);

    public static explicit operator BOOL(int value) => new BOOL(value);

    /// <summary>
    /// This compares the raw ints, so BOOL(2) and BOOL(1) are unequal although both convert to
    /// true.
    /// </summary>
    public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

    public static bool operator !=(BOOL left, BOOL right) => !(left == right);

    public bool Equals(BOOL other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is BOOL other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
