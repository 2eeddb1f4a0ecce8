/*
 * Holds one queued window message as GetMessage or PeekMessage fill it in, laid out field by field
 * like the native structure.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct MSG
{
    public global::Windows.Win32.Foundation.HWND hwnd;

    public uint message;

    public global::Windows.Win32.Foundation.WPARAM wParam;

    public global::Windows.Win32.Foundation.LPARAM lParam;

    public uint time;

    public global::System.Drawing.Point pt;
}
