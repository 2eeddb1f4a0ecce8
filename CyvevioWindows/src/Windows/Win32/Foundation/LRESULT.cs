/*
 * Wraps a pointer-sized signed value returned from message handling, converting implicitly both
 * ways with nint and comparing by value.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct LRESULT
    : global::System.IEquatable<LRESULT>
{
    public readonly nint Value;

    public LRESULT(nint value) => this.Value = value;

    public static implicit operator nint(LRESULT value) => value.Value;

    /// <summary>
    /// Implicit in both directions, so a handler can return a plain nint.
    /// </summary>
    public static implicit operator LRESULT(nint value) => new LRESULT(value);

    public static bool operator ==(LRESULT left, LRESULT right) => left.Value == right.Value;

    public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);

    public bool Equals(LRESULT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is LRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Negative values print in two's complement, e.g. -1 on a 64-bit process gives
    /// 0xffffffffffffffff.
    /// </summary>
    public override string ToString() => $"0x{this.Value:x}";
}
