/*
 * Option bits for MsgWaitForMultipleObjectsEx. MWMO_NONE is zero, so it adds nothing when combined
 * with the other flags.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS : uint
{
    MWMO_NONE = 0x0,
    MWMO_ALERTABLE = 0x2,
    MWMO_INPUTAVAILABLE = 0x4,
    MWMO_WAITALL = 0x1,
}
