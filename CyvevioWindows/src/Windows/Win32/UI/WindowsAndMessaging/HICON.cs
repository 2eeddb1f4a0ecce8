/*
 * Wraps an icon handle as an opaque pointer in a distinct type. All equality, hashing and
 * formatting work on the pointer value alone.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HICON
    : global::System.IEquatable<HICON>
{
    public readonly void* Value;

    public HICON(void* value) => this.Value = value;

    public static HICON Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HICON value) => value.Value;

    /// <summary>
    /// This is explicit, so turning an arbitrary pointer into an icon handle takes a visible cast.
    /// </summary>
    public static explicit operator HICON(void* value) => new HICON(value);

    public static bool operator ==(HICON left, HICON right) => left.Value == right.Value;

    public static bool operator !=(HICON left, HICON right) => !(left == right);

    /// <summary>
    /// Two values are equal only when they hold the same pointer, and the icon's content is never
    /// compared.
    /// </summary>
    public bool Equals(HICON other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HICON other && this.Equals(other);

    /// <summary>
    /// The cast keeps only the low 32 bits in a 64-bit process, so distinct handles can share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HICON value) => new nint(value.Value);

    public static explicit operator HICON(nint value) => new HICON((void*)value);
}
