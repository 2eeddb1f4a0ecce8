/*
 * Starts WinUI on a background STA thread the first time UiHost.Show is called, and from then on
 * sends work to that thread through its dispatcher queue. Show and Post calls made before the
 * dispatcher and first window exist are stored and replayed by Launched, which WinUiApp.OnLaunched
 * calls once XAML resources are in place. The host keeps a single current main window. Relocalize
 * replaces it with a fresh window that keeps its position, size, maximized state and content.
 * UiSatellites keeps a list of other windows.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using System.Runtime.InteropServices;
using WinRT;

namespace Cyvevio.App.UI;

/// <summary>
/// Boots WinUI 3 on a dedicated STA thread and owns the main window.
/// </summary>
internal sealed class UiHost
{
    private readonly Action<string> _log;
    private readonly IUiActions _actions;
    private Thread? _thread;
    private DispatcherQueue? _dispatcher;
    private Cyvevio.App.UI.Store.IAppWindow? _window;
    /// <summary>
    /// Used only by Launched for the first window, together with _revealOnLaunch.
    /// </summary>
    private UiState? _pendingState;
    private Cyvevio.App.UI.Store.TrayPanelWindow? _tray;
    /// <summary>
    /// Guarded by a lock because Post can be called from any thread before the UI thread has set up
    /// the window.
    /// </summary>
    private readonly List<Action<Cyvevio.App.UI.Store.IAppWindow>> _early = [];
    private readonly ManualResetEventSlim _ready = new();
    private bool _revealOnLaunch = true;

    public UiHost(IUiActions actions, Action<string> log)
    {
        _actions = actions;
        _log = log;
    }

    public void Show(UiState state, bool reveal = true)
    {
        // Only the first call starts the thread; a later call made before launch finishes goes
        // through Post and waits in _early.
        if (_thread is null)
        {
            _pendingState = state;
            _revealOnLaunch = reveal;
            _thread = new Thread(Run) { IsBackground = true, Name = "TallaRia UI" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            return;
        }
        Post(w => { w.Update(state); if (reveal) w.Reveal(); });
    }

    // Runs on the UI thread, so a throwing action must not die unnoticed on
    // the dispatcher loop.
    public void OnUi(Action action)
    {
        // An action given before the dispatcher exists is dropped, unlike Post, which queues it.
        if (_dispatcher is null) return;
        _dispatcher.TryEnqueue(() => { try { action(); } catch (Exception e) { _log($"ui: {e}"); } });
    }

    public void ToggleTray(UiState state, Windows.Graphics.RectInt32? icon)
    {
        // Starts the UI thread if needed without showing the main window.
        Show(state, reveal: false);
        Post(w =>
        {
            if (w != _window) return;
            // A second toggle while the panel is open closes it instead of opening another.
            if (_tray is { } open)
            {
                open.Close();
                return;
            }
            if (Cyvevio.App.UI.Store.TrayPanelWindow.JustClosed) return;
            var t = _tray = new Cyvevio.App.UI.Store.TrayPanelWindow(_actions, _log, w.State ?? state, OpenPage, icon);
            t.Closed += (_, _) =>
            {
                // Clears the field only if it still refers to this panel, so a newer panel is not
                // forgotten.
                if (_tray == t) _tray = null;
            };
        });
    }

    public void OpenPage(Cyvevio.App.UI.Store.StoreRoute route)
    {
        if (_window is null) return;
        _window.Reveal();
        if (_window is Cyvevio.App.UI.Store.StoreWindow sw) sw.Shell.Router.Go(route);
    }

    public void Post(Action<Cyvevio.App.UI.Store.IAppWindow> action)
    {
        // Does nothing if Show was never called.
        if (_thread is null) return;
        if (_dispatcher is null || _window is null)
        {
            lock (_early) _early.Add(action);
            return;
        }
        _dispatcher.TryEnqueue(() =>
        {
            // The window may have been relocalized since this was queued, so
            // act on the current one.
            try { if (_window is not null) action(_window); } catch (Exception e) { _log($"ui: {e}"); }
        });
    }

    public bool IsOpen => _window is not null;

    private void Run()
    {
        try
        {
            // COM wrappers must be set up before WinUI starts. Application.Start then runs the
            // message loop on this thread until the app exits.
            ComWrappersSupport.InitializeComWrappers();
            Application.Start(p =>
            {
                _dispatcher = DispatcherQueue.GetForCurrentThread();
                // Lets awaited code on the UI thread resume on the dispatcher.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(_dispatcher));
                _ = new WinUiApp(this);
            });
        }
        catch (Exception e)
        {
            _log($"ui thread failed: {e}");
        }
    }

    internal void Log(string s) => _log(s);

    internal void Launched()
    {
        try
        {
            _window = NewWindow();
            if (_pendingState is { } st) _window.Update(st);
            if (_revealOnLaunch) _window.Reveal();
            List<Action<Cyvevio.App.UI.Store.IAppWindow>> drain;
            // Copies and clears the list under the lock, then runs the actions outside it. Because
            // _window is set by now, later Post calls go straight to the dispatcher.
            lock (_early) { drain = [.. _early]; _early.Clear(); }
            // Everything queued before the first window existed.
            foreach (var a in drain) a(_window);
        }
        catch (Exception e)
        {
            _log($"ui: main window failed: {e}");
        }
    }

    private Cyvevio.App.UI.Store.IAppWindow NewWindow()
    {
        Cyvevio.App.UI.Store.IAppWindow w = new Cyvevio.App.UI.Store.StoreWindow(_actions, _log);
        // Every window, including replacements, gets the handler, so a relocalized window can
        // itself be swapped again.
        w.Relocalize += Relocalize;
        return w;
    }

    private void Relocalize(Cyvevio.App.UI.Store.IAppWindow oldWindow, bool onSettings)
    {
        try
        {
            var old = oldWindow.Window;
            var fresh = NewWindow();
            fresh.Window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                old.AppWindow.Position.X, old.AppWindow.Position.Y,
                old.AppWindow.Size.Width, old.AppWindow.Size.Height));
            if (old.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter o
                && o.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized
                && fresh.Window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
                op.Maximize();
            if (oldWindow.State is { } st) fresh.Update(st);
            if (onSettings) fresh.ShowSettings();
            // Made the main window before the old one closes, so queued Post actions run against
            // the new one.
            _window = fresh;
            if (old.AppWindow.IsVisible) fresh.Reveal();
            // If any step throws, the error is logged and _window may still be the old window.
            oldWindow.CloseForGood();
        }
        catch (Exception e)
        {
            _log($"ui: relocalize failed: {e}");
        }
    }

    public void Shutdown()
    {
        // Does nothing before the dispatcher exists.
        _dispatcher?.TryEnqueue(() => Application.Current.Exit());
    }
}

internal sealed class WinUiApp : Application, IXamlMetadataProvider
{
    private readonly UiHost _host;
    private readonly XamlControlsXamlMetaDataProvider _types = new();

    public WinUiApp(UiHost host)
    {
        _host = host;
        UnhandledException += (_, e) =>
        {
            host.Log($"UI UNHANDLED: {e.Exception}");
            // Marking the exception handled keeps the app running after it is logged.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Passes XAML type lookups to the WinUI controls metadata provider so their types resolve at
    /// runtime.
    /// </summary>
    public IXamlType GetXamlType(Type type) => _types.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _types.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _types.GetXmlnsDefinitions();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Control resources are merged before any window is created so controls find their default
        // styles.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        _host.Launched();
    }
}

/// <summary>Windows the app owns outside the main window.</summary>
internal static class UiSatellites
{
    private static readonly List<IUiSatellite> _all = [];
    public static void Add(IUiSatellite s) { if (!_all.Contains(s)) _all.Add(s); }
    public static void Remove(IUiSatellite s) => _all.Remove(s);
    public static void Each(Action<IUiSatellite> action)
    {
        // Iterates over a copy, so the action may call Add or Remove on the list.
        foreach (var s in _all.ToList()) action(s);
    }
}
