namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct MONITORINFO
{
    /// <summary>
    /// Set to the size of this struct, or of MONITORINFOEXW when the device name is wanted, before the call.
    /// </summary>
    public uint cbSize;

    public global::Windows.Win32.Foundation.RECT rcMonitor;

    public global::Windows.Win32.Foundation.RECT rcWork;

    /// <summary>
    /// MONITORINFOF_PRIMARY (1) marks the primary monitor.
    /// </summary>
    public uint dwFlags;
}
