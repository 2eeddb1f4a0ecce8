/*
 * Turns the app's UiState into flat lists of StoreEntry items for the store pages, and builds the
 * small WinUI pieces those pages are made of. Photos and Installed produce the two lists, and Find
 * searches them in that order. ShowingId works out which image each display shows, so OnScreen can
 * mark the tiles that are in use. The builders return fresh controls on each call and share no
 * state. Picture layers a decoded photo over a tinted gradient, and Clipped wraps such a tile in
 * rounded corners with a rim. Flow and Adaptive lay out chips and grid cells by measuring their
 * children first, then arranging them with the same wrap rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Cyvevio.Core.Stills;
using Windows.Foundation;
using Windows.UI;
using Cyvevio.Core.Package;

namespace Cyvevio.App.UI.Store;

/// <summary>The image catalogue as plain lists of <see cref="StoreEntry"/>.</summary>
static class ImagesKit
{
    // MARK: Data

    /// Photos made from the user's own pictures.
    public static List<StoreEntry> Photos(UiState s)
        => (s.Images ?? Array.Empty<UiImage>())
            .Select(i => new StoreEntry(i.Id, i.Title, true, true, false, i.Path, i.Width, i.Height))
            .ToList();

    /// <summary>
    /// Skips wallpapers that UserImageStore counts as user images. The thumbnail falls back to
    /// ctx.Thumbnails when the wallpaper has none, and is null if neither has one. Width and height
    /// are left at 0 here, unlike Photos.
    /// </summary>
    public static List<StoreEntry> Installed(UiState s, StoreContext ctx)
        => s.Wallpapers.Where(w => !UserImageStore.IsUserImage(w.Id))
            .Select(w => new StoreEntry(w.Id, w.Title, false, w.Type == WallpaperType.Image,
                w.Locked, w.Thumbnail ?? ctx.Thumbnails.GetValueOrDefault(w.Id), 0, 0))
            .ToList();

    /// <summary>
    /// Rebuilds both lists on every call and checks photos before installed wallpapers, so an id
    /// found in both resolves to the photo. Returns null when neither list has it.
    /// </summary>
    public static StoreEntry? Find(UiState s, StoreContext ctx, string id)
        => Photos(s).FirstOrDefault(e => e.Id == id) ?? Installed(s, ctx).FirstOrDefault(e => e.Id == id);

    /// <summary>The image one display shows. For a rotated display the playlist item
    /// rather than the playlist itself.</summary>
    public static string ShowingId(UiState s, UiScreen screen)
    {
        string? id = screen.Shows;
        // Ids that are not playlists come back unchanged, and a null Shows comes back as null.
        if (id == null || !Playlist.IsPlaylist(id)) return screen.Shows!;
        var p = s.Playlists?.FirstOrDefault(p => p.WallpaperId == id);
        // The display's position in the playlist's device list selects its slot in Showing. For
        // example, Devices [A, B] with Showing [x, y] gives y for device B. A missing playlist or
        // an unlisted device gives -1.
        int at = p?.Devices.ToList().IndexOf(screen.Device) ?? -1;
        var showing = p?.Showing;
        // Falls back to the playlist id when Showing is null, the index is out of range, or that
        // slot holds null.
        return showing != null && at >= 0 && at < showing.Count ? showing[at] ?? id : id;
    }

    public static HashSet<string> OnScreen(UiState s)
        => s.Screens.Select(sc => ShowingId(s, sc)).OfType<string>().ToHashSet();

    /// <summary>
    /// A playlist counts as running when some display shows it by id, or when it has at least one
    /// device. A null Playlists gives an empty list.
    /// </summary>
    public static List<UiPlaylist> Running(UiState s)
        => (s.Playlists ?? Array.Empty<UiPlaylist>())
            .Where(p => s.Screens.Any(sc => sc.Shows == p.WallpaperId) || p.Devices.Count > 0).ToList();

    // MARK: Picture tile

    /// A tile for a still. The soft gradient behind is what shows while
    /// the image is loading, so there is never a flash of empty space.
    public static Grid Picture(StoreEntry? e, int decodeWidth = 480)
    {
        // Casting the hash to uint before the modulo keeps tone in 0..3 even for negative hashes.
        // tone+1 and tone+2 index Spectrum, so it must hold at least six colours. A null entry
        // uses tone 0. string.GetHashCode is randomised per process in .NET, so a tile's tint is
        // stable within a run but not across launches.
        int tone = e == null ? 0 : (int)((uint)e.Id.GetHashCode() % 4);
        var root = new Grid();

        var fill = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        fill.GradientStops.Add(new GradientStop { Color = StoreTheme.WithAlpha(StoreTheme.Spectrum[tone + 1], 0.55), Offset = 0 });
        fill.GradientStops.Add(new GradientStop { Color = StoreTheme.WithAlpha(StoreTheme.Spectrum[tone + 2], 0.35), Offset = 1 });
        root.Background = fill;

        // The photo is added only if the file exists when the tile is built, and it paints over
        // the gradient background. Otherwise the gradient alone is the tile.
        if (e?.Picture is { } path && File.Exists(path))
            root.Children.Add(Photo(path, decodeWidth));

        return root;
    }

    /// A decoded image, scaled to fill and cropped rather than stretched.
    public static Image Photo(string path, int decodeWidth)
        => new()
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = decodeWidth, DecodePixelType = DecodePixelType.Logical },
        };

    /// Clips a tile to its rounded corners, and lets a hairline drawn over the top
    /// mark which tile is in use - a clipped picture can carry no stroke of its own.
    public static Grid Clipped(FrameworkElement picture, double radius, Color? rim = null, double rimWidth = 1)
    {
        var clip = new Grid { CornerRadius = new CornerRadius(radius) };
        clip.Children.Add(picture);

        // Giving the rectangle the same radius as the clip keeps the rim on the rounded corners.
        // Without a rim colour it uses the theme hairline.
        var edge = new Rectangle
        {
            Stroke = StoreTheme.Brush(rim ?? StoreTheme.Hairline),
            StrokeThickness = rimWidth,
            RadiusX = radius, RadiusY = radius,
            IsHitTestVisible = false,
        };
        var root = new Grid();
        // Order matters here: the edge added second draws over the clipped picture. Because it is
        // not hit-testable, clicks still reach the tile.
        root.Children.Add(clip);
        root.Children.Add(edge);
        return root;
    }

    /// A rounded plate holding a label or any other content, light when primary.
    public static PlainButton BarButton(object content, Action click, bool primary = false, double height = 40, string? name = null)
    {
        // Content that is not a UIElement becomes a label through ToString. A primary button gets
        // bold dark ink on a light plate; otherwise the label uses regular weight in the text
        // colour.
        var body = content as UIElement ?? StoreFonts.Label(content.ToString() ?? "", 13, primary ? StoreFonts.Bold : StoreFonts.Regular,
            primary ? StoreTheme.Ink : StoreTheme.Text);

        // The content is centred on the plate.
        if (body is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.HorizontalAlignment = HorizontalAlignment.Center;
        }

        // A corner radius of half the height gives fully round ends.
        var plate = new Border
        {
            Height = height,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(height / 2),
            Background = StoreTheme.Brush(primary ? StoreTheme.Text : StoreTheme.White(0.09)),
            Child = body,
        };
        var button = new PlainButton(plate, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Dims the plate to 80% opacity while pressed and restores it on release.
        button.Pressed += pressed => plate.Opacity = pressed ? 0.8 : 1;
        // The accessible name is the explicit name, else the content if it is a string, else
        // empty. UIElement content without a name gets no spoken label.
        AutomationProperties.SetName(button, name ?? content as string ?? "");
        return button;
    }

    /// Vector icon beside a label, centred as one unit.
    public static StackPanel IconText(StoreIcon icon, string text, double iconSize, double stroke,
        double fontSize = 13, bool bold = false, Color? color = null)
    {
        // Icon and label share one colour, which defaults to the theme text colour.
        Color c = color ?? StoreTheme.Text;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement img = StoreIcons.View(icon, iconSize, stroke, c);
        img.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(img);
        var label = StoreFonts.Label(text, fontSize, bold ? StoreFonts.Bold : StoreFonts.Regular, c);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        return row;
    }

    /// A filter chip rather than a segment of a joined control, so they look right
    /// on their own and wrap on a narrow window.
    public static PlainButton Chip(string title, bool on, Action click, double height = 36, double padding = 15,
        double fontSize = 13, bool enabled = true, double? radius = null)
    {
        // The on state uses bold dark ink on a light plate, matching a primary BarButton.
        var label = StoreFonts.Label(title, fontSize, on ? StoreFonts.Bold : StoreFonts.Regular,
            on ? StoreTheme.Ink : StoreTheme.Rgb(227, 230, 235));
        label.VerticalAlignment = VerticalAlignment.Center;
        // A radius argument overrides the default rounding of half the height.
        var plate = new Border
        {
            Height = height,
            Padding = new Thickness(padding, 0, padding, 0),
            CornerRadius = new CornerRadius(radius ?? height / 2),
            Background = StoreTheme.Brush(on ? StoreTheme.Text : StoreTheme.White(0.08)),
            Child = label,
        };
        var button = new PlainButton(plate, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsEnabled = enabled };
        button.Pressed += pressed => plate.Opacity = pressed ? 0.8 : 1;
        // Disabled chips are drawn at 40% opacity.
        if (!enabled) plate.Opacity = 0.4;
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// "Premium" badge.
    public static Border GoldPill() => Capsule.Round(new Border
    {
        Background = StoreTheme.Gold(),
        Padding = new Thickness(8, 3, 8, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Child = StoreFonts.Label(L.S("badge.premium"), 10, StoreFonts.Bold, StoreTheme.GoldInk, 0.6),
    });

    /// A two-position switch with fixed colours, toggled by a click.
    public static PlainButton Switch(bool on, Action<bool> changed, double scale = 1)
    {
        // state is captured by both paint and the click handler, so the switch keeps its own value
        // after creation. Later changes to the caller's value are not reflected.
        bool state = on;
        var track = new Border { Width = 40, Height = 24, CornerRadius = new CornerRadius(12) };
        // A 20px knob with a 2px margin sits flush inside the 40x24 track. Switching its alignment
        // between left and right is the whole toggle motion.
        var knob = new Ellipse { Width = 20, Height = 20, Fill = StoreTheme.Brush(Colors.White), Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        void paint()
        {
            track.Background = StoreTheme.Brush(state ? SettingsKit.SwitchOn : StoreTheme.White(0.18));
            knob.HorizontalAlignment = state ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
        var face = new Grid { Width = 40, Height = 24 };
        face.Children.Add(track);
        face.Children.Add(knob);
        paint();
        // Scales about the face's centre (20, 12). A RenderTransform leaves the layout size
        // unchanged, so the button still takes 40x24.
        if (scale != 1) face.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale, CenterX = 20, CenterY = 12 };
        var button = new PlainButton(face, null) { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The order is to flip the state, repaint, then report the new value.
        button.Click += (_, _) => { state = !state; paint(); changed(state); };
        AutomationProperties.SetName(button, "switch");
        return button;
    }

    /// A dashed outline, for the drop target.
    public static Rectangle Dashed(double radius, double width, double dash, double gap, Color color)
    {
        var rect = new Rectangle { RadiusX = radius, RadiusY = radius, Stroke = StoreTheme.Brush(color), StrokeThickness = width };
        var array = new DoubleCollection();
        // StrokeDashArray is measured in multiples of the stroke thickness, so dividing by width
        // turns pixel lengths into those units. For example, dash 6 and gap 4 at width 2 give 3
        // and 2.
        array.Add(dash / width);
        array.Add(gap / width);
        rect.StrokeDashArray = array;
        // Not hit-testable, so drops and clicks reach the element underneath.
        rect.IsHitTestVisible = false;
        return rect;
    }

    /// The "stays on this PC" line.
    public static StackPanel PrivacyLine()
    {
        var green = StoreTheme.Rgb(166, 217, 184);
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var icon = StoreIcons.View(StoreIcon.Lock, 14, 2, green);
        icon.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(icon);
        line.Children.Add(StoreFonts.Label(L.S("images.privacy"), 13, StoreFonts.Regular, green));
        return line;
    }

    /// <summary>
    /// Only exactly 0, 60 and 1440 minutes get their own wording. Any other count, 120 included,
    /// uses the formatted per-minute string.
    /// </summary>
    public static string IntervalLabel(int minutes) => minutes switch
    {
        0 => L.S("rotation.every.launch"),
        60 => L.S("rotation.every.hour"),
        1440 => L.S("rotation.every.day"),
        _ => L.F("rotation.every.min", minutes),
    };

    /// Yes/No confirmation.
    public static async void Confirm(Microsoft.UI.Xaml.XamlRoot root, string title, string body, string yes, Action onYes)
    {
        // Close is the default button, so pressing Enter cancels rather than confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = body,
            PrimaryButtonText = yes,
            CloseButtonText = L.S("rotation.cancel"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Dark,
        };
        // Being async void, the call cannot be awaited. Any exception from ShowAsync or from onYes
        // is caught and dropped.
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) onYes();
        }
        catch (Exception) { }
    }

    /// A flow pane: children keep their own size and wrap onto a new line
    /// when the available width runs out.
    public sealed class Flow : Panel
    {
        public double Spacing { get; set; } = 8;

        protected override Size MeasureOverride(Size available)
        {
            double limit = available.Width;
            double x = 0, y = 0, lineHeight = 0, widest = 0;
            foreach (UIElement child in Children)
            {
                // Children are measured with unlimited space, so each keeps its natural size and
                // is never shrunk.
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size d = child.DesiredSize;
                // Wraps only when the line already has items, so a child wider than the limit sits
                // alone on its own line. For example, with limit 100, spacing 8 and widths 40, 40,
                // 40: x goes 48, then 96, and 96+40 > 100 wraps the third.
                if (x > 0 && x + d.Width > limit) { x = 0; y += lineHeight + Spacing; lineHeight = 0; }
                x += d.Width + Spacing;
                // Subtracting the spacing just added gives the line's true right edge.
                widest = Math.Max(widest, x - Spacing);
                lineHeight = Math.Max(lineHeight, d.Height);
            }
            // With unlimited width the panel reports its widest line; otherwise the width is
            // capped at the limit, even when an oversized child is wider. Height is the sum of the
            // lines plus the gaps between them.
            return new Size(double.IsInfinity(limit) ? widest : Math.Min(widest, limit), y + lineHeight);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double x = 0, y = 0, lineHeight = 0;
            foreach (UIElement child in Children)
            {
                Size d = child.DesiredSize;
                // Repeats the measure's wrap rule against the final width, so positions match the
                // measure as long as the two widths agree.
                if (x > 0 && x + d.Width > final.Width) { x = 0; y += lineHeight + Spacing; lineHeight = 0; }
                child.Arrange(new Rect(x, y, d.Width, d.Height));
                x += d.Width + Spacing;
                lineHeight = Math.Max(lineHeight, d.Height);
            }
            return final;
        }
    }

    /// Cells between a minimum and a maximum width, as many columns as fit
    /// across the available width.
    public sealed class Adaptive : Panel
    {
        public double Minimum { get; set; } = 150;
        public double Maximum { get; set; } = 220;
        public double Spacing { get; set; } = 14;

        (int Columns, double Width) Columns(double width)
        {
            // Unlimited or non-positive width gives a single column at Minimum width.
            if (double.IsInfinity(width) || width <= 0) return (1, Minimum);
            // Adding one Spacing to the width lets n cells with n-1 gaps be counted as n units of
            // Minimum plus Spacing. For example, width 500, Minimum 150 and Spacing 14 give
            // floor(514/164) = 3 columns.
            int columns = Math.Max(1, (int)Math.Floor((width + Spacing) / (Minimum + Spacing)));
            // Cells stretch to share the leftover width but stop at Maximum, leaving unused space
            // on the right. For example, (500-28)/3 ≈ 157.3, which is under 220.
            return (columns, Math.Min(Maximum, (width - Spacing * (columns - 1)) / columns));
        }

        protected override Size MeasureOverride(Size available)
        {
            (int columns, double width) = Columns(available.Width);
            double height = 0, row = 0;
            int i = 0;
            foreach (UIElement child in Children)
            {
                // Each child is measured at the cell width, so its height can depend on that
                // width.
                child.Measure(new Size(width, double.PositiveInfinity));
                row = Math.Max(row, child.DesiredSize.Height);
                // Closing a row adds the row's tallest child plus Spacing.
                if ((++i) % columns == 0) { height += row + Spacing; row = 0; }
            }
            // A partial last row adds its own height, while a full last row removes the trailing
            // Spacing. With no children the height stays 0.
            if (i % columns != 0) height += row;
            else if (i > 0) height -= Spacing;
            // Reports columns times cell width when the width is unlimited; otherwise it takes the
            // whole available width.
            return new Size(double.IsInfinity(available.Width) ? columns * width : available.Width, Math.Max(0, height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            (int columns, double width) = Columns(final.Width);
            double y = 0, row = 0;
            int i = 0;
            foreach (UIElement child in Children)
            {
                int column = i % columns;
                // The column comes from the index modulo columns, and x steps by cell width plus
                // Spacing. Each child is arranged at its own desired height, not the row's height.
                child.Arrange(new Rect(column * (width + Spacing), y, width, child.DesiredSize.Height));
                row = Math.Max(row, child.DesiredSize.Height);
                if ((++i) % columns == 0) { y += row + Spacing; row = 0; }
            }
            return final;
        }
    }
}
