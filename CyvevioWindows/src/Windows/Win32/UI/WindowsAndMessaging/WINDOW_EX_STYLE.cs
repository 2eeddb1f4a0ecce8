/*
 * Extended window style bits, combined with |. WS_EX_LEFT is 0, so it adds nothing to a
 * combination.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum WINDOW_EX_STYLE : uint
{
    WS_EX_LEFT = 0x00000000,
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_NOACTIVATE = 0x08000000,
}
