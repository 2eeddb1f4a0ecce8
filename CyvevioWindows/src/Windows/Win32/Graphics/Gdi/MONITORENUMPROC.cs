/*
 * Defines the callback EnumDisplayMonitors calls per monitor, passing the monitor, device context,
 * a rectangle pointer and the caller's LPARAM, and reading back a BOOL.
 */
namespace Windows.Win32.Graphics.Gdi;

[global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public unsafe delegate global::Windows.Win32.Foundation.BOOL MONITORENUMPROC(global::Windows.Win32.Graphics.Gdi.HMONITOR param0, global::Windows.Win32.Graphics.Gdi.HDC param1, global::Windows.Win32.Foundation.RECT* param2, global::Windows.Win32.Foundation.LPARAM param3);
