/*
 * Wraps an instance handle as an untyped pointer, shaped like the other handle types: equality by
 * address, implicit widening to void* and nint, and explicit casts back from void*, nint or nuint.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HINSTANCE
    : global::System.IEquatable<HINSTANCE>
{
    public readonly void* Value;

    public HINSTANCE(void* value) => this.Value = value;

    public static HINSTANCE Null => default;

    /// <summary>
    /// True only for the zero pointer, which is also what HINSTANCE.Null and an unset field hold.
    /// </summary>
    public bool IsNull => Value == default;

    public static implicit operator void*(HINSTANCE value) => value.Value;

    public static explicit operator HINSTANCE(void* value) => new HINSTANCE(value);

    public static bool operator ==(HINSTANCE left, HINSTANCE right) => left.Value == right.Value;

    public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

    public bool Equals(HINSTANCE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HINSTANCE other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// Formatting through nuint prints the address unsigned, so a pointer with its top bit set
    /// never shows as negative.
    /// </summary>
    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HINSTANCE value) => new nint(value.Value);

    public static explicit operator HINSTANCE(nint value) => new HINSTANCE((void*)value);

    public static explicit operator HINSTANCE(nuint value) => new HINSTANCE((void*)value);
}
