/*
 * Wraps a menu handle as an opaque pointer in a distinct type, convertible to and from void* and
 * nint, with explicit casts in the inbound direction.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HMENU
    : global::System.IEquatable<HMENU>
{
    public readonly void* Value;

    /// <summary>
    /// Stores the pointer as given, with no check that it names a real menu.
    /// </summary>
    public HMENU(void* value) => this.Value = value;

    public static HMENU Null => default;

    /// <summary>
    /// True only for a zero pointer, so a freshly defaulted HMENU reports IsNull.
    /// </summary>
    public bool IsNull => Value == default;

    public static implicit operator void*(HMENU value) => value.Value;

    public static explicit operator HMENU(void* value) => new HMENU(value);

    public static bool operator ==(HMENU left, HMENU right) => left.Value == right.Value;

    public static bool operator !=(HMENU left, HMENU right) => !(left == right);

    public bool Equals(HMENU other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HMENU other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// The cast to nuint prints the value unsigned, so a pointer of 0x1a2b gives 0x1a2b.
    /// </summary>
    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HMENU value) => new nint(value.Value);

    public static explicit operator HMENU(nint value) => new HMENU((void*)value);
}
