using Cyvevio.Core.Config;
using Cyvevio.Core.Power;
using Cyvevio.Platform;
using Cyvevio.Platform.Desktop;
using Cyvevio.Platform.Power;
using Cyvevio.Render;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.App;

/// <summary>The running machine: what's showing where, and whether it's drawing.</summary>
sealed class Engine : IDisposable {
    private readonly MessageWindow _messages;
    private readonly DesktopScreens _screens;
    private readonly WindowsGovernor _governor;
    private readonly Services _services;
    private Gpu _gpu;

    private readonly Dictionary<string, Placed> _assigned = [];
    private readonly Dictionary<string, Content> _contents = [];
    // The screen set each content is attached to. DesktopScreens replaces its instance when a
    // new WorkerW appears — and a content attached to the old one would draw into a desktop that
    // is no longer in front. The composition then goes on, and no GetLastError moves: every
    // call is legal, and Present answers DXGI_STATUS_OCCLUDED.
    private readonly Dictionary<string, string> _attachedTo = [];
    private int _frames;

    public event Action<string>? Log;
    public event Action<LoadedWallpaper>? Quarantined;
    public event Action<RenderDirective>? DirectiveChanged;
    public event Action? ScreensChanged;
    public event Action<Placed, Exception>? ShowFailed;

    /// <summary>Schedules simulated device losses, one every <paramref name="every"/>, to
    /// exercise the recovery path.</summary>
    public void SimulateDeviceLoss(int count, TimeSpan every) {
        for (int k = 1; k <= count; k++) {
            // Each loss is timed from now, so count 3 with every 10 s queues losses 10, 20 and 30
            // seconds out.
            _simulatedLosses.Enqueue(DateTime.UtcNow + every * k);
        }
    }

    // The past minute's device-loss times, per content. Two within it means the content — not the
    // device — is what the driver can't stand, and the next recovery can't change that.
    private readonly Dictionary<string, DateTime[]> _deviceLosses = [];
    private readonly Queue<DateTime> _simulatedLosses = [];

    /// <summary>Which wallpaper an empty screen gets, given the ids that already failed to start
    /// in this pass. Set by the window, which owns the rules file.</summary>
    public Func<string, IReadOnlySet<string>, Placed?>? ResolveScreen { get; set; }

    public Engine(Func<HWND, bool> alsoOurs, Services services) {
        _services = services;

        _messages = new MessageWindow();
        _screens = new DesktopScreens(_messages);
        _screens.Log += s => Log?.Invoke(s);
        _governor = new WindowsGovernor(_messages, _screens,
            h => _screens.IsOurs(h) || h == _messages.Handle || alsoOurs(h));
        _governor.Log += s => Log?.Invoke(s);
        _governor.Changed += d => DirectiveChanged?.Invoke(d);

        // Starts on the adapter chosen for all current monitors; the screens handler may switch it
        // once the screen list is known.
        _gpu = new Gpu(initial: false, Gpu.Choose([.. Monitors.All().Select(m => m.Device)]));

        _screens.Changed += list => {
            foreach (var screen in list) {
                Log?.Invoke($"screen {screen.Monitor.Device} {screen.Monitor.Bounds} {screen.Monitor.RefreshHz}Hz");
            }

            // A wallpaper left showing on a monitor that is no longer there must not keep its
            // name — the logic would report it shown, and the next startup would restore it.
            foreach (var gone in _assigned.Keys.Where(d => list.All(s => s.Monitor.Device != d)).ToList()) {
                _assigned.Remove(gone);
            }

            if (list.Count > 0) {
                var choice = Gpu.Choose([.. list.Select(s => s.Monitor.Device)]);
                Log?.Invoke($"gpu: {choice.Placement}; drawing on "
                    + (choice.Luid == _gpu.Luid ? _gpu.AdapterName : "another adapter")
                    + (choice.ByScreens ? " (the one driving every screen)" : ""));
                // The device is replaced only when a definite different adapter is chosen; a
                // choice without a LUID keeps the current one.
                if (choice.Luid is { } luid && luid != _gpu.Luid) {
                    ReplaceGpu(choice);
                    // ReplaceGpu clears all contents, so they are rebuilt for every wallpaper
                    // still assigned before Rebuild attaches them.
                    RestartContents();
                    Log?.Invoke("gpu: switched to " + _gpu.AdapterName);
                }
            }

            Rebuild();
            ScreensChanged?.Invoke();
        };
    }

