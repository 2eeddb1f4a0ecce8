/*
 * Flags for peeking messages. PM_NOREMOVE is 0, which simply means that PM_REMOVE is unset.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum PEEK_MESSAGE_REMOVE_TYPE : uint
{
    PM_NOREMOVE = 0x00000000,
    PM_REMOVE = 0x00000001,
    PM_NOYIELD = 0x00000002,
}
