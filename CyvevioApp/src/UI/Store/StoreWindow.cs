/*
 * Hosts the store UI in a desktop window that doubles as a screenshot harness. The constructor
 * wraps the StoreShell in a Viewbox. Each frame resize calls ApplyZoom, which sets the shared
 * static Zoom and the shell's unscaled size. UpdateDragRegions then turns the top strip into
 * caption area, with its bar controls carved out. Closing only hides the window until CloseForGood
 * sets _forGood, and UiDev settings can preset the page, size, onboarding step or a screenshot
 * run. In a screenshot run, ShootAsync grabs the window from the screen in tiles, writes a PNG
 * plus a JSON sidecar and then ends the process.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Cyvevio.App.UI.Store.Onboarding;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using OverlappedPresenter = Microsoft.UI.Windowing.OverlappedPresenter;

namespace Cyvevio.App.UI.Store;

internal sealed class StoreWindow : Window, IAppWindow
{
    private readonly IUiActions _actions;
    private readonly Action<string> _log;
    private readonly StoreShell _shell;
    /// <summary>
    /// Language at build time; onboarding callbacks compare it with L.Language to decide whether
    /// Relocalize must fire.
    /// </summary>
    private readonly string _builtLanguage;
    private readonly nint _hwnd;
    private readonly Grid _frame;
    private readonly Viewbox _zoomBox;
    private OnboardingFlow? _onboarding;
    /// <summary>
    /// Set only by CloseForGood; while false, the Closing handler cancels the close and hides the
    /// window instead.
    /// </summary>
    private bool _forGood;

    /// 90% keeps the Premium promo above the fold on the default-size window; 72% is the floor (1024x768 window).
    public static double Zoom { get; private set; } = 1;
    /// <summary>
    /// DefaultZoom is not read in this class; MinZoom and MaxZoom bound ApplyZoom and also size the
    /// window's minimum.
    /// </summary>
    public const double DefaultZoom = 0.9, MinZoom = 0.72, MaxZoom = 1.3;
    /// <summary>
    /// Static, so it is raised for a zoom change in any window; ApplyZoom fires it only when Zoom
    /// moves by more than 0.001.
    /// </summary>
    public static event Action? ZoomChanged;

    /// <summary>
    /// The bool is true when onboarding ends by opening a settings route in the main window.
    /// </summary>
    public event Action<IAppWindow, bool>? Relocalize;
    public UiState State => _shell.Context.State;
    public Window Window => this;
    public StoreShell Shell => _shell;

    public StoreWindow(IUiActions actions, Action<string> log)
    {
        _actions = actions;
        _log = log;
        // Captured before any strings are read so a language switch during onboarding can be
        // detected afterwards.
        _builtLanguage = L.Language;
        Title = L.S("menu.app");
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        var context = new StoreContext
        {
            Actions = actions,
            Router = new StoreRouter(),
            Log = log,
            Window = this,
        };
        _shell = new StoreShell(context);
        // Uniform stretch scales the shell by one factor; ApplyZoom sizes the shell so that this
        // factor equals the chosen zoom.
        _zoomBox = new Viewbox { Stretch = Stretch.Uniform, Child = _shell };
        _frame = new Grid { Background = StoreTheme.Brush(StoreTheme.Background) };
        _frame.Children.Add(_zoomBox);
        _frame.SizeChanged += (_, e) => ApplyZoom(e.NewSize.Width, e.NewSize.Height);
        Content = _frame;
        // Both the window flag and the AppWindow title bar flag are set, and the caption buttons
        // are themed to sit on the store background.
        ExtendsContentIntoTitleBar = true;

        var titleBar = AppWindow.TitleBar;
        titleBar.ExtendsContentIntoTitleBar = true;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = StoreTheme.Text;
        titleBar.ButtonInactiveForegroundColor = StoreTheme.WithAlpha(StoreTheme.Text, 0.45);
        titleBar.ButtonHoverBackgroundColor = StoreTheme.White(0.10);
        titleBar.ButtonHoverForegroundColor = StoreTheme.Text;
        titleBar.ButtonPressedBackgroundColor = StoreTheme.White(0.18);
        titleBar.ButtonPressedForegroundColor = StoreTheme.Text;
        titleBar.BackgroundColor = StoreTheme.Background;
        titleBar.InactiveBackgroundColor = StoreTheme.Background;

        var icon = Path.Combine(Settings.AppFolder, "app.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);

        // Runs before the border attribute and event hookups, so the first sizing uses the DPI and
        // work area of the window's display.
        SizeForScreen();
        int noBorder = -2;
        DwmSetWindowAttribute(_hwnd, DWMWA_BORDER_COLOR, ref noBorder, sizeof(int));

        AppWindow.Closing += (_, e) =>
        {
            // Only CloseForGood lets the close go through; any other close, such as the caption
            // button, just hides the window so it can be revealed later.
            if (_forGood) return;
            e.Cancel = true;
            AppWindow.Hide();
        };

        // Chrome changes are deferred to the dispatcher queue rather than measured inline, while
        // shell resizes recompute the regions at once.
        _shell.ChromeChanged += () => DispatcherQueue.TryEnqueue(UpdateDragRegions);
        _shell.SizeChanged += (_, _) => UpdateDragRegions();

        // An unparseable or absent UiDev.Page falls back to Home.
        _shell.Router.Reset(StoreRoute.Parse(UiDev.Page) ?? StoreRoute.Home);
        // "onboarding:welcome" yields step "welcome"; plain "onboarding" matches the list pattern
        // with no second part and passes null.
        if (UiDev.Page?.StartsWith("onboarding", StringComparison.OrdinalIgnoreCase) == true)
            ShowOnboarding(UiDev.Page.Split(':', 2) is [_, var step] ? step : null);
        if (UiDev.Page == "tray")
        {
            var shellContext = _shell.Context;
            var backdrop = new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0.4)) };
            backdrop.Children.Add(new TrayPanel(shellContext, radius: 22)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            shellContext.ShowOverlay(backdrop);
        }
        // Fire-and-forget; ShootAsync logs its own errors and always ends the process.
        if (UiDev.Shot is { } shot) _ = ShootAsync(shot);
    }

    /// <summary>
    /// GetDpiForWindow gives 96 at 100%; 144 gives 1.5. Math.Max keeps the divisor input at least 1
    /// should the call report 0.
    /// </summary>
    private double Scale => Math.Max(1, GetDpiForWindow(_hwnd)) / 96.0;

    /// Unzoomed CSS-px size of the content; the visible zoom is the client size over this.
    private void ApplyZoom(double w, double h)
    {
        // Collapsed or minimized sizes are ignored so the zoom and shell size keep their last
        // values.
        if (w <= 0 || h <= 0) return;
        // The zoom is the tighter of the width and height ratios to the design size, clamped to
        // [MinZoom, MaxZoom]. Say the frame is 900 wide against a 1000 design width and height
        // allows more: zoom 0.9, so the shell gets width 900/0.9 = 1000. Screenshot runs pin zoom
        // to 1.
        var zoom = UiDev.Shot is null ? Math.Clamp(Math.Min(w / StoreTheme.WindowWidth, h / StoreTheme.WindowHeight), MinZoom, MaxZoom) : 1;
        _shell.Width = w / zoom;
        _shell.Height = h / zoom;
        // The tolerance stops repeated ZoomChanged events when resize noise changes the ratio only
        // slightly.
        if (Math.Abs(zoom - Zoom) > 0.001)
        {
            Zoom = zoom;
            ZoomChanged?.Invoke();
        }
        // Drag rectangles are in physical pixels and depend on Zoom, so they are rebuilt after
        // every resize.
        DispatcherQueue.TryEnqueue(UpdateDragRegions);
    }

    private void SizeForScreen()
    {
        var scale = Scale;
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        int width, height;
        // UiDev.Size is in CSS px and is multiplied by the DPI scale; otherwise a 1152x720 CSS-px
        // window is shrunk to fit 85% of the work area.
        if (UiDev.Size is (var sizeW, var sizeH)) (width, height) = ((int)Math.Round(sizeW * scale), (int)Math.Round(sizeH * scale));
        else
        {
            double w = 1152 * scale, h = 720 * scale;
            // At scale 1.5 the base is 1728x1080. On a 1920x1040 work area s = min(1, 0.944,
            // 0.819) = 0.819, giving 1414x884 px. s never exceeds 1, so the window is never
            // enlarged.
            double s = Math.Min(1, Math.Min(area.Width * 0.85 / w, area.Height * 0.85 / h));
            (width, height) = ((int)Math.Round(w * s), (int)Math.Round(h * s));
        }
        SetClientSize(width, height);
        var size = AppWindow.Size;
        // The outer size is read back after resizing so the frame, not only the client area, is
        // centred in the work area.
        AppWindow.Move(new PointInt32(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            int chromeW = size.Width - AppWindow.ClientSize.Width;
            int chromeH = size.Height - AppWindow.ClientSize.Height;
            // The minimum outer size fits the theme's minimum layout at MinZoom plus the frame
            // chrome, and is capped at the work area so it can never exceed the screen.
            presenter.PreferredMinimumWidth = (int)Math.Min(MinZoom * StoreTheme.MinWidth * scale + chromeW, area.Width);
            presenter.PreferredMinimumHeight = (int)Math.Min(MinZoom * StoreTheme.MinHeight * scale + chromeH, area.Height);
        }
    }

    /// <summary>
    /// Sets the client area to exactly w x h physical pixels.
    /// </summary>
    private void SetClientSize(int w, int h)
    {
        // After ResizeClient, the real client rect is measured with Win32. Any shortfall, e.g.
        // asked 1414 wide and got 1412, grows the outer size by the difference (2 px).
        AppWindow.ResizeClient(new SizeInt32(w, h));
        GetClientRect(_hwnd, out var c);
        int dw = w - (c.R - c.L), dh = h - (c.B - c.T);
        if (dw != 0 || dh != 0)
            AppWindow.Resize(new SizeInt32(AppWindow.Size.Width + dw, AppWindow.Size.Height + dh));
    }

    /// Title-bar area of the window root is always draggable; each visible in-bar control
    /// (add, settings, pro) is carved out so its own clicks are not swallowed by the drag strip.
    private void UpdateDragRegions()
    {
        // Before the shell joins the visual tree there is no scale to convert with, so nothing is
        // set.
        if (_shell.XamlRoot is null) return;
        try
        {
            // Shell coordinates are pre-Viewbox units, so they are multiplied by both the display
            // scale and Zoom. At scale 1.5 and zoom 0.9 the 106-unit strip becomes 143 px.
            var dip = _shell.XamlRoot.RasterizationScale * Zoom;
            var nonClient = InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
            // The tall strip covers the store top bar; with no top bar, or while the onboarding
            // overlay is up, only a 32-unit strip stays draggable.
            double strip = _shell.Router.Route.ShowsTopBar && _onboarding is null ? 106 : 32;
            nonClient.SetRegionRects(NonClientRegionKind.Caption, [
                new RectInt32(0, 0, (int)(_shell.ActualWidth * dip), (int)(strip * dip)),
            ]);
            var controls = new List<RectInt32>();
            if (_shell.Router.Route.ShowsTopBar && _onboarding is null)
                foreach (var ctrl in _shell.BarControls)
                {
                    // Hidden or unmeasured controls get no passthrough rect, so their area stays
                    // part of the caption.
                    if (ctrl.ActualWidth <= 0 || ctrl.Visibility != Visibility.Visible) continue;
                    var bounds = ctrl.TransformToVisual(_shell).TransformBounds(new Rect(0, 0, ctrl.ActualWidth, ctrl.ActualHeight));
                    // Width and height are rounded up so a control's edge pixel is not left inside
                    // the caption region.
                    controls.Add(new RectInt32((int)(bounds.X * dip), (int)(bounds.Y * dip),
                        (int)Math.Ceiling(bounds.Width * dip), (int)Math.Ceiling(bounds.Height * dip)));
                }
            // Called even with an empty list, which replaces passthrough rects left over from an
            // earlier layout.
            nonClient.SetRegionRects(NonClientRegionKind.Passthrough, controls.ToArray());
        }
        catch (Exception e) { _log($"ui: drag regions: {e.Message}"); }
    }

    public void Update(UiState s) => _shell.Update(s);

    public void SetThumbnail(string id, string path) => _shell.SetThumbnail(id, path);

    public void ShowConfig(UiConfig config) => _shell.ShowConfig(config);

    public void ShowSettings() => _shell.Router.Go(StoreRoute.Settings(SettingsSection.General));

    public void ShowExplore() => _shell.Router.Go(StoreRoute.Explore);

    public void ShowPaywall(string reason, bool haveCode = false)
    {
        // Asks the premium page to open with code entry before navigating there.
        if (haveCode) PremiumPage.RequestCode();
        _shell.Router.Go(StoreRoute.Premium);
        // What was refused is said in the banner over the page.
        if (!string.IsNullOrEmpty(reason)) _shell.Context.Banner(reason);
    }

    public void RequestRelocalize() => Relocalize?.Invoke(this, true);

    public void ShowOnboarding() => ShowOnboarding(null);

    private void ShowOnboarding(string? step)
    {
        // The in-window overlay is used only in a screenshot run of an onboarding page; every
        // other call opens the separate onboarding window.
        if (UiDev.Shot is null || UiDev.Page?.StartsWith("onboarding", StringComparison.OrdinalIgnoreCase) != true)
        {
            DispatcherQueue.TryEnqueue(() =>
                OnboardingWindow.Open(_actions, _log, State, _shell.Context.Thumbnails, (openMain, route) =>
                {
                    if (openMain)
                    {
                        // When onboarding asks for the main window, it is shown and focused before
                        // navigating to the requested route.
                        Reveal();
                        _shell.Router.Go(route);
                    }
                    if (L.Language != _builtLanguage) Relocalize?.Invoke(this, openMain && route.IsSettings);
                }, step));
            return;
        }
        // Repeat calls while an overlay flow is active do nothing, so two flows never stack.
        if (_onboarding is not null) return;
        _onboarding = new OnboardingFlow(_shell.Context, step);
        _onboarding.Finished += openMain =>
        {
            // The field is cleared before the overlay closes so the drag-region refresh below sees
            // onboarding as over and restores the tall strip.
            var flow = _onboarding;
            _onboarding = null;
            if (flow is not null) _shell.Context.CloseOverlay(flow);
            if (openMain) _shell.Router.Go(flow?.RequestedRoute ?? StoreRoute.Home);
            if (L.Language != _builtLanguage) Relocalize?.Invoke(this, false);
            UpdateDragRegions();
        };
        _shell.Context.ShowOverlay(_onboarding);
        // The strip drops to 32 units while the overlay is shown.
        UpdateDragRegions();
    }

    public void Reveal()
    {
        AppWindow.Show();
        Activate();
        // SetForegroundWindow follows Activate to bring the window in front of other apps, and the
        // shell takes focus for keyboard input.
        SetForegroundWindow(_hwnd);
        _shell.Focus(FocusState.Programmatic);
    }

    public void CloseForGood()
    {
        // Must be set before Close so the Closing handler lets this close through.
        _forGood = true;
        Close();
    }

    /// Own windows cannot be captured by PW_RENDERFULLCONTENT, so the shot is a screen grab of the window area.
    private async Task ShootAsync(string path)
    {
        try
        {
            // Lifts the window's size limits so the client area may be larger than the screen.
            AllowOversize();
            var scale = Scale;
            (int cssWidth, int cssHeight) = UiDev.Size ?? (1280, 800);
            int width = (int)Math.Round(cssWidth * scale), height = (int)Math.Round(cssHeight * scale);
            // The size is applied again after the delay, in case layout or DPI handling changed
            // the window in between.
            SetClientSize(width, height);
            await Task.Delay(TimeSpan.FromSeconds(UiDev.ShotDelay));
            SetClientSize(width, height);
            // Topmost keeps other windows out of the screen area being captured.
            SetWindowPos(_hwnd, HwndTopmost, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
            SetCursorPos(0, 0);            // park the pointer off the patch: hover chrome
            GetClientRect(_hwnd, out var c);  // (the add-template plus) would appear as ghosting
            width = c.R - c.L;
            height = c.B - c.T;
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            // The buffer is 32-bit BGRA for the measured client size, filled one work-area-sized
            // tile at a time.
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y += area.Height)
                for (int x = 0; x < width; x += area.Width)
                {
                    var ptr = default(POINT);
                    ClientToScreen(_hwnd, ref ptr);
                    var win = AppWindow.Position;
                    // moveX/moveY are the offset from the window's outer position to its client
                    // origin; the move places client point (x, y) at the work area's top-left
                    // corner.
                    int moveX = ptr.X - win.X, moveY = ptr.Y - win.Y;
                    AppWindow.Move(new PointInt32(area.X - x - moveX, area.Y - y - moveY));
                    // Lets the window repaint at its new position before the screen is read.
                    await Task.Delay(900);
                    ptr = default;
                    ClientToScreen(_hwnd, ref ptr);
                    // Edge tiles are clipped: a 3000-px-wide client on a 1920-px work area takes
                    // 1920 px then 1080 px.
                    var grab_w = Math.Min(area.Width, width - x);
                    var grab_h = Math.Min(area.Height, height - y);
                    var grab = Grab(area.X, area.Y, grab_w, grab_h);
                    for (int gy = 0; gy < grab_h; gy++)
                        System.Buffer.BlockCopy(grab, gy * grab_w * 4, pixels, ((y + gy) * width + x) * 4, grab_w * 4);
                }
            // Every alpha byte is forced opaque, since screen-grabbed alpha is not reliable.
            for (int i = 3; i < pixels.Length; i += 4)
                pixels[i] = 255;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using (var stream = new InMemoryRandomAccessStream())
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    (uint)width, (uint)height, 96, 96, pixels);
                await encoder.FlushAsync();
                var bytes = new byte[stream.Size];
                using (var reader = new DataReader(stream.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)stream.Size);
                    reader.ReadBytes(bytes);
                }
                await File.WriteAllBytesAsync(path, bytes);
            }
            // The sidecar JSON records scale, pixel size and page, with the scale written in
            // invariant culture so the decimal point is always a dot.
            await File.WriteAllTextAsync(Path.ChangeExtension(path, ".json"),
                $"{{\"scale\": {scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}, \"width\": {width}, " +
                $"\"height\": {height}, \"page\": \"{UiDev.Page}\"}}");
            _log($"ui shot: {path} {width}x{height} scale {scale}");
        }
        catch (Exception e) { _log($"ui shot failed: {e}"); }
        // Reached on success and on failure alike, so a screenshot run always ends the process.
        Environment.Exit(0);
    }

    /// <summary>
    /// Copies a w x h screen rectangle at (x, y) into a top-down 32-bit buffer.
    /// </summary>
    private static byte[] Grab(int x, int y, int w, int h)
    {
        var dc = GetDC(0);
        var mem = CreateCompatibleDC(dc);
        var bmp = CreateCompatibleBitmap(dc, w, h);
        var old = SelectObject(mem, bmp);
        BitBlt(mem, 0, 0, w, h, dc, x, y, 0x40CC0020);
        // A negative biHeight asks for top-down rows, matching the row order the copy loop in
        // ShootAsync expects.
        var info = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var pixels = new byte[w * h * 4];
        GetDIBits(mem, bmp, 0, (uint)h, pixels, ref info, 0);
        // The old bitmap is selected back before the bitmap and DC are freed, and the screen DC is
        // released last.
        SelectObject(mem, old);
        DeleteObject(bmp);
        DeleteDC(mem);
        ReleaseDC(0, dc);
        return pixels;
    }

    /// <summary>
    /// Kept in a field so the delegate stays reachable while native code holds the subclass
    /// callback.
    /// </summary>
    private StoreWindow.SubclassProc? _oversize;

    private void AllowOversize()
    {
        _oversize = (h, msg, wp, lp, _, _) =>
        {
            // Default handling runs first, then two of the size limits it filled in are
            // overwritten with 20000 px.
            nint result = DefSubclassProc(h, msg, wp, lp);
            if (msg == WM_GETMINMAXINFO)
            {
                Marshal.WriteInt32(lp, 32, 20000);
                Marshal.WriteInt32(lp, 36, 20000);
            }
            return result;
        };
        SetWindowSubclass(_hwnd, _oversize, 1, 0);
    }

    private const int DWMWA_BORDER_COLOR = 34;
    private const uint WM_GETMINMAXINFO = 0x0024;
    private const nint HwndTopmost = -1;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;

    [DllImport("user32")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("dwmapi")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("user32")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32")] private static extern bool ClientToScreen(nint hwnd, ref POINT p);
    [DllImport("user32")] private static extern bool GetClientRect(nint hwnd, out RECT r);
    [DllImport("user32")] private static extern nint GetDC(nint h);
    [DllImport("user32")] private static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32")] private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32")] private static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32")] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32")] private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    [DllImport("gdi32")] private static extern bool DeleteObject(nint o);
    [DllImport("gdi32")] private static extern bool DeleteDC(nint dc);
    [DllImport("comctl32")] private static extern bool SetWindowSubclass(nint hwnd, StoreWindow.SubclassProc proc, nuint id, nuint data);
    [DllImport("comctl32")] private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wp, nint lp);
    [DllImport("user32")] private static extern bool SetCursorPos(int x, int y);

    private struct POINT
    {
        public int X, Y;
    }

    private struct RECT
    {
        public int L, T, R, B;
    }

    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Matches the comctl32 subclass callback signature; the id and data arguments are unused here.
    /// </summary>
    private delegate nint SubclassProc(nint hwnd, uint msg, nint wp, nint lp, nuint id, nuint data);
}
