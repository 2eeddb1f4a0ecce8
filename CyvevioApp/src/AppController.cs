using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Config;
using Cyvevio.Core.Package;
using Cyvevio.Core.Power;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;
using Cyvevio.Platform.Desktop;
using Cyvevio.Platform.Security;
using Cyvevio.Platform.Shell;
using Cyvevio.Render;
using Cyvevio.App.UI;

namespace Cyvevio.App;

/// <summary>
/// Everything the tray menu and the settings window do, in one place, so the two stay in step.
/// </summary>
internal sealed class AppController
{
    /// <summary>
    /// What the settings window shows from the catalog: the items, whether a fetch runs, the
    /// record being installed and the banner of the last action.
    /// </summary>
    public sealed record CatalogView(
        IReadOnlyList<CatalogItem> Items,
        bool Loading,
        string? Error,
        string? Installing,
        string? Message,
        int Tone = 0);

    public const int MaxStars = 5;
    public const string FeedbackUrl = "https://feedback.example/studio/wallpapers";

    private CatalogView _catalog = new([], false, null, null, null);
    private DateTimeOffset? _catalogFetchedAt;
    private Task? _catalogUpdates;

    private DateTime _nextCatalogUpdate = DateTime.UtcNow + TimeSpan.FromSeconds(90);

    /// <summary>The catalog's current free-pick rotation, if any.</summary>
    private Core.Catalog.CatalogRotation? _freePicks;
    private bool _freePicksActive;
    private HashSet<string> _freePickEntries = [];
    private DateTime _nextFreePicks = DateTime.UtcNow + TimeSpan.FromSeconds(5);

    /// <summary>What the settings window shows from the catalog.</summary>
    public CatalogView Catalog => _catalog;

    /// <summary>Whether a catalog list has come in (fetched or from the snapshot) or a catalog
    /// fetch has ended without one, so the pages stop showing placeholders.</summary>
    public bool CatalogLoaded { get; private set; }

    /// <summary>Where the last fetched catalog is kept between sessions.</summary>
    private static string SnapshotPath =>
        Path.Combine(Settings.Folder, "Cache", "catalog.json");

    /// <summary>
    /// First paint reads the snapshot instead of opening on a blank catalog.
    /// </summary>
    private void InitCatalog()
    {
        var snapshot = CatalogSnapshot.Read(SnapshotPath);
        if (snapshot is null) { return; }
        _catalogFetchedAt = snapshot.At;
        CatalogLoaded = true;
        _catalog = _catalog with { Items = snapshot.Items };
    }

    /// <summary>Replaces the catalog view and tells the settings window.</summary>
    private void SetCatalog(CatalogView v)
    {
        _catalog = v;
        Changed?.Invoke();
    }

    /// <summary>When this catalog entry is free (free pick this UTC week) to use, or null.</summary>
    public DateTimeOffset? FreeUntil(CatalogItem item)
        => Core.Catalog.FreePicks.IsFree(_freePicks, item.Id, BuiltInFor(item) is { } wp && Premium.IsPremiumWallpaper(
            wp, _library.BundledIds), DateTimeOffset.UtcNow) ? _freePicks!.EndsAt : null;

