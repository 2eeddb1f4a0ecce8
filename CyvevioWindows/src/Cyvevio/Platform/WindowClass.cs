using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform;

/// <summary>
/// One registered Win32 window class per name. Windows created from it send their messages to
/// a managed handler; a null answer from the handler means default handling.
/// </summary>
public sealed class WindowClass
{
    private const uint WM_NCDESTROY = 0x0082;

    private static readonly ConcurrentDictionary<string, WindowClass> Classes = new(StringComparer.Ordinal);

    /// <summary>Each live window's handler, found again by handle on every message.</summary>
    private static readonly ConcurrentDictionary<HWND, Func<HWND, uint, WPARAM, LPARAM, LRESULT?>> Handlers = new();

    /// <summary>The handler of a window created without one: everything goes to DefWindowProc.</summary>
    private static readonly Func<HWND, uint, WPARAM, LPARAM, LRESULT?> Default = static (_, _, _, _) => null;

    /// <summary>
    /// The one window procedure of every class. Native code holds only a raw pointer to it, so
    /// it stays referenced here for the life of the process.
    /// </summary>
    private static readonly WNDPROC Proc = WndProc;

    /// <summary>
    /// The handler of the window being created on this thread: messages such as WM_NCCREATE
    /// arrive before CreateWindowEx has returned the handle.
    /// </summary>
    [ThreadStatic]
    private static Func<HWND, uint, WPARAM, LPARAM, LRESULT?>? _creating;

    private static HBRUSH _black;

    private readonly string _name;

    private WindowClass(string name) => _name = name;

    /// <summary>
    /// The class registered under <paramref name="name"/>, registering it on first use.
    /// <paramref name="doubleClicks"/> adds CS_DBLCLKS; <paramref name="blackBackground"/> has
    /// default handling erase the window in black instead of leaving it unpainted.
    /// </summary>
    public static WindowClass Get(string name, bool doubleClicks = false, bool blackBackground = false) =>
        Classes.GetOrAdd(name, n => Register(n, doubleClicks, blackBackground));

    private static unsafe WindowClass Register(string name, bool doubleClicks, bool blackBackground)
    {
        if (blackBackground && _black.IsNull)
            _black = PInvoke.CreateSolidBrush(new COLORREF(0));

        fixed (char* className = name)
        {
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                style = doubleClicks ? WNDCLASS_STYLES.CS_DBLCLKS : 0,
                lpfnWndProc = Proc,
                hInstance = PInvoke.GetModuleHandle(default),
                hbrBackground = blackBackground ? _black : default,
                lpszClassName = className,
            };

            // 1410 is ERROR_CLASS_ALREADY_EXISTS: a class of that name registered earlier in
            // this process is the same class.
            if (PInvoke.RegisterClassEx(in wc) == 0 && Marshal.GetLastWin32Error() != 1410)
                throw new Win32Exception();
        }

        return new WindowClass(name);
    }

    /// <summary>
    /// Creates a top-level window of this class on the calling thread, which must pump its
    /// messages. <paramref name="proc"/> sees every message; null from it, or no proc at all,
    /// passes the message to DefWindowProc.
    /// </summary>
    public unsafe HWND Create(WINDOW_EX_STYLE exStyle, WINDOW_STYLE style, int x, int y, int width, int height,
        string title, Func<HWND, uint, WPARAM, LPARAM, LRESULT?>? proc)
    {
        HWND hwnd;
        _creating = proc ?? Default;
        try
        {
            fixed (char* className = _name)
            fixed (char* text = title)
            {
                hwnd = PInvoke.CreateWindowEx(exStyle, className, text, style, x, y, width, height,
                    HWND.Null, default, PInvoke.GetModuleHandle(default), null);
            }
        }
        finally { _creating = null; }

        if (hwnd.IsNull)
            throw new Win32Exception();

        return hwnd;
    }

    private static LRESULT WndProc(HWND hwnd, uint msg, WPARAM w, LPARAM l)
    {
        if (!Handlers.TryGetValue(hwnd, out var handler) && _creating is { } creating)
        {
            // The first message of a new window claims the handler Create is waiting on.
            Handlers[hwnd] = handler = creating;
            _creating = null;
        }

        LRESULT result = handler?.Invoke(hwnd, msg, w, l) ?? PInvoke.DefWindowProc(hwnd, msg, w, l);

        // WM_NCDESTROY is a window's last message.
        if (msg == WM_NCDESTROY)
            Handlers.TryRemove(hwnd, out _);

        return result;
    }
}
