/*
 * Holds a colour as a raw uint that converts implicitly to and from uint, so numeric colours pass
 * straight into native calls such as the black brush made from 0. Equality and hashing use only
 * that value.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct COLORREF
    : global::System.IEquatable<COLORREF>
{
    public readonly uint Value;

    public COLORREF(uint value) => this.Value = value;

    public static implicit operator uint(COLORREF value) => value.Value;

    public static implicit operator COLORREF(uint value) => new COLORREF(value);

    public static bool operator ==(COLORREF left, COLORREF right) => left.Value == right.Value;

    public static bool operator !=(COLORREF left, COLORREF right) => !(left == right);

    public bool Equals(COLORREF other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is COLORREF other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Prints hexadecimal without padding, so a value of 0 reads as 0x0.
    /// </summary>
    public override string ToString() => $"0x{this.Value:x}";
}
