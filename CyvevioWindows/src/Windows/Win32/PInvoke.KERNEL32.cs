/*
 * Declares the power-status and module-handle imports, plus an out-parameter overload that pins
 * the caller's struct and forwards its address to the pointer-based import.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Power;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "KERNEL32.dll".
/// </content>
public static partial class PInvoke
{
    /// <inheritdoc cref="GetSystemPowerStatus(SYSTEM_POWER_STATUS*)"/>
    public static unsafe BOOL GetSystemPowerStatus(out SYSTEM_POWER_STATUS lpSystemPowerStatus)
    {
        // fixed pins the out variable so the native call writes straight into the caller's struct
        // without the garbage collector moving it mid-call.
        fixed (SYSTEM_POWER_STATUS* lpSystemPowerStatusLocal = &lpSystemPowerStatus)
        {
            BOOL __result = PInvoke.GetSystemPowerStatus(lpSystemPowerStatusLocal);
            return __result;
        }
    }

    /// <summary>
    /// SetLastError keeps the native error code so Marshal.GetLastWin32Error can read it after a
    /// false result.
    /// </summary>
    [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS* lpSystemPowerStatus);

    /// <summary>
    /// Passing a null PCWSTR asks for the handle of the module that created the calling process.
    /// </summary>
    [DllImport("KERNEL32.dll", ExactSpelling = true, EntryPoint = "GetModuleHandleW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HMODULE GetModuleHandle([Optional] PCWSTR lpModuleName);
}
