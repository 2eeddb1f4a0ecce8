/*
 * Class style bits, combined with OR into WNDCLASSEXW.style.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public enum WNDCLASS_STYLES : uint
{
    CS_VREDRAW = 0x0001,
    CS_HREDRAW = 0x0002,
    /// <summary>
    /// Without this bit, windows of the class receive no double-click messages.
    /// </summary>
    CS_DBLCLKS = 0x0008,
    /// <summary>
    /// CS_OWNDC, CS_CLASSDC and CS_PARENTDC each pick a different way of owning the device context,
    /// so set at most one of them.
    /// </summary>
    CS_OWNDC = 0x0020,
    CS_CLASSDC = 0x0040,
    CS_PARENTDC = 0x0080,
    CS_NOCLOSE = 0x0200,
    CS_SAVEBITS = 0x0800,
    CS_BYTEALIGNCLIENT = 0x1000,
    CS_BYTEALIGNWINDOW = 0x2000,
    CS_GLOBALCLASS = 0x4000,
    CS_IME = 0x00010000,
    CS_DROPSHADOW = 0x00020000,
}
