/*
 * Wraps a license client and a catalog client that share one HTTP client, and turns their state
 * into a premium flag, one user-facing message, a busy flag and log-sending results for the
 * Windows UI. Every background job goes through Run, which logs any exception, so fire-and-forget
 * tasks never lose a failure. Each job raises Changed when it ends, and the UI then re-reads the
 * properties. Busy stops activation, deactivation, purchase and coupon quoting from overlapping. A
 * purchase opens the browser and then polls for payment, Start resumes polling for a checkout that
 * is still pending, and Tick does network work at most once an hour.
 */
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Licensing;
using Cyvevio.Core.Package;
using Cyvevio.Platform.Security;

namespace Cyvevio.App;

/// <summary>
/// The Windows premium surface: which wallpapers are paid, whether this install is, and the
/// buy-once checkout.
/// </summary>
internal sealed class Premium : IDisposable
{
    /// <summary>
    /// Used only when neither the environment variable nor the saved settings give a backend
    /// address.
    /// </summary>
    public const string DefaultBackendUrl = "https://license.example";

    private readonly Settings _settings;
    private readonly Action<string> _log;
    private readonly HttpClient _http;
    /// <summary>
    /// Null when no device key could be loaded; the constructor still goes on and passes it to the
    /// license client as is.
    /// </summary>
    private readonly DeviceKeyStore? _key;
    /// When set, the whole app is free.
    private const bool AlphaOpen = false;
    /// Forces premium off without hiding the paywall surface, to see the app as a free install.
    private static readonly bool ForceFree = Environment.GetEnvironmentVariable("CYVEVIO_FORCE_FREE") == "1";
    /// Built-ins that stay free.
    public static readonly HashSet<string> FreeBuiltIns = ["builtin.elec-pcb", "builtin.elec-oscilloscope", "web-stars", "b4e7c2f1-9d83-4a6e-8c12-7f2a91b3e0d4", "com.livewallpaper.audio.pulse", "com.livewallpaper.audio.origami-tunnel"];

    /// <summary>
    /// Always false here because AlphaOpen is a constant; when true it also stops the hourly usage
    /// ping in Tick.
    /// </summary>
    public static bool Open => AlphaOpen;

    /// <summary>Premium, or the open period that gives the whole app away.</summary>
    public bool IsPremium => !ForceFree && (Open || _premium);

    /// <summary>
    /// These read the license client's current state on each access, and Claims calls into it on
    /// every read.
    /// </summary>
    public string DeviceId => License.DeviceId;
    public LicenseToken.Payload Claims => License.Claims();
    public string? KeyKind => _key?.Kind;
    public Checkout? PendingCheckout => License.PendingCheckout;
    /// <summary>
    /// Chooses the default payment rail from the current UI language.
    /// </summary>
    public Rail DefaultRail => Rails.Default(L.Language);

    public LicenseClient License { get; }
    public CatalogClient Catalog { get; }

    /// <summary>
    /// Cached copy of License.IsPremium, written only by the constructor and Recompute, so
    /// IsPremium never waits on the license client.
    /// </summary>
    private bool _premium;
    /// <summary>
    /// The first hourly tick falls due five seconds after construction and then every hour after
    /// that.
    /// </summary>
    private DateTime _nextHourly = DateTime.UtcNow + TimeSpan.FromSeconds(5);
    /// <summary>
    /// The running checkout poll's token source, replaced by StartPolling and cancelled by
    /// AbandonCheckout and Dispose.
    /// </summary>
    private CancellationTokenSource? _poll;

    /// <summary>
    /// Carries no detail; handlers re-read whatever properties they show.
    /// </summary>
    public event Action? Changed;

