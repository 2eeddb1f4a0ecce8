/*
 * Wraps a native handle as an untyped pointer, compared and hashed by address. It widens
 * implicitly to void* and nint for native calls, while turning a pointer or integer back into a
 * handle needs an explicit cast.
 */
namespace Windows.Win32.Foundation;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HANDLE
    : global::System.IEquatable<HANDLE>
{
    public readonly void* Value;

    public HANDLE(void* value) => this.Value = value;

    public static HANDLE Null => default;

    /// <summary>
    /// Null and default are the same zero pointer, so an unset field reads as null.
    /// </summary>
    public bool IsNull => Value == default;

    public static implicit operator void*(HANDLE value) => value.Value;

    public static explicit operator HANDLE(void* value) => new HANDLE(value);

    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public bool Equals(HANDLE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HANDLE other && this.Equals(other);

    /// <summary>
    /// In a 64-bit process the unchecked cast keeps only the low 32 bits; equal handles still hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HANDLE value) => new nint(value.Value);

    public static explicit operator HANDLE(nint value) => new HANDLE((void*)value);

    public static explicit operator HANDLE(nuint value) => new HANDLE((void*)value);
}
