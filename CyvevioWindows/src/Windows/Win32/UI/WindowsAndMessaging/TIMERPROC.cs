/*
 * Declares the callback that native timers invoke. The delegate passed to SetTimer must stay
 * referenced for as long as the timer can fire.
 */
namespace Windows.Win32.UI.WindowsAndMessaging;

[global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public delegate void TIMERPROC(global::Windows.Win32.Foundation.HWND param0, uint param1, nuint param2, uint param3);