    /// <summary>
    /// Fetches the free-pick rotation every 30 minutes and re-evaluates which installed
    /// wallpapers it frees on every tick.
    /// </summary>
    private void FreePicksTick(DateTime now)
    {
        if (now >= _nextFreePicks)
        {
            _nextFreePicks = now + TimeSpan.FromMinutes(30);
            RunCatalog(async () =>
            {
                CatalogRotation? rotation;
                try { rotation = await _premium.Catalog.FetchRotationAsync(); }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                    or FormatException or KeyNotFoundException or InvalidOperationException)
                {
                    _log($"free picks: {e.Message}");
                    return;
                }
                var records = _catalog.Items.ToList();
                // Only an active rotation needs records to match against; with an empty listing,
                // the first Popular page is fetched here so the free picks are not evaluated
                // against nothing.
                if (rotation?.IsActive(DateTimeOffset.UtcNow) == true && records.Count == 0)
                {
                    // The rotation names catalog records; with no listing loaded yet, the first
                    // page stands in.
                    try { records = await _premium.Catalog.FetchAsync("", CatalogSort.Popular); }
                    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }
                }
                _freePicks = rotation;
                // force re-evaluates even when the active flag did not change, because a new
                // rotation can name different records while staying active.
                UpdateFreePicks(records, force: true);
            });
        }
        // This runs on every tick but returns early unless the rotation turned on or off, so a
        // week's end relocks without waiting for the 30-minute fetch.
        UpdateFreePicks(_catalog.Items);
    }

    private void UpdateFreePicks(IReadOnlyList<CatalogItem> records, bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        var active = _freePicks?.IsActive(now) == true;
        // Without force, only a change in the active state is acted on; the entry set is
        // recomputed then and not on each tick.
        if (!force && active == _freePicksActive)
        {
            return;
        }
        var entries = active
            ? Core.Catalog.FreePicks.Entries(_freePicks,
                now,
                records, _settings.CatalogSources, InstalledChecksums(),
                id => _library.BundledIds.Contains(id)
                    && _library.Find(id) is { } e2
                    && Premium.IsPremiumWallpaper(e2, _library.BundledIds))
            : [];
        // Compared before the fields are overwritten below; either a flip of the active state or a
        // different set of freed ids counts as a change.
        var lockChanged = active != _freePicksActive || !entries.SetEquals(_freePickEntries);
        if (active != _freePicksActive)
        {
            _log(active ? $"free picks: {_freePicks!.RecordIds.Count} until {_freePicks.EndsAt:u}"
                        : "free picks: none now");
        }
        _freePicksActive = active;
        _freePickEntries = entries;
        if (!lockChanged)
        {
            return;
        }
        // A wallpaper that is no longer free leaves the screens of a free user.
        if (!_premium.IsPremium) { Relock(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// The checksum each installed package's manifest records, by wallpaper id.
    /// </summary>
    private Dictionary<string, string> InstalledChecksums()
    {
        var result = new Dictionary<string, string>();
        foreach (var e in _library.All.Where(e => !e.BuiltIn && e.IsFolder))
        {
            try
            {
                var manifest = Manifest.Parse(File.ReadAllBytes(
                    Path.Combine(e.Source, "manifest.json")));
                // A manifest with no checksum maps to an empty string so the id still appears as
                // installed; packages whose manifest cannot be read are left out of the map.
                result[e.Id] = manifest.Checksum ?? "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PackageException) { }
        }
        return result;
    }

    /// <summary>Asks the catalog again. Does nothing while a fetch is already in flight.</summary>
    public void RefreshCatalog()
    {
        RefreshCatalog(force: false);
    }

    /// <summary>
    /// Asks the catalog again; <paramref name="force"/> is the Refresh button's ask, logged
    /// as such.
    /// </summary>
    public void RefreshCatalog(bool force)
    {
        // Loading stays true from here until the fetch sets it false or RunCatalog's handler
        // clears it on a failure, so a second call cannot start a parallel fetch.
        if (_catalog.Loading)
        {
            if (force) { _log("catalog: refresh asked while a fetch runs"); }
            return;
        }
        _log(force ? "catalog: refresh (past the memo)" : "catalog: fetch");
        SetCatalog(_catalog with { Loading = true, Error = null });
        RunCatalog(async () =>
        {
            var items = await _premium.Catalog.FetchAsync("", CatalogSort.Popular, force: force);
            var snapshot = new CatalogSnapshot(DateTimeOffset.UtcNow, items);
            // A snapshot that fails to write is only logged: the fresh items are still shown, and
            // the next session simply starts from the older snapshot or none.
            try { snapshot.Write(SnapshotPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log($"catalog snapshot: {e.Message}"); }
            _catalogFetchedAt = snapshot.At;
            CatalogLoaded = true;
            // Installing and Message are carried over so a fetch that finishes during an install
            // does not wipe its spinner or banner.
            SetCatalog(new CatalogView(items, false, null, _catalog.Installing, _catalog.Message));
        });
    }

    /// <summary>
    /// Fetches when there's nothing to show yet or the shown copy is past its freshness limit.
    /// </summary>
    public void LoadCatalogIfNeeded()
    {
        if (_catalog.Loading) { return; }
        // A snapshot past the freshness limit is a miss, not a cache: an old list
        // is shown because it's all there is, but not presented as current.
        if (_catalog.Items.Count == 0 || _catalogFetchedAt is not { } at
            || DateTimeOffset.UtcNow - at > CatalogSnapshot.MaxAge)
        {
            RefreshCatalog();
        }
    }

    /// <summary>The local wallpaper id for a catalog entry, or null if it isn't installed.</summary>
    public string? LocalIdOf(CatalogItem item)
    {
        if (!IsInstalled(item)) { return null; }
        // A built-in: the library entry it matches.
        if (BuiltInFor(item) is { } b) { return b.Id; }
        // Only a mapping whose wallpaper still exists in the library counts; FirstOrDefault on a
        // dictionary yields a default pair, so no match gives a null Key.
        return _settings.CatalogSources.FirstOrDefault(kv => kv.Value == item.Id
            && _library.Find(kv.Key) is not null).Key;
    }

    /// <summary>
    /// The bundled wallpaper a catalog item stands for, through the catalog's bundle stem.
    /// </summary>
    public WallpaperEntry? BuiltInFor(CatalogItem item)
        => _library.BundledByStem.TryGetValue(item.BundleStem, out var id) ? _library.Find(id) : null;

    /// <summary>
    /// Installed means the catalog sources map names it, OR it's a built-in this item
    /// stands for that's in the installed list and not locked.
    /// </summary>
    public bool IsInstalled(CatalogItem item)
    {
        if (BuiltInFor(item) is not { } builtIn)
        {
            return _settings.CatalogSources.ContainsValue(item.Id);
        }
        // A built-in counts as installed only when it is in the installed list and can be shown,
        // so a locked premium built-in is offered as not installed.
        return Installed.Contains(builtIn) && !IsLocked(builtIn);
    }

    /// <summary>
    /// Whether a catalog item needs Premium: a bundled wallpaper's own rating, otherwise the
    /// catalog's tier or a video.
    /// </summary>
    public bool IsPremiumItem(CatalogItem item)
    {
        // Without a bundled match, the catalog's own premium flag decides, and every video is
        // premium.
        if (BuiltInFor(item) is not { } builtIn) { return item.PremiumTier || item.WindowsType == Core.Package.WallpaperType.Video; }
        return Premium.IsPremiumWallpaper(builtIn, _library.BundledIds);
    }

    /// <summary>Installs a catalog item (Install offers a device menu; null means all screens).</summary>
    public void InstallFromCatalog(string recordId, string? device)
    {
        var item = _catalog.Items.FirstOrDefault(i => i.Id == recordId);
        // Only one catalog install runs at a time; a second Install while Installing is set does
        // nothing.
        if (item is null || _catalog.Installing is not null)
        {
            return;
        }

        string[]? devices = device is null ? null : new[] { device };
        // A built-in: install means show, never a download.
        if (BuiltInFor(item) is { } builtIn)
        {
            if (Pick(builtIn, devices))
            {
                _premium.Catalog.IncrementDownloadAsync(item.Id);
            }
            return;
        }
        // An item already downloaded earlier is shown again rather than fetched twice.
        if (_settings.CatalogSources.FirstOrDefault(kv => kv.Value == item.Id) is { Key: { } id }
            && _library.Find(id) is { } existing)
        {
            Pick(existing, devices);
            return;
        }

        DownloadAndInstall(item, devices);
    }

    /// <summary>
    /// A sealed wallpaper that won't open under this device's key gets the catalog's copy
    /// again. <paramref name="devices"/> are what the pick was asked for (null: all screens).
    /// </summary>
    private bool ReinstallSealed(WallpaperEntry entry, IReadOnlyList<string>? devices)
    {
        if (!_settings.CatalogSources.TryGetValue(entry.Id, out var recordId)
            || _catalog.Items.FirstOrDefault(i => i.Id == recordId) is not { } item)
        {
            return false;
        }
        // true is returned even when another install is running, so Pick treats the sealed case as
        // handled and shows no error box.
        if (_catalog.Installing is null)
        {
            DownloadAndInstall(item, devices?.ToArray());
        }
        return true;
    }

    /// <summary>
    /// Updates catalog-owned wallpapers in the background every six hours.
    /// </summary>
    private void CatalogTick(DateTime now)
    {
        // Two guards: the six-hour timer and a previous update still running, so updates never
        // overlap.
        if (now < _nextCatalogUpdate || _catalogUpdates is { IsCompleted: false })
        {
            return;
        }
        // The next run is scheduled before the work starts, so a failing update retries after six
        // hours, not on every tick.
        _nextCatalogUpdate = now + TimeSpan.FromHours(6);
        _catalogUpdates = RunCatalog(UpdateCatalogPackagesAsync);
    }

    /// <summary>
    /// Replaces what the catalog installed with newer versions (CatalogUpdates.Candidates).
    /// Premium items are only fetched for a Premium member. Screens showing a replaced
    /// wallpaper are shown it again.
    /// </summary>
    private async Task UpdateCatalogPackagesAsync()
    {
        List<CatalogItem> items;
        try { items = await _premium.Catalog.FetchAsync("", CatalogSort.Popular); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return;
        }
        var deviceId = MachineIdentity.DeviceId;
        // A copy sealed to another machine that doesn't open here is a candidate too, healed
        // by the same reinstall that replaces a stale copy.
        var checkSeals = _settings.LibrarySealedFor != deviceId;
        var installed = _library.All
            .Where(e => !e.BuiltIn && e.IsFolder && _settings.CatalogSources.ContainsKey(e.Id))
            .Select(e =>
            {
                string? checksum = null;
                var sealedElsewhere = false;
                try
                {
                    checksum = Manifest.Parse(File.ReadAllBytes(Path.Combine(e.Source, "manifest.json"))).Checksum;
                    // Checked only for sealed content; a copy that opens here, or an unsealed one,
                    // is not marked.
                    sealedElsewhere = checkSeals && SealedContent.IsSealed(e.Source) && !SealedContent.Opens(e.Source, deviceId);
                }
                catch (Exception ex) when (ex is IOException or PackageException) { }
                return new CatalogUpdates.Installed(e.Id, e.Title, e.Type, checksum, false, sealedElsewhere);
            }).ToList();
        // Sealed-elsewhere copies among the candidates are tracked so that only a successful
        // reinstall clears them.
        var candidates = CatalogUpdates.Candidates(installed, items, _settings.CatalogSources);
        // Sealed-elsewhere copies that no update replaced stay undiagnosed.
        var stillStale = new HashSet<string>(candidates.Select(c => c.PackageId)
            .Where(id => installed.Any(i => i.Id == id && i.SealedElsewhere)));
        var updated = 0;
        foreach (var c in candidates)
        {
            var premium = IsPremiumItem(c.Item);
            // A premium candidate is skipped for a signed-out or free user; it stays stale and, if
            // sealed elsewhere, keeps the device undiagnosed.
            if (premium && !_premium.IsPremium)
            {
                continue; // signed-out or free: no Premium downloads
            }
            var temp = Path.Combine(Path.GetTempPath(), $"cyvevio-{Guid.NewGuid():N}.livewallpaper");
            try
            {
                await _premium.Catalog.DownloadAsync(c.Item, premium, _premium.License, temp);
                // The existing package id is passed so the new copy replaces it under the same id
                // that screens and settings already name.
                var fresh = _library.InstallFromCatalog(temp, c.Item.WindowsChecksum, c.PackageId);
                _settings.CatalogSources[fresh.Id] = c.Item.Id;
                stillStale.Remove(fresh.Id);
                updated++;
                _log($"catalog update installed: {fresh.Id}");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or IOException or PackageException or ShaderRejectedException
                or CatalogMismatchException
                or Cyvevio.Core.Catalog.PremiumLockedException
                or UnauthorizedAccessException)
            {
                _log($"catalog update skipped for {c.PackageId}: {e.Message}");
            }
            finally
            {
                // The temp file is removed on success and on every failure; a delete that fails
                // with IOException is left behind rather than raised.
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
        // The check is done only when no sealed-elsewhere copy is left on this device.
        var diagnosed = checkSeals && stillStale.Count == 0;
        if (diagnosed)
        {
            _settings.LibrarySealedFor = deviceId;
        }
        if (updated == 0)
        {
            // No package changed, so the screens are left as they are and only the done flag is
            // saved.
            if (diagnosed) { _settings.Save(); } // the done flag alone
            return;
        }
        _settings.Save();
        // A screen showing a catalog wallpaper gets the fresh copy.
        foreach (var s in _engine.Screens.ToList())
        {
            // Only screens showing a catalog install are re-shown; quiet, so a screen is never
            // interrupted with a paywall or an error box.
            if (_engine.On(s.Monitor.Device)?.Id is { } shown
                && _library.Find(shown) is { } e && _settings.CatalogSources.ContainsKey(shown))
            {
                Pick(e, new[] { s.Monitor.Device }, quiet: true);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs catalog work and logs a failure. The handler has to be stated: fire and forget
    /// across an await would otherwise let it fault after the caller returned, leaving a
    /// banner that never resolved.
    /// </summary>
    private async Task RunCatalog(Func<Task> work)
    {
        // Every catch path has to return Loading and Installing to false, or the settings window
        // would keep a spinner that never ends.
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            _log($"catalog: {ex}");
            CatalogLoaded = true;
            SetCatalog(_catalog with { Loading = false, Installing = null, Error = L.Error(ex) });
        }
    }

    /// <summary>
    /// Downloads a catalog item, installs it and shows it; a locked item brings the paywall.
    /// </summary>
    private void DownloadAndInstall(CatalogItem item, string[]? devices)
    {
        // Both are decided before the await, so a free pick that ends during the download still
        // uses the access it had at the click.
        var premium = IsPremiumItem(item);
        var free = FreeUntil(item) is not null;
        SetCatalog(_catalog with { Installing = item.Id, Message = null });
        RunCatalog(async () =>
        {
            var temp = Path.Combine(Path.GetTempPath(), $"cyvevio-{Guid.NewGuid():N}.livewallpaper");
            // One block: any failure cleans up and reports.
            try
            {
                await _premium.Catalog.DownloadAsync(item, premium, _premium.License, temp);
                var entry = _library.InstallFromCatalog(temp, item.WindowsChecksum, null);
                _settings.CatalogSources[entry.Id] = item.Id;
                _settings.Save();
                // A freed premium install has to join the freed entries now, or the Pick below
                // would find it locked.
                if (free) { UpdateFreePicks(_catalog.Items, force: true); }
                _log($"catalog: installed {entry.Id} from {item.Id}");
                _premium.Catalog.IncrementDownloadAsync(item.Id);
                // The banner is set before Pick, so a Pick that fails shows its own error on top
                // of the install success.
                SetCatalog(_catalog with
                {
                    Installing = null,
                    Message = L.F("workshop.banner.installed", entry.Title),
                    Tone = 0,
                });
                Pick(entry, devices);
            }
            catch (Core.Catalog.PremiumLockedException)
            {
                SetCatalog(_catalog with { Installing = null });
                // The refusal may mean the stored membership is out of date, so it is checked
                // again before the paywall shows.
                _premium.CheckNow();
                ShowPaywall(L.F("paywall.premiumRequired", item.Title));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or IOException or PackageException or ShaderRejectedException
                or CatalogMismatchException or UnauthorizedAccessException)
            {
                _log($"catalog: install {item.Id} failed: {ex.Message}");
                SetCatalog(_catalog with
                {
                    Installing = null,
                    Message = L.F("win.catalog.installFailed", L.Error(ex)),
                    Tone = 2,
                });
            }
            finally
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        });
    }

    /// <summary>The app's timer: membership, catalog, free picks and playlists; then, for
    /// Premium only, rotation and the schedule.</summary>
    public void Tick()
    {
        var now = DateTime.UtcNow;
        // Membership is refreshed first so the catalog, free pick and Premium checks below see the
        // current state.
        _premium.Tick();
        CatalogTick(now);
        FreePicksTick(now);
        StillsTick(now);
        if (!_premium.IsPremium)
        {
            return;
        }
        // Rotation and the schedule are Premium.
        if (_settings.RotationEnabled && _nextRotation == DateTime.MaxValue)
        {
            _nextRotation = now + RotationInterval;
        }
        if (_settings.RotationEnabled && now >= _nextRotation)
        {
            _nextRotation = now + RotationInterval;
            Rotate();
        }
        if (_settings.ScheduleEnabled && now >= _nextScheduleCheck)
        {
            // Checked every 30 seconds, but ApplySchedule only picks when the active id differs
            // from the last one applied.
            _nextScheduleCheck = now + TimeSpan.FromSeconds(30);
            ApplySchedule();
        }
    }

    public event Action? Changed;

    /// <summary>
    /// Something worth telling the user (the icon's balloon, the settings window's
    /// notice line). Title, then text; text may have paragraph breaks.
    /// </summary>
    public event Action<string, string>? Notice;
    /// <summary>A language change was applied - windows that showed text in the old one
    /// refresh.</summary>
    public event Action? LanguageChanged;
    /// <summary>
    /// A premium action was refused: show the paywall, with the reason if there is one.
    /// </summary>
    public event Action<string?>? PaywallRequested;

    private readonly Settings _settings;
    private readonly Library _library;
    private readonly Engine _engine;
    private readonly AudioFeed _audio;
    private readonly Premium _premium;
    private readonly Action<string> _log;
    private bool _wasPremium;
    private DateTime _nextScheduleCheck;
    private string? _lastScheduleId;
    private UserImageStore? _images;
    private DateTime _nextPlaylistTick;
    private int _noticeSeq;

    /// <summary>
    /// When rotation moves on next; MaxValue while it's off.
    /// </summary>
    private DateTime _nextRotation = DateTime.MaxValue;
    public AppController(Settings settings, Library library, Engine engine, AudioFeed audio,
                         Premium premium, Action<string> log)
    {
        _settings = settings;
        _library = library;
        _engine = engine;
        _audio = audio;
        _premium = premium;
        _log = log;
        premium.Changed += OnPremiumChanged;
        _wasPremium = premium.IsPremium;
        InitStills();
        InitCatalog();

        // A removed file or a failed load lands on the bundled wallpaper rather than an empty screen.
        // All the placing goes through Resolve/Place so the writer, the refresh and the launch agree.
        engine.ResolveScreen = Resolve;

        engine.Quarantined += OnQuarantined;
        engine.ShowFailed += (p, e) => _log($"{p.Id} skipped: {e.Message}");

        // A screen plugged in or a power change should tell the open window.
        engine.ScreensChanged += () => Changed?.Invoke();
        engine.DirectiveChanged += _ => Changed?.Invoke();
    }

    /// <summary>Exposed to the settings window for reading installed entries.</summary>
    public Library Library => _library;

    /// <summary>Exposed to the settings window for license state and the sign-out.</summary>
    public Premium Premium => _premium;

    /// <summary>A wallpaper that can't be shown right now: premium, not a free pick, and the
    /// user isn't Premium.</summary>
    public bool IsLocked(WallpaperEntry e)
        => !_premium.IsPremium && Premium.IsPremiumWallpaper(e, _library.BundledIds)
           && !_freePickEntries.Contains(e.Id);

    /// <summary>Rotation and the schedule step over a locked wallpaper.</summary>
    public bool IsLocked(string id) => _library.Find(id) is { } e && IsLocked(e);

    /// <summary>Whether a wallpaper is a catalog install.</summary>
    public bool IsFromCatalog(string id) => _settings.CatalogSources.ContainsKey(id);

    /// <summary>
    /// Sign-out or a lapse takes down what can't run; playlists re-evaluate whenever the
    /// membership changes.
    /// </summary>
    private void OnPremiumChanged()
    {
        var now = _premium.IsPremium;
        // Only a drop from Premium to not Premium relocks; gaining Premium unlocks by itself
        // through IsLocked.
        if (_wasPremium && !now)
        {
            Relock();
        }
        if (_wasPremium != now) { RefreshPlaylists(); }
        // Becoming Premium on a device whose library wasn't checked yet runs the update now.
        if (!_wasPremium && now && _settings.LibrarySealedFor != MachineIdentity.DeviceId)
        {
            // Pulls the six-hour update forward to the next tick so sealed copies are healed right
            // after sign-in.
            _nextCatalogUpdate = DateTime.UtcNow;
        }
        _wasPremium = now;
        Changed?.Invoke();
    }

    private void Relock()
    {
        // A locked wallpaper still on a screen gives way to the first one that can be shown.
        foreach (var s in _engine.Screens.ToList())
        {
            // A fresh empty failed set is passed; Resolve itself skips locked entries, so the
            // replacement is always showable.
            if (_engine.On(s.Monitor.Device)?.Id is { } id && IsLocked(id)
                && Resolve(s.Monitor.Device, new HashSet<string>()) is { } p)
            {
                _engine.Show(p, new[] { s.Monitor.Device });
            }
        }
    }

    /// <summary>Requests the paywall (free users clicking a locked card, etc.).</summary>
    public void ShowPaywall(string? reason = null)
    {
        PaywallRequested?.Invoke(reason);
    }

    /// <summary>Exposed to the settings window for reading what's showing right now.</summary>
    public Engine Engine => _engine;

    /// <summary>The preferences the settings window edits directly.</summary>
    public Settings Settings => _settings;

    /// <summary>
    /// The first wallpaper in the list that can actually be shown right now. Anything that
    /// can't is skipped for this pass - still selectable, it just never blocks the fallback.
    /// </summary>
    private Placed? Resolve(string device, IReadOnlySet<string> failed)
    {
        // Resolution order: this screen's own assignment, then the all-screens pick, then the
        // bundled wallpaper, then every library entry; Distinct keeps a repeat from being tried
        // twice.
        var candidates = new[]
        {
            _settings.Assignments.GetValueOrDefault(device), _settings.CurrentId, "builtin.elec-pcb",
        }.OfType<string>().Concat(_library.All.Select(e => e.Id)).Distinct();
        foreach (var id in candidates)
        {
            // Both the ids that failed in this pass and the quarantined ones are passed over, so
            // one broken wallpaper cannot hold a screen on the fallback.
            if (failed.Contains(id) || _settings.Quarantined.Contains(id)) { continue; }
            if (Entry(id) is not { } e || IsLocked(e)) { continue; }
            // A playlist with no playable item right now (for example only premium live items for
            // a free user) has nothing to show and is skipped, not placed empty.
            if (Core.Stills.Playlist.PlaylistId(id) is { } pid && FindPlaylist(pid) is { } p
                && LiveItems(p).Items.Count == 0) { continue; }
            // Place can throw on a damaged or missing package; the loop logs it and moves on to
            // the next candidate, and null comes back only when every candidate is out.
            try { return Place(e); }
            catch (Exception ex) when (ex is PackageException or IOException)
            {
                _log($"{id}: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>How a wallpaper turns into something the engine can show: load, then the
    /// stored values over the schema defaults. A playlist places as its own source.</summary>
    private Placed Place(WallpaperEntry entry)
    {
        if (Core.Stills.Playlist.PlaylistId(entry.Id) is { } pid)
        {
            return PlacePlaylist(entry, pid);
        }
        var wallpaper = Library.Load(entry);
        var stored = _settings.Configs.GetValueOrDefault(entry.Id);
        return new Placed(wallpaper, ConfigStore.Merge(wallpaper.Schema, stored));
    }

    /// <summary>
    /// Shows a wallpaper on <paramref name="devices"/> (null: all screens) and remembers it.
    /// Quiet picks (rotation, the schedule, recovery) skip quarantined wallpapers and show
    /// no paywall or error box.
    /// </summary>
    public bool Pick(WallpaperEntry entry, IReadOnlyList<string>? devices = null, bool quiet = false)
    {
        // Quarantine blocks only automatic picks; an explicit pick by the user gives the wallpaper
        // another try and clears it from quarantine below.
        if (quiet && _settings.Quarantined.Contains(entry.Id))
        {
            return false;
        }
        if (IsLocked(entry))
        {
            if (!quiet)
            {
                ShowPaywall(entry.Type == Core.Package.WallpaperType.Video
                    ? L.S("paywall.feature.video")
                    : L.F("paywall.premiumRequired", entry.Title));
            }
            return false;
        }
        try
        {
            _settings.Quarantined.Remove(entry.Id);
            _engine.Show(Place(entry), devices);
            if (entry.BuiltIn)
            {
                // A built-in shown once stays in the installed list even after it leaves the
                // screen.
                Added.Add(entry.Id);
            }
            // An all-screens pick drops every per-screen assignment, so all screens follow
            // CurrentId from then on.
            if (devices is null)
            {
                _settings.CurrentId = entry.Id;
                _settings.Assignments.Clear();
            }
            else
            {
                foreach (var device in devices)
                {
                    _settings.Assignments[device] = entry.Id;
                }
            }
            // Pruning runs after the assignments change, so a playlist that no screen names any
            // more goes with this pick.
            PrunePlaylists();
            _settings.Save();
            Changed?.Invoke();
            return true;
        }
        catch (Exception e) when (e is PackageException or ShaderRejectedException or VideoImportException
            or IOException or UnauthorizedAccessException)
        {
            _log($"show {entry.Id} failed: {e.Message}");
            // Sealed for another device: the catalog's copy is fetched instead.
            if (!quiet && e is PackageException { Code: PackageErrorCode.SealedElsewhere }
                && ReinstallSealed(entry, devices))
            {
                return false;
            }
            if (!quiet)
            {
                Dialogs.Error(L.S("win.load.failed.title"), L.Error(e));
            }
            return false;
        }
    }

    /// <summary>The id shown on a screen, or null.</summary>
    public string? OnScreen(string device) => _engine.On(device)?.Id;

    /// <summary>Built-ins the user added to the installed list.</summary>
    private HashSet<string> Added => _settings.AddedBuiltIns ??= [];

    /// <summary>
    /// The installed list: downloads and imports, plus built-ins that were added or are on a screen.
    /// </summary>
    public IReadOnlyList<WallpaperEntry> Installed
    {
        get
        {
            var onScreen = _engine.Screens.Select(s => _engine.On(s.Monitor.Device)?.Id)
                .OfType<string>().ToHashSet();
            return _library.All.Where(e => !e.BuiltIn || Added.Contains(e.Id) || onScreen.Contains(e.Id))
                .ToList();
        }
    }

    /// <summary>
    /// The tray menu's wallpapers: all of them when there are few, else the starred ones,
    /// else what's on screen topped up with the rest.
    /// </summary>
    public IReadOnlyList<WallpaperEntry> MenuEntries()
    {
        var all = Installed;
        // Five or fewer entries are always listed in full; the starred list replaces that only
        // when there are more.
        if (all.Count <= 5)
        {
            return all;
        }
        var starred = all.Where(e => IsStarred(e.Id)).ToList();
        if (starred.Count > 0)
        {
            return starred;
        }
        var current = _engine.Screens.Select(s => _engine.On(s.Monitor.Device)?.Id)
            .OfType<string>().ToHashSet();
        var shown = all.Where(e => current.Contains(e.Id)).ToList();
        // Example: eight installed, none starred, two on screen: those two first, then three
        // others, five in all.
        return [.. shown, .. all.Where(e => !current.Contains(e.Id)).Take(Math.Max(0, 5 - shown.Count))];
    }

    /// <summary>
    /// Removes every downloaded wallpaper; added built-ins that aren't on a screen leave the
    /// installed list, and their stars go with them.
    /// </summary>
    public void RemoveDownloaded()
    {
        var ids = _settings.CatalogSources.Keys
            .Where(id => _library.Find(id) is { BuiltIn: false }).ToList();
        foreach (var id in ids)
        {
            Remove(id);
        }
        var onScreen = _engine.Screens.Select(s => _engine.On(s.Monitor.Device)?.Id)
            .OfType<string>().ToHashSet();
        // Added built-ins still on a screen stay in the list; the others leave it.
        _settings.AddedBuiltIns = [.. Added.Where(onScreen.Contains)];
        // Stars on built-ins that just left the list go too, so no star points at something the
        // menu no longer shows.
        _settings.Starred.RemoveAll(id => _library.Find(id) is { BuiltIn: true }
            && !_settings.AddedBuiltIns.Contains(id));
        _settings.Save();
        _log($"removed {ids.Count} downloaded wallpapers");
        Changed?.Invoke();
    }

    public bool AudioListening => _audio.Listening;

    /// <summary>The settings a wallpaper offers, with their current values.</summary>
    public UiConfig? ConfigView(string id)
    {
        if (_library.Find(id) is not { } entry)
        {
            return null;
        }
        if (SchemaOf(id, entry) is not { } schema)
        {
            return null;
        }
        // A manifest already loaded on a screen is reused; otherwise the package is loaded once,
        // and a load failure only leaves author and version empty.
        var manifest = _engine.OnScreen.FirstOrDefault(p => p.Id == id)?.Wallpaper.Manifest;
        if (manifest is null)
        {
            try { manifest = Library.Load(entry).Manifest; }
            catch (Exception e) when (e is PackageException or IOException) { }
        }
        return new UiConfig(id, entry.Title, schema,
            ConfigStore.Merge(schema, _settings.Configs.GetValueOrDefault(id)),
            manifest?.Author?.Handle?.TrimStart('@'), manifest?.Version);
    }

    private IReadOnlyList<ConfigParameter>? SchemaOf(string id, WallpaperEntry entry)
    {
        if (_engine.OnScreen.FirstOrDefault(p => p.Id == id) is { } placed)
        {
            return placed.Wallpaper.Schema;
        }
        try
        {
            return Library.Load(entry).Schema;
        }
        catch (Exception e) when (e is PackageException or IOException)
        {
            _log($"{id}: {e.Message}");
            return null;
        }
    }

    public void SetConfig(string id, string key, ConfigValue value)
    {
        if (_library.Find(id) is not { } entry || SchemaOf(id, entry) is not { } schema)
        {
            return;
        }
        if (!_settings.Configs.TryGetValue(id, out var stored))
        {
            // The per-wallpaper map is created on first change; only the changed key is stored,
            // and Merge fills in schema defaults for the rest.
            stored = _settings.Configs[id] = new Dictionary<string, JsonElement>();
        }
        stored[key] = ConfigStore.Raw(value);
        _engine.ApplyConfig(id, ConfigStore.Merge(schema, stored));
        // SaveSoon rather than Save, since a slider can fire many changes in a row.
        _settings.SaveSoon();
    }

    public void ResetConfig(string id)
    {
        if (_library.Find(id) is not { } entry || SchemaOf(id, entry) is not { } schema)
        {
            return;
        }
        _settings.Configs.Remove(id);
        _engine.ApplyConfig(id, ConfigValue.Defaults(schema));
        _settings.Save();
    }

    /// <summary>
    /// At least one minute, so a zero or negative setting cannot make rotation fire on every tick.
    /// </summary>
    private TimeSpan RotationInterval => TimeSpan.FromMinutes(Math.Max(1, _settings.RotationMinutes));

    /// <summary>Moves every screen to the next wallpaper of the cycle that can be shown.</summary>
    private void Rotate()
    {
        var cycle = RotationCycle();
        foreach (var s in _engine.Screens.ToList())
        {
            foreach (var id in AutoRotation.NextCandidates(cycle, _engine.On(s.Monitor.Device)?.Id))
            {
                if (Entry(id) is { } e && Pick(e, new[] { s.Monitor.Device }, quiet: true))
                {
                    break;
                }
            }
        }
        _log($"rotation: advanced ({cycle.Count} in the cycle{(_settings.RotationFavoritesOnly ? ", favorites only" : "")})");
    }

    /// <summary>Shows the wallpaper the schedule names for this time of day, once per change.</summary>
    private void ApplySchedule()
    {
        // Schedule times are local wall-clock minutes, unlike the UTC timers elsewhere.
        var id = WallpaperSchedule.ActiveWallpaperId(_settings.ScheduleEntries,
            WallpaperSchedule.MinutesOfDay(DateTime.Now));
        // _lastScheduleId keeps a wallpaper from being re-picked every 30 seconds, so a manual
        // change within a slot holds until the slot changes.
        if (id is null || id == _lastScheduleId || Entry(id) is not { } entry)
        {
            return;
        }
        // Stored even if the pick fails, so a locked or broken wallpaper is not retried each check
        // for the whole slot.
        _lastScheduleId = id;
        if (Pick(entry, null, quiet: true))
        {
            _log($"schedule: {id}");
        }
    }

    public void SetRotation(bool on, int minutes)
    {
        if (on && !_premium.IsPremium)
        {
            ShowPaywall(L.S("paywall.feature.rotation"));
            Changed?.Invoke();
            return;
        }
        _settings.RotationEnabled = on;
        // Kept between 1 and 1440 minutes, one day at most.
        _settings.RotationMinutes = Math.Clamp(minutes, 1, 1440);
        // Turning rotation off parks the timer at MaxValue, which Tick reads as not armed.
        _nextRotation = on ? DateTime.UtcNow + RotationInterval : DateTime.MaxValue;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetSchedule(bool on, IReadOnlyList<ScheduleEntry> entries)
    {
        if (on && !_premium.IsPremium)
        {
            ShowPaywall(L.S("paywall.feature.schedule"));
            Changed?.Invoke();
            return;
        }
        _log($"schedule: {(on ? "on" : "off")}, {entries.Count} entries");
        _settings.ScheduleEnabled = on;
        _settings.ScheduleEntries = entries.ToList();
        // Clearing the last id and running the check on the next tick applies new entries at once,
        // even if the same id is still active.
        _lastScheduleId = null;
        _nextScheduleCheck = DateTime.UtcNow;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetFrozen(bool frozen)
    {
        _engine.SetFrozen(frozen);
        _settings.Frozen = frozen;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetBattery(BatteryBehavior b)
    {
        _engine.Battery = b;
        _settings.Battery = b;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetReactToMusic(bool on)
    {
        _audio.Enabled = on;
        _settings.ReactToMusic = on;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetAudioSensitivity(double db)
    {
        // Kept within ±12 dB before it reaches the audio gain.
        _settings.AudioSensitivity = Math.Clamp(db, -12d, 12d);
        _audio.GainDb = (float)_settings.AudioSensitivity;
        _settings.SaveSoon();
    }

    public void SetScreenSaver(bool on, int minutes)
    {
        if (on && !_premium.IsPremium)
        {
            ShowPaywall(L.S("win.paywall.feature.screensaver"));
            Changed?.Invoke();
            return;
        }
        try
        {
            if (on)
            {
                ScreenSaverSetup.Enable(minutes);
            }
            else
            {
                ScreenSaverSetup.Disable();
            }
            _log("screen saver " + (on ? $"on, {minutes} min" : "off"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(L.S("win.screensaver.title"), e.Message);
        }
        Changed?.Invoke();
    }

    public void SetStartWithWindows(bool on)
    {
        Startup.Enabled = on;
        Changed?.Invoke();
    }

    /// <summary>Stars or unstars a wallpaper; at most <see cref="MaxStars"/> are starred.</summary>
    public void ToggleStar(string id)
    {
        // Removing an existing star always works; a new star is added only under MaxStars and for
        // an id the library knows.
        if (!_settings.Starred.Remove(id))
        {
            if (_settings.Starred.Count >= MaxStars || _library.Find(id) is null)
            {
                return;
            }
            _settings.Starred.Add(id);
        }
        _settings.Save();
        Changed?.Invoke();
    }

    public bool IsStarred(string id) => _settings.Starred.Contains(id);

    /// <summary>
    /// Imports a file and shows it: pictures go to the image store, videos need Premium,
    /// anything else goes to the library.
    /// </summary>
    public WallpaperEntry? Import(string path)
    {
        if (WallpaperTypes.IsImagePath(path))
        {
            // Exactly one id back means the image was added; a duplicate or a refused file returns
            // null and shows nothing.
            var ids = ImportImages([path]);
            if (ids is { Count: 1 } && Entry(ids[0]) is { } image)
            {
                Pick(image);
                return image;
            }
            return null;
        }
        // The extension check runs before import, so a free user's video is never copied into the
        // library.
        if (Library.VideoExtensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant())
            && !_premium.IsPremium)
        {
            ShowPaywall(L.S("paywall.feature.video"));
            return null;
        }
        try
        {
            var entry = _library.Import(path);
            _log($"imported {entry.Id} from {path}");
            Pick(entry);
            Notice?.Invoke(L.S("win.import.done.title"), L.F("win.import.done.text", entry.Title));
            return entry;
        }
        catch (Exception e) when (e is PackageException or ShaderRejectedException or VideoImportException
            or IOException or UnauthorizedAccessException)
        {
            _log($"import {path} failed: {e.Message}");
            Dialogs.Error(L.S("win.import.failed.title"), L.Error(e));
            return null;
        }
    }

    /// <summary>
    /// Removes a wallpaper: a user image or a playlist through its own path, a built-in from
    /// the installed list only, anything else from disk.
    /// </summary>
    public void Remove(string id)
    {
        if (UserImageStore.IsUserImage(id))
        {
            RemoveImages([id]);
            return;
        }
        if (Core.Stills.Playlist.PlaylistId(id) is { } pid)
        {
            StopPlaylist(pid);
            return;
        }
        if (_library.Find(id) is { BuiltIn: true })
        {
            // A built-in is never deleted from disk; it only leaves the installed list, and its
            // stars and screen assignments go with it.
            Added.Remove(id);
            _settings.Starred.Remove(id);
            foreach (var k in _settings.Assignments.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
            {
                _settings.Assignments.Remove(k);
            }
            if (_settings.CurrentId == id)
            {
                _settings.CurrentId = null;
            }
            _engine.Remove(id);
            _settings.Save();
            Changed?.Invoke();
            return;
        }
        // An id that is neither a built-in nor in the library is ignored.
        if (_library.Find(id) is not { BuiltIn: false })
        {
            return;
        }
        foreach (var k in _settings.Assignments.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
        {
            _settings.Assignments.Remove(k);
        }
        if (_settings.CurrentId == id)
        {
            _settings.CurrentId = null;
        }
        _settings.Configs.Remove(id);
        _settings.CatalogSources.Remove(id);
        _settings.Starred.Remove(id);
        // The settings mappings are cleared before the library deletes the files, so no mapping is
        // left pointing at a removed folder.
        _library.Remove(id);
        _engine.Remove(id);
        _settings.Save();
        _log($"removed {id}");
        Changed?.Invoke();
    }

    public void Export(string id, string destination)
    {
        try
        {
            _library.Export(id, destination);
            _log($"exported {id} to {destination}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PackageException)
        {
            Dialogs.Error(L.S("win.export.failed"), L.Error(e));
        }
    }

    public void Tell(string title, string text)
    {
        Notice?.Invoke(title, text);
    }

    public void Log(string s)
    {
        _log(s);
    }

    public void SetLanguage(string choice)
    {
        _settings.Language = choice;
        _settings.Save();
        L.Use(choice);
        RefreshDesktopMenu();
        LanguageChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>A wallpaper the engine gave up on is remembered and the user told.</summary>
    private void OnQuarantined(LoadedWallpaper w)
    {
        // The id is added at most once; the notice is shown on every quarantine event.
        if (!_settings.Quarantined.Contains(w.Manifest.Id))
        {
            _settings.Quarantined.Add(w.Manifest.Id);
        }
        _settings.Save();
        Notice?.Invoke(L.S("win.quarantine.title"), L.F("win.quarantine.text", w.Manifest.Title));
        Changed?.Invoke();
    }

    public static void OpenFeedback()
    {
        Process.Start(new ProcessStartInfo(FeedbackUrl) { UseShellExecute = true });
    }

    public static void OpenLogFolder()
    {
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Settings.Folder + "\"") { UseShellExecute = true });
    }

    /// <summary>The installed wallpapers rotation moves through, in order.</summary>
    private IReadOnlyList<string> RotationCycle()
        => RotationOrder.Cycle(
            Installed.Where(e => !_settings.Quarantined.Contains(e.Id) && !IsLocked(e)).Select(e => e.Id).ToList(),
            _settings.Starred.ToHashSet(), _settings.RotationFavoritesOnly);

    public void SetRotationFavoritesOnly(bool on)
    {
        _settings.RotationFavoritesOnly = on;
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Steps the given screens (null: all) forward or back: a playlist steps its own items,
    /// anything else moves along the rotation cycle. A manual step restarts the rotation timer.
    /// </summary>
    public void Step(int delta, IReadOnlyList<string>? devices)
    {
        var targets = devices ?? _engine.Screens.Select(s => s.Monitor.Device).ToList();
        var cycle = RotationCycle();
        var stepped = new HashSet<string>();
        var moved = 0;
        foreach (var device in targets)
        {
            var current = _engine.On(device)?.Id;
            if (current is not null && Core.Stills.Playlist.PlaylistId(current) is { } pid
                && FindPlaylist(pid) is { } playlist)
            {
                // Several screens can show one playlist; it steps once per call, and one with a
                // single playable item is not moved.
                if (stepped.Add(pid) && LiveItems(playlist).Items.Count > 1)
                {
                    StepPlaylist(pid, delta);
                    moved++;
                }
                continue;
            }
            foreach (var id in RotationOrder.Candidates(cycle, current, delta))
            {
                if (Entry(id) is { } e && Pick(e, new[] { device }, quiet: true))
                {
                    moved++;
                    break;
                }
            }
        }
        // Only a step that really changed something pushes back the rotation timer.
        if (moved > 0 && _settings.RotationEnabled)
        {
            _nextRotation = DateTime.UtcNow + RotationInterval;
        }
        _log($"step {(delta < 0 ? "previous" : "next")} on {string.Join(", ", targets)}: {moved} moved (cycle of {cycle.Count})");
    }

    public void SetDesktopMenu(bool on)
    {
        _settings.DesktopMenu = on;
        _settings.Save();
        RefreshDesktopMenu();
        Changed?.Invoke();
    }

    /// <summary>Registers or removes the desktop's context menu entries, in the current language.</summary>
    public void RefreshDesktopMenu()
    {
        if (UiDev.UiOnly)
        {
            return;
        }
        try
        {
            if (_settings.DesktopMenu)
            {
                DesktopMenu.Register(L.S("win.desktopMenu.next"), L.S("win.desktopMenu.previous"));
            }
            else
            {
                DesktopMenu.Unregister();
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _log($"desktop menu: {e.Message}");
        }
    }

    private void StepPlaylist(string pid, int delta)
    {
        if (delta >= 0)
        {
            AdvancePlaylist(pid);
            return;
        }
        if (FindPlaylist(pid) is not { } p)
        {
            return;
        }
        // Back takes only the playable items, so a step never lands on a locked entry.
        _settings.PlaylistStates[pid] = PlaylistLogic.Back(LiveItems(p), State(pid), DateTimeOffset.UtcNow);
        SavePlaylists();
        _engine.Refresh(p.WallpaperId);
        _log($"rotation {pid}: back");
        Changed?.Invoke();
    }

    /// <summary>The screen under a desktop point, or null.</summary>
    public string? DeviceAt(int x, int y)
        => _engine.Screens.Select(s => s.Monitor).FirstOrDefault(m =>
            x >= m.Bounds.X && x < m.Bounds.X + m.Bounds.Width
            && y >= m.Bounds.Y && y < m.Bounds.Y + m.Bounds.Height)?.Device;

    /// <summary>The user's own pictures.</summary>
    public UserImageStore Images
        => _images ??= new UserImageStore(Path.Combine(Settings.Folder, "Images"), ProbeForStore, null);

    public System.Collections.Generic.IReadOnlyList<Core.Stills.Playlist> Playlists => _settings.Playlists;

    private static (int Width, int Height)? ProbeForStore(string path)
    {
        try
        {
            return StillImage.Probe(path);
        }
        catch (ImageCodecMissingException e)
        {
            throw new UserImageException(UserImageError.Unreadable, Path.GetFileName(path), e.Codec);
        }
    }

    /// <summary>
    /// A playlist with no timer (minutes = 0) and two or more pictures moves on one item at
    /// each start.
    /// </summary>
    private void InitStills()
    {
        // A playlist with no timer would never change, so it moves on once each time the app
        // starts.
        var stopped = _settings.Playlists.Where(p => p.Minutes == 0 && p.Items.Count > 1).ToList();
        foreach (var p in stopped)
        {
            _settings.PlaylistStates[p.Id] =
                PlaylistLogic.Advance(p, State(p.Id), DateTimeOffset.UtcNow);
        }
        SavePlaylists();
    }

    // A playlist's drive state, created on first ask and kept only for playlists that exist.
    private PlaylistState State(string pid)
    {
        if (_settings.PlaylistStates.TryGetValue(pid, out var s))
        {
            return s;
        }
        s = new PlaylistState();
        // State for an unknown playlist id is returned but not stored, so the map never holds keys
        // without a playlist.
        if (FindPlaylist(pid) is not null)
        {
            _settings.PlaylistStates[pid] = s;
            _settings.SaveSoon();
        }
        return s;
    }

    private Playlist? FindPlaylist(string pid) => _settings.Playlists.FirstOrDefault(p => p.Id == pid);

    /// <summary>The single save path for the playlist set: drive state whose playlist is gone
    /// is dropped first, so the set and the state map can't drift apart.</summary>
    private void SavePlaylists()
    {
        // States are dropped by id before saving, so removing a playlist from the list is enough.
        foreach (var k in _settings.PlaylistStates.Keys
            .Where(k => _settings.Playlists.All(p => p.Id != k)).ToList())
        {
            _settings.PlaylistStates.Remove(k);
        }
        _settings.Save();
    }

    /// <summary>A library wallpaper, a user image or a playlist, by id.</summary>
    public WallpaperEntry? Entry(string? id)
    {
        if (id is null)
        {
            return null;
        }
        if (_library.Find(id) is { } lib)
        {
            return lib;
        }
        if (UserImageStore.IsUserImage(id) && Images.Find(id) is { } img
            && Images.PathOf(id) is { } imgPath)
        {
            return new WallpaperEntry(id, img.Title, Core.Package.WallpaperType.Image,
                imgPath, BuiltIn: false, Featured: false);
        }
        if (Core.Stills.Playlist.PlaylistId(id) is { } pid && FindPlaylist(pid) is { } playlist)
        {
            // The label says whether the playlist holds pictures only or live wallpapers too.
            var allImages = playlist.Items.All(Core.Stills.UserImageStore.IsUserImage);
            // The count shown is of items playable now, not of all items in the playlist.
            return new WallpaperEntry(id, L.F(allImages ? "rotation.status" : "rotation.status.mixed",
                                               LiveItems(playlist).Items.Count),
                Core.Package.WallpaperType.Image, "", BuiltIn: false, Featured: false);
        }
        return null;
    }

    /// <summary>
    /// A playlist placed as an image wallpaper whose pictures come from its
    /// <see cref="PlaylistStills"/>.
    /// </summary>
    private Placed PlacePlaylist(WallpaperEntry entry, string pid)
    {
        // A playlist has no package on disk; this manifest only gives the engine an image
        // wallpaper whose pictures come from the stills source.
        var manifest = new Manifest { SchemaVersion = 1, Id = entry.Id, Version = "1.0.0",
            Title = entry.Title, Type = Core.Package.WallpaperType.Image, Entry = "playlist" };
        var loaded = new LoadedWallpaper(entry, manifest, _ => null, null)
            { Stills = new PlaylistStills(this, pid) };
        return new Placed(loaded, new Dictionary<string, ConfigValue>());
    }

    /// <summary>The picture an image wallpaper shows, or null for anything else.</summary>
    private StillItem? StillFor(string id)
    {
        if (Entry(id) is not { Type: Core.Package.WallpaperType.Image } entry
            || Core.Stills.Playlist.IsPlaylist(id))
        {
            return null;
        }
        try
        {
            return new SingleStill(Library.Load(entry)).Pick(0);
        }
        catch (Exception e) when (e is PackageException or IOException or UnauthorizedAccessException)
        {
            _log($"{id}: {e.Message}");
            return null;
        }
    }

    /// <summary>How the rotation rules see an id: whether it's a still and whether it needs
    /// Premium. A free pick needs no Premium.</summary>
    private Core.Stills.RotationCandidate? CandidateOf(string id)
    {
        if (UserImageStore.IsUserImage(id))
        {
            return Images.Find(id) is not null ? new Core.Stills.RotationCandidate(id, true, false) : null;
        }
        if (_library.Find(id) is not { } e)
        {
            return null;
        }
        // A free-pick entry counts as not premium, so it can play in a playlist while the rotation
        // lasts.
        var premium = Premium.IsPremiumWallpaper(e, _library.BundledIds)
                      && !_freePickEntries.Contains(id);
        return new Core.Stills.RotationCandidate(id, e.Type == Core.Package.WallpaperType.Image, premium);
    }

    /// <summary>A playlist with only the items that can play right now.</summary>
    private Playlist LiveItems(Playlist p)
    {
        return RotationRules.Playable(p, CandidateOf, _premium.IsPremium);
    }

    /// <summary>Whether a playlist with these items needs Premium to rotate.</summary>
    public bool RotationNeedsPremium(IEnumerable<string> items)
        => RotationRules.NeedsPremium(items, CandidateOf);

    /// <summary>Every playlist's placement re-reads its items.</summary>
    private void RefreshPlaylists()
    {
        foreach (var p in _settings.Playlists)
        {
            _engine.Refresh(p.WallpaperId);
        }
    }

    /// <summary>Playlists no screen is set to any more are dropped.</summary>
    private void PrunePlaylists()
    {
        // Both per-screen assignments and the all-screens CurrentId keep a playlist in use.
        var kept = RotationRules.InUse(_settings.Playlists,
            [.. _settings.Assignments.Values, _settings.CurrentId]);
        if (kept.Count == _settings.Playlists.Count)
        {
            return;
        }
        foreach (var p in _settings.Playlists.Where(p => !kept.Contains(p)).ToList())
        {
            _log($"rotation {p.Id}: no display is set to it any more, dropped");
            _engine.Remove(p.WallpaperId);
        }
        _settings.Playlists = kept;
        SavePlaylists();
    }

    /// <summary>The screens showing a wallpaper, in screen order.</summary>
    private List<string> DevicesOn(string wallpaperId)
        => _engine.Screens.Select(s => s.Monitor.Device)
            .Where(d => _engine.On(d)?.Id == wallpaperId).ToList();

    /// <summary>
    /// The engine's view of a playlist: what's on screen right now (the point in time, and
    /// the placement the timer advances).
    /// </summary>
    private sealed class PlaylistStills : IRotationSource, IStillSource
    {
        private readonly AppController _app;
        private readonly string _pid;

        public PlaylistStills(AppController app, string pid) { _app = app; _pid = pid; }

        /// <summary>The owning playlist's crossfade setting.</summary>
        public bool Crossfade => _app.FindPlaylist(_pid)?.Crossfade ?? true;

        public StillItem? Pick(int index)
        {
            var id = ItemAt(index);
            return id is null ? null : StillOf(id);
        }

        public string? ItemAt(int index) => _app.PlaylistItem(_pid, index);

        public StillItem? StillOf(string id) => _app.StillFor(id);

        /// <summary>A live wallpaper in the playlist, placed the ordinary way.</summary>
        public Placed PlaceLive(string id) => _app.Entry(id) is { } e && !Core.Stills.Playlist.IsPlaylist(id)
            ? _app.Place(e) : throw new FileNotFoundException(id);
    }

    /// <summary>The item the playlist's placement puts up on the screen at <paramref name="index"/>.</summary>
    private string? PlaylistItem(string pid, int index)
    {
        var p = FindPlaylist(pid);
        return p is null ? null : PlaylistLogic.Item(LiveItems(p), State(pid), index);
    }

    /// <summary>
    /// What's on a screen right now: the picked item for a playlist, not the playlist's id.
    /// </summary>
    public WallpaperEntry? ShownEntry(string device)
    {
        var id = _engine.On(device)?.Id;
        if (id is not null && Core.Stills.Playlist.PlaylistId(id) is { } pid)
        {
            // Each screen of a playlist shows the item at its own index among the screens it is
            // on; a screen not found uses index 0.
            return Entry(PlaylistItem(pid, Math.Max(0, DevicesOn(id).IndexOf(device))));
        }
        return Entry(id);
    }

    /// <summary>
    /// A notice for the settings window to show once.
    /// </summary>
    public UiNotice? WindowNotice { get; private set; }

    /// <summary>Adds files to the image store and reports what was refused; returns the ids added.</summary>
    public System.Collections.Generic.IReadOnlyList<string> ImportImages(
        System.Collections.Generic.IReadOnlyList<string> paths)
    {
        var (added, duplicates, failed) = Images.Import(paths);
        // added includes duplicates, so those are subtracted for the new-file count.
        _log($"images: {added.Count - duplicates} added, {duplicates} already there, {failed.Count} refused");
        if (duplicates > 0)
        {
            // The same bytes add nothing - the window says so instead of staying silent.
            WindowNotice = new Cyvevio.App.UI.UiNotice(++_noticeSeq,
                duplicates == 1 && paths.Count == 1
                    ? L.S("images.import.already.one") : L.F("images.import.already.many", duplicates));
        }
        if (added.Count > 0 || duplicates > 0) { Changed?.Invoke(); }
        if (failed.Count > 0)
        {
            // Per file, named - one error box after a mixed batch made it unclear what
            // happened (or that the whole batch missed)
            var lines = string.Join("\n", failed.Select(e => e.Kind switch
            {
                UserImageError.Unsupported => L.F("images.error.unsupported", e.Name),
                UserImageError.TooLarge => L.F("images.error.tooLarge", e.Name),
                _ when e.Detail == "heif" => L.F("win.images.error.heif", e.Name),
                _ when e.Detail == "hevc" => L.F("win.images.error.hevc", e.Name),
                _ => L.F("images.error.unreadable", e.Name),
            }));
            // A missing HEIF or HEVC codec: the box offers to open its Store page.
            var codec = failed.Select(e => e.Detail).FirstOrDefault(d => d == "heif")
                        ?? failed.Select(e => e.Detail).FirstOrDefault(d => d == "hevc");
            if (codec is not null)
            {
                if (Dialogs.Ask(L.S("images.error.title"),
                    lines + "\n\n" + L.S("win.images.openStore")))
                {
                    OpenStore(new Render.ImageCodecMissingException(codec, codec).StoreUri);
                }
            }
            else
            {
                Dialogs.Error(L.S("images.error.title"), lines);
            }
        }
        return added.Select(i => i.Id).ToList(); // the window selects them
    }

    private static void OpenStore(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // A machine without a browser default isn't a reason to fail the import (it's already done).
        }
    }

    /// <summary>
    /// Removes user images and every reference to them: playlists shrink or go, stars drop,
    /// and screens that showed them go to the bundled wallpaper.
    /// </summary>
    public void RemoveImages(IReadOnlyCollection<string> ids)
    {
        var gone = ids.ToHashSet();
        Images.Remove(gone);
        var emptyPlaylists = new HashSet<string>();
        // Walked backwards so RemoveAt leaves the indexes still to visit unchanged.
        for (var i = _settings.Playlists.Count - 1; i >= 0; i--)
        {
            var p = _settings.Playlists[i];
            var left = p.Items.Where(x => !gone.Contains(x)).ToList();
            if (left.Count == 0) { emptyPlaylists.Add(p.WallpaperId); _settings.Playlists.RemoveAt(i); }
            else if (left.Count != p.Items.Count) { _settings.Playlists[i] = p with { Items = left }; }
        }
        SavePlaylists();
        _settings.Starred.RemoveAll(gone.Contains);
        // A playlist emptied by the removal is treated like a removed image: its screens and
        // assignments go too.
        var displayGone = gone.Concat(emptyPlaylists).ToHashSet();
        var stepping = _engine.Screens.Select(s => s.Monitor.Device)
            .Where(d => _engine.On(d)?.Id is { } cur && displayGone.Contains(cur)).ToList();
        foreach (var k in _settings.Assignments
            .Where(kv => displayGone.Contains(kv.Value)).Select(kv => kv.Key).ToList())
        {
            _settings.Assignments.Remove(k);
        }
        if (_settings.CurrentId is { } cur2 && displayGone.Contains(cur2)) { _settings.CurrentId = null; }
        // Screens that showed a removed item go to the bundled wallpaper; quiet, so no error box.
        if (stepping.Count > 0 && Entry("builtin.elec-pcb") is { } b)
        {
            Pick(b, stepping, quiet: true);
        }
        foreach (var id in displayGone)
        {
            _engine.Remove(id); // a shown copy of a removed image lingers otherwise
        }
        foreach (var p in _settings.Playlists)
        {
            _engine.Refresh(p.WallpaperId); // fewer items, or gone: the placements follow
        }
        _settings.Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Puts <paramref name="ids"/> on the screens one each, round-robin - so a couple of
    /// images are different per display straight away, not one picture three times.
    /// </summary>
    public void SpreadAcrossScreens(IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) { return; }
        if (_engine.Frozen) { SetFrozen(false); }
        var devices = _engine.Screens.Select(s => s.Monitor.Device).ToList();
        for (var i = 0; i < devices.Count; i++)
        {
            // Example: two ids on three screens give screen 0 the first, screen 1 the second,
            // screen 2 the first again.
            if (Entry(ids[i % ids.Count]) is { } e) { Pick(e, new[] { devices[i] }); }
        }
    }

    /// <summary>
    /// Starts a playlist from its first item on <paramref name="devices"/> - the ticked
    /// screens; null means all.
    /// </summary>
    public void StartPlaylist(Playlist playlist, IReadOnlyList<string>? devices)
    {
        if (playlist.Items.Count == 0) { return; }
        // Live wallpapers in a playlist need Premium.
        if (!_premium.IsPremium && RotationNeedsPremium(playlist.Items))
        {
            _log($"rotation {playlist.Id}: live wallpapers in it need Premium");
            ShowPaywall(L.S("paywall.feature.rotation"));
            return;
        }
        if (_engine.Frozen) { SetFrozen(false); }
        var at = _settings.Playlists.FindIndex(p => p.Id == playlist.Id);
        if (at >= 0) { _settings.Playlists[at] = playlist; } else { _settings.Playlists.Add(playlist); }
        // Restarting a playlist that already exists replaces it and resets its position to the
        // first item.
        _settings.PlaylistStates[playlist.Id] = new PlaylistState { Position = 0, ChangedAt = DateTimeOffset.UtcNow };
        SavePlaylists();
        _log($"rotation {playlist.Id}: {playlist.Items.Count} items, every {playlist.Minutes} min, "
             + $"shuffle {playlist.Shuffle}, different {playlist.DifferentPerScreen}, "
             + $"on {(devices is null ? "all screens" : string.Join(", ", devices))}");
        // The pick stores the assignment; the refresh then makes the placement read the fresh
        // state.
        if (Entry(playlist.WallpaperId) is { } p && Pick(p, devices))
        {
            _engine.Refresh(playlist.WallpaperId);
        }
        // The timer check is pushed back a full interval so the first item is not advanced
        // straight away.
        _nextPlaylistTick = DateTime.UtcNow + PlaylistTickEvery;
    }

    /// <summary>Stops a rotation: its screens keep the picture they showed, or fall back to
    /// the bundled one, and the playlist goes.</summary>
    public void StopPlaylist(string pid)
    {
        if (FindPlaylist(pid) is not { } playlist)
        {
            return;
        }
        // What each screen is showing right now.
        var carried = DevicesOn(playlist.WallpaperId)
            .Select((d, i) => (d, PlaylistItem(pid, i))).ToList();
        _settings.Playlists.RemoveAll(x => x.Id == pid);
        SavePlaylists();
        foreach (var (device, next) in carried)
        {
            // A screen whose current item can't be found any more falls back to the bundled
            // wallpaper.
            if ((Entry(next) ?? Entry("builtin.elec-pcb")) is { } e)
            {
                Pick(e, new[] { device }, quiet: true);
            }
        }
        foreach (var k in _settings.Assignments.Where(kv => kv.Value == playlist.WallpaperId)
                     .Select(kv => kv.Key).ToList())
        {
            _settings.Assignments.Remove(k);
        }
        if (_settings.CurrentId == playlist.WallpaperId)
        {
            // Null when no screen showed the playlist.
            _settings.CurrentId = carried.FirstOrDefault().Item2;
        }
        _engine.Remove(playlist.WallpaperId);
        _settings.Save();
        _log($"rotation {pid}: stopped");
        Changed?.Invoke();
    }

    /// <summary>Shows the given playlist's next picture on its screens.</summary>
    public void AdvancePlaylist(string pid) => AdvancePlaylist(pid, DateTimeOffset.UtcNow);

    /// <summary>A step's save is common work - the step and the tick both land here.</summary>
    private void AdvancePlaylist(string pid, DateTimeOffset now)
    {
        if (FindPlaylist(pid) is not { } p)
        {
            return;
        }
        _settings.PlaylistStates[pid] = PlaylistLogic.Advance(LiveItems(p), State(pid), now);
        SavePlaylists();
        _engine.Refresh(p.WallpaperId); // one placement restyles its displayed screens
        _log($"rotation {pid}: advanced");
        Changed?.Invoke();
    }

    /// <summary>
    /// How often playlist timers are checked.
    /// </summary>
    private static readonly TimeSpan PlaylistTickEvery = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Advances every playlist that is on a screen and due.
    /// </summary>
    private void StillsTick(DateTime now)
    {
        if (now < _nextPlaylistTick)
        {
            return;
        }
        _nextPlaylistTick = now + PlaylistTickEvery;
        if (_settings.Playlists.Count == 0)
        {
            return;
        }
        // Only playlists on a screen advance; an off-screen one keeps its place.
        var on = _engine.Screens.Select(s => _engine.On(s.Monitor.Device)?.Id).OfType<string>().ToHashSet();
        var nowOffset = DateTimeOffset.UtcNow;
        foreach (var p in _settings.Playlists.ToList())
        {
            if (on.Contains(p.WallpaperId)
                && PlaylistLogic.IsDue(LiveItems(p), State(p.Id), nowOffset))
            {
                AdvancePlaylist(p.Id, nowOffset);
            }
        }
    }

    /// <summary>
    /// The window's playlist rows: the screens each is on, its position, its next change and
    /// what it shows on each screen.
    /// </summary>
    public IReadOnlyList<UiPlaylist> PlaylistViews()
    {
        return _settings.Playlists.Select(p =>
        {
            var live = LiveItems(p);
            var st = State(p.Id);
            var n = live.Items.Count;
            var index = n == 0 ? 0
                : p.Shuffle && st.Order.Count == n ? st.Position % n
                : ((st.Position % n) + n) % n;
            var devices = DevicesOn(p.WallpaperId);
            var displayed = devices.Select((_, i) => PlaylistItem(p.Id, i)).ToList();
            return new UiPlaylist(p, devices, n, index, PlaylistLogic.NextChange(live, st), displayed);
        }).ToList();
    }

    /// <summary>Steps every screen forward (or back, with a negative step).</summary>
    public void Next(int step = 1)
    {
        Step(step, null);
    }
}
