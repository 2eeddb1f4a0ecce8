/*
 * Builds the wallpaper schedule editor, with one row per schedule entry and a button to add a
 * time, plus a demo overlay that puts it under the rotation settings. Update rebuilds the rows
 * from the state only when a key made from the schedule and the library sizes changes. Row edits,
 * whether time, wallpaper or remove, each produce a new entry list that Commit stores locally and
 * sends up through SetSchedule. While the demo overlay is open, a 300 ms timer keeps calling
 * Update so that outside schedule changes show up.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Cyvevio.Core.Schedule;
using Cyvevio.Core.Stills;
using Windows.System;

namespace Cyvevio.App.UI.Store;

/// The change-wallpaper schedule editor. Each row is a time of day and the wallpaper
/// it switches to.
internal sealed class ScheduleEditor : StackPanel
{
    /// <summary>
    /// Source of state, actions, overlays and the picker. It is fixed for the editor's lifetime.
    /// </summary>
    readonly StoreContext _ctx;
    /// <summary>
    /// Local copy of the schedule. Every edit builds a new list from it by entry Id, so it must be
    /// current before the next edit.
    /// </summary>
    List<ScheduleEntry> _entries = [];
    /// <summary>
    /// Last rebuild key. Because it starts empty, the first Update always builds.
    /// </summary>
    string _key = "";

    public ScheduleEditor(StoreContext ctx) { _ctx = ctx; if (ctx.State is { } s) Update(s); }

    /// Rebuild only when the schedule or the library changed.
    public void Update(UiState s)
    {
        // For entries (a, 7:30, w1) and (b, 18:0, w2), with 3 wallpapers and no images, the key is
        // "a/7:30/w1;b/18:0/w2|3|0". Any change to an id, time, wallpaper or library count forces
        // a rebuild.
        var key = string.Join(";", s.Schedule.Select(e => $"{e.Id}/{e.Hour}:{e.Minute}/{e.WallpaperId}")) + "|"
                  + s.Wallpapers.Count + "|" + (s.Images?.Count ?? 0);
        if (key == _key) return;
        _key = key;
        // Copied so that Commit can swap in new lists without changing the state's own list.
        _entries = [.. s.Schedule];
        Build(s);
    }

    /// Commits a whole new schedule upward, triggering its rebuild.
    void Commit(List<ScheduleEntry> entries)
    {
        // Stored before the call up, so a further edit made before the next Update builds on this
        // list and does not lose the change. The rows are not rebuilt here.
        _entries = entries;
        // ScheduleEnabled is passed through unchanged. With no state, only the local list changes.
        if (_ctx.State is { } s) _ctx.Actions.SetSchedule(s.ScheduleEnabled, entries);
    }

    void Build(UiState s)
    {
        Children.Clear();
        foreach (var entry in _entries)
        {
            // Captured so that the row's handlers find their entry by Id in the current _entries,
            // not in the entry object seen at build time.
            var id = entry.Id;
            var row = new Grid { ColumnSpacing = 12, Padding = new(18, 10, 18, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Columns are time, arrow, wallpaper, then a star filler that pushes the remove button
            // to the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var time = new ScheduleTimeField(entry.Hour, entry.Minute);
            // Replaces only the matching entry's hour and minute through a record copy. All other
            // entries keep their order.
            time.Changed += (h, m) => Commit([.. _entries.Select(e => e.Id == id ? e with { Hour = h, Minute = m } : e)]);
            row.Children.Add(time);

            var arrow = StoreFonts.Label("→", 13, StoreFonts.Regular, StoreTheme.Muted);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(arrow, 1); row.Children.Add(arrow);

            var wallpaper = WallpaperBox(s, entry);
            Grid.SetColumn(wallpaper, 2); row.Children.Add(wallpaper);

            // Removes every entry with this Id. Any other entries stay in order.
            var rm = new PlainButton(StoreIcons.View(StoreIcon.Trash, 15, 1.9, StoreTheme.Rgb(0xFF, 0x8A, 0x8A)),
                () => Commit([.. _entries.Where(e => e.Id != id)]), L.S("images.action.remove"))
            { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(rm, 4); row.Children.Add(rm);

            // The negative margins cancel the row's 18 side and 10 bottom padding, so the line
            // spans the full width along the row's bottom edge.
            var sep = new Microsoft.UI.Xaml.Shapes.Rectangle { Height = 1, Fill = StoreTheme.Brush(StoreTheme.White(.06)), VerticalAlignment = VerticalAlignment.Bottom, Margin = new(-18, 0, -18, -10) };
            Grid.SetColumnSpan(sep, 5); row.Children.Add(sep);

            Children.Add(row);
        }

        var available = Available(s);
        var add = ImagesKit.BarButton(ImagesKit.IconText(StoreIcon.Plus, L.S("settings.schedule.addTime"), 13, 2.4),
            () => AddTime(), false, 36, L.S("settings.schedule.addTime"));
        // Adding is disabled when the library offers no wallpaper to assign.
        add.IsEnabled = available.Count > 0;
        add.Margin = new(18, 12, 18, 12);
        Children.Add(add);
    }

    /// Library wallpapers an entry can show: the built-ins, then the images.
    static List<string> Available(UiState s) => [.. s.Wallpapers.Select(w => w.Id), .. (s.Images ?? []).Select(i => i.Id)
        .Where(id => s.Wallpapers.All(w => w.Id != id))];

    /// <summary>
    /// Builds the clickable thumbnail, caption and chevron that opens the picker for one entry.
    /// </summary>
    FrameworkElement WallpaperBox(UiState s, ScheduleEntry entry)
    {
        // When the id is not found, the thumbnail stays empty and the caption falls back to the
        // raw WallpaperId.
        var found = ImagesKit.Find(s, _ctx, entry.WallpaperId);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };

        var thumb = new Grid { Width = 52, Height = 32, CornerRadius = new(6) };
        if (found != null) thumb.Children.Add(ImagesKit.Picture(found, 104));
        stack.Children.Add(thumb);

        var caption = StoreFonts.Label(found == null ? entry.WallpaperId : found.IsPhoto ? L.S("picker.photo") : found.Title, 13, StoreFonts.Medium, StoreTheme.Text, maxLines: 1);
        caption.VerticalAlignment = VerticalAlignment.Center; caption.MaxWidth = 220; stack.Children.Add(caption);

        var chevron = new FontIcon { Glyph = "\uE70D", FontSize = 10, Foreground = StoreTheme.Brush(StoreTheme.Soft), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(chevron);

        return new PlainButton(Box(stack, new(6, 6, 14, 6)), () => Pick(entry), L.S("picker.schedule"));
    }

    void Pick(ScheduleEntry entry)
    {
        // Does nothing without state. The premium flag is read once, when the picker opens.
        if (_ctx.State is not { } s) return;
        bool premium = s.Premium.IsPremium;
        var id = entry.Id;
        // Single choice, preselected with the current wallpaper. Locked items are flagged only for
        // non-premium users.
        WallpaperPicker.Show(_ctx, L.S("picker.schedule"), WallpaperPicker.ScheduleSections(s, _ctx), multiple: false,
            chosen: [entry.WallpaperId], premium: e => e.Locked && !premium,
            onDone: ids =>
            {
                // Only the first chosen id is used. An empty result leaves the schedule as it is.
                var w = ids.FirstOrDefault();
                // Uses _entries as it is when the picker closes, so edits made meanwhile are kept.
                if (w != null) Commit([.. _entries.Select(x => x.Id == id ? x with { WallpaperId = w } : x)]);
            });
    }

    /// <summary>
    /// Shared 44-high rounded field frame, also used by the time field.
    /// </summary>
    internal static Grid Box(FrameworkElement content, Thickness padding) => Rim.Over(new Border
    {
        Height = 44, CornerRadius = new(12), Background = StoreTheme.Brush(StoreTheme.White(.07)), Padding = padding,
        Child = content
    }, StoreTheme.White(.10), 12);

    /// Demo entry: the rotation settings and the schedule, in a centred overlay.
    public static void ShowDemo(StoreContext ctx)
    {
        var card = new StackPanel { Spacing = 18, Padding = new(28) };
        card.Children.Add(StoreFonts.Label(L.S("settings.rotation"), 20, StoreFonts.Heavy, StoreTheme.Text));

        var s = ctx.State;
        // Local copy that the chip callback updates before it redraws the chips.
        int minutes = s.RotationMinutes;
        // Placeholder grid, so that Chips can replace its content in place after each choice.
        Grid? chipsHost = new();
        // Passes the current RotationEnabled value unchanged, then rebuilds the chips so the new
        // interval shows as selected.
        void Chips() { chipsHost.Children.Clear(); chipsHost.Children.Add(RotationInterval.Make(minutes, m => { minutes = m; ctx.Actions.SetRotation(ctx.State.RotationEnabled, m); Chips(); })); }
        Chips();
        card.Children.Add(Labeled(L.S("settings.rotation.every"), chipsHost));

        var few = StoreFonts.Label(L.S("settings.rotation.favoritesFew"), 12, StoreFonts.Regular, StoreTheme.Muted, maxLines: 3);
        // Initial visibility comes from RotationInterval.FavoritesFew. After a toggle, it is
        // recomputed from the switch value and the current starred count.
        few.Visibility = RotationInterval.FavoritesFew(s) ? Visibility.Visible : Visibility.Collapsed;
        card.Children.Add(Labeled(L.S("settings.rotation.favoritesOnly"), ImagesKit.Switch(s.RotationFavoritesOnly, on => { ctx.Actions.SetRotationFavoritesOnly(on); few.Visibility = on && AutoRotation.TooFewFavorites(ctx.State.Wallpapers.Count(w => w.Starred)) ? Visibility.Visible : Visibility.Collapsed; })));
        card.Children.Add(few);

        card.Children.Add(StoreFonts.Label(L.S("settings.schedule"), 20, StoreFonts.Heavy, StoreTheme.Text));
        var editor = new ScheduleEditor(ctx);
        card.Children.Add(editor);

        var box = new Grid { Background = StoreTheme.Brush(StoreTheme.Card), CornerRadius = new(20), Width = 760, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        box.Children.Add(card);
        var overlay = new Grid { Background = StoreTheme.Brush(StoreTheme.Black(.55)) };
        overlay.Children.Add(box);
        // The cancel chip closes only this overlay.
        var x = ImagesKit.Chip(L.S("rotation.cancel"), false, () => ctx.CloseOverlay(overlay));
        x.HorizontalAlignment = HorizontalAlignment.Right; x.VerticalAlignment = VerticalAlignment.Top; x.Margin = new(0, 120, 40, 0);
        overlay.Children.Add(x);
        // Pick up schedule changes the manager makes, while the overlay is up.
        var tick = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Cheap when nothing changed, because Update returns early on an equal key.
        tick.Tick += (_, _) => { if (ctx.State is { } state) editor.Update(state); };
        // tick.Stop is handed to ShowOverlay together with the overlay.
        tick.Start(); ctx.ShowOverlay(overlay, tick.Stop);
    }

    /// <summary>
    /// Two-column row: the title fills the left, and the control sits at its natural width on the
    /// right.
    /// </summary>
    static Grid Labeled(string title, UIElement control)
    {
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = StoreFonts.Label(title, 13, StoreFonts.Medium, StoreTheme.Text);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        // The control must be a FrameworkElement, or the cast throws InvalidCastException.
        Grid.SetColumn((FrameworkElement)control, 1); row.Children.Add(control);
        return row;
    }

    void AddTime()
    {
        // The id shown on the first screen, or null when there is no state or no screen.
        var fileId = _ctx.State?.Screens.FirstOrDefault()?.Shows;
        // A null result from AddEntry leaves the schedule unchanged.
        if (ScheduleSlots.AddEntry(_entries, Available(_ctx.State!), fileId) is { } next) Commit(next);
    }
}

/// An hour:minute field with stepping arrows beside it. It keeps its own text,
/// so a partial entry like "3" shows as typed instead of snapping to "03:00".
internal sealed class ScheduleTimeField : Grid
{
    /// <summary>
    /// The last committed time. The text box may hold different, unfinished text until it is
    /// committed.
    /// </summary>
    int _hour, _minute;
    readonly TextBox _text;
    /// <summary>
    /// Raised with the new hour and minute after an arrow step or an accepted text change.
    /// </summary>
    public event Action<int, int>? Changed;

    public ScheduleTimeField(int hour, int minute)
    {
        _hour = hour; _minute = minute;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new FontIcon { Glyph = "\uE823", FontSize = 13, Foreground = StoreTheme.Brush(StoreTheme.Soft), VerticalAlignment = VerticalAlignment.Center });

        _text = new TextBox
        {
            Width = 56, MinWidth = 0, MinHeight = 0, Padding = new(0), BorderThickness = new(0),
            Background = StoreTheme.Brush(Colors.Transparent), Foreground = StoreTheme.Brush(StoreTheme.Text),
            VerticalAlignment = VerticalAlignment.Center, Text = ScheduleTime.Format(hour, minute)
        };
        StoreFonts.Style(_text, 15, StoreFonts.Semibold);
        AutomationProperties.SetName(_text, "time");
        // Enter commits, and is marked handled so the key goes no further.
        _text.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { CommitText(); e.Handled = true; } };
        // Leaving the field also commits, so a typed time is not lost when focus moves.
        _text.LostFocus += (_, _) => CommitText();
        row.Children.Add(_text);

        var arrows = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        arrows.Children.Add(Arrow("\uE70E", 15));
        arrows.Children.Add(Arrow("\uE70D", -15));
        row.Children.Add(arrows);

        Children.Add(ScheduleEditor.Box(row, new(14, 0, 6, 0)));
    }

    /// <summary>
    /// The first arrow steps +15 minutes and the second steps −15. ScheduleTime.Step decides the
    /// wraparound.
    /// </summary>
    PlainButton Arrow(string glyph, int by)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 9, Foreground = StoreTheme.Brush(StoreTheme.Soft), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return new(new Grid { Width = 22, Height = 16, Background = StoreTheme.Brush(Colors.Transparent), Children = { icon } }, () =>
        {
            (_hour, _minute) = ScheduleTime.Step(_hour, _minute, by);
            // The text is reformatted before Changed is raised, so the field shows the stepped
            // time.
            _text.Text = ScheduleTime.Format(_hour, _minute);
            // Raised on every click, even if the step lands on the same time.
            Changed?.Invoke(_hour, _minute);
        }, by > 0 ? "+15 min" : "-15 min");
    }

    void CommitText()
    {
        // Raises Changed only when the text parses and differs from the stored time.
        if (ScheduleTime.Parse(_text.Text) is (int h, int m) && (h != _hour || m != _minute))
        { (_hour, _minute) = (h, m); Changed?.Invoke(_hour, _minute); }
        // Always reformats, so text that does not parse reverts to the last committed time.
        _text.Text = ScheduleTime.Format(_hour, _minute);
    }
}