    public string AdapterName => _gpu.AdapterName + (_gpu.VideoCapable ? "" : " (no video decode)");
    public Gpu Gpu => _gpu;
    public RenderDirective Directive => _governor.Directive;

    /// <summary>Read and written by the window: how drawing behaves on battery.</summary>
    public BatteryBehavior Battery { get => _governor.Battery; set => _governor.Battery = value; }
    public bool Frozen => _governor.Signals.Frozen;
    public MessageWindow Messages => _messages;
    public IReadOnlyList<DesktopScreens.Screen> Screens => _screens.Screens;

    /// <summary>The user's choice, held separately from the battery reason (see GovernorLogic).</summary>
    public void SetFrozen(bool frozen) => _governor.SetFrozen(frozen);

    public Placed? On(string device) => _assigned.GetValueOrDefault(device);
    public IEnumerable<Placed> OnScreen => _assigned.Values.DistinctBy(p => p.Id);

    /// <summary>Frames drawn since the last call — feeds the tray's FPS readout.</summary>
    public int TakeFrameCount() { var n = _frames; _frames = 0; return n; }

    public void Show(Placed placed, IEnumerable<string>? devices = null) {
        var target = (devices ?? _screens.Screens.Select(s => s.Monitor.Device)).ToList();

        // A content already built for this id is reused; Content.Create can throw here, unlike in
        // TryContent where it is caught.
        if (!_contents.ContainsKey(placed.Id)) {
            _contents[placed.Id] = Content.Create(_gpu, placed.Wallpaper, placed.Config,
                s => Log?.Invoke(s), _services);
        }
        foreach (var d in target) {
            // Assigning over a device drops its old wallpaper; Rebuild disposes that content if no
            // other screen still uses it.
            _assigned[d] = placed;
        }
        Log?.Invoke($"showing {placed.Id} {placed.Wallpaper.Manifest.Version} ({placed.Wallpaper.Manifest.Type}) on {(devices is null ? "all screens" : string.Join(", ", target))}");
        Rebuild();
    }

    /// <summary>Take it off every screen — removed from the library, or crashed and quarantined.</summary>
    public void Remove(string id) {
        foreach (var d in _assigned.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToList()) {
            _assigned.Remove(d);
        }
        Rebuild();
    }
    public void Refresh(string id) {
        if (_contents.TryGetValue(id, out var c)) {
            c.Refresh();
        }
    }

    /// <summary>Hands new config to a wallpaper that's already showing — no restart, no flash.</summary>
    public void ApplyConfig(string id, IReadOnlyDictionary<string, ConfigValue> values) {
        foreach (var d in _assigned.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToList()) {
            // The stored Placed gets the new config too, so a content rebuilt after a device loss
            // starts with it.
            _assigned[d] = _assigned[d] with { Config = values };
        }
        if (_contents.TryGetValue(id, out var c)) {
            c.ApplyConfig(values);
        }
    }

    /// <summary>One pass over the screens with nothing showing, and the built contents that have
    /// no screen left to draw on.</summary>
    private void Rebuild() {
        var failed = new HashSet<string>();
        foreach (var screen in _screens.Screens) {
            var device = screen.Monitor.Device;
            // Loops because a pick that fails to start is added to failed and ResolveScreen is
            // asked again with that set; the loop ends when a content is built, nothing is
            // offered, or an id that already failed comes back.
            while (!_assigned.ContainsKey(device)) {
                var pick = ResolveScreen?.Invoke(device, failed);
                // Stopping on a repeated failed id keeps a resolver that ignores the set from
                // spinning here forever.
                if (pick is null || failed.Contains(pick.Id)) {
                    break;
                }
                if (TryContent(pick, failed)) {
                    _assigned[device] = pick;
                    Log?.Invoke($"{device} → {pick.Id} {pick.Wallpaper.Manifest.Version} ({pick.Wallpaper.Manifest.Type})");
                }
            }
        }

        // Attach tells the content which WorkerW its swap chain sits behind. Whenever DesktopScreens
        // builds a new set (a screen appearing, or desktop → fullscreen → desktop), a content still
        // attached to the old set draws into a window that's no longer in front — no error, Present
        // quietly reports DXGI_STATUS_OCCLUDED, and the screen renders black.
        var byId = _contents.Keys.ToDictionary(id => id, id =>
            _screens.Screens.Where(s => _assigned.GetValueOrDefault(s.Monitor.Device)?.Id == id).ToList());
        foreach (var (id, screens) in byId) {
            if (screens.Count == 0) {
                _contents[id].Dispose();
                _contents.Remove(id);
                _attachedTo.Remove(id);
            } else if (_attachedTo.GetValueOrDefault(id) != Key(screens) && _attachedTo.ContainsKey(id)) {
                // It's about to be re-attached next loop — detach now without recording a set,
                // so it still qualifies below.
                _contents[id].Attach([]);
            }
        }
        foreach (var (id, screens) in byId) {
            if (screens.Count != 0 && _attachedTo.GetValueOrDefault(id) != Key(screens)) {
                _attachedTo[id] = Key(screens);
                _contents[id].Attach(screens);
            }
        }
    }

