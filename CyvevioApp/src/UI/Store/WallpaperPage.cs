using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Core.Package;
using Windows.System;

// The wallpaper page: the preview fills the window in its natural aspect.
// Previews go as "preview:<id>": the helper renders a single frame and the
// page shows it as a plain picture.
namespace Cyvevio.App.UI.Store;

internal sealed partial class WallpaperPage : StorePageBase
{
    readonly EntryArt _art;
    readonly Grid _media;
    readonly Image _preview;

    // The panel and the bar layer over the frame: overlays, not sidebars.
    readonly Grid _panelHost;
    readonly Grid _barHost;
    readonly string _arg;
    readonly bool _isRecord;
    ClipPlayer _player;

    // The panel's values: the configuration as it came, plus the edits made
    // since. The dictionary exists from the start, so the controls always
    // have something to read.
    UiConfig _config;
    Dictionary<string, Cyvevio.Core.Config.ConfigValue> _values = new();
    string _screenKey;
    string _barKey;
    string _mediaKey;
    bool _configAsked;
    bool _seen;

    // A preview is one still frame at the shown size: a zoom or an edit asks
    // again after a short debounce, and the tick asks on its own.
    readonly DispatcherTimer _previewSoon = new() { Interval = System.TimeSpan.FromMilliseconds(700) };
    readonly DispatcherTimer _previewTick = new() { Interval = System.TimeSpan.FromSeconds(5) };
    bool _previewPending;
    System.DateTime _previewAsked;

    void OnZoom()
    {
        // The frame keeps the same dips when the window moves to a screen
        // with another scale: what changes is how many pixels that is.
        _previewSoon.Stop();
        _previewSoon.Start();
    }

