/*
 * Options for SendMessageTimeout. SMTO_NORMAL is zero and only means that none of the other bits
 * are set.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum SEND_MESSAGE_TIMEOUT_FLAGS : uint
{
    SMTO_ABORTIFHUNG = 0x2,
    SMTO_BLOCK = 0x1,
    SMTO_NORMAL = 0x0,
    SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
    SMTO_ERRORONEXIT = 0x20,
}
