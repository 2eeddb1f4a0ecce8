/*
 * Declares the callback that native code invokes for each WinEvent hook notification. The delegate
 * instance must stay referenced while the hook is active, or native code is left calling a
 * collected delegate.
 */
namespace Windows.Win32.UI.Accessibility;

[global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public delegate void WINEVENTPROC(global::Windows.Win32.UI.Accessibility.HWINEVENTHOOK hWinEventHook, uint @event, global::Windows.Win32.Foundation.HWND hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);
