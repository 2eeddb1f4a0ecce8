/*
 * Wraps a 32-bit signed status code so native calls return a distinct type that still converts to
 * int implicitly and compares by value.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct HRESULT
    : global::System.IEquatable<HRESULT>
{
    public readonly int Value;

    public HRESULT(int value) => this.Value = value;

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new HRESULT(value);

    public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

    public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

    public bool Equals(HRESULT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Prints the bits as eight uppercase hex digits, so -1 shows as 0xFFFFFFFF.
    /// </summary>
    public override string ToString() => $"0x{this.Value:X8}";

    /// <summary>
    /// Only the sign bit decides: zero and every positive code succeed, and any value with the top
    /// bit set is negative and fails.
    /// </summary>
    public bool Succeeded => this.Value >= 0;

    public bool Failed => this.Value < 0;
}