    private static string Key(List<DesktopScreens.Screen> screens)
        => string.Join('|', screens.Select(s => $"{s.Monitor.Device}@{Native.N(s.Window)}"));

    private bool TryContent(Placed pick, HashSet<string> failed) {
        if (_contents.ContainsKey(pick.Id)) {
            // Returning true for a built content also covers an id that already failed, since a
            // failed one is never added to _contents.
            return true; // already built, and Rebuild() is only asked to attach it elsewhere
        }
        try {
            _contents[pick.Id] = Content.Create(_gpu, pick.Wallpaper, pick.Config, s => Log?.Invoke(s), _services);
            return true;
        } catch (Exception e) {
            Log?.Invoke($"couldn't start {pick.Id}: {e.Message}");
            failed.Add(pick.Id);
            ShowFailed?.Invoke(pick, e);
            return false;
        }
    }

    /// <summary>While the window is open it owns the conversation — a wallpaper must not take
    /// over the screen being edited.</summary>
    public bool Hold { get; set; }

    /// <summary>One pass for the message loop to run when it has nothing better to do. A loop with
    /// its own clock was drawing behind every modal dialog, and its frames were spent on the same
    /// device the dialog's own compositions needed.</summary>
    public void Step() {
        _screens.Maintain();
        _governor.Tick();
        _services.Audio.Tick();
        var directive = _governor.Directive;
        if (Hold) {
            directive = directive with { Paused = true, Frozen = true };
        }

        bool drew = false;
        int wake = 250;
        // Iterates a copy, since recovery clears and refills _contents during the pass.
        foreach (var (id, content) in _contents.ToList()) {
            // No content for a screen left with nothing showing — Rebuild() disposes both together.
            var turns = _screens.Screens
                .Where(s => _assigned.GetValueOrDefault(s.Monitor.Device)?.Id == id)
                .Select(s => new ScreenTurn(s,
                    !Hold && _governor.ShouldDraw(s.Monitor.Device),
                    directive.Frozen, directive.Fps))
                .ToList();
            try {
                // A simulated loss fires at most once per pass, and only when at least one content
                // is being stepped.
                if (_simulatedLosses.Count > 0 && DateTime.UtcNow >= _simulatedLosses.Peek()) {
                    _simulatedLosses.Dequeue();
                    throw new DeviceLostException("device lost: simulated (--test-device-lost)");
                }
                LoopWatch.Beat($"drawing {id} on {turns.Count} screen(s)");
                drew |= content.Step(turns);
                // The smallest WakeMs across contents bounds the idle wait, never above 250 ms.
                wake = Math.Min(wake, content.WakeMs);
            } catch (DeviceLostException e) {
                RecoverDevice(id, e.Message);
                // Returns at once: RecoverDevice replaced every content, so the rest of the copied
                // list belongs to the disposed device.
                return;
            } catch (Exception e) when (_gpu.Lost) {
                RecoverDevice(id, $"device lost: 0x{e.HResult:X8} {e.GetType().Name}");
                return;
            }
        }
        if (drew) {
            _frames++;
        } else {
            LoopWatch.Beat("idle");
            // Nothing to draw — sleep until a message *or* the next frame is due. An unconditional
            // short sleep turned every paced or paused window into a ~1,000-wakeup/s spin.
            PInvoke.MsgWaitForMultipleObjectsEx(default, (uint)wake,
                QUEUE_STATUS_FLAGS.QS_ALLINPUT, MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS.MWMO_INPUTAVAILABLE);
        }
    }

