/*
 * Declares solid-brush creation and GDI object deletion; the brush handle widens implicitly to
 * HGDIOBJ so DeleteObject can release it.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32;

/// <content>
/// Contains extern methods from "GDI32.dll".
/// </content>
public static partial class PInvoke
{
    [DllImport("GDI32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern BOOL DeleteObject(HGDIOBJ ho);

    [DllImport("GDI32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern HBRUSH CreateSolidBrush(COLORREF color);
}