    public WallpaperPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        // The page is dark: every system control in light colors, whatever
        // the app is.
        RequestedTheme = ElementTheme.Dark;
        _art = new EntryArt(ctx);
        _arg = route.Arg ?? "";
        _isRecord = route.Section == StoreSection.Record;
        _media = new Grid();
        _preview = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _panelHost = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 48, 20, 110) };
        _barHost = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 28) };

        Children.Add(_media);
        Children.Add(LiveChip());
        Children.Add(_panelHost);
        Children.Add(_barHost);

        _previewSoon.Tick += (_, _) => { _previewSoon.Stop(); AskPreview(); };
        _previewTick.Tick += (_, _) => AskPreview();
        _previewTick.Start();
        StoreWindow.ZoomChanged += OnZoom;
        Unloaded += (_, _) =>
        {
            _previewTick.Stop();
            StoreWindow.ZoomChanged -= OnZoom;
        };

        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; Ctx.Router.Back(); };
        KeyboardAccelerators.Add(escape);
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    UiCatalogItem Record(UiState s) =>
        !_isRecord ? null : s.Catalog.Items.FirstOrDefault(i => i.Id == _arg);

    UiWallpaper Entry(UiState s)
    {
        // A library entry, or one from its lineup: a record resolves to the
        // wallpaper it came with, once it is here.
        var id = _isRecord ? Record(s)?.LocalId : _arg;
        if (id == null) return null;
        return s.Wallpapers.FirstOrDefault(w => w.Id == id) ?? s.Lineup?.FirstOrDefault(w => w.Id == id);
    }

    bool Locked(UiState s)
    {
        // A record locks by its own catalog terms; otherwise the entry says.
        var r = Record(s);
        if (r != null) return r.LockedFor(s.Premium);
        return Entry(s)?.Locked ?? false;
    }

    public override void Update(UiState s)
    {
        var entry = Entry(s);
        var record = Record(s);
        if (entry == null && record == null && !_isRecord
            && (s.Images == null || !s.Images.Any(i => i.Id == _arg)))
        {
            // Gone (removed, uninstalled): back to the grid, once. Someone
            // else may already have popped this page by the time this update
            // lands (uninstall pops the page, then sends the snapshot): a
            // Back that comes then would pop the wallpaper below us.
            if (_seen) DispatcherQueue.TryEnqueue(() =>
            {
                // Back only if this page is still the top route, so a pop that already happened is
                // not repeated on the page below.
                if (Ctx.Router.Route == Route) Ctx.Router.Back();
            });
            return;
        }
        _seen = true;

        var locked = Locked(s);
        // Config and the first preview are asked once per page, and only for an unlocked entry
        // that is present; _configAsked stays set even if the entry later locks.
        if (entry != null && !locked && !_configAsked)
        {
            _configAsked = true;
            Ctx.Actions.RequestConfig(entry.Id);
            AskPreview();
        }
        if (locked || entry == null) _panelHost.Children.Clear();
        else if (_config == null && _panelHost.Children.Count == 0) _panelHost.Children.Add(Panel(entry, null));

        UpdateMedia(s, entry, record, locked);
        UpdateBar(s, entry, record, locked);
    }

    public override void SetThumbnail(string id, string path)
    {
        _art.Set(id, path);
        // The live frame is the preview's own drawing surface: when the helper
        // answers with it, the Image shows that file.
        if (Ctx.State is { } s && Entry(s) is { } e && id == "preview:" + e.Id)
        {
            _previewPending = false;
            EntryArt.Load(_preview, path, 0);
        }
    }

    public override void ShowConfig(UiConfig config)
    {
        // Only the configuration of the wallpaper on this page counts.
        if (Ctx.State is not { } s || Entry(s) is not { } entry
            || (config != null && config.Id != entry.Id)) return;
        _config = config;
        // The values are copied, so edits in the panel change this dictionary and never the
        // snapshot's. A null config empties it, and controls fall back to each parameter's
        // default.
        _values = config?.Values.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
        _panelHost.Children.Clear();
        // The panel has nothing to change while the wallpaper is locked.
        if (!Locked(s)) _panelHost.Children.Add(Panel(entry, config));
    }

    public override void Hidden()
    {
        // Nothing left to draw for, on a page that goes without shutting the
        // process down.
        _previewSoon.Stop();
        _previewTick.Stop();
        _player?.Stop();
        _player = null;
    }

    // Asks the helper for a preview frame at the page's pixel size: never
    // for stills or locked wallpapers, and at most once per 15 seconds while
    // an ask is still unanswered.
    void AskPreview()
    {
        if (Ctx.State is not { } s || Entry(s) is not { } entry
            || entry.Type == WallpaperType.Image) return;
        if (Locked(s)) return;
        // A pending ask blocks new ones for 15 seconds only, so a lost answer never stalls
        // previews for good; the flag clears when SetThumbnail receives this page's "preview:<id>"
        // frame.
        if (_previewPending && System.DateTime.UtcNow - _previewAsked < System.TimeSpan.FromSeconds(15)) return;
        _previewPending = true;
        _previewAsked = System.DateTime.UtcNow;
        // The frame is drawn at the real size, so it arrives already as big
        // as the box it fills.
        double scale = (XamlRoot?.RasterizationScale ?? 1) * StoreWindow.Zoom;
        // Pixels are dips times rasterization scale times zoom, clamped to 640..3840 wide and
        // 400..2400 high. A 1280 dip page at scale 1.5 and zoom 1 asks for 1920 pixels; at scale 4
        // it would be 5120, which clamps to 3840. Before layout, ActualWidth is 0 and 1280 by 800
        // dips stands in.
        int dxRaw = (int)System.Math.Clamp((ActualWidth > 0 ? ActualWidth : 1280) * scale, 640, 3840);
        int dyRaw = (int)System.Math.Clamp((ActualHeight > 0 ? ActualHeight : 800) * scale, 400, 2400);
        Ctx.Actions.RequestPreview(entry.Id, dxRaw, dyRaw);
    }

    void UpdateMedia(UiState s, UiWallpaper entry, UiCatalogItem record, bool locked)
    {
        // The key holds only what changes the media layer, so ordinary updates keep the picture
        // and a running clip instead of rebuilding them.
        var key = $"{entry?.Id}|{record?.Id}|{locked}";
        if (key == _mediaKey) return;
        _mediaKey = key;
        _media.Children.Clear();
        // The old clip is stopped before being dropped, so it does not keep playing off-screen.
        _player?.Stop();
        _player = null;

        if (entry != null)
        {
            _media.Children.Add(_art.Picture(entry.Id, 1920));
            // The rendered preview sits above the static art, which shows through until the first
            // frame loads.
            _media.Children.Add(_preview);
            // A frame already cached from an earlier visit shows right away instead of waiting for
            // the next ask.
            if (Ctx.Thumbnails.TryGetValue("preview:" + entry.Id, out var p))
                EntryArt.Load(_preview, p, 0);
        }
        else if (!_isRecord && s.Images is { } images
                 && images.FirstOrDefault(i => i.Id == _arg) is { } img)
            _media.Children.Add(_art.Picture(img.Id, 1920));

        // A record not here yet, or locked, shows the catalog's thumbnail
        // and its clip, when it has one.
        if (record != null && (entry == null || locked))
        {
            if (record.ThumbUrl is { } u && System.Uri.TryCreate(u, System.UriKind.Absolute, out var uri))
                _media.Children.Add(new Image { Source = new BitmapImage(uri), Stretch = Stretch.Uniform });
            if (PreviewVideos.Clip(record) != null)
            {
                _player = new ClipPlayer(record);
                _media.Children.Add(_player);
            }
        }
        // With nothing to draw, the grid gets the store background, never a transparent hole.
        if (_media.Children.Count == 0) _media.Background = StoreTheme.Brush(StoreTheme.Background);
    }

    static FrameworkElement LiveChip()
    {
        var dot = new Ellipse { Width = 7, Height = 7, Fill = StoreTheme.Brush(StoreTheme.Rgb(255, 95, 87)), VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(dot);
        row.Children.Add(StoreFonts.Label(L.S("store.detail.live"), 12, StoreFonts.Regular, StoreTheme.Rgb(214, 217, 223)));
        // The tag sits in the frame's corner, floating over the surface with
        // the same light rim the panel uses.
        var chip = LibraryParts.CapsuleRim(new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            Background = StoreTheme.Material(StoreTheme.Rgba(22, 24, 29, 0.6), 0.25),
            Child = row
        }, StoreTheme.White(0.12));
        chip.HorizontalAlignment = HorizontalAlignment.Left;
        chip.VerticalAlignment = VerticalAlignment.Top;
        chip.Margin = new Thickness(20, 48, 0, 0);
        chip.IsHitTestVisible = false;
        return chip;
    }

    FrameworkElement Panel(UiWallpaper entry, UiConfig config)
    {
        var card = new StackPanel { Spacing = 20, Padding = new Thickness(22) };
        var schema = config?.Schema ?? System.Array.Empty<Cyvevio.Core.Config.ConfigParameter>();

        if (schema.Count > 0)
        {
            // Reset next to the name: greyed out when nothing differs.
            bool AtDefault() => schema.All(p =>
                Equals(_values.GetValueOrDefault(p.Key) ?? p.DefaultValue, p.DefaultValue));
            void Reset()
            {
                // The host drops the saved values and answers with the
                // configuration again; the preview follows.
                Ctx.Actions.ResetConfig(entry.Id);
                // Restarting the debounce gives the host's answer time to arrive before the next
                // frame is asked.
                _previewSoon.Stop();
                _previewSoon.Start();
            }

            var header = new Grid();
            header.Children.Add(StoreFonts.Label(L.S("store.customize"), 16, StoreFonts.Bold, StoreTheme.Text));
            // A word that says what it does, like "Customize": never an icon
            // that may be read as one of the panel's own controls.
            var reset = StoreFonts.Label(L.S("store.reset"), 12, StoreFonts.Regular, StoreTheme.Text);
            reset.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
            var resetAtDefault = AtDefault();
            var resetBtn = new PlainButton(reset, Reset, L.S("customize.reset"))
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = !resetAtDefault,
                Opacity = resetAtDefault ? 0.4 : 1
            };
            header.Children.Add(resetBtn);
            card.Children.Add(header);

            var rows = new List<(Cyvevio.Core.Config.ConfigParameter p, FrameworkElement row)>();

            // Runs after every edit: a parameter's visibility can depend on other values, so all
            // rows are checked again, and the Reset state is refreshed with them.
            void ApplyVisibility()
            {
                foreach (var (p, elem) in rows)
                    elem.Visibility = Cyvevio.Core.Config.ConfigStore.Visible(p, _values)
                        ? Visibility.Visible : Visibility.Collapsed;
                var atDefault = AtDefault();
                resetBtn.IsEnabled = !atDefault;
                resetBtn.Opacity = atDefault ? 0.4 : 1;
            }

            foreach (var p in schema)
            {
                var control = Control(entry.Id, p, ApplyVisibility);
                rows.Add((p, control));
                control.Visibility = Cyvevio.Core.Config.ConfigStore.Visible(p, _values)
                    ? Visibility.Visible : Visibility.Collapsed;
                card.Children.Add(control);
            }
        }

        card.Children.Add(InfoGrid(entry, config));

        var content = new ScrollViewer { Content = card, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The panel floats over the picture as a dark, blurred card with a
        // light rim and a shadow.
        var material = StoreTheme.Material(StoreTheme.Rgba(22, 24, 29, 0.6));
        var frame = new Border
        {
            Width = 290, CornerRadius = new CornerRadius(24),
            Background = material, Child = content
        };
        return StoreShadow.Wrap(Rim.Over(frame, StoreTheme.White(0.12), 24), StoreTheme.Black(0.35),
            radius: 25, x: 20, y: 24, cornerRadius: 24);
    }

    FrameworkElement Control(string id, Cyvevio.Core.Config.ConfigParameter p, System.Action changed)
    {
        var current = _values.GetValueOrDefault(p.Key) ?? p.DefaultValue;
        var label = StoreFonts.Label(p.Label, 13, StoreFonts.Regular, StoreTheme.Text);

        void Changed(Cyvevio.Core.Config.ConfigValue v)
        {
            // Repeated events with the same value, such as a slider snapping to the same step,
            // send nothing and restart no preview.
            if (Equals(_values.GetValueOrDefault(p.Key), v)) return;
            _values[p.Key] = v;
            Ctx.Actions.SetConfig(id, p.Key, v);
            changed();
            // Each edit restarts the 700 ms timer, so a drag asks for one frame after it settles
            // rather than one per move.
            _previewSoon.Stop();
            _previewSoon.Start();
        }

        FrameworkElement control;
        switch (p.Kind)
        {
            case Cyvevio.Core.Config.ConfigKind.Float fl:
            {
                double v0 = current is Cyvevio.Core.Config.ConfigValue.Float f ? f.Value : fl.Default;
                var head = new Grid();
                head.Children.Add(label);
                var shown = StoreFonts.Label(Format(v0, p.Step), 13, color: LibraryParts.Secondary);
                shown.HorizontalAlignment = HorizontalAlignment.Right;
                head.Children.Add(shown);
                var slider = new ThinSlider(fl.Min, fl.Max, v0) { Margin = new Thickness(0, -6, 0, -6) };
                slider.Moved += raw =>
                {
                    // Snaps to the step before clamping. With step 0.25, a raw 0.61 becomes
                    // round(2.44) * 0.25 = 0.5. A null or non-positive step leaves the raw value.
                    double v = p.Step is { } step and > 0 ? System.Math.Round(raw / step) * step : raw;
                    v = System.Math.Clamp(v, fl.Min, fl.Max);
                    // Writing the snapped value back makes the thumb jump to the step the label
                    // shows.
                    slider.Value = v;
                    shown.Text = Format(v, p.Step);
                    Changed(new Cyvevio.Core.Config.ConfigValue.Float(v));
                };
                control = new StackPanel { Spacing = 8, Children = { head, slider } };
                break;
            }
            case Cyvevio.Core.Config.ConfigKind.Bool:
            {
                var row = new Grid();
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                var toggle = new PillSwitch(current is Cyvevio.Core.Config.ConfigValue.Bool b && b.Value, p.Label);
                toggle.View.HorizontalAlignment = HorizontalAlignment.Right;
                toggle.Flipped += on => { toggle.IsOn = on; Changed(new Cyvevio.Core.Config.ConfigValue.Bool(on)); };
                row.Children.Add(toggle.View);
                control = row;
                break;
            }
            case Cyvevio.Core.Config.ConfigKind.Color col:
            {
                string hex = current is Cyvevio.Core.Config.ConfigValue.Color co ? co.Hex : col.Default;
                // The swatches, one tap away: the current one ringed. A color
                // picked outside the row rings the wheel, which shows it
                // inside. The full picker sits after them for any other color.
                var swatches = Swatches(col.Default);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 0, 0, 0) };
                var rings = new List<(string pick, UIElement ring)>();
                var wheel = SwatchDot(Wheel());
                UIElement customRing = wheel.ring;
                var inner = new Ellipse { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                var plus = StoreFonts.Label("+", 15, StoreFonts.Bold, StoreTheme.Text);
                plus.HorizontalAlignment = HorizontalAlignment.Center;
                plus.VerticalAlignment = VerticalAlignment.Center;
                plus.Margin = new Thickness(0, -2, 0, 0);
                wheel.root.Children.Add(inner);
                wheel.root.Children.Add(plus);
                var picker = new ColorPicker
                {
                    IsAlphaEnabled = false, IsMoreButtonVisible = false,
                    IsColorSliderVisible = true, IsColorChannelTextInputVisible = false,
                    IsHexInputVisible = true, Color = Parse(hex)
                };
                // Seeding the picker when it opens raises ColorChanged; the flag keeps that from
                // counting as an edit.
                bool syncing = false;
                picker.ColorChanged += (_, e) =>
                {
                    if (syncing) return;
                    // Alpha is off in the picker, so only R, G and B go into the hex, as
                    // "#RRGGBB".
                    var h = $"#{e.NewColor.R:X2}{e.NewColor.G:X2}{e.NewColor.B:X2}";
                    Changed(new Cyvevio.Core.Config.ConfigValue.Color(h));
                    RefreshRing(h);
                };
                // Keeps hex current so the next opening seeds the picker with the last pick. Hex
                // is compared ignoring case, so "#46e8b0" still rings its swatch. A color matching
                // no swatch rings the wheel and shows inside it in place of the "+".
                void RefreshRing(string current)
                {
                    hex = current;
                    bool custom = true;
                    foreach (var (pick, ring) in rings)
                    {
                        bool on = string.Equals(pick, current, System.StringComparison.OrdinalIgnoreCase);
                        ring.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                        if (on) custom = false;
                    }
                    customRing.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
                    inner.Fill = StoreTheme.Brush(Parse(current));
                    inner.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
                    plus.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
                }
                void Picked(string h) { Changed(new Cyvevio.Core.Config.ConfigValue.Color(h)); RefreshRing(h); }
                var wheelBtn = new PlainButton(wheel.root, null, L.S("store.color.custom"));
                wheelBtn.Flyout = new Flyout { Content = picker, Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
                // Re-seed every time the picker opens, so it agrees with the
                // current color.
                wheelBtn.Flyout.Opening += (_, _) => { syncing = true; picker.Color = Parse(hex); syncing = false; };
                for (int i = 0; i < swatches.Length; i++)
                {
                    var pick = swatches[i];
                    var dot = SwatchDot(StoreTheme.Brush(Parse(pick)));
                    rings.Add((pick, dot.ring));
                    // The first swatch is always the default, so it is named "original"; the
                    // others are named by their hex.
                    row.Children.Add(new PlainButton(dot.root, () => Picked(pick), i == 0 ? L.S("store.color.original") : pick));
                }
                row.Children.Add(wheelBtn);
                RefreshRing(hex);
                var colorCol = new StackPanel { Spacing = 8 };
                colorCol.Children.Add(label);
                colorCol.Children.Add(row);
                control = colorCol;
                break;
            }
            case Cyvevio.Core.Config.ConfigKind.Choice ch:
            {
                string cur = current is Cyvevio.Core.Config.ConfigValue.Choice c ? c.Option : ch.Default;
                var pills = new FlowRow { Spacing = 6 };
                void Paint(string current)
                {
                    pills.Children.Clear();
                    foreach (var option in ch.Options)
                    {
                        bool on = option == current;
                        var label = StoreFonts.Label(option, 12, on ? StoreFonts.Bold : StoreFonts.Regular,
                            on ? StoreTheme.Ink : StoreTheme.Rgb(227, 230, 235));
                        label.VerticalAlignment = VerticalAlignment.Center;
                        var card = new Border
                        {
                            Height = 30, Padding = new Thickness(12, 0, 12, 0),
                            CornerRadius = new CornerRadius(15),
                            Background = StoreTheme.Brush(on ? StoreTheme.Text : StoreTheme.White(0.08)),
                            Child = label
                        };
                        // Repaints the whole row with the new option bold and filled; Paint
                        // rebuilds every pill.
                        var pill = new PlainButton(card, () => { Changed(new Cyvevio.Core.Config.ConfigValue.Choice(option)); Paint(option); });
                        pills.Children.Add(pill);
                    }
                }
                Paint(cur);
                var choiceCol = new StackPanel { Spacing = 8 };
                choiceCol.Children.Add(label);
                choiceCol.Children.Add(pills);
                control = choiceCol;
                break;
            }
            default:
                control = label;
                break;
        }

        if (p.Note == null) return control;
        var noted = new StackPanel { Spacing = 4 };
        noted.Children.Add(control);
        noted.Children.Add(StoreFonts.Label(p.Note, 11, StoreFonts.Regular, StoreTheme.Muted, 0, 4));
        return noted;
    }

    // A slider, not discrete steps: the value shown is snapped to the
    // parameter's step.
    static string Format(double v, double? step)
    {
        // A step of 1 or more shows whole numbers; anything else, including no step, shows two
        // decimals. Portuguese gets a decimal comma.
        if (step >= 1)
            return ((long)System.Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        var text = v.ToString("0.00", CultureInfo.InvariantCulture);
        return L.Language.StartsWith("pt", System.StringComparison.Ordinal) ? text.Replace('.', ',') : text;
    }

    // The color row: the default first, then up to five from a light or a
    // dark palette (whichever suits the default), skipping any that sits too
    // close to the default.
    static string[] Swatches(string def)
    {
        string[] light = { "#F5F5F7", "#46E8B0", "#7FD1FF", "#A78BFA", "#F472B6", "#FBBF24" };
        string[] dark = { "#0B0C10", "#16213A", "#123229", "#251A3D", "#3A1729", "#3A2A12" };
        var rgb = Cyvevio.Core.Shader.ShaderUniforms.Rgb(def);
        // Rec. 709 luma weights. Below 0.35 the default counts as dark and gets the dark palette.
        // An unreadable default counts as 1, so it gets the light one.
        double lum = rgb is { } c ? 0.2126 * c.X + 0.7152 * c.Y + 0.0722 * c.Z : 1;
        // An uninterpretable default has nothing to call "too close".
        bool Close(string x) => rgb is { } a
            && Cyvevio.Core.Shader.ShaderUniforms.Rgb(x) is { } b
            && System.Math.Max(System.Math.Abs(b.X - a.X), System.Math.Max(System.Math.Abs(b.Y - a.Y),
                System.Math.Abs(b.Z - a.Z))) < 0.08f;
        var rest = lum < 0.35 ? dark : light;
        var list = new List<string> { def };
        // The default plus at most five others, so at most six dots before the wheel.
        list.AddRange(rest.Where(x => !Close(x)).Take(5));
        return list.ToArray();
    }

    // One swatch: the dot with a hairline outline, and a hidden double ring
    // around it that marks the current pick.
    static (Grid root, UIElement ring) SwatchDot(Brush fill)
    {
        var g = new Grid { Width = 26, Height = 26 };
        var ring = new Grid { Visibility = Visibility.Collapsed };
        ring.Children.Add(new Ellipse { Margin = new Thickness(-4), Stroke = StoreTheme.Brush(StoreTheme.Text), StrokeThickness = 2 });
        ring.Children.Add(new Ellipse { Margin = new Thickness(-2), Stroke = StoreTheme.Brush(StoreTheme.Rgb(22, 24, 29)), StrokeThickness = 2 });
        g.Children.Add(ring);
        g.Children.Add(new Ellipse { Fill = fill, Stroke = StoreTheme.Brush(StoreTheme.White(0.14)), StrokeThickness = 1 });
        return (g, ring);
    }

    // The picker's dot: a diagonal rainbow standing in for a color wheel
    // (no conic gradients in XAML).
    static LinearGradientBrush Wheel()
    {
        var b = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        var hues = new[] { StoreTheme.Rgb(255, 59, 48), StoreTheme.Rgb(255, 204, 0), StoreTheme.Rgb(52, 199, 89),
            StoreTheme.Rgb(50, 173, 230), StoreTheme.Rgb(94, 92, 230), StoreTheme.Rgb(175, 82, 222) };
        for (int i = 0; i < hues.Length; i++)
            b.GradientStops.Add(new GradientStop { Color = hues[i], Offset = (double)i / (hues.Length - 1) });
        return b;
    }

    static Windows.UI.Color Parse(string hex)
    {
        // An ill-formed string in a snapshot must not throw into the store's
        // update: it falls back to grey.
        var rgb = Cyvevio.Core.Shader.ShaderUniforms.Rgb(hex) ?? new System.Numerics.Vector3(0.5f, 0.5f, 0.5f);
        return Windows.UI.Color.FromArgb(255,
            (byte)System.Math.Round(rgb.X * 255), (byte)System.Math.Round(rgb.Y * 255), (byte)System.Math.Round(rgb.Z * 255));
    }

    // The bar's keys: only what paints it, so other changes don't rebuild
    // it. Screens count in too.
    void UpdateBar(UiState s, UiWallpaper entry, UiCatalogItem record, bool locked)
    {
        // A picked screen that has been unplugged falls back to all screens.
        if (_screenKey != null && s.Screens.All(x => x.Device != _screenKey)) _screenKey = null;
        // The star count is in the key because the favorite button's limit depends on it, even for
        // other wallpapers. Each screen's current wallpaper is in it because it decides the "on
        // screen" state.
        var key = string.Join("|", entry?.Id, entry?.Starred, entry?.Title, record?.Id, record?.Installed,
            locked, _screenKey, s.Catalog.Installing, s.Wallpapers.Count(w => w.Starred),
            string.Join(",", s.Screens.Select(x => x.Device + ":" + x.Shows)));
        if (key == _barKey) return;
        _barKey = key;
        _barHost.Children.Clear();
        _barHost.Children.Add(Bar(s, entry, record, locked));
    }

    FrameworkElement Favorite(UiState s, UiWallpaper entry)
    {
        bool installed = entry != null && s.Wallpapers.Any(w => w.Id == entry.Id);
        bool starred = installed && entry.Starred;
        // At most five starred wallpapers; an already starred one can always be unstarred.
        bool full = !starred && s.Wallpapers.Count(w => w.Starred) >= AppController.MaxStars;
        var glyph = StoreIcons.View(starred ? StoreIcon.HeartFill : StoreIcon.Heart, 19, 2,
            starred ? StoreTheme.Rgb(255, 107, 128) : StoreTheme.Text);
        var core = LibraryParts.Centered(glyph);
        var circle = new Grid { Width = 42, Height = 42 };
        circle.Children.Add(new Ellipse { Fill = StoreTheme.Material(StoreTheme.GlassFill) });
        circle.Children.Add(new Ellipse { Stroke = StoreTheme.Brush(StoreTheme.White(0.12)), StrokeThickness = 1 });
        circle.Children.Add(core);
        var tip = starred ? L.S("win.action.unpin") : full ? L.F("win.menuFull", AppController.MaxStars) : L.S("store.favorite");
        // Only installed wallpapers can be starred; the button is disabled otherwise as well.
        var btn = new PlainButton(circle, () => { if (installed) Ctx.Actions.ToggleStar(entry.Id); }, tip) { VerticalAlignment = VerticalAlignment.Center };
        btn.IsEnabled = installed && (starred || !full);
        if (!btn.IsEnabled) circle.Opacity = 0.5;
        return btn;
    }

    // The three-dot menu beside the favorite: the entry's menu, in the same
    // dark, blurred circle.
    FrameworkElement More(string id)
    {
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < 3; i++)
            dots.Children.Add(new Ellipse { Width = 4, Height = 4, Fill = StoreTheme.Brush(StoreTheme.Text) });
        var circle = new Grid { Width = 42, Height = 42 };
        circle.Children.Add(new Ellipse { Fill = StoreTheme.Material(StoreTheme.Black(0)) });
        circle.Children.Add(new Ellipse { Stroke = StoreTheme.Brush(StoreTheme.White(0.12)), StrokeThickness = 1 });
        circle.Children.Add(dots);
        return new PlainButton(circle, null, L.S("win.store.more")) { VerticalAlignment = VerticalAlignment.Center, Flyout = LibraryParts.EntryMenu(Ctx, id, this) };
    }

    // Where the choice lands. "All my screens" is the whole set, normalized
    // like everywhere else: what shows on every monitor is the saved choice.
    FrameworkElement ScreenMenu(UiState s)
    {
        var current = s.Screens.FirstOrDefault(x => x.Device == _screenKey);
        var label = current != null ? LibraryParts.ScreenName(s, current) : L.S("rotation.where.all");
        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(LibraryParts.Centered(StoreIcons.View(StoreIcon.Screens, 15, 1.8, StoreTheme.Text)));
        text.Children.Add(StoreFonts.Label(label, 13, color: StoreTheme.Text));
        var pill = new PlainButton(new Border
        {
            Height = 40, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(20),
            Background = StoreTheme.Brush(StoreTheme.White(0.08)), Child = text
        }, null) { VerticalAlignment = VerticalAlignment.Center };

        var flyout = new MenuFlyout();
        var all = new MenuFlyoutItem { Text = L.S("rotation.where.all") };
        // Update rebuilds the bar, since _screenKey is part of its key.
        all.Click += (_, _) => { _screenKey = null; if (Ctx.State is { } s2) Update(s2); };
        flyout.Items.Add(all);
        flyout.Items.Add(new MenuFlyoutSeparator());
        foreach (var screen in s.Screens)
        {
            var item = new MenuFlyoutItem { Text = LibraryParts.ScreenName(s, screen) };
            string device = screen.Device;
            item.Click += (_, _) => { _screenKey = device; if (Ctx.State is { } s2) Update(s2); };
            flyout.Items.Add(item);
        }
        pill.Flyout = flyout;
        return pill;
    }

    // The main button: a ring while the record installs, the unlock for a
    // locked record, a note when the wallpaper already shows where it is
    // picked; otherwise the way to use it.
    FrameworkElement MainAction(UiState s, UiWallpaper entry, UiCatalogItem record, bool locked, UiImage img)
    {
        var id = entry?.Id ?? img?.Id;
        bool isOnScreen = id != null && (_screenKey != null
            ? s.Screens.FirstOrDefault(x => x.Device == _screenKey)?.Shows == id
            : s.Screens.Count > 0 && s.Screens.All(x => x.Shows == id));
        // A record not yet installed, or locked, acts on the catalog: a spinner while it installs
        // and an unlock while it is locked. A record that is no longer locked but not installed
        // falls through to the "use" install below.
        if (record != null && (entry == null || locked))
        {
            if (s.Catalog.Installing == record.Id)
                return new ProgressRing { IsActive = true, Width = 20, Height = 20, Margin = new Thickness(30, 10, 30, 10), Foreground = StoreTheme.Brush(StoreTheme.Text) };
            if (record.LockedFor(s.Premium))
            {
                // Locked: a gold button with the lock and the ink label.
                var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(LibraryParts.Centered(StoreIcons.View(StoreIcon.Lock, 13, 2.2, StoreTheme.GoldInk)));
                inner.Children.Add(StoreFonts.Label(L.S("store.unlock"), 13, StoreFonts.Bold, StoreTheme.GoldInk));
                return StoreButtons.Gold(inner, () => Ctx.Actions.InstallFromCatalog(record.Id, _screenKey), 40);
            }
        }
        if (isOnScreen) return OnScreenLabel();
        // A locked library entry still goes through Pick; the gold button only marks it as
        // premium.
        if (locked && entry != null)
            return StoreButtons.Gold(L.S("store.unlock"), () => Ctx.Actions.Pick(entry.Id, _screenKey), 40);
        if (record != null && entry == null)
            return StoreButtons.Primary(L.S("store.use"), () => Ctx.Actions.InstallFromCatalog(record.Id, _screenKey), 40);
        return StoreButtons.Primary(L.S("store.use"), () => { if (id != null) Ctx.Actions.Pick(id, _screenKey); }, 40);
    }

    // The wallpaper already running where it is picked: one low pill in the
    // store's own green, no control: there is nothing left to do with it.
    static FrameworkElement OnScreenLabel()
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(LibraryParts.Centered(StoreIcons.View(StoreIcon.Check, 14, 2.4, StoreTheme.Still)));
        inner.Children.Add(StoreFonts.Label(L.S("store.onScreen"), 14, StoreFonts.Bold, StoreTheme.Still));
        return new Border
        {
            Height = 40, Padding = new Thickness(22, 0, 22, 0), CornerRadius = new CornerRadius(20),
            Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.14)),
            Child = inner, VerticalAlignment = VerticalAlignment.Center
        };
    }

    FrameworkElement InfoGrid(UiWallpaper entry, UiConfig config)
    {
        bool still = entry.Type == WallpaperType.Image;
        var items = new[]
        {
            (L.S("store.detail.type"), L.S(still ? "store.detail.type.still" : "store.detail.type.live")),
            (L.S("store.detail.battery"), L.S(still ? "store.chip.zero" : "store.detail.battery.pause")),
            (L.S("store.detail.author"), "@" + (config?.Author ?? "cyvevio")),
            (L.S("store.detail.version"), config?.Version ?? "1.0")
        };
        var col = new StackPanel();
        col.Children.Add(new Border { Height = 1, Background = StoreTheme.Brush(StoreTheme.White(0.10)), Margin = new Thickness(0, 0, 0, 16) });
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < items.Length; i++)
        {
            var cell = new StackPanel { Spacing = 2 };
            cell.Children.Add(StoreFonts.Label(items[i].Item1, 11, StoreFonts.Regular, StoreTheme.Muted));
            cell.Children.Add(StoreFonts.Label(items[i].Item2, 13, color: StoreTheme.Text));
            // Four items fill a two by two grid: index / 2 is the row and index % 2 the column.
            Grid.SetRow(cell, i / 2);
            Grid.SetColumn(cell, i % 2);
            grid.Children.Add(cell);
        }
        col.Children.Add(grid);
        return col;
    }
}
