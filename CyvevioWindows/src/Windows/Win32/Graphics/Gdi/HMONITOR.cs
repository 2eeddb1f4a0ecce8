/*
 * Wraps a native monitor handle as an untyped pointer with value equality, a null check and
 * pointer and nint conversions; the default value is the null handle.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct HMONITOR
    : global::System.IEquatable<HMONITOR>
{
    public readonly void* Value;

    public HMONITOR(void* value) => this.Value = value;

    public static HMONITOR Null => default;

    public bool IsNull => Value == default;

    public static implicit operator void*(HMONITOR value) => value.Value;

    public static explicit operator HMONITOR(void* value) => new HMONITOR(value);

    public static bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

    public static bool operator !=(HMONITOR left, HMONITOR right) => !(left == right);

    public bool Equals(HMONITOR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HMONITOR other && this.Equals(other);

    /// <summary>
    /// On a 64-bit process only the low 32 bits feed the hash; equality still compares the full
    /// pointer.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(HMONITOR value) => new nint(value.Value);

    /// <summary>
    /// Reinterprets the integer's bits as a pointer; no check that it names a current monitor.
    /// </summary>
    public static explicit operator HMONITOR(nint value) => new HMONITOR((void*)value);
}
