/*
 * Actions for getting and setting the desktop wallpaper. These are plain values, not flags, so
 * they are not combined.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum SYSTEM_PARAMETERS_INFO_ACTION : uint
{
    SPI_SETDESKWALLPAPER = 0x0014,
    SPI_GETDESKWALLPAPER = 0x0073,
}
