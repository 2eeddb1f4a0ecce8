using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Cyvevio.Core.Power;

namespace Cyvevio.Platform.Desktop;

/// <summary>
/// Where the wallpaper windows live: beneath the shell's desktop icon view, either
/// inside Progman beside SHELLDLL_DefView or inside the WorkerW behind it.
/// </summary>
public sealed class DesktopHost
{
    /// <summary>
    /// Which desktop arrangement was found.
    /// </summary>
    public enum Layout
    {
        /// <summary>
        /// Progman holds both DefView and the WorkerW; the wallpaper is a Progman child
        /// stacked below DefView.
        /// </summary>
        Raised,

        /// <summary>
        /// DefView lives in a top-level window; the wallpaper goes into the WorkerW
        /// that follows it.
        /// </summary>
        Legacy
    }

    /// <summary>
    /// Result of <see cref="Check"/>.
    /// </summary>
    public enum Health
    {
        Ok,
        Buried,
        Lost
    }

    public required HWND Progman { get; init; }
    public required HWND Parent { get; init; }
    public required HWND DefView { get; init; }
    public required Layout Kind { get; init; }

    public static unsafe DesktopHost? Locate()
    {
        HWND progman = PInvoke.FindWindow("Progman", null);

        if (progman.IsNull)
        {
            return null;
        }

        // Ask Progman to build the WorkerW instead of searching for one that may not
        // exist yet.
        PInvoke.SendMessageTimeout(progman, 0x052C, (WPARAM)0xD, 1, SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_NORMAL, 1000, null);
        PInvoke.SendMessageTimeout(progman, 0x052C, (WPARAM)0, 0, SEND_MESSAGE_TIMEOUT_FLAGS.SMTO_NORMAL, 1000, null);

        // Progman holding both a WorkerW and DefView: the wallpaper goes into Progman
        // itself, beside DefView.
        HWND fresh = PInvoke.FindWindowEx(progman, HWND.Null, "WorkerW", null);
        HWND freshDefView = PInvoke.FindWindowEx(progman, HWND.Null, "SHELLDLL_DefView", null);

        // Both children must be present; a WorkerW alone inside Progman falls through to the
        // search below.
        if (!fresh.IsNull && !freshDefView.IsNull)
        {
            return new DesktopHost { Progman = progman, Parent = progman, DefView = freshDefView, Kind = Layout.Raised };
        }

        // Otherwise DefView sits in a top-level window, and the wallpaper goes into the
        // WorkerW that follows it.
        HWND owner = HWND.Null;
        HWND defView = HWND.Null;

        PInvoke.EnumWindows((top, _) =>
        {
            HWND held = PInvoke.FindWindowEx(top, HWND.Null, "SHELLDLL_DefView", null);

            if (held.IsNull)
            {
                return true;
            }

            owner = top;
            defView = held;

            // Returning false stops the enumeration at the first window that holds DefView.
            return false;
        }, default);

        if (owner.IsNull)
        {
            return null;
        }

        // The search starts after owner, so this finds the next top-level WorkerW in z-order, not
        // just any WorkerW.
        HWND worker = PInvoke.FindWindowEx(HWND.Null, owner, "WorkerW", null);

        return worker.IsNull ? null : new DesktopHost
        {
            Progman = progman,
            Parent = worker,
            DefView = defView,
            Kind = Layout.Legacy
        };
    }

    /// <summary>
    /// Makes one of our windows a child of <see cref="Parent"/> covering
    /// <paramref name="screen"/>: child styles first, then SetParent, then placement
    /// in the parent's client coordinates.
    /// </summary>
    public void Attach(HWND child, Rect screen)
    {
        // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        Native.SetWindowLongPtr(child, -16, unchecked((nint)0x56000000));

        // clear WS_EX_TOOLWINDOW
        long ex = Native.GetWindowLongPtr(child, -20) & ~(long)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW;
        Native.SetWindowLongPtr(child, -20, (nint)ex);
        PInvoke.SetParent(child, Parent);

        // The screen rectangle is in virtual-screen coordinates; subtracting the parent's origin
        // gives client positions. For a parent at (-1920, 0), a screen at (0, 0) lands at (1920,
        // 0).
        PInvoke.GetWindowRect(Parent, out var origin);

        // Inside Progman the wallpaper must stay below DefView so the icons remain
        // on top.
        HWND after = Kind == Layout.Raised ? DefView : HWND.Null;

        PInvoke.SetWindowPos(child, after,
            (int)screen.X - origin.left, (int)screen.Y - origin.top,
            (int)screen.Width, (int)screen.Height,
            SET_WINDOW_POS_FLAGS.SWP_DRAWFRAME | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// Whether the host and our windows are still where <see cref="Attach"/> put them.
    /// </summary>
    public Health Check(IReadOnlyList<HWND> windows)
    {
        if (!PInvoke.IsWindow(Parent) || !PInvoke.IsWindow(DefView))
        {
            // A missing host window or a child that was detached or hidden needs a fresh Locate
            // and Attach, not just a restack.
            return Health.Lost;
        }

        foreach (HWND hwnd in windows)
        {
            if (PInvoke.GetParent(hwnd) != Parent || !PInvoke.IsWindowVisible(hwnd))
            {
                return Health.Lost;
            }
        }

        // Only the Raised layout keeps siblings beside DefView, so the z-order test below applies
        // to it alone.
        if (Kind != Layout.Raised)
        {
            return Health.Ok;
        }

        if (PInvoke.GetParent(DefView) != Progman)
        {
            return Health.Lost;
        }

        // Below DefView, ours must come before any visible WorkerW.
        int ourWindows = 0;

        // The walk starts just below DefView and stops once all our windows are seen.
        for (HWND walk = PInvoke.FindWindowEx(Progman, DefView, (string?)null, null); !walk.IsNull && ourWindows < windows.Count;
            walk = PInvoke.FindWindowEx(Progman, walk, (string?)null, null))
        {
            if (windows.Contains(walk))
            {
                ourWindows++;
            }
            else if (PInvoke.IsWindowVisible(walk) && Native.ClassName(walk) == "WorkerW")
            {
                // A visible WorkerW above one of ours hides the wallpaper although parent and
                // visibility are correct.
                return Health.Buried;
            }
        }

        // If a window is missing from the walk, it sits above DefView or the chain ended early.
        if (ourWindows != windows.Count)
        {
            return Health.Buried;
        }

        return Health.Ok;
    }

    /// <summary>
    /// Stack ours, in order, immediately beneath DefView.
    /// </summary>
    public void Restack(IReadOnlyList<HWND> windows)
    {
        HWND below = DefView;

        foreach (HWND window in windows)
        {
            PInvoke.SetWindowPos(window, below, 0, 0, 0, 0,
                SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
            // Each window goes just below the last one placed, so the list order becomes the
            // z-order under DefView.
            below = window;
        }
    }

    /// <summary>
    /// Ask the shell to repaint the system wallpaper by setting the path it already has.
    /// </summary>
    public static unsafe void RefreshSystemWallpaper()
    {
        var path = stackalloc char[260]; // MAX_PATH

        // 260 is MAX_PATH in characters.
        if (!PInvoke.SystemParametersInfo(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETDESKWALLPAPER, 260, path, 0))
        {
            return;
        }

        // Writing back the same path makes the shell repaint the wallpaper without changing it.
        PInvoke.SystemParametersInfo(SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETDESKWALLPAPER, 0, path, 0);
    }
}
