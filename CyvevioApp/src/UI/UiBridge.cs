using Windows.Graphics;
using Cyvevio.Core.Catalog;
using Cyvevio.Core.Config;
using Cyvevio.Core.Licensing;
using Cyvevio.Core.Package;
using Cyvevio.Core.Power;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;
using Cyvevio.Platform.Desktop;

namespace Cyvevio.App.UI;

/// Ponte entre a UI nativa e o motor. A UI nunca faz I/O — pede, e o motor entrega.
internal sealed class UiBridge : IUiActions, Store.ITrayActions, Store.Onboarding.IOnboardingActions
{
    private readonly AppController _app;
    private readonly Thumbnails _thumbs;
    private readonly DesktopMatch _desktop;
    private readonly SynchronizationContext _loop;
    private readonly string _version;
    private readonly UiHost _host;
    private bool _statePending;

    public const string PreviewKey = "preview:";

    /// Último preview gerado por papel de parede, pra apagar o anterior quando chega um novo.
    private readonly Dictionary<string, string> _previews = new();

    public UiBridge(AppController app, Thumbnails thumbs, DesktopMatch desktop, SynchronizationContext loop, string version, Action<string> log)
    {
        _app = app;
        _thumbs = thumbs;
        _desktop = desktop;
        _loop = loop;
        _version = version;
        _host = new UiHost(this, log);
        app.Changed += Push;
        app.PaywallRequested += reason =>
        {
            Open();
            _host.Post(w => w.ShowPaywall(reason));
        };
        thumbs.Ready += (id, path) =>
        {
            _host.Post(w => w.SetThumbnail(id, path));
            _host.OnUi(() => UiSatellites.Each(x => x.SetThumbnail(id, path)));
        };
    }

    /// Mostra a janela (já pode estar aberta: traz pra frente).
    public void Open() => _host.Show(State(), true);

    /// Janela de Primeira Execução (menu de bandeja). Mostra a janela e manda abrir a tela de
    /// boas-vindas por cima, SEM marcar WelcomeShown:true.
    public void OpenWelcome()
    {
        _host.Show(State(), false);
        _host.Post(w => w.ShowOnboarding());
    }

    public void ToggleTray(RectInt32? icon) => _host.ToggleTray(State(), icon);

    public void Shutdown() => _host.Shutdown();

    private void Push()
    {
        if (!_host.IsOpen || _statePending)
        {
            return;
        }
        _statePending = true;
        // O motor pode avisar de qualquer thread; o estado é montado no loop do motor.
        _loop.Post(_ =>
        {
            _statePending = false;
            var s = State();
            _host.Post(w => w.Update(s));
            _host.OnUi(() => UiSatellites.Each(x => x.Update(s)));
        }, null);
    }