    /// <summary>
    /// A GPU device is gone — removed, reset on its own account, or crashed. Everything bound to
    /// it must be recreated at once.
    /// </summary>
    private void RecoverDevice(string culpritId, string why) {
        Log?.Invoke($"{why} (while drawing {culpritId}); recreating the device");

        // A wallpaper that takes its device down again the moment it is rebuilt cannot work
        // under any driver. Once it has taken it down twice within a minute, it comes off the
        // desktop and the user is told; a single loss just rebuilds.
        var now = DateTime.UtcNow;
        // Only losses from the past minute are kept, plus this one: a loss at 0:00 and another at
        // 0:45 give two entries and quarantine; a second one at 1:30 finds the first gone and just
        // rebuilds.
        var losses = _deviceLosses.GetValueOrDefault(culpritId, [])
            .Where(t => now - t <= TimeSpan.FromMinutes(1)).Append(now).ToArray();
        _deviceLosses[culpritId] = losses;

        // The old device is dropped before quarantine and restart, so every content is rebuilt on
        // the fresh device, not just the culprit.
        ReplaceGpu(Gpu.Choose([.. _screens.Screens.Select(s => s.Monitor.Device)]));

        if (losses.Length >= 2) {
            // A culprit no longer placed anywhere has nothing to take off, so no Quarantined event
            // is raised for it.
            if (_assigned.Values.FirstOrDefault(p => p.Id == culpritId) is { } culprit) {
                Log?.Invoke($"quarantining {culpritId}");
                foreach (var d in _assigned.Where(kv => kv.Value.Id == culpritId).Select(kv => kv.Key).ToList()) {
                    _assigned.Remove(d);
                }
                Quarantined?.Invoke(culprit.Wallpaper);
            }
        }
        // Contents are rebuilt after the culprit is unassigned, so it is never created again on
        // the new device.
        RestartContents();
        Rebuild();
    }

    /// <summary>Dispose everything on the old device and bind the same content to a new one.</summary>
    private void ReplaceGpu(AdapterChoice choice) {
        // Contents go before the device they were created on.
        foreach (var c in _contents.Values) {
            c.Dispose();
        }
        _contents.Clear();
        // Clearing the attached sets makes Rebuild attach every rebuilt content anew.
        _attachedTo.Clear();
        _gpu.Dispose();
        _gpu = new Gpu(initial: false, choice);
    }

    // From scratch on a fresh device: every wallpaper still placed gets its content rebuilt, and
    // one that fails to start comes off its screens.
    private void RestartContents() {
        var failed = new HashSet<string>();
        foreach (var p in _assigned.Values.DistinctBy(p => p.Id).ToList()) {
            if (!TryContent(p, failed)) {
                // A wallpaper that can't start on the new device leaves all its screens empty, so
                // Rebuild can ask ResolveScreen for replacements.
                foreach (var d in _assigned.Where(kv => kv.Value.Id == p.Id).Select(kv => kv.Key).ToList()) {
                    _assigned.Remove(d);
                }
            }
        }
    }

    /// <summary>One line for the tray — why it isn't drawing, or that it is.</summary>
    public string StatusText() {
        var s = _governor.Signals;
        // A pause reason wins over throttling; only a running engine reports why it is slowed.
        if (GovernorLogic.Pause(s, Battery) is { } pause) {
            return L.S(pause switch {
                PauseReason.Frozen => "status.paused.frozen",
                PauseReason.Covered => "status.paused.covered",
                PauseReason.Fullscreen => "status.paused.fullscreen",
                PauseReason.Asleep => "status.paused.asleep",
                PauseReason.Locked => "status.paused.locked",
                PauseReason.Hot => "status.paused.hot",
                _ => "status.paused.battery",
            });
        }
        var why = GovernorLogic.Throttles(s, Battery);
        return why.Count == 0 ? L.S("status.running")
            : L.F("status.throttled", string.Join(", ", why.Select(t => L.S(t switch {
                ThrottleReason.Battery => "status.throttled.battery",
                ThrottleReason.LowPower => "win.status.throttled.lowPower",
                _ => "status.throttled.warm",
            }))));
    }

    public void Dispose() {
        // Contents are disposed before the device and the message window they depend on.
        foreach (var c in _contents.Values) {
            c.Dispose();
        }
        _governor.Dispose();
        _screens.Dispose();
        _gpu.Dispose();
        _messages.Dispose();
    }
}
