/*
 * Wraps a raw power-notification registration handle in its own type, so it can't be mixed up with
 * other nint handles. UnregisterPowerSettingNotificationSafeHandle builds one from its stored
 * handle when it releases it. Equality, hashing and text all come from Value.
 */
namespace Windows.Win32.System.Power;

[global::System.Diagnostics.DebuggerDisplay("{Value}")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public readonly partial struct HPOWERNOTIFY
    : global::System.IEquatable<HPOWERNOTIFY>
{
    public readonly nint Value;

    public HPOWERNOTIFY(nint value) => this.Value = value;

    public static HPOWERNOTIFY Null => default;

    /// <summary>
    /// Only zero counts as null here, while the safe handle also treats -1 as invalid.
    /// </summary>
    public bool IsNull => Value == default;

    public static implicit operator nint(HPOWERNOTIFY value) => value.Value;

    public static explicit operator HPOWERNOTIFY(nint value) => new HPOWERNOTIFY(value);

    public static bool operator ==(HPOWERNOTIFY left, HPOWERNOTIFY right) => left.Value == right.Value;

    public static bool operator !=(HPOWERNOTIFY left, HPOWERNOTIFY right) => !(left == right);

    public bool Equals(HPOWERNOTIFY other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HPOWERNOTIFY other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
