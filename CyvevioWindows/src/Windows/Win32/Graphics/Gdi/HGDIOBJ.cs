/*
 * Wraps a generic GDI object handle as an untyped pointer; specific handles such as HBRUSH widen
 * to it, which is how DeleteObject accepts them.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HGDIOBJ
    : global::System.IEquatable<HGDIOBJ>
{
    public readonly void* Value;

    public HGDIOBJ(void* value) => this.Value = value;

    public static HGDIOBJ Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HGDIOBJ value) => value.Value;

    public static explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);

    public static bool operator ==(HGDIOBJ left, HGDIOBJ right) => left.Value == right.Value;

    public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

    public bool Equals(HGDIOBJ other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HGDIOBJ other && this.Equals(other);

    /// <summary>
    /// On a 64-bit process only the low 32 bits feed the hash; equality still compares the full
    /// pointer.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HGDIOBJ value) => new nint(value.Value);

    /// <summary>
    /// Reinterprets the integer's bits as a pointer; no check that it names a live object.
    /// </summary>
    public static explicit operator HGDIOBJ(nint value) => new HGDIOBJ((void*)value);
}
