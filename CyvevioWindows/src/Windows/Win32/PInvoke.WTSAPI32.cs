/*
 * Declares the WTSAPI32.dll imports that start and stop session-change notifications for a window
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "WTSAPI32.dll".
/// </content>
public static partial class PInvoke
{
    /// <summary>
    /// SetLastError keeps the Win32 error code of a FALSE result for Marshal.GetLastWin32Error, and
    /// the DLL is loaded only from System32.
    /// </summary>
    [DllImport("WTSAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL WTSRegisterSessionNotification(HWND hWnd, uint dwFlags);

    [DllImport("WTSAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL WTSUnRegisterSessionNotification(HWND hWnd);
}
