namespace Windows.Win32.System.Power;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct SYSTEM_POWER_STATUS
{
    /// <summary>
    /// 0 offline, 1 online, 255 unknown.
    /// </summary>
    public byte ACLineStatus;

    public byte BatteryFlag;

    public byte BatteryLifePercent;

    /// <summary>
    /// 1 while battery saver is on.
    /// </summary>
    public byte SystemStatusFlag;

    public uint BatteryLifeTime;

    public uint BatteryFullLifeTime;
}
