using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform.Shell;

/// <summary>The product's tray icon. The icon's own messages are tagged `WM_APP+1`; a click restores the product or opens the menu, a menu selection surfaces on the registered callback as the chosen tag, and a second instance's launch arrives over WM_COPYDATA.</summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The tray window's class name, before ClassSuffix.</summary>
    public const string WindowClassName = "CyvevioEngine.Tray";

    /// <summary>The icon's message tag, WM_APP+1.</summary>
    private const uint CallbackMessage = 0x8001;

    /// <summary>The exchange payload's tag.</summary>
    private const nint CopyDataTag = 0x5052494D;

    [DllImport("shell32")]
    private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER id, out RECT rect);

    [DllImport("shell32", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint msg, ref NOTIFYICONDATAW data);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint inst, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32")]
    private static extern nint LoadIconW(nint inst, nint name);

    [DllImport("shell32", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string file, int index, out nint large, out nint small, uint count);

    [DllImport("user32")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);

    [DllImport("user32")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32")]
    private static extern bool AllowSetForegroundWindow(int pid);

    [DllImport("user32")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint w, nint l);

    [DllImport("user32")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string cls, string name);

    [DllImport("user32")]
    private static extern nint SendMessageTimeoutW(nint hwnd, uint msg, nint w, ref COPYDATASTRUCT l, uint flags,
        uint timeout, out nint result);

    /// <summary>
    /// Must be set before any TrayIcon is constructed and before SendToRunningInstance, and must
    /// match in both processes. Otherwise FindWindowW looks for a different class name.
    /// </summary>
    public static string ClassSuffix { get; set; } = "";

    private static string ClassName => WindowClassName + ClassSuffix;

    public Func<IReadOnlyList<MenuItem>>? BuildMenu { get; set; }

    /// <summary>The selected item's tag, passed through unmodified.</summary>
    public event Action<int>? Command;

    public event Action? Clicked;

    /// <summary>A second instance's launch; runs on the tray window's thread.</summary>
    public event Action<string>? MessageFromOtherInstance;

    private readonly nint _hwnd;
    private readonly nint _icon;
    private readonly uint _taskbarCreated;
    private string _tip;
    private readonly bool _iconFromFile;

    public nint Handle => _hwnd;
    public bool Added { get; private set; }
    public bool IconLoaded => _iconFromFile;

    private static TrayIcon? _main;

    /// <summary>The live tray's icon rectangle in virtual-screen pixels; null when there is no tray icon or the shell declines to report one.</summary>
    public static (int X, int Y, int Width, int Height)? MainIconRect() => _main?.IconRect();

    /// <summary>
    /// Registers itself as the tray that MainIconRect reports, so the most recently constructed
    /// instance wins. The icon comes from the executable first, then the file at iconPath, then the
    /// stock application icon.
    /// </summary>
    public TrayIcon(string iconPath, string tip, string instance = "CyvevioEngine")
    {
        _main = this;
        _tip = tip;
        // The process's own executable carries the product icon; the icon file at iconPath is the fallback.
        var exe = Environment.ProcessPath;
        if (exe != null && ExtractIconExW(exe, 0, out var large, out var small, 1) > 0)
        {
            // Prefers the small icon for the tray. When both were extracted, the unused large
            // handle is destroyed so it does not leak.
            _icon = small != 0 ? small : large;
            if (small != 0 && large != 0) DestroyIcon(large);
        }
        if (_icon == 0)
            _icon = LoadImageW(0, iconPath, 1, GetSystemMetrics(49), GetSystemMetrics(50), 0x10);
        // True when either the executable or the icon file supplied an icon. False only when the
        // stock fallback below is used.
        _iconFromFile = _icon != 0;
        if (_icon == 0) _icon = LoadIconW(0, 32512); // IDI_APPLICATION
        // The shell's announcement that the notification area has been (re)formed.
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        var windowClass = WindowClass.Get(ClassName, false, false);
        _hwnd = Native.N(windowClass.Create(WINDOW_EX_STYLE.WS_EX_LEFT, WINDOW_STYLE.WS_OVERLAPPED, 0, 0, 0, 0, instance,
                                            (h, msg, w, l) => OnMessage(msg, w, l)));
        Add();
    }

    private LRESULT? OnMessage(uint msg, WPARAM w, LPARAM l)
    {
        if (msg == CallbackMessage)
        {
            // The low word of lParam carries the mouse message that happened over the icon.
            var ev = (uint)(l.Value & 0xFFFF);
            if (ev == 0x0202 /* WM_LBUTTONUP */ || ev == 0x0205 /* WM_RBUTTONUP */)
            {
                // A left click restores the product when Clicked is set. A right click does too
                // when there is no menu. Every other case opens the menu.
                if (Clicked is { } restore && (BuildMenu is null || ev == 0x0202))
                {
                    // -1 is ASFW_ANY. It lets the restored window take the foreground even though
                    // the click was delivered to this hidden window.
                    AllowSetForegroundWindow(-1);
                    restore();
                }
                else ShowMenu();
            }
            return new LRESULT(0);
        }
        // RegisterWindowMessageW returns 0 on failure. The guard keeps message 0 from being
        // treated as a shell restart.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            Add(); // the shell restarted; the icon must be re-announced or it vanishes from the tray
            return new LRESULT(0);
        }
        if (msg == 0x004A /* WM_COPYDATA */)
        {
            var cds = Marshal.PtrToStructure<COPYDATASTRUCT>(l.Value);
            if (cds.dwData == CopyDataTag && cds.lpData != 0)
                MessageFromOtherInstance?.Invoke(Marshal.PtrToStringUni(cds.lpData, (int)(cds.cbData / 2))!.TrimEnd('\0'));
            // Returning 1 acknowledges the WM_COPYDATA to the sender.
            return new LRESULT(1);
        }
        return null;
    }

    private void Add()
    {
        var d = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        // Deleting first lets Add run again after a shell restart without NIM_ADD failing on an
        // icon that is still registered.
        Shell_NotifyIconW(NIM_DELETE, ref d);
        Added = Shell_NotifyIconW(NIM_ADD, ref d);
    }

    /// <summary>The tray's tooltip, refreshed by the host's tick as the state settles; repaints only on a change, since each repaint is one shell round-trip.</summary>
    public void SetTip(string tip)
    {
        if (tip == _tip) return;
        _tip = tip;
        var d = Data(NIF_TIP);
        Shell_NotifyIconW(NIM_MODIFY, ref d);
    }

    /// <summary>Balloon notification, shown with the tray icon.</summary>
    public void Notify(string title, string text)
    {
        var d = Data(NIF_INFO);
        // The limits leave room for the terminator in the fixed buffers: 64 for the title, 256 for
        // the text, 128 for the tip.
        d.szInfoTitle = Clip(title, 63);
        d.szInfo = Clip(text, 255);
        d.dwInfoFlags = NIIF_USER;
        Shell_NotifyIconW(NIM_MODIFY, ref d);
    }

    private NOTIFYICONDATAW Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = Clip(_tip, 127),
        szInfo = "", szInfoTitle = ""
    };

    // MARK: Anchor geometry

    /// <summary>The tray icon's rectangle in virtual-screen pixels; null when the shell declines to report one.</summary>
    public (int X, int Y, int Width, int Height)? IconRect()
    {
        var id = new NOTIFYICONIDENTIFIER { cbSize = Marshal.SizeOf<NOTIFYICONIDENTIFIER>(), hWnd = _hwnd, uID = 1 };
        // A result of 0 is S_OK. An empty rectangle is also reported as null.
        return Shell_NotifyIconGetRect(ref id, out var r) == 0 && r.R > r.L ? (r.L, r.T, r.R - r.L, r.B - r.T) : null;
    }

    /// <summary>
    /// For example, Clip on 200 characters with max 127 keeps 126 characters plus the ellipsis, 127
    /// in all. That fits a 128-character buffer together with its NUL.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    // MARK: The menu — TrackPopupMenuEx with the self-dismiss sequence

    public void ShowMenu()
    {
        var items = BuildMenu?.Invoke();
        if (items is null || items.Count == 0) return;
        var hMenu = Build(items);
        GetCursorPos(out var p);
        // The tray window must be in the foreground, or the menu does not close when the user
        // clicks elsewhere.
        SetForegroundWindow(_hwnd);
        // With RETURNCMD, the chosen item's Id is returned instead of posted, and 0 means nothing
        // was chosen. An item with Id 0 therefore never raises Command.
        int cmd = TrackPopupMenuEx(hMenu, 0x0182 /* RETURNCMD|NONOTIFY|RIGHTBUTTON */, p.X, p.Y, _hwnd, 0);
        // The posted WM_NULL makes the foreground switch complete, so the next tray click opens
        // the menu on the first try.
        PostMessageW(_hwnd, 0 /* WM_NULL */, 0, 0);
        DestroyMenu(hMenu);
        if (cmd != 0) Command?.Invoke(cmd);
    }

    /// <summary>
    /// Builds submenus recursively, passing each submenu's handle as the item id under MF_POPUP. An
    /// item with Id 0 and empty text is a separator. Destroying the root menu also destroys its
    /// submenus.
    /// </summary>
    private static nint Build(IReadOnlyList<MenuItem> items)
    {
        var m = CreatePopupMenu();
        foreach (var it in items)
        {
            if (it.Children is { } sub)
                AppendMenuW(m, 0x10 /* MF_POPUP */ | (it.Enabled ? 0u : 1u) /* MF_GRAYED */, (nuint)Build(sub), it.Text);
            else if (it.Id == 0 && it.Text.Length == 0)
                AppendMenuW(m, 0x800 /* MF_SEPARATOR */, 0, null);
            else
            {
                uint f = (it.Checked ? 0x8u /* MF_CHECKED */ : 0)
                       | (it.Enabled ? 0u : 0x1u /* MF_GRAYED */)
                       | (it.Radio ? 0x200u /* MFT_RADIOCHECK */ : 0);
                AppendMenuW(m, f, (nuint)it.Id, it.Text);
            }
        }
        return m;
    }

    public void Dispose()
    {
        var d = Data(0);
        Shell_NotifyIconW(NIM_DELETE, ref d);
        DestroyWindow(_hwnd);
        if (_icon != 0) DestroyIcon(_icon);
    }

    // MARK: The cross-instance handoff

    public static bool SendToRunningInstance(string text, string instance = "CyvevioEngine")
    {
        // The running instance's tray window is found by class name plus a window title equal to
        // the instance name.
        var hwnd = FindWindowW(ClassName, instance);
        if (hwnd == 0) return false;
        var ptr = Marshal.StringToHGlobalUni(text + "\0");
        try
        {
            // cbData includes the NUL. For "ab", that is (2+1)*2 = 6 bytes.
            var cds = new COPYDATASTRUCT { dwData = CopyDataTag, cbData = (uint)((text.Length + 1) * 2), lpData = ptr };
            // ABORTIFHUNG with a 3000 ms limit keeps a frozen instance from blocking this launch.
            // The result is not checked, so true only means a window was found.
            SendMessageTimeoutW(hwnd, 0x004A /* WM_COPYDATA */, 0, ref cds, 0x2 /* ABORTIFHUNG */, 3000, out _);
            // Lets the receiving instance bring its own window to the front.
            AllowSetForegroundWindow(-1);
            return true;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    private const uint NIIF_USER = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    // The shell's identification of one notification-area icon, for the anchor rect (above).
    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER { public int cbSize; public nint hWnd; public uint uID; public Guid guidItem; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int L, T, R, B; }

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT { public nint dwData; public uint cbData; public nint lpData; }
}
