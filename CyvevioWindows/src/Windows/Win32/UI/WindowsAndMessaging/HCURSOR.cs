/*
 * Wraps a cursor handle as an opaque pointer in its own type, so it can't be confused with icons,
 * menus or other pointer-sized handles.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HCURSOR
    : global::System.IEquatable<HCURSOR>
{
    public readonly void* Value;

    public HCURSOR(void* value) => this.Value = value;

    /// <summary>
    /// Null is the all-zero default, so an uninitialised HCURSOR field or array element reads as
    /// IsNull.
    /// </summary>
    public static HCURSOR Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HCURSOR value) => value.Value;

    public static explicit operator HCURSOR(void* value) => new HCURSOR(value);

    public static bool operator ==(HCURSOR left, HCURSOR right) => left.Value == right.Value;

    public static bool operator !=(HCURSOR left, HCURSOR right) => !(left == right);

    public bool Equals(HCURSOR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HCURSOR other && this.Equals(other);

    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    /// <summary>
    /// The implicit conversion to nint as well as void* lets a cursor pass to APIs declared with
    /// either type without a cast, while the reverse conversions stay explicit.
    /// </summary>
    public static implicit operator nint(HCURSOR value) => new nint(value.Value);

    public static explicit operator HCURSOR(nint value) => new HCURSOR((void*)value);
}
