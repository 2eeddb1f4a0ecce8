/*
 * Declares the window-manager attribute query, which fills the caller's buffer of cbAttribute
 * bytes for the chosen attribute and reports status as an HRESULT.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "DWMAPI.dll".
/// </content>
public static partial class PInvoke
{
    [DllImport("DWMAPI.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern unsafe HRESULT DwmGetWindowAttribute(HWND hwnd, DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute);
}
