namespace Windows.Win32.Graphics.Dwm;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum DWMWINDOWATTRIBUTE
{
    /// <summary>
    /// A RECT: the window's bounds in screen space without the invisible resize borders.
    /// </summary>
    DWMWA_EXTENDED_FRAME_BOUNDS = 9,
    /// <summary>
    /// A nonzero int when the window is cloaked (another virtual desktop, suspended app).
    /// </summary>
    DWMWA_CLOAKED = 14,
}
