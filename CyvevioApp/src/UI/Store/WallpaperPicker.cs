namespace Cyvevio.App.UI.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Platform;
using static Cyvevio.App.UI.Store.StoreFonts;
using static Cyvevio.App.UI.Store.StoreTheme;

/// <summary>
/// The centred surface for <b>choosing</b> things — wallpapers to put in a rotation, a
/// photo for <c>{{rss.image}}</c>, a playlist for a playing-media rotation. Choosing
/// should be a proper screen: names, sizes, previews in a grid you can scan, a clear
/// done — not a drifting popup of tiny thumbnails near one tile while its subject hides
/// the content behind it.
/// </summary>
sealed class WallpaperPicker : Grid
{
    /// <param name="sections">
    /// Grouped sources. A preset can draw on several at once, and they are genuinely
    /// different things — a still, the living wallpapers, local photos — so they are
    /// shown together, each in its own row, instead of one mixed heap.
    /// </param>
    /// <param name="multiple">
    /// Many sources cycling is what a rotation <i>is</i> — the common case there. For a
    /// photo or a playlist there is exactly one answer, so choosing closes the picker.
    /// </param>
    /// <param name="premium">
    /// Which entries carry the gold pill, so it is said where you choose.
    /// </param>
    public static WallpaperPicker Show(StoreContext ctx, string title,
        IReadOnlyList<Section> sections, bool multiple,
        IReadOnlyList<string> chosen, Func<StoreEntry, bool> premium,
        Action<IReadOnlyList<string>> onDone)
    {
        var picker = new WallpaperPicker(ctx, title, sections, multiple, chosen, premium, onDone);
        ctx.ShowOverlay(picker);
        return picker;
    }

    /// <summary>
    /// The sources a rotation can cycle, in three groups: photos, then stills, then
    /// living wallpapers.
    /// </summary>
    public static IReadOnlyList<Section> RotationSections(UiState s, StoreContext ctx)
    {
        var installed = ImagesKit.Installed(s, ctx);
        return
        [
            new(L.S("picker.photos"), ImagesKit.Photos(s)),
            new(L.S("picker.stills"), installed.Where(e => e.IsStill).ToList()),
            new(L.S("picker.live"), installed.Where(e => !e.IsStill).ToList()),
        ];
    }

    /// <summary>
    /// The same three groups, ordered for the wallpaper schedule: living wallpapers
    /// first, then stills, then photos.
    /// </summary>
    public static IReadOnlyList<Section> ScheduleSections(UiState s, StoreContext ctx)
    {
        var installed = ImagesKit.Installed(s, ctx);
        return
        [
            new(L.S("picker.live"), installed.Where(e => !e.IsStill).ToList()),
            new(L.S("picker.stills"), installed.Where(e => e.IsStill).ToList()),
            new(L.S("picker.photos"), ImagesKit.Photos(s)),
        ];
    }

    readonly Dictionary<string, (Rectangle Ring, FrameworkElement Tick)> _tiles = new();

    readonly StoreContext _ctx;
    readonly bool _multiple;
    readonly List<string> _chosen;
    readonly Func<StoreEntry, bool> _premium;
    readonly Action<IReadOnlyList<string>> _onDone;
    readonly TextBlock _count;

    WallpaperPicker(StoreContext ctx, string title,
        IReadOnlyList<Section> sections, bool multiple, IReadOnlyList<string> chosen,
        Func<StoreEntry, bool> premium, Action<IReadOnlyList<string>> onDone)
    {
        _ctx = ctx;
        _multiple = multiple;
        // A private copy, so toggling never changes the caller's list; onDone receives this copy,
        // not the original.
        _chosen = chosen.ToList();
        _premium = premium;
        _onDone = onDone;
        // The picker must be able to take focus, or the Escape and Enter handlers below never
        // receive keys.
        IsTabStop = true;

        var dim = new Grid { Background = Brush(Black(0.55)) };
        // Tapping the dimmed backdrop cancels: it closes without calling onDone.
        dim.Tapped += (_, _) => Close();
        Children.Add(dim);

        var head = new Grid { ColumnSpacing = 10, Padding = new(28, 24, 28, 16) };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Columns 1 to 3 hold the count, cancel and done; the done column stays empty and takes no
        // width when single.
        for (int i = 0; i < 3; i++) head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var heading = Label(title, 20, Heavy, StoreTheme.Text, tracking: -0.4);
        heading.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(heading);

        _count = Label("", 13, Regular, Soft);
        _count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_count, 1);
        head.Children.Add(_count);

        var cancel = ImagesKit.Chip(L.S("rotation.cancel"), false, Close, fontSize: 13);
        Grid.SetColumn(cancel, 2);
        head.Children.Add(cancel);

        if (multiple)
        {
            // Done passes the current picks and closes; an empty list is passed as is when nothing
            // is chosen.
            var done = ImagesKit.Chip(L.S("picker.done"), true, () => { onDone(_chosen); Close(); }, 36, 20, fontSize: 13);
            Grid.SetColumn(done, 3);
            head.Children.Add(done);
        }

