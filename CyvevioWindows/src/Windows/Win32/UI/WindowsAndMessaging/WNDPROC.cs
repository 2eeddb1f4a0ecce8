/*
 * Window procedure signature stored in WNDCLASSEXW.lpfnWndProc. Native code calls it for each
 * message sent or dispatched to the window, and the returned LRESULT goes back to the sender.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public delegate global::Windows.Win32.Foundation.LRESULT WNDPROC(global::Windows.Win32.Foundation.HWND param0, uint param1, global::Windows.Win32.Foundation.WPARAM param2, global::Windows.Win32.Foundation.LPARAM param3);
