using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using static Cyvevio.App.Premium;
using Cyvevio.Core.Package;

namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>
/// The first run: an intro, then three steps. Pick a wallpaper, with the premium offer
/// on a locked one. See what makes it yours. Then the ready step. The chosen
/// wallpaper plays behind the steps.
/// </summary>
internal sealed class OnboardingFlow : Grid, IUiSatellite
{
    enum Step { Pick, Yours, Ready }
    public const int CurrentVersion = 3;
    const double BottomClearance = 96;
    readonly StoreContext _ctx;
    readonly Dictionary<string, string> _thumbs;
    readonly Grid _backdrop = new();   // the chosen wallpaper, crossfading behind the steps
    readonly Grid _introLayer = new(); // the intro's own layer above it, independent of the steps
    readonly Grid _stage = new() { Padding = new Thickness(56, 22, 56, 22) };
    readonly StackPanel _corner = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        HorizontalAlignment = HorizontalAlignment.Right,
    };

    // While true the intro is on stage, and the backdrop and the steps stay empty.
    bool _showsIntro = true;
    readonly OnboardingSound _sound;
    /// <summary>The intro, on <see cref="_introLayer"/> while it is on stage.</summary>
    PrismIntro _intro;
    Step _step = Step.Pick;
    string _previewId = "";
    string _lastFree = "";
    bool _ended;
    string _signature;
    bool _soundMuted;
    // Null until the first snapshot; a change to true is the buying moment.
    bool? _wasPremium;
    readonly Dictionary<string, string> _stills;
    readonly HashSet<string> _stillsAsked = [];
    Microsoft.UI.Dispatching.DispatcherQueueTimer _settleTimer;
    /// <summary>What is currently on the backdrop, kept across redraws so the picture fades.</summary>
    Grid _media;
    string _mediaKey;           // style|pick: redraw only when one of them changes
    bool _mediaHasStill;        // whether the pick's full-size still is already in _media
    ScrollViewer _row;
    // The offer's e-mail and coupon entry.
    string _email = "", _coupon = "";
    bool _askEmail, _showCoupon;
    string _localError;
    bool _focusEmail;
    Canvas _readyArrow;

    /// <summary>Fires once, with whether the main window should open.</summary>
    public event Action<bool> Finished;

    /// <summary>The screen the user chose to reach through the flow; Home unless a step asked for another.</summary>
    public StoreRoute RequestedRoute { get; private set; }

    /// <summary>Fires with true when the ready step comes on screen, and with false when it leaves.</summary>
    public event Action<bool> SystemChromeChanged;

    /// <summary>Where the tray icon is, for the ready step's arrow; null when it is not known.</summary>
    public Func<Rect?> TrayIconRect { get; set; }

    /// <param name="step">A step's name ("pick", "yours", "ready") opens the flow on that step, past
    /// the intro, as the UI-only mode's "onboarding:&lt;step&gt;" page asks; anything else starts at
    /// the intro.</param>
    public OnboardingFlow(StoreContext ctx, string? step)
    {
        _ctx = ctx;
        _thumbs = [];
        _stills = ctx.Previews;
        if (Enum.TryParse(step, true, out Step start)) { _step = start; _showsIntro = false; }
        // The engine is held from here until Finish lets it go; the sound starts as last set.
        (_ctx.Actions as IOnboardingActions)?.OnboardingStarted();
        _soundMuted = (_ctx.Actions as IOnboardingActions)?.SoundMuted ?? false;
        _sound = new OnboardingSound();
        // Kept above the other layers, which would otherwise paint over it.
        Canvas.SetZIndex(_corner, 2);
        Children.Add(_backdrop);
        Children.Add(_introLayer);
        Children.Add(_stage);
        Children.Add(_corner);
        // The foreach variable is fresh each iteration, so each lambda reports its own key.
        foreach (var key in new[] { VirtualKey.Escape, VirtualKey.Enter })
        {
            var accelerator = new KeyboardAccelerator { Key = key };
            // Handled only when OnKey acted; a TextBox with focus gets Enter back.
            accelerator.Invoked += (_, e) => e.Handled = OnKey(key, e.Element);
            KeyboardAccelerators.Add(accelerator);
        }
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
        // Runs after the layers are added, so the intro lands in _introLayer. Later calls to
        // RenderAll rebuild the same four layers; the order of Children.Add sets their paint
        // order.
        RenderAll();
    }

    UiState State => _ctx.State;

    /// <summary>What the carousel shows: the free picks plus the premium ones picked for it.</summary>
    IReadOnlyList<UiWallpaper> Picks => (State?.Lineup ?? []).Where(w => !IsPremiumPick(w) || PremiumPicks.Contains(w.Id)).ToList();

    UiWallpaper Selected => Picks.FirstOrDefault(p => p.Id == _previewId);
    bool Locked => Selected?.Locked ?? false;
    UiPremium Premium => State?.Premium;

    public void Update(UiState state)
    {
        _ctx.State = state;
        // A pick that is not in the list (or none yet) is chosen again.
        if (_previewId.Length == 0 || Selected is null) ChoosePreviewAtStart();
        // The buying moment: a purchase takes the lock off the chosen card, and the card
        // it was bought from goes live.
        if (state.Premium.IsPremium && _wasPremium == false
            && Selected is { Locked: false })
        {
            _lastFree = _previewId;           // a declined offer needs a card to fall back on
            _ctx.Actions.Pick(_previewId);
        }
        // Recorded after the check above, so the next snapshot compares against this one.
        _wasPremium = state.Premium.IsPremium;

        // Only a snapshot that changes what is shown rebuilds the flow.
        string signature = Signature(state);
        // An unchanged signature skips the rebuild, which would otherwise restart the backdrop,
        // the row's scroll position and any text being typed in the offer.
        if (signature == _signature) return;
        _signature = signature;
        RenderAll(keepIntro: true);
    }

    /// <summary>
    /// Covers each lineup entry's id, lock and whether it has a thumbnail, then the premium state,
    /// busy flag, checkout, message, coupon and language. Any of these changing redraws the flow;
    /// anything else does not.
    /// </summary>
    string Signature(UiState s) =>
        string.Join(',', s.Lineup?.Select(w => $"{w.Id}:{w.Locked}:{w.Thumbnail != null}") ?? []) +
        $"|{(s.Premium.IsPremium ? "premium" : "free")}|{s.Premium.Busy}|{s.Premium.PendingCheckoutUrl}|{s.Premium.Message}|{s.Premium.Coupon}|{s.Language}";

    /// <summary>
    /// Ids prefixed "preview:" are the full-size stills asked for by AskStill; any other id is a
    /// card thumbnail.
    /// </summary>
    public void SetThumbnail(string id, string path)
    {
        if (id.StartsWith("preview:", StringComparison.Ordinal))
        {
            id = id["preview:".Length..];
            _stills[id] = path;
            // Only the backdrop is touched for a still, so the carousel and the offer keep their
            // state.
            if (id == _previewId) RenderBackdrop();   // the still behind the video
            return;
        }
        _thumbs[id] = path;
        // A thumbnail for a wallpaper not in the row changes nothing on screen, so it skips the
        // redraw.
        if (Picks.Any(p => p.Id == id)) RenderAll(keepIntro: true);
    }

    /// <summary>
    /// Order of preference: the snapshot's own thumbnail, then one delivered through SetThumbnail,
    /// then the context's cache. Null when none has arrived.
    /// </summary>
    string Thumb(UiWallpaper w) => w.Thumbnail ?? _thumbs.GetValueOrDefault(w.Id) ?? _ctx.Thumbnails.GetValueOrDefault(w.Id);

    /// <summary>
    /// Opens on the first screen's wallpaper when it is in the row and unlocked, otherwise
    /// on the PCB built-in or the first unlocked pick. The last free pick is what a
    /// declined offer falls back on.
    /// </summary>
    void ChoosePreviewAtStart()
    {
        // With an empty lineup _previewId stays "", and Update will call this again on the next
        // snapshot.
        if (Picks.Count == 0) return;

        // Null when there are no screens or the first shows nothing; no pick's Id matches then,
        // and the flow falls back on the free pick.
        string current = State?.Screens.FirstOrDefault()?.Shows;
        // PCB: the flagship circuit-board live wallpaper; the first unlocked pick (or the
        // lineup head) is the fallback for a lineup that does not carry it.
        var free = Picks.FirstOrDefault(p => p.Id == "builtin.elec-pcb" && !p.Locked)
                   ?? Picks.FirstOrDefault(p => !p.Locked) ?? Picks[0];
        // The pick to open on: the screen's own, when it is unlocked.
        var first = Picks.FirstOrDefault(p => p.Id == current && !p.Locked) ?? free;

        // A developer override for the opening pick.
        string dev = Environment.GetEnvironmentVariable("CYVEVIO_ONBOARDING_PREVIEW");
        // The override may name a locked pick, which opens straight on the offer; _lastFree still
        // gets a free card to fall back on.
        if (dev?.Length > 0 && Picks.FirstOrDefault(p => p.Id == dev) is { } wanted)
        {
            _previewId = wanted.Id;
            _lastFree = wanted.Locked ? free.Id : wanted.Id;
            return;
        }

        _previewId = first.Id;
        // first is never locked unless it came from the Picks[0] fallback, in which case free is
        // the same card.
        _lastFree = first.Locked ? free.Id : first.Id;
    }

    void RenderAll(bool keepIntro = false)
    {
        RenderCorner();
        if (_showsIntro)
        {
            // The intro covers everything: nothing behind it is kept.
            _backdrop.Children.Clear();
            _media = null;
            _stage.Children.Clear();
            // A re-render for a language or a snapshot keeps the intro that is running.
            if (keepIntro && _intro is not null) return;
            ShowIntro();
            return;
        }
        // Leaving the intro removes its glow and player from the tree.
        _introLayer.Children.Clear();
        RenderBackdrop();
        RenderStage();
        // The capture name carries the step, and "-offer" while a locked card is chosen.
        DevRender.Later(this, $"ob-{_step.ToString().ToLowerInvariant()}{(Locked ? "-offer" : "")}", 1.5);
    }

    void ShowIntro()
    {
        // One intro at a time.
        _intro?.Stop();
        _introLayer.Children.Clear();
        _introLayer.Children.Add(GlowEllipse());
        _intro = new PrismIntro(EndIntro);
        _introLayer.Children.Add(_intro);
        DevRender.Later(this, "ob-intro", 6);
    }

    /// <summary>The lavender glow rising from the bottom edge.</summary>
    static Ellipse GlowEllipse()
    {
        var glow = new Ellipse
        {
            Width = 800, Height = 620,
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
            RenderTransform = new TranslateTransform { Y = 380 },
        };
        glow.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = StoreTheme.WithAlpha(Glow, .28), Offset = 0 },
                new GradientStop { Color = StoreTheme.WithAlpha(Glow, 0), Offset = 1 },
            },
        };
        return glow;
    }

    void EndIntro()
    {
        // The intro's own end and a key press can both arrive; only the first ends it.
        if (!_showsIntro) return;
        _showsIntro = false;
        _ctx.Log("onboarding: intro done");
        _intro?.Stop();
        _intro = null;
        // With _showsIntro now false this builds the backdrop and the current step.
        RenderAll();
    }

    void RenderCorner()
    {
        // The corner is rebuilt from scratch each time, so the language selector disappears once
        // the intro is gone.
        _corner.Children.Clear();

        // During the intro the language sits beside the sound, so somebody who cannot read
        // the intro can change it before anything else is up.
        if (_showsIntro)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new FontIcon { Glyph = "\uE774", FontSize = 12, Foreground = StoreTheme.Brush(Chrome) });
            label.Children.Add(StoreFonts.Label(LanguageName(State?.Language ?? L.Language), 12, StoreFonts.Regular, Chrome, align: TextAlignment.Left));
            var selector = new PlainButton(Capsule.Round(new Border
            {
                Height = 32, Padding = new Thickness(12, 0, 12, 0),
                Background = StoreTheme.Brush(StoreTheme.White(0.08)),
                Child = label,
            }), null, L.S("settings.language"));
            var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight };
            // "" hands the choice back to the system language.
            foreach (var code in new[] { "pt-BR", "en", "" })
            {
                var item = new MenuFlyoutItem { Text = LanguageName(code) };
                // Copied into a local for the click handler, one per item.
                string picked = code;
                item.Click += (_, _) => SetLanguage(picked);
                menu.Items.Add(item);
            }
            selector.Flyout = menu;
            _corner.Children.Add(selector);
        }

        var icon = new FontIcon { Glyph = _soundMuted ? "\uE74F" : "\uE767", FontSize = 12 };
        icon.Foreground = StoreTheme.Brush(Chrome);
        var plate = new Grid { Width = 32, Height = 32 };
        plate.Children.Add(new Ellipse { Fill = StoreTheme.Brush(StoreTheme.White(0.08)) });
        plate.Children.Add(icon);
        _corner.Children.Add(new PlainButton(plate, ToggleSound,
            L.S(_soundMuted ? "onboarding.sound.unmute" : "onboarding.sound.mute")));
    }

    /// <summary>In its own language, which is the point of showing it somebody who cannot read the rest.</summary>
    static string LanguageName(string code) => code switch
    {
        "pt-BR" => "Português",
        "en" => "English",
        _ => L.S("store.settings.language.system"),
    };

    void SetLanguage(string code)
    {
        _ctx.Log($"onboarding: language {code}");
        _ctx.Actions.SetLanguage(code);
        // The selector shows the new language without waiting for a snapshot.
        if (_ctx.State is { } s) _ctx.State = s with { Language = code };
        // keepIntro keeps a running intro from restarting; Relocalize then swaps its text in
        // place.
        RenderAll(keepIntro: true);
        _intro?.Relocalize();
    }

    void ToggleSound()
    {
        _soundMuted = !_soundMuted;
        _ctx.Log($"onboarding: sound muted {_soundMuted}");
        (_ctx.Actions as IOnboardingActions)?.SetSoundMuted(_soundMuted);
        _sound.SetMuted(_soundMuted);
        // Only the corner changes, so the rest of the flow is not rebuilt for a mute.
        RenderCorner();
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        UiSatellites.Add(this);
        // The first still request waits for load, since the requested size comes from ActualWidth
        // and the raster scale.
        StillSoon();
        _sound.Start(_soundMuted);
        // Tells the host the current chrome state on load: true only when the ready step is
        // already showing.
        SystemChromeChanged?.Invoke(!_showsIntro && _step == Step.Ready);
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Registration is undone on unload; sound and intro stop with the window.
        UiSatellites.Remove(this);
        _sound.Stop();
        _intro?.Stop();
    }

    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The ready step's arrow is laid out against the window's size.
        if (!_showsIntro && _step == Step.Ready) RenderStage();
    }

    void RenderBackdrop()
    {
        // The Yours step shows a blurred, low-resolution still with no clip; the other steps show
        // the live picture.
        bool blurred = _step == Step.Yours;
        // Only the picture crossfades, as a whole.
        string style = blurred ? "blurred" : "live";
        string key = style + "|" + _previewId;
        // A new media grid is built when the style or the pick changes, or when the old one was
        // removed from the backdrop, for instance by the intro clearing it.
        if (key != _mediaKey || _media is null || _media.Parent != _backdrop)
        {
            // Only an old grid still in the tree is faded out; a detached one has nothing on
            // screen to fade from.
            Grid old = _media is { Parent: not null } m ? m : null;
            _mediaKey = key;
            _mediaHasStill = false;
            // With nothing to fade from, the new picture shows at once at full opacity; otherwise
            // it starts invisible and fades in above the old one.
            _media = new Grid { Opacity = old is null ? MediaOpacity : 0 };
            FillMedia(_media, blurred);
            // Clearing also drops the previous step's shades; AddShade lays new ones at the end.
            _backdrop.Children.Clear();
            if (old != null) _backdrop.Children.Add(old);
            _backdrop.Children.Add(_media);
            if (old != null)
                FadeTo(_media, MediaOpacity, 350, () =>
                {
                    // Clips in the outgoing grid are stopped before it leaves the tree, so none
                    // keeps decoding after removal.
                    foreach (var c in old.Children.OfType<ClipPlayer>()) c.Stop();   // before it goes, not after
                    _backdrop.Children.Remove(old);
                });
        }
        else
        {
            // The still that arrived after the grid was built goes in at index 0, under a clip if
            // there is one. The blurred Yours view is skipped because it uses its own 48px
            // picture.
            if (!_mediaHasStill && _step != Step.Yours
                && _stills.GetValueOrDefault(_previewId) is { } cached)
            {
                // Decoded at least 1920 logical pixels wide, wider on a larger window.
                _media.Children.Insert(0, Picture(cached, Math.Max(1920, (int)ActualWidth)));
                _mediaHasStill = true;
            }
            // The old shades go; AddShade lays the current step's own.
            foreach (var c in _backdrop.Children.Where(c => c != _media && c is not Grid).ToList())
                _backdrop.Children.Remove(c);
            // Completes a fade that was replaced before it finished.
            if (_media.Opacity != MediaOpacity) FadeTo(_media, MediaOpacity, 350);
        }
        // Runs on both paths, after the media, so the shades paint above the picture.
        AddShade();
    }

    /// <summary>The media's resting opacity.</summary>
    static double MediaOpacity => 1;

    static void FadeTo(UIElement e, double to, int ms, Action done = null)
    {
        // FillBehavior.Stop releases the animated value when it ends; the base value set below is
        // what remains.
        var fade = new DoubleAnimation { From = e.Opacity, To = to, Duration = TimeSpan.FromMilliseconds(ms), FillBehavior = FillBehavior.Stop, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        var sb = new Storyboard();
        Storyboard.SetTarget(fade, e);
        Storyboard.SetTargetProperty(fade, "Opacity");
        sb.Children.Add(fade);
        // done runs on completion, after the fade reaches its end.
        if (done != null) sb.Completed += (_, _) => done();
        // Set before Begin, so the element rests at the target once the animation lets go.
        e.Opacity = to;   // hold the result past the fill
        sb.Begin();
    }

    void FillMedia(Grid media, bool blurred)
    {
        // The thumbnail is the fallback picture while no full-size still exists.
        var clipSrc = Selected is { } p ? Thumb(p) : null;
        if (blurred)
        {
            if (clipSrc != null)
            {
                // Decoding at 48 logical pixels wide and stretching to fill gives the blur; the
                // 1.15 scale pushes its soft edges out of view.
                var img = Picture(clipSrc, 48);     // 48px of a 1920px image is a blur by construction
                img.Opacity = 0.75;
                img.RenderTransform = new ScaleTransform { ScaleX = 1.15, ScaleY = 1.15 };
                img.RenderTransformOrigin = new Point(.5, .5);
                media.Children.Add(img);
                media.Children.Add(new Border { Background = StoreTheme.Brush(StoreTheme.Black(.25)) });
            }
            // The lavender glow from the intro comes back under the Yours step.
            media.Children.Add(GlowEllipse());
            return;
        }
        // A cached full-size still is preferred to the thumbnail, which is decoded at 1920 only.
        if (_stills.GetValueOrDefault(_previewId) is { } cached)
        {
            media.Children.Add(Picture(cached, Math.Max(1920, (int)ActualWidth)));
            _mediaHasStill = true;
        }
        else if (clipSrc != null)
        {
            media.Children.Add(Picture(clipSrc, 1920));
        }
        var rec = Record(_previewId);
        // A clip is added only for a wallpaper found in the catalogue that has a preview video;
        // otherwise the still or thumbnail stands alone.
        if (rec != null && PreviewVideos.Clip(rec) is not null)
        {
            // Centred, and sized to cover the window at the clip's own 16:9.
            var clip = new ClipPlayer(rec) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            void Fit()
            {
                double w = ActualWidth, h = ActualHeight;
                // Before the first layout the size is zero; the SizeChanged handler below sizes
                // the clip later.
                if (w <= 0 || h <= 0) return;
                const double video = 16.0 / 9;
                double bw, bh;
                // Cover rather than contain: on a 1920×1200 window the ratio 1.6 is under 16:9, so
                // the clip becomes 2133×1200 and the sides are cropped.
                if (w / h > video) { bw = w; bh = w * 9 / 16; } else { bh = h; bw = h * 16 / 9; }   // cover, not contain
                clip.Width = bw;
                clip.Height = bh;
            }
            Fit();
            void OnSize(object _, SizeChangedEventArgs __) => Fit();
            SizeChanged += OnSize;
            // The handler is detached when the clip unloads, so a replaced clip is not resized
            // after it is gone.
            clip.Unloaded += (_, _) => SizeChanged -= OnSize;
            media.Children.Add(clip);
        }
    }

    /// <summary>
    /// Matches the catalogue item by local id, stem, or stem with the "builtin." prefix; the first
    /// match wins.
    /// </summary>
    UiCatalogItem Record(string id) => State?.Catalog.Items.FirstOrDefault(i => i.LocalId == id || i.Stem == id || "builtin." + i.Stem == id);

    void AddShade()
    {
        switch (_step)
        {
            // Shades differ per step: the pick step keeps the picture bright in the middle band
            // for the cards, the later steps dim it evenly.
            case Step.Pick:
                // Two scrims: the text must stay legible, the picture should stay present.
                // A vignette behind the head first.
                _backdrop.Children.Add(new Border
                {
                    Background = new RadialGradientBrush
                    {
                        Center = new Point(.5, .22), GradientOrigin = new Point(.5, .22),
                        RadiusX = .48, RadiusY = .48,
                        GradientStops = { new GradientStop { Color = StoreTheme.Black(.55), Offset = 0 }, new GradientStop { Color = StoreTheme.Black(0), Offset = 1 } },
                    },
                });
                // Top 50% dark, clear from 30% to 52%, then 78% dark at the bottom where the row,
                // offer and footer sit.
                _backdrop.Children.Add(new Border { Background = StoreTheme.Vertical(
                    (StoreTheme.Black(.5), 0), (StoreTheme.Black(0), .3), (StoreTheme.Black(0), .52), (StoreTheme.Black(.78), 1)) });
                break;
            case Step.Yours:
                _backdrop.Children.Add(new Border { Background = StoreTheme.Brush(StoreTheme.WithAlpha(Night, .35)) });
                break;
            case Step.Ready:
                _backdrop.Children.Add(new Border { Background = StoreTheme.Brush(StoreTheme.Black(.35)) });
                break;
        }
    }

    /// <summary>
    /// A wallpaper preview cropped to cover, not stretched: the catalogue's images are not
    /// all 16:9, and <see cref="Stretch.Fill"/> would distort them.
    /// </summary>
    internal static Image Picture(string path, int decodeWidth) => new()
    {
        Stretch = Stretch.UniformToFill,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Source = new BitmapImage { UriSource = new Uri(path), DecodePixelWidth = decodeWidth, DecodePixelType = DecodePixelType.Logical },
    };

    void RenderStage()
    {
        _stage.Children.Clear();
        // Each stage builder adds its own children to the emptied stage.
        switch (_step)
        {
            case Step.Pick: PickStage(); break;
            case Step.Yours: YoursStage(); break;
            case Step.Ready: ReadyStage(); break;
        }
    }

    void Go(Step step)
    {
        // Read before _step changes, so the chrome event fires only when the ready step is entered
        // or left.
        bool wasReady = _step == Step.Ready;
        _step = step;
        _ctx.Log($"onboarding: step {step}");
        // Rebuilds the backdrop too, since each step has its own shade and the Yours step its own
        // blurred picture.
        RenderAll();
        if (wasReady != (step == Step.Ready))
            SystemChromeChanged?.Invoke(step == Step.Ready);
    }

    // ---- shared pieces -------------------------------------------------

    static readonly Color Night = StoreTheme.Rgb(11, 11, 15);
    // The lavender glow under the intro and the Yours step.
    static readonly Color Glow = StoreTheme.Rgb(128, 82, 214);
    static readonly Color Chrome = StoreTheme.Rgb(214, 217, 223);
    static readonly Color Dim = StoreTheme.Rgb(174, 179, 188);
    static readonly Color Body = StoreTheme.Rgb(207, 211, 218);

    /// <summary>The premium built-ins shown in the first step's row beside the free ones.</summary>
    static readonly HashSet<string> PremiumPicks = ["builtin.smoke", "builtin.nebula-orion"];

    /// <summary>The step eyebrow: "step n of 3" and a bar that fills to a full spectrum.</summary>
    static StackPanel ProgressBar(int n, bool full = false)
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        };
        // The step count is fixed at three.
        var label = StoreFonts.Label(L.F("onboarding.step", n, 3), 12, StoreFonts.Regular,
            StoreTheme.White(full ? .75 : .7), align: TextAlignment.Left);
        label.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(label);
        var track = new Grid { Width = 220, Height = 4, VerticalAlignment = VerticalAlignment.Center };
        // The full bar draws without a track, all spectrum.
        if (!full) track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.White(.18)) });
        track.Children.Add(new Border
        {
            Width = full ? 220 : 220d * n / 3, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2),
            Background = StoreTheme.Horizontal(StoreTheme.Spectrum
                .Select((c, i) => (c, (double)i / (StoreTheme.Spectrum.Length - 1))).ToArray()),
        });
        bar.Children.Add(track);
        return bar;
    }

    // ---- Step 1: pick a wallpaper ----------------------------------------

    void PickStage()
    {
        // Fixed insets from the top keep the head and the progress bar apart.
        var progress = ProgressBar(1);
        progress.Margin = new Thickness(0, 22, 0, 0);
        _stage.Children.Add(progress);

        var head = new StackPanel
        {
            Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 92, 0, 0),
        };
        head.Children.Add(Shadowed(StoreFonts.Label(L.S("onboarding.pick.title"), 46, StoreFonts.Bold, StoreTheme.Text, -1.2, align: TextAlignment.Center)));
        var lead = StoreFonts.Label(
            L.S("onboarding.pick.lead"),
            17, StoreFonts.Regular, StoreTheme.White(.85), maxLines: 3, align: TextAlignment.Center);
        lead.MaxWidth = 560;
        lead.HorizontalAlignment = HorizontalAlignment.Center;
        head.Children.Add(lead);
        _stage.Children.Add(head);

        var bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 116) };
        // The offer card shows above the row only while a locked card is chosen.
        if (Locked)
        {
            var offer = Offer();
            offer.Margin = new Thickness(0, 0, 0, 28);
            bottom.Children.Add(offer);
        }
        bottom.Children.Add(PickRow());

        // The caption sits 19 under the cards and 14 over the actions.
        var contents = Caption();
        contents.Margin = new Thickness(0, 19, 0, 14);
        bottom.Children.Add(contents);
        // A locked pick keeps the primary button's space but hides it, so the footer does not jump
        // between free and locked cards.
        bottom.Children.Add(Footer(L.F("onboarding.use", Selected?.Title ?? ""), UsePick, hidesPrimary: Locked));
        _stage.Children.Add(bottom);
    }

    /// <summary>Centres a heading line.</summary>
    static UIElement Shadowed(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }

    void UsePick()
    {
        // The primary can still be reached by Enter while locked, so the check is repeated here.
        if (Locked) return;   // a relock outran the click
        // The pick that is accepted becomes the fallback for any later declined offer.
        _lastFree = _previewId;
        _ctx.Actions.Pick(_previewId);
        Go(Step.Yours);
    }

    TextBlock Caption()
    {
        var p = Selected;
        // A fixed line height, so the actions under it do not move between premium and free picks.
        var t = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Height = 17 };
        StoreFonts.Style(t, 14, StoreFonts.Regular);
        t.TextAlignment = TextAlignment.Center;
        t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = p?.Title ?? "", FontWeight = StoreFonts.Semibold, Foreground = StoreTheme.Brush(StoreTheme.Text) });
        // Labels are lowercased to sit mid-line after the title.
        string kind = L.S(p is { Type: WallpaperType.Image } ? "store.detail.type.still" : "store.detail.type.live").ToLowerInvariant();
        string premium = L.S(IsPremiumPick(p) ? "badge.premium" : "badge.free").ToLowerInvariant();
        t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $" · {kind} · {premium}", Foreground = StoreTheme.Brush(StoreTheme.White(.65)) });
        return t;
    }

    // Premium: locked now, or not among the free built-ins.
    static bool IsPremiumPick(UiWallpaper e) => e is not null && (e.Locked || !FreeBuiltIns.Contains(e.Id));

    ScrollViewer PickRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Bottom,
            // Room above and below for the focused card's rim and shadow, and at the ends
            // for the first and last card to reach the middle.
            Padding = new Thickness(640, 30, 640, 30),
        };
        // The width ahead of the chosen card plus half of it is the scroll distance that puts
        // it in the middle.
        double before = 0, chosenWidth = 0, pad = 640;
        bool chosenSeen = false;
        foreach (var e in Picks)
        {
            bool focused = e.Id == _previewId;
            // The chosen card is drawn larger, 220×138 against 176×110.
            double w = focused ? 220 : 176, h = focused ? 138 : 110;
            if (focused) { chosenSeen = true; chosenWidth = w; }
            else if (!chosenSeen) before += w + 14;   // Spacing between the cards ahead of it
            var img = new Grid
            {
                Width = w, Height = h, CornerRadius = new CornerRadius(14),
                Background = StoreTheme.Brush(StoreTheme.CardRaised),
            };
            // The tinted fill stays behind a card whose thumbnail never arrives.
            if (Thumb(e) is { } src) img.Children.Add(Picture(src, 440));
            // Premium or free, on every card, so the user knows before the offer asks.
            img.Children.Add(Capsule.Round(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8),
                Padding = new Thickness(8, 3, 8, 3),
                Background = StoreTheme.Brush(StoreTheme.Rgba(10, 11, 14, .75)),
                Child = StoreFonts.Label(L.S(IsPremiumPick(e) ? "badge.premium" : "badge.free"), 10,
                    StoreFonts.Bold, IsPremiumPick(e) ? StoreTheme.Premium : StoreTheme.Still,
                    .6, align: TextAlignment.Left),
            }));
            var card = StoreShadow.Wrap(Rim.Over(img,
                focused ? StoreTheme.Text : StoreTheme.White(.14), 14, focused ? 3 : 1),
                StoreTheme.Black(focused ? .55 : .45), focused ? 30 : 20, focused ? 24 : 16, 14, 0);
            card.VerticalAlignment = VerticalAlignment.Bottom;
            string id = e.Id;
            // The id is copied so each card's handler chooses its own wallpaper.
            row.Children.Add(new PlainButton(card, () => Choose(id), e.Title));
        }

        var scroller = new ScrollViewer
        {
            Content = row, Height = 198,
            // The row's own 30 above and below, given back to the layout.
            Margin = new Thickness(0, -30, 0, -30),
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Kept on the field; this stage does not read it again.
        _row = scroller;
        // The row reaches past the stage to the window's edges, and its end padding is half
        // the window, so any card can sit in the middle.
        void Fit()
        {
            // The row widens past the stage padding by half the difference to the window; zero
            // when the stage is as wide as the window.
            double outward = Math.Max(0, (ActualWidth - _stage.ActualWidth) / 2);
            scroller.Margin = new Thickness(-outward, -30, -outward, -30);
            // End padding is at least 640 and at least half the window, so the first and last card
            // can reach the middle.
            pad = Math.Max(640, ActualWidth / 2);
            row.Padding = new Thickness(pad, 30, pad, 30);
        }
        // Fit runs on load because the window and stage sizes are only known then; the recenter
        // follows so it uses the new padding.
        scroller.Loaded += (_, _) => { Fit(); Recenter(); };
        scroller.SizeChanged += (_, _) => Recenter();
        row.SizeChanged += (_, _) => Recenter();
        void OnSize(object _, SizeChangedEventArgs __) => Fit();
        SizeChanged += OnSize;
        // Detached on unload, so an old row left from a redraw is not refitted.
        scroller.Unloaded += (_, _) => SizeChanged -= OnSize;
        return scroller;

        void Recenter()
        {
            // Before layout the viewer has no viewport or extent, and ChangeView would scroll
            // against zero sizes.
            if (scroller.ViewportWidth <= 0 || scroller.ExtentWidth <= 0) return;
            // Scroll offset = pad + before + half the chosen card − half the viewport. With pad
            // 640, before 380 and a 1280 viewport: 640 + 380 + 110 − 640 = 490.
            scroller.ChangeView(Math.Max(0, pad + before + chosenWidth / 2 - scroller.ViewportWidth / 2), null, null, disableAnimation: true);
        }
    }

    void Choose(string id)
    {
        // Choosing the chosen card again does nothing, which also keeps the decline button from
        // rebuilding when the fallback is already on.
        if (id == _previewId) return;
        _previewId = id;
        _ctx.Log($"onboarding: preview {id}{(Selected?.Locked == true ? " (locked: offer)" : "")}");
        // Only unlocked cards become the fallback; browsing a locked card keeps the last free one.
        if (Selected is { Locked: false }) _lastFree = id;
        // Restarts the settle timer, so passing through several cards asks for one still only.
        StillSoon();
        // The backdrop and the stage are rebuilt, not the corner.
        RenderBackdrop();
        RenderStage();
        DevRender.Later(this, $"ob-pick-{id}", 1.5);
    }

    /// <summary>
    /// Asks for the pick's still once the user has settled on it: one request at rest,
    /// not one per card passed on the way.
    /// </summary>
    void StillSoon()
    {
        if (_settleTimer is null)
        {
            // Created once on first use and reused; the timer runs on this element's dispatcher.
            _settleTimer = DispatcherQueue.CreateTimer();
            _settleTimer.IsRepeating = false;
            _settleTimer.Tick += (_, _) => AskStill();
        }
        // Stopping before a restart gives each new pick the full settle time.
        _settleTimer.Stop();
        _settleTimer.Interval = PickSettle;
        _settleTimer.Start();
    }

    /// <summary>How long a pick has to stay chosen before its still is asked for.</summary>
    static readonly TimeSpan PickSettle = TimeSpan.FromMilliseconds(300);

    void AskStill()
    {
        // Each pick's still is asked for at most once per flow; Add returns false for one already
        // asked. A window with no width yet asks nothing.
        if (_previewId.Length == 0 || ActualWidth <= 0 || !_stillsAsked.Add(_previewId)) return;
        var xr = XamlRoot;
        double scale = xr?.RasterizationScale ?? 1;
        // The request is in physical pixels, capped at 3840×2400: a 1280-wide window at scale 1.5
        // asks for 1920.
        int w = (int)Math.Min(3840, ActualWidth * scale);
        int h = (int)Math.Min(2400, ActualHeight * scale);
        _ctx.Actions.RequestPreview(_previewId, w, h);
    }

    // ---- Footer: one place for skip / back / primary -------------------

    /// <summary>
    /// The three controls every step shares: skip quiet at the left end, back unfilled,
    /// the primary filled at the right. Skip in one spot on every step keeps it findable.
    /// </summary>
    Grid Footer(string primary, Action action, bool hidesPrimary = false)
    {
        // Columns: skip at 0, a flexible spacer at 1, back at 2, the primary at 3.
        var foot = new Grid { ColumnSpacing = 12, Margin = new Thickness(56, 0, 56, 0) };
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        foot.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var skip = new PlainButton(StoreFonts.Label(L.S("onboarding.button.skip"), 14, StoreFonts.Regular,
            StoreTheme.White(.65), align: TextAlignment.Left), () => Finish(false),
            L.S("onboarding.help.skip")) { VerticalAlignment = VerticalAlignment.Center };
        foot.Children.Add(skip);

        var back = GlassButton(L.S("onboarding.button.back"), Back, padding: 24, fontSize: 15);
        Grid.SetColumn(back, 2);
        foot.Children.Add(back);

        var go = StoreButtons.Primary(primary, action, padding: 24, fontSize: 15, height: 48);
        if (hidesPrimary)
        {
            // Hidden rather than removed, so the row keeps its layout.
            go.Opacity = 0;
            go.IsEnabled = false;
        }
        else Default(go);
        Grid.SetColumn(go, 3);
        foot.Children.Add(go);
        return foot;
    }

    /// <summary>Takes focus once it is laid out.</summary>
    static void Default(Control c) => c.Loaded += (_, _) => c.Focus(FocusState.Programmatic);

    /// <summary>
    /// The translucent pill for a secondary action beside a filled one.
    /// </summary>
    internal static PlainButton GlassButton(string title, Action click, double height = 48, double padding = 24, bool fill = false, double fontSize = 15)
    {
        var label = StoreFonts.Label(title, fontSize, StoreFonts.Regular, StoreTheme.Text, align: TextAlignment.Left);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        var plate = Capsule.Round(new Border
        {
            Height = height, Padding = new Thickness(padding, 0, padding, 0),
            Background = StoreTheme.Brush(StoreTheme.White(.12)),
            Child = label,
        });
        var button = new PlainButton(plate, click, null) { HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Pressed lightens the fill from 12% to 20% white.
        button.Pressed += pressed => plate.Background = StoreTheme.Brush(StoreTheme.White(pressed ? .2 : .12));
        return button;
    }


    void Back()
    {
        switch (_step)
        {
            // From the first step, back to the intro.
            case Step.Pick:
                // Setting the flag and rendering starts a fresh intro, since keepIntro is false.
                _showsIntro = true;
                RenderAll();
                break;
            case Step.Yours: Go(Step.Pick); break;
            case Step.Ready: Go(Step.Yours); break;
        }
    }

    bool OnKey(VirtualKey key, DependencyObject from)
    {
        // Escape is the footer's skip; any other key is the primary the step already
        // offers, except while a text box has the keyboard.
        if (key == VirtualKey.Escape)
        {
            Finish(false);
            return true;
        }
        // Enter inside a text box is left to the box: the e-mail field handles it itself.
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox) return false;
        // Enter ends the intro, takes the pick, moves to the ready step, or finishes opening the
        // main window; the pick step does nothing on a locked card, as UsePick returns.
        if (_showsIntro) EndIntro();
        else if (_step == Step.Pick) UsePick();
        else if (_step == Step.Yours) Go(Step.Ready);
        else Finish(true);
        return true;
    }

    void Finish(bool openMain, StoreRoute route = null)
    {
        // Only once: two exits clicked quickly would otherwise both end it.
        if (_ended) return;
        _ended = true;
        // The timer is stopped so no still request goes out after the flow ends.
        _settleTimer?.Stop();
        // A locked preview may still be on a screen: the last free pick goes back on
        // before the flow ends.
        var locked = Picks.Where(p => p.Locked).Select(p => p.Id).ToHashSet();
        // Runs only when a screen shows a locked pick and there is a fallback; _lastFree is ""
        // when the lineup was empty.
        if (State?.Screens.Any(s => s.Shows is { } m && locked.Contains(m)) == true && _lastFree.Length > 0)
            _ctx.Actions.Pick(_lastFree);
        // Set before Finished fires, so a handler can read the route.
        RequestedRoute = route ?? StoreRoute.Home; _ctx.Log($"onboarding: finished (open main: {openMain}, {RequestedRoute.Section})");
        _sound.Stop();
        _intro?.Stop();
        (_ctx.Actions as IOnboardingActions)?.OnboardingFinished();
        Finished?.Invoke(openMain);
    }

    /// <summary>Ends the flow as a skip, for when the window goes away under it.</summary>
    public void Abandon() => Finish(false);

    // ---- The offer card ------------------------------------------------

    /// <summary>
    /// The glass fill of the cards: an acrylic tint, with the same tint made more opaque as
    /// the fallback.
    /// </summary>
    internal static Brush GlassFill(Color tint, double alpha) => new AcrylicBrush
    {
        TintColor = tint, TintOpacity = alpha, TintLuminosityOpacity = .10,
        FallbackColor = StoreTheme.WithAlpha(tint, Math.Min(1, alpha + .25)),
    };

    /// <summary>
    /// A glass card with a light rim and a soft shadow.
    /// </summary>
    internal static Grid GlassCard(UIElement content, double radius, Color tint, double alpha,
        double rim, double shadowAlpha, double shadowRadius, double shadowY, Thickness padding)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(radius), Background = GlassFill(tint, alpha), Padding = padding, Child = content,
        };
        // The rim is a 1-pixel line at the given white alpha.
        return StoreShadow.Wrap(Rim.Over(card, StoreTheme.White(rim), radius,
            1), StoreTheme.Black(shadowAlpha), shadowRadius, shadowY, radius, 0);
    }

    FrameworkElement Offer()
    {
        var s = Premium;
        var content = new StackPanel { Spacing = 14 };

        var combo = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
        };
        combo.Children.Add(Capsule.Round(new Border
        {
            Padding = new Thickness(10, 5, 10, 5), Background = StoreTheme.Gold(),
            Child = StoreFonts.Label(L.S("badge.premium"), 11, StoreFonts.Heavy, StoreTheme.GoldInk, 1.2, align: TextAlignment.Left),
        }));
        var live = StoreFonts.Label(L.S("onboarding.offer.live"), 13,
            StoreFonts.Regular, Dim, align: TextAlignment.Left);
        live.VerticalAlignment = VerticalAlignment.Center;
        combo.Children.Add(live);
        content.Children.Add(combo);

        content.Children.Add(StoreFonts.Label(L.F("onboarding.offer.title", Selected?.Title ?? ""), 32, StoreFonts.Heavy, StoreTheme.Text, -.8, 2, align: TextAlignment.Left));
        content.Children.Add(StoreFonts.Label(L.S("onboarding.offer.body"), 15, StoreFonts.Regular, Body, align: TextAlignment.Left, maxLines: 3));

        var perks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        foreach (var key in new[] { "onboarding.offer.c1", "onboarding.offer.c2", "onboarding.offer.c3" })
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var mark = StoreIcons.View(StoreIcon.Check, 14, 2.6, StoreTheme.Premium);
            mark.VerticalAlignment = VerticalAlignment.Center;
            cell.Children.Add(mark);
            cell.Children.Add(StoreFonts.Label(L.S(key), 13, StoreFonts.Regular, Chrome, align: TextAlignment.Left));
            perks.Children.Add(cell);
        }
        content.Children.Add(perks);

        // While a checkout URL is pending, the e-mail, coupon, error and buy/decline controls are
        // replaced by the waiting row.
        if (s?.PendingCheckoutUrl != null)
        {
            // A checkout is open in the browser: wait for it, cancel it, or reopen its page.
            var wait = new Grid { ColumnSpacing = 10 };
            wait.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            wait.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            wait.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            wait.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            wait.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            var label = StoreFonts.Label(L.S("onboarding.cta.waiting"), 13, StoreFonts.Regular,
                StoreTheme.White(.75), maxLines: 2, align: TextAlignment.Left);
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            wait.Children.Add(label);
            var cancel = StoreButtons.Glass(L.S("paywall.waiting.cancel"), () => _ctx.Actions.AbandonCheckout(), height: 34);
            Grid.SetColumn(cancel, 2);
            wait.Children.Add(cancel);
            var reopen = StoreButtons.Primary(L.S("onboarding.cta.reopen"), () => _ctx.Actions.ReopenCheckout(), height: 34, fontSize: 13, padding: 16);
            Grid.SetColumn(reopen, 3);
            wait.Children.Add(reopen);
            content.Children.Add(wait);
        }
        else
        {
            // Kept so the e-mail box can be given focus once it is laid out.
            TextBox emailBox = null;

            // The e-mail field appears once a purchase was tried without a plausible address.
            if (_askEmail)
            {
                var emailStack = new StackPanel { Spacing = 4 };
                // The entered text is stored on each change, so it survives redraws of the stage.
                emailBox = Field(L.S("paywall.email.placeholder"), _email, v => _email = v);
                // Enter in the e-mail box buys directly; it is marked handled so it is not read as
                // the step's primary.
                emailBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { Buy(); e.Handled = true; } };
                emailStack.Children.Add(emailBox);
                emailStack.Children.Add(StoreFonts.Label(L.S("win.paywall.email.note"), 11, StoreFonts.Regular, StoreTheme.Muted, align: TextAlignment.Left, maxLines: 2));
                content.Children.Add(emailStack);
            }
            // The coupon entry shows only while toggled open and no coupon is applied yet.
            if (_showCoupon && s?.Coupon == null)
            {
                var entry = new Grid { ColumnSpacing = 8 };
                entry.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                entry.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var box = Field(L.S("paywall.coupon.placeholder"), _coupon, v => _coupon = v);
                entry.Children.Add(box);
                // The coupon is applied with the trimmed e-mail as typed so far, which may be
                // empty.
                var apply = StoreButtons.Glass(L.S("paywall.coupon.apply"), () => _ctx.Actions.ApplyCoupon(_coupon.Trim(), _email.Trim()), height: 38);
                Grid.SetColumn(apply, 1);
                entry.Children.Add(apply);
                content.Children.Add(entry);
            }
            if (s?.Coupon is { } code)
                content.Children.Add(StoreFonts.Label(
                    L.F("paywall.coupon.on", code, s.CouponDiscount),
                    13, StoreFonts.Semibold, StoreTheme.Premium, align: TextAlignment.Left));
            // A local e-mail error takes precedence over the snapshot's message.
            if ((_localError ?? s?.Message) is { } note)
                content.Children.Add(StoreFonts.Label(note, 12, StoreFonts.Regular, StoreTheme.Rgb(255, 138, 138), align: TextAlignment.Left, maxLines: 3));

            // Buy on the left, decline on the right, in two equal halves.
            var actions = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 4, 0, 0) };
            actions.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            actions.Children.Add(BuyButton(s?.Busy ?? false));
            // Declining names the free wallpaper that goes back on.
            string keptTitle = Picks.FirstOrDefault(x => x.Id == _lastFree)?.Title ?? "";
            // Declining chooses the fallback card through the normal path; if it is already
            // chosen, Choose returns without change.
            var no = GlassButton(L.F("onboarding.offer.decline", keptTitle), () => Choose(_lastFree), height: 52,
                padding: 20, fill: true, fontSize: 14);
            Grid.SetColumn(no, 1);
            actions.Children.Add(no);
            content.Children.Add(actions);

            var coupon = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            StoreFonts.Style(coupon, 13, StoreFonts.Regular);
            coupon.Foreground = StoreTheme.Brush(StoreTheme.Text);
            coupon.Inlines.Add(new Microsoft.UI.Xaml.Documents.Underline { Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = L.S("onboarding.offer.coupon") } } });
            // Toggling redraws the stage only; the typed coupon and e-mail are kept in fields.
            content.Children.Add(new PlainButton(coupon, () => { _showCoupon = !_showCoupon; RenderStage(); })
            { HorizontalAlignment = HorizontalAlignment.Center });

            // Focus moves only after the user's own click on buy, never on navigation.
            if (emailBox != null && _focusEmail)
            {
                // Cleared so a later redraw, such as a snapshot or a card change, does not pull
                // focus back.
                _focusEmail = false;
                emailBox.Loaded += (_, _) => emailBox.Focus(FocusState.Programmatic);
            }
        }

        var card = GlassCard(content, 28, StoreTheme.Rgb(18, 19, 24), .62, .14, .5, 40, 24,
            new Thickness(30, 28, 30, 28));
        card.Width = 700;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        return card;
    }

    /// <summary>The offer card's input: radius 10, 38 high, a quiet 8% fill with a 14% rim.</summary>
    static TextBox Field(string placeholder, string text, Action<string> changed)
    {
        var box = new TextBox
        {
            PlaceholderText = placeholder, Text = text, Height = 38,
            CornerRadius = new CornerRadius(10), VerticalContentAlignment = VerticalAlignment.Center,
            Background = StoreTheme.Brush(StoreTheme.White(.08)),
            BorderBrush = StoreTheme.Brush(StoreTheme.White(.14)),
            BorderThickness = new Thickness(1),
        };
        StoreFonts.Style(box, 14, StoreFonts.Regular);
        // Every change is pushed to the caller, which keeps the text across rebuilds.
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>
    /// The premium purchase inside the offer card: wide and gold, with a soft gold glow.
    /// </summary>
    PlainButton BuyButton(bool busy)
    {
        // The Checkout rail uses its own button text.
        var usd = Premium?.DefaultRail == Cyvevio.Core.Licensing.Rail.Usd;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        if (busy) content.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = StoreTheme.Brush(StoreTheme.GoldInk) });
        content.Children.Add(StoreFonts.Label(L.S(usd ? "onboarding.cta.buy.usd" : "onboarding.cta.buy"),
            15, StoreFonts.Heavy, StoreTheme.GoldInk, align: TextAlignment.Left));

        var pill = Capsule.Round(new Border
        {
            Height = 52, Padding = new Thickness(26, 0, 26, 0), Background = StoreTheme.Gold(), Child = content,
        });
        var glow = StoreShadow.Wrap(pill, StoreTheme.WithAlpha(StoreTheme.GoldDark, .30), 14, 10, 26, 0);
        // Disabled while busy; Buy also returns on Busy, for Enter from the e-mail box.
        var button = new PlainButton(glow, Buy, null) { HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !busy };
        button.Pressed += pressed => glow.Opacity = pressed ? .85 : 1;
        return button;
    }

    void Buy()
    {
        var s = Premium;
        // No premium state or a purchase in flight: nothing is started.
        if (s == null || s.Busy) return;

        if (!Cyvevio.Core.Licensing.LicenseClient.IsPlausibleEmail(_email))
        {
            // The first attempt only reveals the field, without an error. The error appears once
            // the field was shown and something was typed.
            _localError = _askEmail && _email.Length > 0 ? L.S("win.paywall.email.invalid") : null;
            _askEmail = true;
            _focusEmail = true;
            // Rebuilds the offer with the field, which then takes focus because _focusEmail is
            // set.
            RenderStage();
            return;
        }
        _localError = null;
        // The e-mail is checked untrimmed above and sent trimmed here.
        _ctx.Actions.Purchase(s.DefaultRail, _email.Trim());
    }

    // ---- Step 2: Yours ------------------------------------------------

    void YoursStage()
    {
        // What the window has beyond the 800 this layout needs goes half above the head
        // and the cards.
        double contentH = 800;
        // The spare height is split, half pushing the content down: a 1000 high window gives (1000
        // − 800 − 96) / 2 = 52.
        double bonus = Math.Max(0, (ActualHeight - contentH - BottomClearance) / 2);

        var progress = ProgressBar(2);
        progress.Margin = new Thickness(0, 22, 0, 0);
        _stage.Children.Add(progress);

        var head = new StackPanel
        {
            Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 92 + bonus, 0, 0),
        };
        head.Children.Add(Shadowed(StoreFonts.Label(L.S("onboarding.yours.title"), 46, StoreFonts.Bold, StoreTheme.Text, -1.2, align: TextAlignment.Center)));
        head.Children.Add(Shadowed(StoreFonts.Label(L.S("onboarding.yours.lead"), 17, StoreFonts.Regular, StoreTheme.White(.75), align: TextAlignment.Center)));
        _stage.Children.Add(head);

        // Three equal columns, one card each.
        var row = new Grid { ColumnSpacing = 20, Margin = new Thickness(StoreTheme.ContentMargin, 232 + bonus, StoreTheme.ContentMargin, 0), VerticalAlignment = VerticalAlignment.Top };
        for (int i = 0; i < 3; i++) row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var yours = new UIElement[] { YoursCard(L.S("onboarding.yours.screens.title"), L.S("onboarding.yours.screens.body"), ScreensArt()),
            YoursCard(L.S("onboarding.yours.photos.title"), L.S("onboarding.yours.photos.body"), PhotosArt()),
            YoursCard(L.S("onboarding.yours.battery.title"), L.S("onboarding.yours.battery.body"), BatteryArt()) };
        // Each card is placed in its own column, 0 to 2.
        for (int i = 0; i < 3; i++) { Grid.SetColumn((FrameworkElement)yours[i], i); row.Children.Add(yours[i]); }
        _stage.Children.Add(row);

        var go = Footer(L.S("onboarding.button.continue"), () => Go(Step.Ready));
        go.VerticalAlignment = VerticalAlignment.Bottom;
        // The footer sits 126 above the bottom, level with the pick step's.
        go.Margin = new Thickness(56, 0, 56, 126);
        _stage.Children.Add(go);
    }

    static FrameworkElement YoursCard(string title, string text, UIElement art)
    {
        var content = new StackPanel();
        var artBox = new Grid { Height = 200, Background = StoreTheme.Brush(StoreTheme.White(.03)) };
        artBox.Children.Add(art);
        content.Children.Add(artBox);
        var textBox = new StackPanel { Spacing = 8, Padding = new Thickness(24, 22, 24, 26) };
        textBox.Children.Add(StoreFonts.Label(title, 21, StoreFonts.Bold, StoreTheme.Text, -0.3, align: TextAlignment.Left));
        textBox.Children.Add(StoreFonts.Label(text, 14, StoreFonts.Regular, StoreTheme.Rgb(195, 199, 207), align: TextAlignment.Left, maxLines: 4));
        content.Children.Add(textBox);

        var card = StoreShadow.Wrap(Rim.Over(new Border
        {
            CornerRadius = new CornerRadius(26), Background = GlassFill(StoreTheme.Rgb(20, 21, 26), .6), Child = content,
        }, StoreTheme.White(.12), 26, 1), StoreTheme.Black(.4), 30, 24, 26, 0);
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    FrameworkElement Photo(UiWallpaper e, double w, double h, double radius = 10, double ring = 0)
    {
        // A picture that is not loaded yet shows the card fill behind it.
        var img = new Grid
        {
            Width = w, Height = h, CornerRadius = new CornerRadius(radius),
            Background = StoreTheme.Brush(StoreTheme.CardRaised),
        };
        // Decoded at twice the box width, for sharpness on high-density displays.
        if (e is { } p && Thumb(p) is { } src) img.Children.Add(Picture(src, (int)(w * 2)));
        // A faint rim keeps the photo's edge visible on the dark card; a ring marks the pick.
        var framed = Rim.Over(img, StoreTheme.White(.14), radius, 1);
        // The ring is drawn outside the faint rim, so both show.
        if (ring > 0) framed = Rim.Over(framed, StoreTheme.Text, radius, ring);
        return StoreShadow.Wrap(framed, StoreTheme.Black(.45), 15, 12, radius, 0);
    }

    /// <summary>Puts an element at a point on a canvas.</summary>
    static void Place(Canvas c, UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        c.Children.Add(e);
    }

    UIElement ScreensArt()
    {
        var current = Picks.FirstOrDefault(p => p.Id == _previewId);
        // A free pick beside it, on a second screen.
        var other = Picks.FirstOrDefault(p => p.Id != _previewId && !IsPremiumPick(p));
        var art = new Canvas();

        // The monitor's stand under the first screen.
        var top = new Microsoft.UI.Xaml.Shapes.Polygon { Fill = StoreTheme.Brush(StoreTheme.Rgb(58, 61, 69)) };
        top.Points.Add(new Point(6, 0)); top.Points.Add(new Point(24, 0));
        top.Points.Add(new Point(30, 14)); top.Points.Add(new Point(0, 14));
        Place(art, top, 114, 156);

        // The pick with its ring, and the free one on a laptop beside it.
        Place(art, Photo(current, 190, 110, 10, 2), 34, 46);
        Place(art, Photo(other, 118, 74, 8), 240, 76);
        Place(art, new Border { Width = 134, Height = 6, CornerRadius = new CornerRadius(0, 0, 6, 6), Background = StoreTheme.Brush(StoreTheme.Rgb(58, 61, 69)) }, 232, 150);
        return art;
    }

    UIElement PhotosArt()
    {
        // Up to three free picks, fanned; the first is drawn last, on top, and a little bigger.
        var picks = Picks.Where(p => !IsPremiumPick(p)).Take(3).ToList();
        var art = new Canvas();
        double[] angles = [0, -4, 7];
        double[] opacity = [1, .85, .6];
        double[] px = [66, 80, 96], py = [56, 40, 30];
        // Drawn from the last to the first, so the first lands on top.
        for (int i = picks.Count - 1; i >= 0; i--)
        {
            double w = i == 0 ? 200 : 190, h = i == 0 ? 124 : 118;
            var img = Photo(picks[i], w, h);
            img.Opacity = opacity[i];
            // Rotated about the card's centre, not its corner.
            img.RenderTransform = new RotateTransform { Angle = angles[i], CenterX = w / 2.0, CenterY = h / 2.0 };
            Place(art, img, px[i], py[i]);
        }

        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        var lockMark = StoreIcons.View(StoreIcon.Lock, 12, 2.4, StoreTheme.Still);
        lockMark.VerticalAlignment = VerticalAlignment.Center;
        chip.Children.Add(lockMark);
        chip.Children.Add(StoreFonts.Label(L.S("onboarding.yours.photos.chip"), 12, StoreFonts.Semibold, StoreTheme.Still, align: TextAlignment.Left));
        var plate = Capsule.Round(new Border
        {
            Height = 30, Padding = new Thickness(12, 0, 12, 0),
            Background = StoreTheme.Brush(StoreTheme.Rgb(18, 48, 31)), Child = chip,
        });
        Place(art, StoreShadow.Wrap(plate, StoreTheme.Black(.4), 10, 8, 15, 0), 236, 142);
        return art;
    }

    static UIElement BatteryArt()
    {
        static Border Chip(string t, bool on) =>
            new()
            {
                Padding = new Thickness(10, 5, 10, 5), CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = StoreTheme.Brush(on ? StoreTheme.WithAlpha(StoreTheme.Still, .14) : StoreTheme.White(.08)),
                Child = StoreFonts.Label(t, 12, StoreFonts.Regular, on ? StoreTheme.Still : StoreTheme.Text, align: TextAlignment.Left),
            };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 22,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A battery a little over half full, its charge a green-to-blue bar.
        var glyph = new Grid { Width = 120, Height = 58 };
        glyph.Children.Add(new Border
        {
            Width = 65.72, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(8),
            Background = StoreTheme.Horizontal((StoreTheme.Rgb(64, 179, 107), 0), (StoreTheme.Still, 1)),
        });
        glyph.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderBrush = StoreTheme.Brush(StoreTheme.White(.75)), BorderThickness = new Thickness(3),
        });
        // The body sits at the left of a 130-wide frame, with the terminal nub at its right end.
        var frame = new Grid { Width = 130, Height = 58 };
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        frame.Children.Add(glyph);
        frame.Children.Add(new Border
        {
            Width = 7, Height = 20, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(130 - 7, 0, 0, 0),
            CornerRadius = new CornerRadius(0, 4, 4, 0),
            Background = StoreTheme.Brush(StoreTheme.White(.75)),
        });
        row.Children.Add(frame);

        var why = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        why.Children.Add(Chip(L.S("onboarding.yours.battery.covered"), false));
        why.Children.Add(Chip(L.S("onboarding.yours.battery.battery"), false));
        why.Children.Add(Chip(L.S("onboarding.yours.battery.still"), true));
        row.Children.Add(why);
        return row;
    }

    // ---- Step 3: ready -------------------------------------------------

    void ReadyStage()
    {
        var cardContent = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        var icon = MiniPrism();
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        cardContent.Children.Add(icon);
        var title = StoreFonts.Label(L.S("onboarding.ready.title"), 40, StoreFonts.Bold, StoreTheme.Text, -1, align: TextAlignment.Center);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 4, 0, 0);
        cardContent.Children.Add(title);
        var lead = StoreFonts.Label(
            L.S("onboarding.ready.lead"),
            16, StoreFonts.Regular, Body, maxLines: 4, align: TextAlignment.Center);
        lead.MaxWidth = 460;
        lead.HorizontalAlignment = HorizontalAlignment.Center;
        cardContent.Children.Add(lead);
        // The premium line shows only to premium users while AlphaOpen is false.
        if ((Premium?.IsPremium ?? false) && !Premium.AlphaOpen)
            cardContent.Children.Add(Shadowed(StoreFonts.Label(L.S("onboarding.ready.premium"), 13, StoreFonts.Semibold, StoreTheme.Premium, align: TextAlignment.Center)));

        // Open first and biggest, close beside it.
        var choice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        var main = StoreButtons.Primary(L.S("onboarding.ready.open"), () => Finish(true), padding: 26, fontSize: 15, height: 50);
        Default(main);
        choice.Children.Add(main);
        choice.Children.Add(GlassButton(L.S("onboarding.ready.close"), () => Finish(false), height: 50, padding: 22, fontSize: 15));
        cardContent.Children.Add(choice);

        // Only the quiet line is a link: it opens the lock screen settings.
        var learn = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        StoreFonts.Style(learn, 13, StoreFonts.Regular);
        learn.Foreground = StoreTheme.Brush(Dim);
        learn.Inlines.Add(new Microsoft.UI.Xaml.Documents.Underline { Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = L.S("onboarding.ready.lock") } } });
        // The link ends the flow with the main window opening on the lock screen settings.
        cardContent.Children.Add(new PlainButton(learn, () => Finish(true, StoreRoute.Settings(SettingsSection.LockScreen))) { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        var hint = StoreFonts.Label(L.S("win.onboarding.ready.hint"), 12, StoreFonts.Regular, StoreTheme.White(.5), align: TextAlignment.Center, maxLines: 3);
        hint.MaxWidth = 480;
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        cardContent.Children.Add(hint);

        // The arrow's canvas goes in before the card, so the arrow lands behind it.
        var card = GlassCard(cardContent, 30, StoreTheme.Rgb(14, 15, 19), .62, .14, .55, 45, 30,
            new Thickness(40, 36, 40, 36));
        card.Width = 600;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // The arrow is laid out each time the card is measured, since its start depends on the
        // card's real size.
        card.SizeChanged += (_, _) => PlaceReadyArrow(card);
        _readyArrow = new Canvas { IsHitTestVisible = false };
        // Added before the card, so the card paints over the arrow's start.
        _stage.Children.Add(_readyArrow);
        _stage.Children.Add(card);

        var foot = new Grid { Margin = new Thickness(56, 0, 56, 126) };
        foot.VerticalAlignment = VerticalAlignment.Bottom;
        var progress = ProgressBar(3, full: true);
        progress.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(progress);
        // The ready step has no skip or primary in its footer; its own card carries open and
        // close.
        foot.Children.Add(GlassButton(L.S("onboarding.button.back"), Back, padding: 24, fontSize: 15));
        _stage.Children.Add(foot);
    }

    /// <summary>
    /// A small prism: a beam of light from the left, a triangle, and a fan of the
    /// spectrum's colours coming out of it.
    /// </summary>
    static Canvas MiniPrism()
    {
        double baselineW = 260, baselineH = 84;
        var icon = new Canvas { Width = baselineW, Height = baselineH };

        // The beam fades in from nothing towards the prism.
        var beam = new Rectangle { Width = 112, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
            Fill = StoreTheme.Horizontal((StoreTheme.White(0), 0), (StoreTheme.White(1), 1)) };
        Place(icon, beam, 0, 41);

        // Six rays from a common origin on the beam, each 10% of the height at its far end,
        // the first starting at 22% and each next one 10% lower.
        for (int i = 0; i < 6; i++)
        {
            // Ray i spans top .22 + .10i to .10 lower: the sixth runs .72 to .82 of the height.
            double top = .22 + .10 * i, bottom = top + .10;
            double H = baselineH;
            var ray = new Microsoft.UI.Xaml.Shapes.Polygon { Fill = StoreTheme.Brush(StoreTheme.Spectrum[i]) };
            // All rays start from .49 to .51 of the height at x 0, a thin band on the beam.
            ray.Points.Add(new Point(0, H * .49));            // the common origin, on the beam
            ray.Points.Add(new Point(baselineW * .52, H * top));
            ray.Points.Add(new Point(baselineW * .52, H * bottom));
            ray.Points.Add(new Point(0, H * .51));
            // Rays start at x 126, inside the prism, which is drawn afterwards and covers their
            // origin.
            Place(icon, ray, 126, 0);
        }

        // The prism: a faint outline behind a white triangle.
        var outline = new Microsoft.UI.Xaml.Shapes.Polygon { Fill = StoreTheme.Brush(StoreTheme.White(.25)) };
        outline.Points.Add(new Point(26, -4)); outline.Points.Add(new Point(58, 50)); outline.Points.Add(new Point(-6, 50));
        Place(icon, outline, 104, 15);
        var prism = new Microsoft.UI.Xaml.Shapes.Polygon { Fill = StoreTheme.Brush(StoreTheme.White(1)) };
        prism.Points.Add(new Point(26, 0)); prism.Points.Add(new Point(52, 46)); prism.Points.Add(new Point(0, 46));
        Place(icon, prism, 104, 15);
        return icon;
    }

    // ---- Arrow to the tray -----------------------------------------------

    /// <summary>Lays the arrow out against the card's real size, which only exists after layout.</summary>
    void PlaceReadyArrow(FrameworkElement card)
    {
        // Null before the ready step has been built.
        if (_readyArrow is null) return;
        // The arrow is redrawn from scratch each time, not added onto the last one.
        _readyArrow.Children.Clear();
        ReadyArrow(_readyArrow, card.ActualWidth, card.ActualHeight);
    }

    // cardW/cardH are the measured card's own size, so the arrow starts just off the
    // card's real edge at any window size.
    void ReadyArrow(Canvas canvas, double cardW, double cardH)
    {
        Point target;
        // The tray rect's Y is clamped to the window's height and the arrow stops 10 above.
        if (TrayIconRect?.Invoke() is { } tr)
            target = new Point(tr.X + tr.Width / 2, Math.Min(ActualHeight, tr.Y) - 10);
        else
            target = new Point(ActualWidth - 140, ActualHeight - 12);

        // The card is centred across the whole window. Starts just right of the card, a little
        // below its middle, and never past the target.
        var origin = new Point(Math.Min(ActualWidth / 2 + cardW / 2 + 10, target.X - 16), ActualHeight / 2 + cardH * .1);

        var fig = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = origin };
        fig.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
        {
            Point1 = new Point(origin.X + 60, origin.Y + 10),
            Point2 = new Point(target.X, target.Y - 80),
            Point3 = target,
        });
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = new Microsoft.UI.Xaml.Media.PathGeometry { Figures = { fig } },
            Stroke = StoreTheme.Brush(StoreTheme.White(.85)), StrokeThickness = 2.5,
            StrokeDashArray = new DoubleCollection { 2.4, 2.8 }, StrokeDashCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
        });
        // The head is an 8-wide, 12-deep V with its point on the target.
        var head = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Point(target.X - 8, target.Y - 12) };
        head.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = target });
        head.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Point(target.X + 8, target.Y - 12) });
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = new Microsoft.UI.Xaml.Media.PathGeometry { Figures = { head } },
            Stroke = StoreTheme.Brush(StoreTheme.White(.85)), StrokeThickness = 2.5,
            StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round,
        });
    }
}
