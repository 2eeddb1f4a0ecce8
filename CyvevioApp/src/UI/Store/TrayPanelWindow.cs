/*
 * Hosts the tray panel in a borderless, non-resizable, always-on-top acrylic window that is hidden
 * from switchers. The window is first parked off-screen at a large pixel size so the panel can lay
 * out. Each panel SizeChanged then calls Place, which sizes the window from the panel's actual
 * size and pins it beside the tray icon inside that monitor's work area. Losing activation closes
 * the window, but only after the first placement. The close time is stored in static state that
 * JustClosed reads.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// The tray panel in its own window: undecorated, acrylic, always on top, placed next to the
/// tray icon and closed when it loses activation.
/// </summary>
internal sealed class TrayPanelWindow : Window
{
    readonly nint _hwnd;
    readonly Action<string> _log;
    readonly RectInt32? _icon;
    readonly TrayPanel _panel;
    readonly Grid _root;
    /// <summary>
    /// _placed becomes true on the first successful Place and gates the close-on-deactivate and the
    /// one-time log and focus. _closing stops any later Place once Closed has fired.
    /// </summary>
    bool _placed, _closing;
    /// <summary>
    /// Static, so it is shared by every instance; JustClosed is true for 400 ms after any panel
    /// window closes.
    /// </summary>
    static DateTime _closedAt = DateTime.MinValue;

    public static bool JustClosed => DateTime.UtcNow - _closedAt < TimeSpan.FromMilliseconds(400);

    public TrayPanelWindow(IUiActions actions, Action<string> log, UiState state, Action<StoreRoute> open, RectInt32? icon)
    {
        _icon = icon;
        _log = log;
        Title = L.S("menu.app");
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var c = new StoreContext { Actions = actions, Router = new StoreRouter(), Log = log, Window = this, State = state };
        // The panel's close request is queued on the dispatcher, so Close runs after the panel's
        // own handler returns rather than inside it.
        _panel = new TrayPanel(c, open, () => DispatcherQueue.TryEnqueue(Close), 8) { VerticalAlignment = VerticalAlignment.Top };
        // The panel is scaled as a whole inside a fixed-width box.
        _root = new Grid { RequestedTheme = ElementTheme.Dark };
        _root.Children.Add(new Viewbox { Child = _panel, Stretch = Stretch.Uniform, Width = 324,
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left });
        _root.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) Close(); };
        Content = _root;
        SystemBackdrop = new DesktopAcrylicBackdrop();
        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = false;
        presenter.IsMaximizable = presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        int corner = 2; // DWMWCP_ROUND
        DwmSetWindowAttribute(_hwnd, 33, ref corner, sizeof(int));
        int noBorder = -2; // DWMWA_COLOR_NONE for DWMWA_BORDER_COLOR
        DwmSetWindowAttribute(_hwnd, 34, ref noBorder, sizeof(int));
        AppWindow.MoveAndResize(new RectInt32(-32000, -32000, Px(360), Px(900))); // off-screen for the measuring pass
        _panel.SizeChanged += (_, _) => Place();
        // While the window is still off-screen and unplaced, deactivation is ignored.
        Activated += (_, e) => { if (e.WindowActivationState == WindowActivationState.Deactivated && _placed) Close(); };
        Closed += (_, _) => { _closing = true; _closedAt = DateTime.UtcNow; };
        Activate();
        SetForegroundWindow(_hwnd);
    }

    /// <summary>
    /// GetDpiForWindow returns 96 at 100% scaling, so 144 DPI gives 1.5. Math.Max keeps the scale
    /// from falling to zero.
    /// </summary>
    double Scale => Math.Max(1, GetDpiForWindow(_hwnd)) / 96.0;
    /// <summary>
    /// Rounds up so the window is never a pixel short: 101 DIP at scale 1.5 is 151.5, which becomes
    /// 152 px.
    /// </summary>
    int Px(double dip) => (int)Math.Ceiling(dip * Scale);

    void Place()
    {
        if (_closing || _panel.ActualHeight <= 0) return;
        var s = Scale;
        const double zoom = 0.9;
        int w = Px(_panel.ActualWidth * zoom), h = Px(_panel.ActualHeight * zoom);
        var a = _icon ?? DefaultAnchor();
        // Uses the work area of the monitor that contains the icon's centre, or the primary
        // monitor if no display contains that point.
        var wa = DisplayArea.GetFromPoint(new PointInt32(a.X + a.Width / 2, a.Y + a.Height / 2), DisplayAreaFallback.Primary).WorkArea;
        int m = (int)(8 * s), x, y;
        int ax = a.X + a.Width / 2, ay = a.Y + a.Height / 2;
        // An icon centre outside the work area shows which side the taskbar is on. Example: the
        // work area ends at y 1040 and the icon centre is at 1060, so the panel sits m pixels
        // above 1040. An icon inside the work area opens the panel above it.
        if (ay >= wa.Y + wa.Height) (x, y) = (ax - w / 2, wa.Y + wa.Height - m - h); // taskbar below
        else if (ay < wa.Y) (x, y) = (ax - w / 2, wa.Y + m);                          // taskbar above
        else if (ax < wa.X) (x, y) = (wa.X + m, ay - h / 2);                          // taskbar left
        else if (ax >= wa.X + wa.Width) (x, y) = (wa.X + wa.Width - m - w, ay - h / 2); // taskbar right
        else (x, y) = (ax - w / 2, a.Y - m - h);                                      // floating taskbar: opens upward
        // The clamp keeps an m-pixel margin on each edge. Math.Max stops the upper bound from
        // dropping below the lower one when the window is larger than the work area, which would
        // make Math.Clamp throw.
        x = Math.Clamp(x, wa.X + m, Math.Max(wa.X + m, wa.X + wa.Width - w - m));
        y = Math.Clamp(y, wa.Y + m, Math.Max(wa.Y + m, wa.Y + wa.Height - h - m));
        AppWindow.MoveAndResize(new RectInt32(x, y, w, h));
        if (!_placed)
        {
            _log($"tray panel: at {x},{y} {w}x{h} (icon {(_icon is { } v ? $"{v.X},{v.Y}" : "unknown")})");
            _placed = true;
            SetForegroundWindow(_hwnd);
            _root.Focus(FocusState.Programmatic); // for the Esc accelerator
        }
    }

    /// <summary>
    /// Without an icon rectangle, this returns a 24 px square 4 px below the primary work area near
    /// its right edge. Its centre lies below the work area, so Place takes the taskbar-below
    /// branch.
    /// </summary>
    static RectInt32 DefaultAnchor()
    {
        var wa = DisplayArea.Primary.WorkArea;
        return new RectInt32(wa.X + wa.Width - 40, wa.Y + wa.Height + 4, 24, 24);
    }

    [System.Runtime.InteropServices.DllImport("user32")]
    static extern uint GetDpiForWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("user32")]
    static extern bool SetForegroundWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("dwmapi")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}
