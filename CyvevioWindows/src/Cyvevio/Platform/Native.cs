using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Cyvevio.Core.Power;

namespace Cyvevio.Platform;

/// <summary>
/// Window-handle helpers shared by the desktop attach, the occlusion tracker and the renderers.
/// </summary>
public static class Native
{
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, char[] name, int max);

    [DllImport("user32", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);

    [DllImport("user32", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint hwnd, int index, int value);

    /// <summary>The handle as a plain pointer-sized integer, for APIs outside the interop types.</summary>
    public static nint N(HWND h) => (nint)h;

    /// <summary>The window's class name; empty when the window is gone.</summary>
    public static string ClassName(HWND h)
    {
        var name = new char[256];
        int length = GetClassNameW(N(h), name, name.Length);
        return new string(name, 0, Math.Max(length, 0));
    }

    /// <summary>
    /// GetWindowLongPtr exists only in 64-bit user32; a 32-bit process reads the same value
    /// through GetWindowLong.
    /// </summary>
    public static nint GetWindowLongPtr(HWND h, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(N(h), index) : GetWindowLong32(N(h), index);

    /// <summary>Sets a window long and returns the previous value.</summary>
    public static nint SetWindowLongPtr(HWND h, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(N(h), index, value) : SetWindowLong32(N(h), index, unchecked((int)value));

    /// <summary>A Win32 rectangle (edges) as a core rectangle (origin and size).</summary>
    public static Rect ToRect(RECT r) => new(r.left, r.top, r.right - r.left, r.bottom - r.top);
}
