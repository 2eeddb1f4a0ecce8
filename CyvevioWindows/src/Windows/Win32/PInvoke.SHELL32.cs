/*
 * Declares the shell query for the user's notification state, plus an overload taking an out
 * variable instead of a raw pointer.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "SHELL32.dll".
/// </content>
public static partial class PInvoke
{
    /// <inheritdoc cref="SHQueryUserNotificationState(QUERY_USER_NOTIFICATION_STATE*)"/>
    public static unsafe HRESULT SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE pquns)
    {
        // Pins pquns so the native call writes the state directly into the caller's variable;
        // check the returned HRESULT before using it.
        fixed (QUERY_USER_NOTIFICATION_STATE* pqunsLocal = &pquns)
        {
            HRESULT __result = PInvoke.SHQueryUserNotificationState(pqunsLocal);
            return __result;
        }
    }

    [DllImport("SHELL32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe HRESULT SHQueryUserNotificationState(QUERY_USER_NOTIFICATION_STATE* pquns);
}
