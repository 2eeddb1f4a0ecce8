/*
 * Bits that choose whether a layered window uses its alpha value, its color key, or both when
 * combined.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum LAYERED_WINDOW_ATTRIBUTES_FLAGS : uint
{
    LWA_ALPHA = 0x00000002,
    LWA_COLORKEY = 0x00000001,
}
