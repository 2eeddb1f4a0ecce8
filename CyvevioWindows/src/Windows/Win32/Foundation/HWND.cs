/*
 * Wraps a native window handle as an untyped pointer, giving it value equality, a null check and
 * conversions to and from pointers, nint and nuint; the default value is the null handle.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HWND
    : global::System.IEquatable<HWND>
{
    public readonly void* Value;

    public HWND(void* value) => this.Value = value;

    /// <summary>
    /// Reinterprets the integer's bits as a pointer with no overflow check.
    /// </summary>
    public HWND(nint value) : this(unchecked((void*)value)) { }

    public static HWND Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HWND value) => value.Value;

    public static explicit operator HWND(void* value) => new HWND(value);

    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public bool Equals(HWND other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HWND other && this.Equals(other);

    /// <summary>
    /// On a 64-bit process only the low 32 bits feed the hash, so distinct handles can share a hash
    /// code while equality still compares the full pointer.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// Lowercase hex with no padding, e.g. 0x1a2b.
    /// </summary>
    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HWND value) => new nint(value.Value);

    public static explicit operator HWND(nint value) => new HWND((void*)value);

    public static explicit operator HWND(nuint value) => new HWND((void*)value);
}