    public Premium(Settings settings, Action<string> log)
    {
        _settings = settings;
        _log = log;
        // One client serves both licensing and catalog traffic, and each request is cut off after
        // 30 seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "TallaRia-Windows/" + typeof(Premium).Assembly.GetName().Version?.ToString(3));
        _key = DeviceKeyStore.Load(Settings.Folder, log);
        // For both addresses the environment variable wins, then the saved settings, then the
        // built-in default.
        var backend = Environment.GetEnvironmentVariable("CYVEVIO_BACKEND_URL") ?? settings.BackendUrl ?? DefaultBackendUrl;
        var catalog = Environment.GetEnvironmentVariable("CYVEVIO_CATALOG_URL") ?? settings.CatalogUrl ?? "https://workshop.example";
        License = new LicenseClient(_http, backend, MachineIdentity.DeviceId, _key, new LicenseStore(Settings.Folder, log));
        Catalog = new CatalogClient(_http, catalog);
        log($"license: device {MachineIdentity.DeviceId} ({MachineIdentity.Source}), key {_key?.Kind ?? "none"}, backend {backend}");
        // Seeds the cache from the license client's current state, so IsPremium has a value before
        // Start reaches the network.
        _premium = License.IsPremium;
    }

    /// <summary>
    /// A bundled wallpaper is paid unless it is on the free list, and anything not bundled is free.
    /// </summary>
    public static bool IsPremiumWallpaper(WallpaperEntry e, IReadOnlySet<string> bundledIds) =>
        bundledIds.Contains(e.Id) && !FreeBuiltIns.Contains(e.Id);

    /// <summary>
    /// Logs only transitions, but raises Changed on every call, so the other state that callers set
    /// still reaches the UI.
    /// </summary>
    private void Recompute()
    {
        var now = License.IsPremium;
        if (now != _premium) _log("license: premium " + (now ? "on" : "off"));
        _premium = now;
        Changed?.Invoke();
    }

    public string? Message { get; private set; }
    public bool Busy { get; private set; }

    /// The coupon the dialog quoted; cleared when it stops applying.
    public CouponQuote? Coupon { get; private set; }

    /// <summary>
    /// Only two checkout languages are sent: any language code starting with pt maps to pt, and all
    /// others, such as de, map to en.
    /// </summary>
    private static string Lang => L.Language.StartsWith("pt", StringComparison.Ordinal) ? "pt" : "en";

    /// <summary>
    /// The single message slot; null clears it, and every change notifies.
    /// </summary>
    private void Say(string? message)
    {
        Message = message;
        Changed?.Invoke();
    }

    public void ClearMessage()
    {
        // Skips the notification when there is nothing to clear.
        if (Message is not null) Say(null);
    }

    /// Goes online right away rather than on the first hourly tick.
    public void Start()
    {
        _ = Run(async () =>
        {
            // If the refresh throws, Run logs the error, Recompute is skipped and the cached flag
            // keeps its old value.
            await License.RefreshIfNeededAsync();
            Recompute();
        });
        // Resumes polling for a checkout the license client still reports as pending, so a payment
        // made in the meantime can still activate.
        if (License.PendingCheckout is not null) StartPolling();
    }

    /// Refresh when online and due, and ping the usage counter once an hour. Cheap no-op otherwise.
    public void Tick()
    {
        // This early return keeps the method cheap, so callers can call it as often as they like.
        if (DateTime.UtcNow < _nextHourly) return;
        // The next slot is set before the work starts, so a slow or failing refresh waits a full
        // hour before the next try, and ticks never pile up.
        _nextHourly = DateTime.UtcNow + TimeSpan.FromHours(1);
        _ = Run(async () =>
        {
            await License.RefreshIfNeededAsync();
            Recompute();
            // A usage ping needs both the user's opt-in and the open period being off.
            if (_settings.ShareUsageCount && !Open)
            {
                // Falls back to 0.0.0 when the assembly has no version.
                var version = typeof(Premium).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                if (await License.PingIfDueAsync(version, Environment.OSVersion.Version.ToString()))
                    _log("usage ping sent");
            }
        });
    }

    /// <summary>
    /// LogsSending blocks overlapping sends; LogsRef and LogsError hold the outcome of the most
    /// recent send.
    /// </summary>
    public bool LogsSending { get; private set; }
    public string? LogsRef { get; private set; }
    public string? LogsError { get; private set; }

