/*
 * Bits naming kinds of pending queue input. The composite values are unions of the single bits
 * below.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum QUEUE_STATUS_FLAGS : uint
{
    /// <summary>
    /// QS_ALLINPUT without QS_SENDMESSAGE: 0x04FF with 0x0040 cleared gives 0x04BF.
    /// </summary>
    QS_ALLEVENTS = 0x04BF,
    /// <summary>
    /// Every single bit here except QS_ALLPOSTMESSAGE.
    /// </summary>
    QS_ALLINPUT = 0x04FF,
    QS_ALLPOSTMESSAGE = 0x0100,
    QS_HOTKEY = 0x0080,
    /// <summary>
    /// QS_KEY, QS_MOUSE and QS_RAWINPUT together: 0x0001 | 0x0006 | 0x0400 = 0x0407.
    /// </summary>
    QS_INPUT = 0x0407,
    QS_KEY = 0x0001,
    QS_MOUSE = 0x0006,
    QS_MOUSEBUTTON = 0x0004,
    QS_MOUSEMOVE = 0x0002,
    QS_PAINT = 0x0020,
    QS_POSTMESSAGE = 0x0008,
    QS_RAWINPUT = 0x0400,
    QS_SENDMESSAGE = 0x0040,
    QS_TIMER = 0x0010,
}