    private UiState State()
    {
        var e = _app.Engine;
        var screens = e.Screens.Select(s => new UiScreen(
            s.Monitor.Device, $"{(int)s.Monitor.Bounds.Width}×{(int)s.Monitor.Bounds.Height}",
            e.On(s.Monitor.Device)?.Id, _app.ShownEntry(s.Monitor.Device)?.Id)).ToList();

        // Só UI e sem telas do motor: as telas vêm dos monitores descobertos, com o
        // que as configurações pedirem — pra dar pra ver a janela sem rodar o motor.
        if (UiDev.UiOnly && screens.Count == 0)
        {
            screens = Monitors.All().Select(m => new UiScreen(m.Device,
                $"{(int)m.Bounds.Width}×{(int)m.Bounds.Height}",
                _app.Settings.Assignments.GetValueOrDefault(m.Device) ?? _app.Settings.CurrentId, null)).ToList();
        }

        var wallpapers = _app.Installed.Select(w => new UiWallpaper(w.Id, w.Title, w.Type, w.Featured, w.BuiltIn,
            _thumbs.For(w), _app.IsStarred(w.Id), _app.IsLocked(w), !w.BuiltIn && !_app.IsFromCatalog(w.Id),
            Premium.IsPremiumWallpaper(w, _app.Library.BundledIds))).ToList();

        var s = _app.Settings;
        var p = _app.Premium;
        var claims = p.Claims;
        // TODA view derivada da licença passa por premium.IsPremium (chave + determinação
        // pro dispositivo em cache), nunca claims.IsPremiumNow sozinho (= só chave): chave
        // assinada, válida e não expirada ainda pode vir determinada como gratuita pelo
        // servidor (25 tentativas de reset, tela de troca, chave bloqueada, reclamada por
        // outro dispositivo) — mostrar isso como Premium seria só enfeite errado.
        var premium = new UiPremium(p.IsPremium, claims?.Plan,
            claims?.PlanEnds is { } pe ? DateTimeOffset.FromUnixTimeSeconds(pe) : null,
            claims is { } ? DateTimeOffset.FromUnixTimeSeconds(claims.Exp) : null,
            p.DeviceId, p.License.OrderCode, p.License.KeyMismatch,
            p.PendingCheckout?.Url, p.Busy,
            p.Message ?? (Premium.Open && !p.License.IsPremium ? L.S("win.premium.alphaOpen") : null),
            p.DefaultRail, p.KeyKind, Premium.Open && !p.License.IsPremium,
            p.Coupon?.Code, p.Coupon?.Discount ?? 0);

        var cat = _app.Catalog;
        var catalog = new UiCatalog(cat.Items.Select(i => new UiCatalogItem(i.Id, i.Title,
                // Da etiqueta da loja, com o built-in correspondente como rede
                i.WindowsType ?? _app.BuiltInFor(i)?.Type ?? WallpaperType.Web,
                CatalogCategories.Of(i), _app.IsPremiumItem(i), _app.IsInstalled(i),
                i.ThumbUrl, i.PreviewUrl, i.DownloadCount, i.Created, i.BundleStem, _app.FreeUntil(i)) { LocalId = _app.LocalIdOf(i) })
            .ToList(), cat.Loading, cat.Error, cat.Installing, cat.Message, cat.Tone, _app.CatalogLoaded);

        var featured = _app.Library.All.Where(w => w.Featured && w.BuiltIn).Select(w =>
            new UiWallpaper(w.Id, w.Title, w.Type, w.Featured, w.BuiltIn, _thumbs.For(w),
                _app.IsStarred(w.Id), _app.IsLocked(w), !w.BuiltIn && !_app.IsFromCatalog(w.Id),
                Premium.IsPremiumWallpaper(w, _app.Library.BundledIds))).ToList();
        var userImages = _app.Images.Images.Select(i => new UiImage(i.Id, i.Title, _app.Images.PathOf(i.Id), i.Width, i.Height)).ToList();

        return new UiState(_version, wallpapers, screens, e.Frozen, e.Battery,
            s.ReactToMusic, s.AudioSensitivity, _app.AudioListening, Startup.Enabled, e.StatusText(),
            ScreenSaverSetup.Enabled, ScreenSaverSetup.TimeoutMinutes,
            s.RotationEnabled, s.RotationMinutes, s.ScheduleEnabled, s.ScheduleEntries.ToList(),
            s.Language ?? "pt-BR", premium, catalog, s.ShareUsageCount,
            s.MatchDesktop, DesktopMatch.Blocked,
            featured, userImages, _app.PlaylistViews(), s.RotationFavoritesOnly, _app.WindowNotice, s.DesktopMenu, s.Starred.Count,
            new UiLogSend(p.LogsSending, p.LogsRef, p.LogsError));
    }