    /// <summary>Sends the log files to support.</summary>
    public void SendLogs(string version)
    {
        if (LogsSending) return;
        LogsSending = true;
        // Clears the previous outcome, so no stale reference shows while the new send runs.
        LogsRef = LogsError = null;
        Changed?.Invoke();
        _log("logs: sending to support");
        _ = Run(async () =>
        {
            try
            {
                // Off the dispatcher: a noisy day is megabytes.
                var files = await Task.Run(() => LogUpload.Collect(Settings.Folder, Environment.UserName));
                var result = await License.SendLogsAsync(files, version, Environment.OSVersion.Version.ToString());
                _log(result.Reference is { } r ? "logs: sent, ref " + r : $"logs: not sent, {result.Error} {result.Status}");
                LogsRef = result.Reference;
                // Each known error kind has its own text, and any other kind shows the generic
                // failure with the HTTP status.
                LogsError = result.Error switch
                {
                    null => null,
                    LogSendError.NoLogs => L.S("win.settings.logs.none"),
                    LogSendError.Offline => L.S("win.settings.logs.offline"),
                    LogSendError.TooMany => L.S("win.settings.logs.tooMany"),
                    _ => L.F("win.settings.logs.failed", result.Status.ToString()),
                };
            }
            catch (IOException e)
            {
                // A failure to read the files is shown to the user like having no logs; other
                // exceptions go on to Run, and finally still clears the flag.
                _log("logs: read failed, " + e.Message);
                LogsError = L.S("win.settings.logs.none");
            }
            finally
            {
                // In finally, so the sending state clears whatever happens.
                LogsSending = false;
                Changed?.Invoke();
            }
        });
    }

    // ------------------------------------------------------------------ actions

