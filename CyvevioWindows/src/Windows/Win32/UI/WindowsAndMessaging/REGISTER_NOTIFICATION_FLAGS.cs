/*
 * Tells RegisterDeviceNotification what kind of recipient handle it gets and whether to cover all
 * interface classes.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum REGISTER_NOTIFICATION_FLAGS : uint
{
    DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001,
    DEVICE_NOTIFY_CALLBACK = 0x00000002,
    /// <summary>
    /// Because the value is zero, HasFlag reports it as set on every value. Test for it by checking
    /// that neither DEVICE_NOTIFY_SERVICE_HANDLE nor DEVICE_NOTIFY_CALLBACK is set.
    /// </summary>
    DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,
    DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004,
}
