/*
 * Holds a DPI-awareness context as an untyped pointer, with conversions to and from both void* and
 * nint so that it fits either kind of native signature. Equality compares the pointer itself.
 */
namespace Windows.Win32.UI.HiDpi;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe readonly partial struct DPI_AWARENESS_CONTEXT
    : global::System.IEquatable<DPI_AWARENESS_CONTEXT>
{
    public readonly void* Value;

    public DPI_AWARENESS_CONTEXT(void* value) => this.Value = value;

    public static DPI_AWARENESS_CONTEXT Null => default;

    public bool IsNull => Value == default;

    /// <summary>
    /// (void*)-4 is not a usable address, and the value has meaning only as an identifier that is
    /// passed to system calls or compared.
    /// </summary>
    public static DPI_AWARENESS_CONTEXT DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 => new DPI_AWARENESS_CONTEXT((void*)-4);

    public static implicit operator void*(DPI_AWARENESS_CONTEXT value) => value.Value;

    public static explicit operator DPI_AWARENESS_CONTEXT(void* value) => new DPI_AWARENESS_CONTEXT(value);

    public static bool operator ==(DPI_AWARENESS_CONTEXT left, DPI_AWARENESS_CONTEXT right) => left.Value == right.Value;

    public static bool operator !=(DPI_AWARENESS_CONTEXT left, DPI_AWARENESS_CONTEXT right) => !(left == right);

    public bool Equals(DPI_AWARENESS_CONTEXT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is DPI_AWARENESS_CONTEXT other && this.Equals(other);

    /// <summary>
    /// In a 64-bit process this keeps only the low 32 bits, so values that differ only above bit 31
    /// share a hash, though Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() => unchecked((int)this.Value);

    /// <summary>
    /// The cast to nuint makes the value print unsigned, so (void*)-4 gives 0xfffffffffffffffc in a
    /// 64-bit process.
    /// </summary>
    public override string ToString() => $"0x{(nuint)this.Value:x}";

    public static implicit operator nint(DPI_AWARENESS_CONTEXT value) => new nint(value.Value);

    public static explicit operator DPI_AWARENESS_CONTEXT(nint value) => new DPI_AWARENESS_CONTEXT((void*)value);
}