    public void Activate(string code)
    {
        // Blank codes, and calls made while other work runs, are ignored without a message.
        if (string.IsNullOrWhiteSpace(code) || Busy) return;
        Busy = true;
        // Clears any earlier message first, so an old error doesn't sit beside the busy state.
        Say(null);
        _ = Run(async () =>
        {
            try
            {
                await License.ActivateAsync(code);
                Recompute();
                Say(L.S("win.premium.activated"));
            }
            catch (ActivationException e)
            {
                // Only ActivationException becomes user-facing text; other failures are only
                // logged by Run, and Busy is still reset.
                _log($"activate: {e.Kind} {e.Status}");
                Say(ActivationText(e));
            }
            finally
            {
                Busy = false;
                Changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// Has no catch, so a throwing DeactivateAsync only shows up in Run's log. A false result means
    /// the backend wasn't reached, yet the user sees the same deactivated message.
    /// </summary>
    public void Deactivate()
    {
        if (Busy) return;
        Busy = true;
        _ = Run(async () =>
        {
            try
            {
                var released = await License.DeactivateAsync();
                _log("deactivate: " + (released ? "ok" : "backend unreachable, cleared locally"));
                Recompute();
                Say(L.S("win.premium.deactivated"));
            }
            finally
            {
                Busy = false;
                Changed?.Invoke();
            }
        });
    }

    /// <summary>
    /// Not guarded by Busy. With a pending checkout the backend reports as paid, it activates with
    /// the order code; otherwise it just fetches the license again.
    /// </summary>
    public void CheckNow()
    {
        _ = Run(async () =>
        {
            if (License.PendingCheckout is { } c && await License.CheckoutStatusAsync(c.OrderCode) == CheckoutStatus.Paid)
            {
                try
                {
                    await License.ActivateAsync(c.OrderCode);
                    // Reached only after activation succeeds; a failed activation keeps the
                    // checkout pending for another try.
                    License.AbandonCheckout();
                }
                catch (ActivationException) { }
            }
            else
            {
                await License.FetchAsync();
            }
            Recompute();
            // Reports only absence, so a user who is already premium gets no message here.
            if (!IsPremium) Say(L.S("win.premium.noLicense"));
        });
    }

    public void Purchase(Rail rail, string email)
    {
        if (Busy) return;
        // The email is checked before any network call; an invalid address only sets the message
        // and never sets Busy.
        if (!LicenseClient.IsPlausibleEmail(email))
        {
            Say(L.S("win.paywall.email.invalid"));
            return;
        }
        Busy = true;
        Say(null);
        _ = Run(async () =>
        {
            try
            {
                // Sends the quoted coupon code, if there is one, along with the rail and language.
                var c = await License.StartCheckoutAsync(rail, email, Lang, Coupon?.Code);
                _log($"checkout: {c.OrderCode} on {rail}");
                OpenBrowser(c.Url);
                // Polling starts right after the browser opens and replaces any earlier poll.
                StartPolling();
            }
            catch (ActivationException e)
            {
                _log($"checkout: {e.Kind} {e.Status}");
                // A coupon error drops the quote so the next attempt goes without it, and the
                // backend's own detail text is shown when it gave one.
                if (e.Kind == ActivationError.Coupon) Coupon = null;
                Say(e.Kind == ActivationError.Coupon
                    ? e.Detail ?? L.S("win.paywall.coupon.offline")
                    : L.S("win.paywall.checkoutFailed"));
            }
            finally
            {
                Busy = false;
                Changed?.Invoke();
            }
        });
    }

    /// Asks about one code and prices it; `Purchase` sends it to the backend, which
    /// discounts whatever gateway it hands the buyer on to.
    public void ApplyCoupon(string code, string email)
    {
        if (string.IsNullOrWhiteSpace(code) || Busy) return;
        Busy = true;
        Say(null);
        _ = Run(async () =>
        {
            try
            {
                // Codes are normalized first, so " spring10 " is sent as SPRING10. A failed quote
                // leaves the previous Coupon in place.
                Coupon = await License.QuoteCouponAsync(code.Trim().ToUpperInvariant(), email, Lang);
                _log($"coupon: {Coupon.Code} {Coupon.Discount}%");
            }
            catch (ActivationException e)
            {
                _log($"coupon: {e.Kind} {e.Status}");
                Say(e.Detail ?? L.S("win.paywall.coupon.offline"));
            }
            finally
            {
                Busy = false;
                Changed?.Invoke();
            }
        });
    }

    public void RemoveCoupon()
    {
        // Not guarded by Busy; clearing the message through Say also raises Changed.
        Coupon = null;
        Say(null);
    }

    public void ReopenCheckout()
    {
        // Reopens the stored payment page, and does nothing when no checkout is pending.
        if (License.PendingCheckout is { } c) OpenBrowser(c.Url);
    }

    public void AbandonCheckout()
    {
        // Stops the poll first, then has the license client forget the order.
        _poll?.Cancel();
        License.AbandonCheckout();
        Changed?.Invoke();
    }

    /// <summary>Polls the backend for the pending order and activates once it is paid.</summary>
    private void StartPolling()
    {
        // Only one poll runs at a time. The lambda uses the local cts rather than the field, so it
        // keeps its own token after a later call replaces _poll.
        _poll?.Cancel();
        var cts = _poll = new CancellationTokenSource();
        // Notifies right away so the UI can show the pending checkout.
        Changed?.Invoke();
        _ = Run(async () =>
        {
            var activated = await License.PollCheckoutAsync(null, cts.Token);
            Recompute();
            // On activation it shows the same success text as Activate.
            if (activated) Say(L.S("win.premium.activated"));
        });
    }

    /// <summary>
    /// Kinds without their own text show a generic message with the HTTP status.
    /// </summary>
    private string ActivationText(ActivationException e) => e.Kind switch
    {
        ActivationError.OrderNotFound => L.S("win.activation.notFound"),
        ActivationError.OrderInactive => L.S("win.activation.inactive"),
        ActivationError.CapReached => L.S("win.activation.capReached"),
        ActivationError.BackendUnavailable => L.S("win.activation.offline"),
        ActivationError.Unusable => L.S("win.activation.unusable"),
        _ => L.F("win.activation.http", e.Status),
    };

    private static void OpenBrowser(string url)
    {
        // Only absolute https addresses are opened through the shell, and anything else is dropped
        // without notice.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Every background job passes through here, so its exception is logged in full instead of
    /// being lost on a discarded task.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { _log($"premium: {e}"); }
    }

    /// <summary>
    /// Stops the poll, then releases the device key and the shared HTTP client; the license and
    /// catalog clients use that client, so neither should be used after this.
    /// </summary>
    public void Dispose()
    {
        _poll?.Cancel();
        _key?.Dispose();
        _http.Dispose();
    }
}
