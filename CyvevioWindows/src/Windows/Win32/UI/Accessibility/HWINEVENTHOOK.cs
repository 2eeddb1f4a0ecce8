/*
 * Wraps a raw event-hook handle in its own type, and UnhookWinEventSafeHandle builds one from its
 * stored handle when it releases it. Comparison and hashing use Value only.
 */
namespace Windows.Win32.UI.Accessibility;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct HWINEVENTHOOK
    : global::System.IEquatable<HWINEVENTHOOK>
{
    public readonly nint Value;

    public HWINEVENTHOOK(nint value) => this.Value = value;

    public static HWINEVENTHOOK Null => default;

    public bool IsNull => Value == default;

    public static implicit operator nint(HWINEVENTHOOK value) => value.Value;

    /// <summary>
    /// This is explicit so that a stray nint doesn't silently become a hook handle. The implicit
    /// cast back to nint still lets the struct go where raw handles are expected.
    /// </summary>
    public static explicit operator HWINEVENTHOOK(nint value) => new HWINEVENTHOOK(value);

    public static bool operator ==(HWINEVENTHOOK left, HWINEVENTHOOK right) => left.Value == right.Value;

    public static bool operator !=(HWINEVENTHOOK left, HWINEVENTHOOK right) => !(left == right);

    public bool Equals(HWINEVENTHOOK other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HWINEVENTHOOK other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Formats as lowercase hex, so a Value of 255 gives 0xff.
    /// </summary>
    public override string ToString() => $"0x{this.Value:x}";
}
