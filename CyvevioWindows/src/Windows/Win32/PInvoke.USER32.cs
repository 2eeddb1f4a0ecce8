using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.Power;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "USER32.dll".
/// </content>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.371+aa9216f052.RR")]
public static partial class PInvoke
{
    public const uint WM_QUIT = 18U;

    public const uint WM_ERASEBKGND = 20U;

    public const uint WM_NCHITTEST = 132U;

    /// <inheritdoc cref="FindWindow(PCWSTR, PCWSTR)"/>
    public static unsafe HWND FindWindow(string? lpClassName, string? lpWindowName)
    {
        fixed (char* lpWindowNameLocal = lpWindowName)
        {
            fixed (char* lpClassNameLocal = lpClassName)
            {
                HWND __result = PInvoke.FindWindow(lpClassNameLocal, lpWindowNameLocal);
                return __result;
            }
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "FindWindowW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HWND FindWindow(PCWSTR lpClassName, PCWSTR lpWindowName);

    /// <inheritdoc cref="FindWindowEx(HWND, HWND, PCWSTR, PCWSTR)"/>
    public static unsafe HWND FindWindowEx(HWND hWndParent, HWND hWndChildAfter, string? lpszClass, string? lpszWindow)
    {
        fixed (char* lpszWindowLocal = lpszWindow)
        {
            fixed (char* lpszClassLocal = lpszClass)
            {
                HWND __result = PInvoke.FindWindowEx(hWndParent, hWndChildAfter, lpszClassLocal, lpszWindowLocal);
                return __result;
            }
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "FindWindowExW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HWND FindWindowEx(HWND hWndParent, HWND hWndChildAfter, PCWSTR lpszClass, PCWSTR lpszWindow);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SendMessageTimeoutW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe LRESULT SendMessageTimeout(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam, SEND_MESSAGE_TIMEOUT_FLAGS fuFlags, uint uTimeout, [Optional] nuint* lpdwResult);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL EnumWindows(WNDENUMPROC lpEnumFunc, LPARAM lParam);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HWND SetParent(HWND hWndChild, HWND hWndNewParent);

    /// <inheritdoc cref="GetWindowRect(HWND, RECT*)"/>
    public static unsafe BOOL GetWindowRect(HWND hWnd, out RECT lpRect)
    {
        fixed (RECT* lpRectLocal = &lpRect)
        {
            BOOL __result = PInvoke.GetWindowRect(hWnd, lpRectLocal);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL GetWindowRect(HWND hWnd, RECT* lpRect);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL SetWindowPos(HWND hWnd, [Optional] HWND hWndInsertAfter, int X, int Y, int cx, int cy, SET_WINDOW_POS_FLAGS uFlags);

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL IsWindow([Optional] HWND hWnd);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HWND GetParent(HWND hWnd);

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL IsWindowVisible(HWND hWnd);

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL IsIconic(HWND hWnd);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL DestroyWindow(HWND hWnd);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL GetLayeredWindowAttributes(HWND hwnd, [Optional] COLORREF* pcrKey, [Optional] byte* pbAlpha, [Optional] LAYERED_WINDOW_ATTRIBUTES_FLAGS* pdwFlags);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "SystemParametersInfoW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL SystemParametersInfo(SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, [Optional] void* pvParam, SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni);

    /// <inheritdoc cref="RegisterWindowMessage(PCWSTR)"/>
    public static unsafe uint RegisterWindowMessage(string lpString)
    {
        fixed (char* lpStringLocal = lpString)
        {
            uint __result = PInvoke.RegisterWindowMessage(lpStringLocal);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterWindowMessageW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint RegisterWindowMessage(PCWSTR lpString);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PostMessageW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL PostMessage([Optional] HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    /// <inheritdoc cref="PeekMessage(MSG*, HWND, uint, uint, PEEK_MESSAGE_REMOVE_TYPE)"/>
    public static unsafe BOOL PeekMessage(out MSG lpMsg, HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax, PEEK_MESSAGE_REMOVE_TYPE wRemoveMsg)
    {
        fixed (MSG* lpMsgLocal = &lpMsg)
        {
            BOOL __result = PInvoke.PeekMessage(lpMsgLocal, hWnd, wMsgFilterMin, wMsgFilterMax, wRemoveMsg);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "PeekMessageW"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL PeekMessage(MSG* lpMsg, [Optional] HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax, PEEK_MESSAGE_REMOVE_TYPE wRemoveMsg);

    /// <inheritdoc cref="TranslateMessage(MSG*)"/>
    public static unsafe BOOL TranslateMessage(in MSG lpMsg)
    {
        fixed (MSG* lpMsgLocal = &lpMsg)
        {
            BOOL __result = PInvoke.TranslateMessage(lpMsgLocal);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL TranslateMessage(MSG* lpMsg);

    /// <inheritdoc cref="DispatchMessage(MSG*)"/>
    public static unsafe LRESULT DispatchMessage(in MSG lpMsg)
    {
        fixed (MSG* lpMsgLocal = &lpMsg)
        {
            LRESULT __result = PInvoke.DispatchMessage(lpMsgLocal);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DispatchMessageW"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe LRESULT DispatchMessage(MSG* lpMsg);

    /// <inheritdoc cref="MsgWaitForMultipleObjectsEx(uint, HANDLE*, uint, QUEUE_STATUS_FLAGS, MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS)"/>
    public static unsafe WAIT_EVENT MsgWaitForMultipleObjectsEx(ReadOnlySpan<HANDLE> pHandles, uint dwMilliseconds, QUEUE_STATUS_FLAGS dwWakeMask, MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS dwFlags)
    {
        fixed (HANDLE* pHandlesLocal = pHandles)
        {
            WAIT_EVENT __result = PInvoke.MsgWaitForMultipleObjectsEx((uint)pHandles.Length, pHandlesLocal, dwMilliseconds, dwWakeMask, dwFlags);
            return __result;
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe WAIT_EVENT MsgWaitForMultipleObjectsEx(uint nCount, [Optional] HANDLE* pHandles, uint dwMilliseconds, QUEUE_STATUS_FLAGS dwWakeMask, MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS dwFlags);

    /// <inheritdoc cref="RegisterPowerSettingNotification(HANDLE, Guid*, REGISTER_NOTIFICATION_FLAGS)"/>
    public static unsafe UnregisterPowerSettingNotificationSafeHandle RegisterPowerSettingNotification(SafeHandle hRecipient, in Guid PowerSettingGuid, REGISTER_NOTIFICATION_FLAGS Flags)
    {
        bool hRecipientAddRef = false;
        try
        {
            fixed (Guid* PowerSettingGuidLocal = &PowerSettingGuid)
            {
                HANDLE hRecipientLocal;
                if (hRecipient is object)
                {
                    hRecipient.DangerousAddRef(ref hRecipientAddRef);
                    hRecipientLocal = (HANDLE)hRecipient.DangerousGetHandle();
                }
                else
                    throw new ArgumentNullException(nameof(hRecipient));
                HPOWERNOTIFY __result = PInvoke.RegisterPowerSettingNotification(hRecipientLocal, PowerSettingGuidLocal, Flags);
                return new UnregisterPowerSettingNotificationSafeHandle(__result, ownsHandle: true);
            }
        }
        finally
        {
            if (hRecipientAddRef)
                hRecipient.DangerousRelease();
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe HPOWERNOTIFY RegisterPowerSettingNotification(HANDLE hRecipient, Guid* PowerSettingGuid, REGISTER_NOTIFICATION_FLAGS Flags);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL UnregisterPowerSettingNotification(HPOWERNOTIFY Handle);

    /// <inheritdoc cref="SetWinEventHook(uint, uint, HINSTANCE, WINEVENTPROC, uint, uint, uint)"/>
    public static UnhookWinEventSafeHandle SetWinEventHook(uint eventMin, uint eventMax, SafeHandle? hmodWinEventProc, WINEVENTPROC pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags)
    {
        bool hmodWinEventProcAddRef = false;
        try
        {
            HINSTANCE hmodWinEventProcLocal;
            if (hmodWinEventProc is object)
            {
                hmodWinEventProc.DangerousAddRef(ref hmodWinEventProcAddRef);
                hmodWinEventProcLocal = (HINSTANCE)hmodWinEventProc.DangerousGetHandle();
            }
            else
                hmodWinEventProcLocal = (HINSTANCE)new IntPtr(0L);
            HWINEVENTHOOK __result = PInvoke.SetWinEventHook(eventMin, eventMax, hmodWinEventProcLocal, pfnWinEventProc, idProcess, idThread, dwFlags);
            return new UnhookWinEventSafeHandle(__result, ownsHandle: true);
        }
        finally
        {
            if (hmodWinEventProcAddRef)
                hmodWinEventProc!.DangerousRelease();
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HWINEVENTHOOK SetWinEventHook(uint eventMin, uint eventMax, HINSTANCE hmodWinEventProc, WINEVENTPROC pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL UnhookWinEvent(HWINEVENTHOOK hWinEventHook);

    /// <inheritdoc cref="EnumDisplayMonitors(HDC, RECT*, MONITORENUMPROC, LPARAM)"/>
    public static unsafe BOOL EnumDisplayMonitors(HDC hdc, RECT? lprcClip, MONITORENUMPROC lpfnEnum, LPARAM dwData)
    {
        RECT lprcClipLocal = lprcClip ?? default(RECT);
        BOOL __result = PInvoke.EnumDisplayMonitors(hdc, lprcClip.HasValue ? &lprcClipLocal : null, lpfnEnum, dwData);
        return __result;
    }

    [DllImport("USER32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL EnumDisplayMonitors([Optional] HDC hdc, [Optional] RECT* lprcClip, MONITORENUMPROC lpfnEnum, LPARAM dwData);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "GetMonitorInfoW"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL GetMonitorInfo(HMONITOR hMonitor, MONITORINFO* lpmi);

    /// <inheritdoc cref="EnumDisplaySettings(PCWSTR, ENUM_DISPLAY_SETTINGS_MODE, DEVMODEW*)"/>
    public static unsafe BOOL EnumDisplaySettings(string lpszDeviceName, ENUM_DISPLAY_SETTINGS_MODE iModeNum, ref DEVMODEW lpDevMode)
    {
        fixed (DEVMODEW* lpDevModeLocal = &lpDevMode)
        {
            fixed (char* lpszDeviceNameLocal = lpszDeviceName)
            {
                BOOL __result = PInvoke.EnumDisplaySettings(lpszDeviceNameLocal, iModeNum, lpDevModeLocal);
                return __result;
            }
        }
    }

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "EnumDisplaySettingsW"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe BOOL EnumDisplaySettings(PCWSTR lpszDeviceName, ENUM_DISPLAY_SETTINGS_MODE iModeNum, DEVMODEW* lpDevMode);

    [DllImport("USER32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT value);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "RegisterClassExW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern ushort RegisterClassEx(in WNDCLASSEXW param0);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "CreateWindowExW", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, [Optional] PCWSTR lpClassName, [Optional] PCWSTR lpWindowName, WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, [Optional] HWND hWndParent, [Optional] HMENU hMenu, [Optional] HINSTANCE hInstance, [Optional] void* lpParam);

    [DllImport("USER32.dll", ExactSpelling = true, EntryPoint = "DefWindowProcW"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);
}
