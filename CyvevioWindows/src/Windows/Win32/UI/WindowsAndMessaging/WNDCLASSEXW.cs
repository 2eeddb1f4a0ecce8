/*
 * Describes a window class for RegisterClassExW, laid out field for field like the native
 * structure.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public partial struct WNDCLASSEXW
{
    /// <summary>
    /// Must be set to the struct's size before registration, or the call fails.
    /// </summary>
    public uint cbSize;
    
    public global::Windows.Win32.UI.WindowsAndMessaging.WNDCLASS_STYLES style;
    
    /// <summary>
    /// Marshaled to a function pointer, so keep the delegate alive for as long as windows of this
    /// class exist.
    /// </summary>
    public global::Windows.Win32.UI.WindowsAndMessaging.WNDPROC lpfnWndProc;
    
    public int cbClsExtra;
    
    public int cbWndExtra;
    
    public global::Windows.Win32.Foundation.HINSTANCE hInstance;
    
    public global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon;
    
    public global::Windows.Win32.UI.WindowsAndMessaging.HCURSOR hCursor;
    
    public global::Windows.Win32.Graphics.Gdi.HBRUSH hbrBackground;
    
    public global::Windows.Win32.Foundation.PCWSTR lpszMenuName;
    
    /// <summary>
    /// Points to unmanaged text that must stay valid while registration runs.
    /// </summary>
    public global::Windows.Win32.Foundation.PCWSTR lpszClassName;
    
    public global::Windows.Win32.UI.WindowsAndMessaging.HICON hIconSm;
}
