/*
 * Window-positioning flags, combined with | when several apply.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOACTIVATE = 0x0010,
    /// <summary>
    /// SWP_FRAMECHANGED and SWP_DRAWFRAME share 0x0020, so ToString of that bit may show either
    /// name.
    /// </summary>
    SWP_FRAMECHANGED = 0x0020,
    /// <summary>
    /// Same bit as SWP_FRAMECHANGED.
    /// </summary>
    SWP_DRAWFRAME = 0x0020,
    SWP_SHOWWINDOW = 0x0040,
}