    private void OnLoop(Action a) => _loop.Post(_ => a(), null);
    public void Pick(string id, string? device) => OnLoop(() => { var e = _app.Entry(id); if (e is not null) { _app.Pick(e, device is null ? null : new[] { device }); } });
    public void RequestConfig(string id) => OnLoop(() =>
    {
        var view = _app.ConfigView(id);
        _host.Post(w => w.ShowConfig(view));
    });
    public void RequestPreview(string id, int width, int height) => OnLoop(() =>
    {
        var e = _app.Entry(id);
        if (e is null || Playlist.IsPlaylist(id)) { return; }
        var dir = Path.Combine(Settings.Folder, "Previews");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, new string(id.Where(char.IsLetterOrDigit).Take(40).ToArray())
            + "-" + DateTime.UtcNow.Ticks + ".png");
        _thumbs.Still(e, width, height, path, _app.Settings.Configs.GetValueOrDefault(id), done =>
        {
            // Substitui o preview anterior do mesmo papel, mas não apaga quando o
            // callback entrega de novo o mesmo path.
            if (done is not null)
            {
                if (_previews.TryGetValue(id, out var prev) && prev != done)
                {
                    try { File.Delete(prev); } catch (IOException) { }
                }
                _previews[id] = done;
                _host.Post(w => w.SetThumbnail(UiBridge.PreviewKey + id, done));
                // Entre os abertos, só o fluxo de boas-vindas recebe o preview.
                _host.OnUi(() => UiSatellites.Each(x =>
                {
                    if (x is Cyvevio.App.UI.Store.Onboarding.OnboardingFlow)
                    {
                        x.SetThumbnail(UiBridge.PreviewKey + id, done);
                    }
                }));
            }
        });
    });
    public void SetConfig(string id, string key, ConfigValue value) => OnLoop(() => _app.SetConfig(id, key, value));
    public void ResetConfig(string id) => OnLoop(() =>
    {
        _app.ResetConfig(id);
        var view = _app.ConfigView(id);
        if (view is not null)
        {
            _host.Post(w => w.ShowConfig(view));
        }
    });
    public void SetFrozen(bool frozen) => OnLoop(() => _app.SetFrozen(frozen));
    public void SetBattery(BatteryBehavior b) => OnLoop(() => _app.SetBattery(b));
    public void SetReactToMusic(bool on) => OnLoop(() => _app.SetReactToMusic(on));
    public void SetAudioSensitivity(double db) => OnLoop(() => _app.SetAudioSensitivity(db));
    public void SetStartWithWindows(bool on) => OnLoop(() => _app.SetStartWithWindows(on));
    public void SetRotation(bool on, int minutes) => OnLoop(() => _app.SetRotation(on, minutes));
    public void SetRotationFavoritesOnly(bool on) => OnLoop(() => _app.SetRotationFavoritesOnly(on));
    public void SetDesktopMenu(bool on) => OnLoop(() => _app.SetDesktopMenu(on));

    /// Fecha a notificação do Premium.
    public void ClearPremiumMessage() => OnLoop(() => _app.Premium.ClearMessage());

    public void StepWallpaper(int delta, string? device) => OnLoop(() => _app.Step(delta, device is null ? null : new[] { device }));

    public void SetSchedule(bool on, IReadOnlyList<ScheduleEntry> entries) => OnLoop(() => _app.SetSchedule(on, entries));

    public void SetScreenSaver(bool on, int minutes) => OnLoop(() => _app.SetScreenSaver(on, minutes));

    public void Import(string path) => OnLoop(() => _app.Import(path));
    public void Remove(string id) => OnLoop(() => _app.Remove(id));
    public void RemoveDownloaded() => OnLoop(_app.RemoveDownloaded);

    public void ToggleStar(string id) => OnLoop(() => _app.ToggleStar(id));

    public void Export(string id, string path) => OnLoop(() => _app.Export(id, path));

    public void OpenLogs() => OnLoop(AppController.OpenLogFolder);

    public void SendLogs() => OnLoop(() => _app.Premium.SendLogs(_version));

    public void Activate(string code) => OnLoop(() => _app.Premium.Activate(code));

    public void Deactivate() => OnLoop(() => _app.Premium.Deactivate());

    public void Purchase(Rail rail, string email) => OnLoop(() => _app.Premium.Purchase(rail, email));

    public void ApplyCoupon(string code, string email) => OnLoop(() => _app.Premium.ApplyCoupon(code, email));

    public void RemoveCoupon() => OnLoop(() => _app.Premium.RemoveCoupon());

    public void ReopenCheckout() => OnLoop(() => _app.Premium.ReopenCheckout());

    public void AbandonCheckout() => OnLoop(() => _app.Premium.AbandonCheckout());

    public void CheckActivation() => OnLoop(() => _app.Premium.CheckNow());

    public void RefreshCatalog() => OnLoop(_app.RefreshCatalog);

    /// Botão Recarregar: retry forçado.
    public void RefreshCatalogNow() => OnLoop(() => _app.RefreshCatalog(true));

    public void LoadCatalogIfNeeded() => OnLoop(_app.LoadCatalogIfNeeded);

    public void InstallFromCatalog(string recordId, string? device) => OnLoop(() => _app.InstallFromCatalog(recordId, device));

    public void SetShareUsage(bool on) => OnLoop(() => { _app.Settings.ShareUsageCount = on; _app.Settings.Save(); Push(); });

    public void RequestPaywall(string reason) => _host.Post(w => w.ShowPaywall(reason));

    /// Põe na Tela de Bloqueio uma imagem do papel (ou do que a playlist exibe na tela).
    /// Falhas são avisadas na UI.
    public void UseOnLockScreen(string id)
    {
        OnLoop(() =>
        {
            var screens = _app.Engine.Screens;
            var target = screens.FirstOrDefault(s => s.Monitor.Primary) ?? screens.FirstOrDefault();
            var entry = Playlist.IsPlaylist(id) && target is not null
                && _app.OnScreen(target.Monitor.Device) == id
                ? _app.ShownEntry(target.Monitor.Device)
                : _app.Entry(id);
            if (entry is null || Playlist.IsPlaylist(entry.Id))
            {
                return; // playlist sem nada resolvido pra exibir / id que não é papel nem playlist
            }

            // Usa o tamanho da tela-alvo quando conhecido; cai em 1920×1080 quando não há tela.
            var bounds = target?.Monitor.Bounds;
            var (w, h) = ((int)(bounds?.Width ?? 1920), (int)(bounds?.Height ?? 1080));

            _thumbs.Still(entry, w, h, LockScreenImage.NewPath(id), _app.Settings.Configs.GetValueOrDefault(entry.Id),
                async path =>
                {
                    try
                    {
                        if (path is null)
                        {
                            throw new InvalidOperationException(L.S("win.lockscreen.noStill"));
                        }
                        await LockScreenImage.ApplyAsync(path);
                        _app.Tell(L.S("win.lockscreen.done.title"), L.F("win.lockscreen.done.text", entry.Title));
                    }
                    catch (Exception e)
                    {
                        _app.Log("lock screen: " + e.Message);
                        _app.Tell(L.S("win.lockscreen.error.title"), e.Message);
                    }
                });
        });
    }

    public void ImportImages(IReadOnlyList<string> paths) => OnLoop(() => _app.ImportImages(paths));

    public void RemoveImages(IReadOnlyList<string> ids) => OnLoop(() => _app.RemoveImages(ids));

    public void SpreadAcrossScreens(IReadOnlyList<string> ids) => OnLoop(() => _app.SpreadAcrossScreens(ids));

    public void StartPlaylist(Playlist playlist, IReadOnlyList<string> devices) => OnLoop(() => _app.StartPlaylist(playlist, devices));

    public void StopPlaylist(string id) => OnLoop(() => _app.StopPlaylist(id));

    public void AdvancePlaylist(string id) => OnLoop(() => _app.AdvancePlaylist(id));

    public void SetMatchDesktop(bool on) => OnLoop(() => { _desktop.SetEnabled(on); Push(); });

    // ---------------------------------------------------------------------
    // Idioma
    // ---------------------------------------------------------------------

    /// Troca o idioma: muda AGORA a tabela de textos (L.Use) e reagenda o resto na thread do motor.
    public void SetLanguage(string? choice)
    {
        L.Use(choice);
        OnLoop(() => _app.SetLanguage(choice));
    }

    public Action? QuitApp { get; set; }

    public Updater? Updater { get; set; }

    public void Next(int step) => OnLoop(() => _app.Next(step));

    public void Quit() => OnLoop(() => QuitApp?.Invoke());

    public string? UpdateVersion => Updater?.ReadyVersion;

    public void RestartToUpdate() => OnLoop(() => Updater?.RestartToUpdate());

    public void SendFeedback() => OnLoop(AppController.OpenFeedback);

    /// Boas-vindas: mudo dos sons, guardado nas configurações.
    public bool SoundMuted => _app.Settings.OnboardingSoundMuted;

    public void SetSoundMuted(bool muted) => OnLoop(() =>
    {
        _app.Settings.OnboardingSoundMuted = muted;
        _app.Settings.Save();
    });

    /// As boas-vindas seguram o motor (Engine.Hold) até o fim.
    public void OnboardingStarted() => OnLoop(() => _app.Engine.Hold = true);

    /// Fim das boas-vindas: solta o motor e marca como vistas.
    public void OnboardingFinished() => OnLoop(() =>
    {
        _app.Engine.Hold = false;
        _app.Settings.OnboardingVersion = 3;
        _app.Settings.WelcomeShown = true;
        _app.Settings.Save();
    });
}
