/*
 * Wraps a module handle as an untyped pointer with address equality and nint and void*
 * conversions. Its extra implicit conversion to HINSTANCE copies the same pointer, so a module
 * handle can go wherever an instance handle is required without a cast.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HMODULE
    : global::System.IEquatable<HMODULE>
{
    public readonly void* Value;

    public HMODULE(void* value) => this.Value = value;

    public static HMODULE Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// No check or lookup happens here: the HINSTANCE holds the same address, and a null module
    /// gives a null instance.
    /// </summary>
    public static implicit operator global::Windows.Win32.Foundation.HINSTANCE(HMODULE value) => new global::Windows.Win32.Foundation.HINSTANCE(value.Value);

    public static implicit operator void*(HMODULE value) => value.Value;

    public static explicit operator HMODULE(void* value) => new HMODULE(value);

    public static bool operator ==(HMODULE left, HMODULE right) => left.Value == right.Value;

    public static bool operator !=(HMODULE left, HMODULE right) => !(left == right);

    public bool Equals(HMODULE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HMODULE other && this.Equals(other);

    /// <summary>
    /// Two modules whose addresses differ only above the low 32 bits share a hash code but still
    /// compare unequal.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HMODULE value) => new nint(value.Value);

    public static explicit operator HMODULE(nint value) => new HMODULE((void*)value);

    public static explicit operator HMODULE(nuint value) => new HMODULE((void*)value);
}
