using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform;

/// <summary>
/// Raises events for Explorer restarts, display changes, session lock changes and power
/// setting changes. One hidden top-level window owns every subscription.
/// </summary>
public sealed partial class MessageWindow : IDisposable
{
    private const uint WTS_SESSION_LOCK = 7;
    private const uint WTS_SESSION_UNLOCK = 8;
    private const uint NOTIFY_FOR_THIS_SESSION = 0;
    private const uint PBT_POWERSETTINGCHANGE = 0x8013;

    /// <summary>Raised after Explorer has created a new taskbar.</summary>
    public event Action? ExplorerRestarted;

    /// <summary>Raised after the display configuration changes.</summary>
    public event Action? DisplaysChanged;

    /// <summary>Raised when the session lock state changes.</summary>
    public event Action<bool>? SessionLockChanged;

    /// <summary>Raised when a registered power setting changes.</summary>
    public event Action<Guid, uint>? PowerSettingChanged;

    private readonly HWND _hwnd;
    private readonly uint _taskbarCreated;
    private readonly List<SafeHandle> _powerRegistrations = [];

    public MessageWindow()
    {
        // The taskbar announces restarts with a registered message whose value is only known at
        // run time.
        _taskbarCreated = PInvoke.RegisterWindowMessage("TaskbarCreated");

        // A top-level window is used because a message-only window does not receive broadcasts
        // such as the taskbar restart.
        _hwnd = WindowClass.Get("CyvevioEngine.Messages")
            .Create(
                WINDOW_EX_STYLE.WS_EX_TOOLWINDOW,
                WINDOW_STYLE.WS_POPUP,
                0, 0, 0, 0,
                "CyvevioEngine messages",
                OnMessage);

        PInvoke.WTSRegisterSessionNotification(_hwnd, NOTIFY_FOR_THIS_SESSION);

        foreach (var guid in new[] { PowerGuids.ConsoleDisplayState, PowerGuids.AcDcPowerSource,
                                     PowerGuids.EnergySaverStatus, PowerGuids.PowerSavingStatus })
        {
            // Each registration handle is kept so it can be unregistered on dispose.
            _powerRegistrations.Add(PInvoke.RegisterPowerSettingNotification(
                new SafeWindowHandle(_hwnd),
                in guid,
                REGISTER_NOTIFICATION_FLAGS.DEVICE_NOTIFY_WINDOW_HANDLE));
        }
    }

    /// <summary>The host window's handle.</summary>
    public HWND Handle => _hwnd;

    public void Dispose()
    {
        // Notifications are unregistered before the window is destroyed, so none target a window
        // that no longer exists.
        foreach (var registration in _powerRegistrations)
            registration.Dispose();

        PInvoke.WTSUnRegisterSessionNotification(_hwnd);
        PInvoke.DestroyWindow(_hwnd);
    }

    /// <summary>
    /// Wraps the window handle, without owning it, for APIs that take a <see cref="SafeHandle"/>.
    /// </summary>
    private sealed class SafeWindowHandle : SafeHandle
    {
        /// <summary>
        /// Ownership is false, so releasing this wrapper never destroys the window.
        /// </summary>
        public SafeWindowHandle(HWND h) : base(IntPtr.Zero, false) => SetHandle(Native.N(h));

        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => true;
    }
}
