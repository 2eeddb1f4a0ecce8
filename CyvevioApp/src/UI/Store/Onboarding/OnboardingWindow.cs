/*
 * Hosts the onboarding flow in its own full-screen window and keeps at most one such window open
 * through the static _open field. Open either brings the existing window forward or builds a new
 * one. The constructor builds a StoreContext with a fresh router and copied thumbnails, scales the
 * flow through a Viewbox, and wires the flow's events. When the flow asks for system chrome, the
 * window swaps full screen for a borderless window sized to the work area. When the flow asks
 * where the tray icon is, TrayIconInFlow converts its position from screen pixels into flow
 * coordinates. Finishing closes the window and reports whether to open the main window, along with
 * the requested route. Closing without finishing calls Abandon on the flow.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Cyvevio.Platform.Shell;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>Önálló teljes képernyős ablak az onboarding flow-hoz.</summary>
internal sealed class OnboardingWindow : Window
{
    /// <summary>
    /// Cleared both on finish and on close, so the next Open builds a new window.
    /// </summary>
    private static OnboardingWindow _open;

    private readonly OnboardingFlow _flow;
    private readonly IntPtr _hwnd;
    private bool _finished;

    /// <summary>Ha már nyitva van, a meglévő ablakot hozza előre; különben újat nyit.</summary>
    public static void Open(
        IUiActions actions,
        Action<string> log,
        UiState state,
        IReadOnlyDictionary<string, string> thumbnails,
        Action<bool, StoreRoute> finished,
        string step = null)
    {
        // A repeated Open only brings the existing window forward, and its arguments, including
        // step, are ignored.
        if (_open is not null)
        {
            _open.Bring();
            return;
        }
        _open = new OnboardingWindow(actions, log, state, thumbnails, finished, step);
        _open.Bring();
    }

    private OnboardingWindow(
        IUiActions actions,
        Action<string> log,
        UiState state,
        IReadOnlyDictionary<string, string> thumbnails,
        Action<bool, StoreRoute> finished,
        string step)
    {
        Title = L.S("menu.app");
        _hwnd = WindowNative.GetWindowHandle(this);
        var ctx = new StoreContext { Actions = actions, Router = new StoreRouter(), Log = log, Window = this, State = state };
        // A null map counts as empty. Its entries are copied into the context's own Thumbnails.
        foreach (var (id, path) in thumbnails ?? new Dictionary<string, string>())
            ctx.Thumbnails[id] = path;

        _flow = new OnboardingFlow(ctx, step) { TrayIconRect = TrayIconInFlow };

        // Design-méretből vetít (Viewbox).
        var viewbox = new Viewbox { Child = _flow, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };

        var panel = new Grid { Background = new SolidColorBrush(StoreTheme.Rgb(11, 11, 15)) };
        panel.Children.Add(viewbox);
        // The flow gets the panel size divided by 0.9, and the Fill Viewbox scales it back down,
        // so the flow is drawn at 90%. For example, a 1920×1080 panel gives a flow of about
        // 2133×1200 units.
        panel.SizeChanged += (_, e) =>
        {
            _flow.Width = e.NewSize.Width / 0.9;
            _flow.Height = e.NewSize.Height / 0.9;
        };
        Content = panel;

        var ico = Path.Combine(Settings.AppFolder, "app.ico");
        if (File.Exists(ico))
            AppWindow.SetIcon(ico);
        FullScreen(true);

        // When the flow wants the system chrome shown, the window leaves full screen for the
        // borderless work-area window.
        _flow.SystemChromeChanged += show => FullScreen(!show);

        _flow.Finished += openMain =>
        {
            // The _finished flag makes this run once and stops the Closed handler from abandoning
            // a finished flow.
            if (_finished)
                return;
            _finished = true;
            var route = _flow.RequestedRoute;
            // _open is cleared before Close and before the callback runs, so the callback can open
            // a new onboarding window.
            _open = null;
            Close();
            finished(openMain, route);
        };
        Closed += (_, _) =>
        {
            if (ReferenceEquals(_open, this))
                _open = null;
            if (!_finished) // bezárás befejezés nélkül
                _flow.Abandon();
        };
    }

    private void Bring()
    {
        Activate();
        SetForegroundWindow(_hwnd);
        // The foreground request is repeated after pending dispatcher work at low priority, and
        // skipped if the flow has finished by then.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!_finished)
                SetForegroundWindow(_hwnd);
        });
    }

    /// <summary>Teljes képernyő ↔ keret és címsor nélküli ablak a munkaterület méretében.</summary>
    private void FullScreen(bool on)
    {
        try
        {
            // If the window's display cannot be found, the primary display is used. Its work area
            // sizes the borderless window.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            if (on)
            {
                AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                return;
            }
            OverlappedPresenter presenter = OverlappedPresenter.Create();
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            AppWindow.SetPresenter(presenter);
            var wa = area.WorkArea;
            AppWindow.MoveAndResize(new RectInt32(wa.X, wa.Y, wa.Width, wa.Height));
        }
        catch
        {
        }
    }

    /// <summary>A tálcaikon helye és mérete a flow logikai koordinátáiban.</summary>
    private Rect? TrayIconInFlow()
    {
        // Returns null when MainIconRect gives no rectangle.
        if (TrayIcon.MainIconRect() is not { } icon)
            return null;
        var (x, y, w, h) = icon;
        POINT p = default;
        // Converting (0,0) yields the screen position of the client area's top-left corner, which
        // makes the icon rectangle client-relative.
        ClientToScreen(_hwnd, ref p);
        // At 144 DPI the scale is 1.5 × 0.9 = 1.35, so an icon 27 px right of the client origin
        // lands at x = 20. Max guards against a DPI of 0.
        var scale = Math.Max(1u, GetDpiForWindow(_hwnd)) / 96.0 * 0.9; // képernyő-px → flow-logikai (× 0.9 a Viewbox-arány)
        return new Rect((x - p.X) / scale, (y - p.Y) / scale, w / scale, h / scale);
    }

    /// <summary>
    /// Field layout matches the Win32 POINT structure that ClientToScreen expects.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
