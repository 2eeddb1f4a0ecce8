/*
 * Bits for SystemParametersInfo that control whether a change is saved to the user profile and
 * broadcast.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS : uint
{
    SPIF_UPDATEINIFILE = 0x01,
    SPIF_SENDCHANGE = 0x02,
    /// <summary>
    /// Alias of SPIF_SENDCHANGE; both names carry 0x02.
    /// </summary>
    SPIF_SENDWININICHANGE = 0x02,
}
