/*
 * Callback invoked once per window during enumeration. Returning false stops the enumeration
 * early, and param1 carries the caller's value through unchanged.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public delegate global::Windows.Win32.Foundation.BOOL WNDENUMPROC(global::Windows.Win32.Foundation.HWND param0, global::Windows.Win32.Foundation.LPARAM param1);
