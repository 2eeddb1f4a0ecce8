/*
 * Puts MONITORINFO first and the device name after it, so its address also serves as a MONITORINFO
 * pointer.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct MONITORINFOEXW
{
    public global::Windows.Win32.Graphics.Gdi.MONITORINFO monitorInfo;

    public global::Windows.Win32.__char_32 szDevice;
}
