/*
 * Builds the rotation part of the Images section. It makes one card per rotation from
 * ImagesKit.Running, laid out as an icon disc, status text, and Next, Edit and Stop buttons. The
 * buttons call ctx.Actions or open RotationSheet. A second helper lays out interval chips and
 * reports when the favorites-only setting leaves too few starred images.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>Rotation card and shared sizing for the Images section.</summary>
internal static class RotationCards
{
    /// <summary>Cards for rotations running on screens.</summary>
    public static List<FrameworkElement> Make(StoreContext ctx, UiState s)
    {
        List<FrameworkElement> cards = new();
        foreach (UiPlaylist p in ImagesKit.Running(s))
        {
            // These are the screens whose shown wallpaper is this rotation's; the list can be
            // empty, and then the second line carries only the timing text.
            List<UiScreen> screens = s.Screens.Where(sc => sc.Shows == p.WallpaperId).ToList();

            Grid row = new() { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Three auto-sized columns hold the Next, Edit and Stop buttons, placed at columns 2,
            // 3 and 4.
            for (int c = 0; c < 3; c++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid disc = new() { Width = 40, Height = 40 };
            disc.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Still, 0.14)) });
            FrameworkElement arrows = StoreIcons.View(StoreIcon.Rotate, 16, 2.2, StoreTheme.Still);
            arrows.HorizontalAlignment = HorizontalAlignment.Center;
            arrows.VerticalAlignment = VerticalAlignment.Center;
            disc.Children.Add(arrows);
            row.Children.Add(disc);

            StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // All returns true on an empty item list, so a rotation with no items gets the plain
            // status wording.
            bool allPhotos = p.Playlist.Items.All(Cyvevio.Core.Stills.UserImageStore.IsUserImage);
            text.Children.Add(StoreFonts.Label(L.F(allPhotos ? "rotation.status" : "rotation.status.mixed", p.Playlist.Items.Count), 15, StoreFonts.Semibold, StoreTheme.Text));
            // With no scheduled change, the launch wording replaces the countdown.
            string next = p.NextChange is { } due ? L.F("rotation.status.next", StoreFormat.Duration(due)) : L.S("rotation.status.launch");
            string places = string.Join(", ", screens.Select(sc => sc.Name));
            // The dot separator appears only when at least one screen name was joined.
            text.Children.Add(StoreFonts.Label(places.Length > 0 ? places + " · " + next : next, 12, StoreFonts.Regular, StoreTheme.Muted));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            PlainButton nextButton = ImagesKit.BarButton(L.S("rotation.next"), () => ctx.Actions.AdvancePlaylist(p.Id), false, 40);
            // When the rotation covers as many screens as exist, the draft gets null instead of a
            // device list; otherwise it lists the devices of the matching screens.
            PlainButton edit = ImagesKit.BarButton(L.S("rotation.editAction"), () => RotationSheet.Show(ctx, new RotationDraft(p.Playlist,
                screens.Count == s.Screens.Count ? null : screens.Select(sc => sc.Device).ToList())), false, 40);
            PlainButton stop = ImagesKit.BarButton(L.S("rotation.stop"), () => ctx.Actions.StopPlaylist(p.Id), false, 40);
            Grid.SetColumn(nextButton, 2);
            Grid.SetColumn(edit, 3);
            Grid.SetColumn(stop, 4);
            row.Children.Add(nextButton);
            row.Children.Add(edit);
            row.Children.Add(stop);

            cards.Add(Rim.Over(new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(StoreTheme.CardRadius), Background = StoreTheme.Brush(StoreTheme.Card), Child = row },
                StoreTheme.White(0.06), StoreTheme.CardRadius));
        }
        return cards;
    }
}

/// <summary>Change-every picker and the card it sits on, shared by both rotation sheets.</summary>
internal static class RotationInterval
{
    /// <summary>The offered intervals, Daily included.</summary>
    public static readonly int[] Choices = { 5, 15, 30, 60, 60 * 24 };

    /// <summary>Each interval as its own chip; a choice the ladder lacks rides in at the
    /// front of the row.</summary>
    public static StackPanel Make(int current, Action<int> pick)
    {
        StackPanel choices = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // An interval outside the fixed ladder goes first so it can still show as selected:
        // current 10 gives 10, 5, 15, 30, 60, 1440, while current 60 keeps the ladder as is.
        int[] all = Choices.Contains(current) ? Choices : new[] { current }.Concat(Choices).ToArray();
        foreach (int m in all)
            choices.Children.Add(ImagesKit.Chip(ImagesKit.IntervalLabel(m), m == current, () => pick(m), 30));
        return choices;
    }

    /// <summary>True when the favorites-only pick has fewer than the rotation minimum.</summary>
    public static bool FavoritesFew(UiState s)
        => s.RotationFavoritesOnly && Cyvevio.Core.Stills.AutoRotation.TooFewFavorites(s.Wallpapers.Count(w => w.Starred));
}
