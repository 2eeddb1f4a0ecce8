/*
 * Wraps a native brush handle as an untyped pointer with value equality, a null check and pointer
 * and nint conversions; the default value is the null handle.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HBRUSH
    : global::System.IEquatable<HBRUSH>
{
    public readonly void* Value;

    public HBRUSH(void* value) => this.Value = value;

    public static HBRUSH Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// Widens to the generic GDI object handle keeping the same pointer, so a brush from
    /// CreateSolidBrush can be passed straight to DeleteObject.
    /// </summary>
    public static implicit operator global::Windows.Win32.Graphics.Gdi.HGDIOBJ(HBRUSH value) => new global::Windows.Win32.Graphics.Gdi.HGDIOBJ(value.Value);

    public static implicit operator void*(HBRUSH value) => value.Value;

    public static explicit operator HBRUSH(void* value) => new HBRUSH(value);

    public static bool operator ==(HBRUSH left, HBRUSH right) => left.Value == right.Value;

    public static bool operator !=(HBRUSH left, HBRUSH right) => !(left == right);

    public bool Equals(HBRUSH other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HBRUSH other && this.Equals(other);

    /// <summary>
    /// On a 64-bit process only the low 32 bits feed the hash; equality still compares the full
    /// pointer.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HBRUSH value) => new nint(value.Value);

    public static explicit operator HBRUSH(nint value) => new HBRUSH((void*)value);
}
