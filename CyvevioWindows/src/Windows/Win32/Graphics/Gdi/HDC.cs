/*
 * Wraps a native device-context handle as an untyped pointer with value equality, a null check and
 * pointer and nint conversions; the default value is the null handle.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HDC
    : global::System.IEquatable<HDC>
{
    public readonly void* Value;

    public HDC(void* value) => this.Value = value;

    public static HDC Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HDC value) => value.Value;

    public static explicit operator HDC(void* value) => new HDC(value);

    public static bool operator ==(HDC left, HDC right) => left.Value == right.Value;

    public static bool operator !=(HDC left, HDC right) => !(left == right);

    public bool Equals(HDC other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HDC other && this.Equals(other);

    /// <summary>
    /// On a 64-bit process only the low 32 bits feed the hash; equality still compares the full
    /// pointer.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HDC value) => new nint(value.Value);

    /// <summary>
    /// Reinterprets the integer's bits as a pointer; no check that it names a live device context.
    /// </summary>
    public static explicit operator HDC(nint value) => new HDC((void*)value);
}