        // Each source is its own group with its own heading — a preset can draw on
        // several at once, and one flat grid made that invisible. A row is drawn only
        // when it has anything in it, so a rotation with no living wallpapers yet shows
        // none rather than an empty band.
        var rows = new StackPanel { Spacing = 22, Padding = new(28) };
        foreach (var s in sections.Where(s => s.Entries.Count > 0))
        {
            var row = new StackPanel { Spacing = 10 };
            row.Children.Add(RowLabel.Make(s.Title));
            var grid = new ImagesKit.Adaptive { Minimum = 150, Maximum = 220, Spacing = 14 };
            foreach (var e in s.Entries) grid.Children.Add(Tile(e));
            row.Children.Add(grid);
            rows.Children.Add(row);
        }
        // The rows scroll; the heading and its buttons stay in reach.
        var scroll = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var body = new Grid();
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The scrolling rows take all the remaining height below the fixed heading and rule.
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        body.Children.Add(head);
        var rule = new Rectangle { Height = 1, Fill = Brush(White(0.08)) };
        Grid.SetRow(rule, 1); body.Children.Add(rule);
        Grid.SetRow(scroll, 2); body.Children.Add(scroll);

        var card = new Grid { CornerRadius = new(26) };
        card.Background = Material(Rgba(24, 26, 31, 0.90));
        card.Children.Add(body);
        var rim = Rim.Over(card, White(0.12), 26, 1);
        rim.HorizontalAlignment = HorizontalAlignment.Stretch;
        rim.VerticalAlignment = VerticalAlignment.Stretch;
        // The shadow wraps the rim, which wraps the rounded card, so the shadow and the 1-pixel
        // edge both follow the 26 radius.
        var panel = StoreShadow.Wrap(rim, Black(0.6), 40, 30, 26, 0);
        panel.MaxWidth = 860;
        panel.Margin = new(72, 56, 72, 56);
        // Marks taps inside the panel as handled so they do not reach the dim layer behind it,
        // which would close the picker.
        panel.Tapped += (_, e) => e.Handled = true;
        Children.Add(panel);

        KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Enter && multiple)
                { onDone(_chosen); Close(); e.Handled = true; }
        };
        // Focus is taken once loaded, because a control cannot be focused before it is in the
        // tree.
        Loaded += (_, _) => Focus(FocusState.Programmatic);
        // First paint, so entries passed in as already chosen show their ring and tick from the
        // start.
        Paint();
    }

    void Close() => _ctx.CloseOverlay(this);

    FrameworkElement Tile(StoreEntry e)
    {
        // Tiles keep a 16:10 frame whatever their width, so a 220-wide tile is 137.5 tall.
        var thumb = new RatioBox(16.0 / 10.0);
        var frame = new Grid { CornerRadius = new(12) };
        frame.Children.Add(ImagesKit.Picture(e, 440));
        thumb.Children.Add(frame);

        // Drawn over the picture and ignoring hit tests, so taps reach the button underneath.
        var ring = new Rectangle { RadiusX = 12, RadiusY = 12, IsHitTestVisible = false };
        thumb.Children.Add(ring);

        // A filled mark plus the theme ring states the selection loudly; Paint toggles
        // this grid's visibility.
        var check = StoreIcons.View(StoreIcon.Check, 11, 3.5, Ink);
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        var tick = new Grid
        {
            Width = 22, Height = 22,
            Margin = new(8), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Children = { new Ellipse { Fill = Brush(StoreTheme.Text) }, check },
        };
        thumb.Children.Add(tick);

        if (_premium(e))
        {
            var pill = ImagesKit.GoldPill();
            pill.Margin = new(8);
            pill.VerticalAlignment = VerticalAlignment.Bottom;
            thumb.Children.Add(pill);
        }
        // Keyed by id, so if an entry appears in two sections only the last tile built is
        // repainted; the earlier one keeps its first look.
        _tiles[e.Id] = (ring, tick);

        // A photo is captioned by its resolution, anything else by its title.
        var label = new StackPanel { Spacing = 6 };
        label.Children.Add(thumb);
        label.Children.Add(Label(
            e.IsPhoto ? e.ResolutionLabel ?? e.Title : e.Title,
            12, Regular, Soft));

        return new PlainButton(label, () => Pick(e), e.Title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    void Pick(StoreEntry e)
    {
        // One photo or one playlist: done the moment one is chosen.
        if (!_multiple) { _onDone([e.Id]); Close(); return; }
        // Toggles a selection: Remove succeeds only if the id was already chosen, so a second tap
        // on a tile un-picks it. The list keeps the order of picking, and an id is never added
        // twice.
        if (!_chosen.Remove(e.Id)) _chosen.Add(e.Id);
        Paint();
    }

    void Paint()
    {
        // Repaints every tile from _chosen, so the rings and ticks always match the list, whatever
        // the order of taps.
        foreach (var (id, (ring, tick)) in _tiles)
        {
            bool on = _chosen.Contains(id);
            ring.Stroke = Brush(on ? StoreTheme.Text : White(0.08));
            ring.StrokeThickness = on ? 3 : 1;
            tick.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
        // The count is shown only in multiple mode and only when something is picked; with nothing
        // picked the text is blank rather than zero.
        _count.Text = _multiple && _chosen.Count > 0 ? L.F("picker.chosen", _chosen.Count) : "";
    }

    public sealed record Section(string Title, IReadOnlyList<StoreEntry> Entries);
}
