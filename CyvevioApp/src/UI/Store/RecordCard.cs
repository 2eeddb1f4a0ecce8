using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Cyvevio.App.UI.Store;

internal static class RecordCard
{
    /// <returns>The whole card: CellButton makes it one pointer surface and
    /// one automation button (SwiftUI's full-cell Button label).</returns>
    public static FrameworkElement Make(StoreContext ctx, UiCatalogItem item, UiState s, bool showTitle = true,
        int decodeWidth = 480)
    {
        // The picture grid is kept because the hover clip is layered into it above the still.
        var picture = CatalogStore.Picture(item, decodeWidth);
        var (badgeKind, badgeText, badgeColor) = CatalogStore.Badge(item, s);
        var card = new ArtCard(picture, showTitle ? item.Title : null, showTitle ? CatalogStore.Subtitle(item) : null,
            badgeKind, false, 18, badgeText, badgeColor);
        var button = new PlainButton(card.View, () => ctx.Router.Go(StoreRoute.Record(item.Id)), item.Title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ContextFlyout = CatalogStore.ContextMenu(ctx, item),
        };
        // Stills and items with no clip get no hover handlers, so they never create a player.
        if (!item.IsStill && PreviewVideos.Clip(item) != null) HoverPreview(card, picture, item);
        return button;
    }

    /// <summary>
    /// Play after the pointer has rested (hovering five cards in a row
    /// must not create five MediaPlayers), and stop as soon as it leaves
    /// so scrolling the grid leaves no decoders behind.
    /// </summary>
    private static void HoverPreview(ArtCard card, Grid picture, UiCatalogItem item)
    {
        DispatcherQueueTimer? wait = null;
        ClipPlayer? playing = null;
        // Cancels a pending start as well as a running clip; clearing playing before the fade lets
        // a fresh hover start a new clip while the old one fades out.
        void Stop()
        {
            wait?.Stop();
            if (playing == null) return;
            var p = playing;
            playing = null;
            CatalogStore.Fade(p, 0, 200, () =>
            {
                // Decoders are released only after the 200 ms fade finishes, so the clip does not
                // vanish abruptly.
                p.Stop();
                picture.Children.Remove(p);
            });
        }
        card.PointerEntered += (_, _) =>
        {
            // A clip already playing on re-entry is left running instead of restarting.
            if (playing != null) return;
            if (wait == null)
            {
                // One timer per card, created lazily; restarting it on each entry resets the 350
                // ms wait.
                wait = card.DispatcherQueue.CreateTimer();
                wait.Interval = TimeSpan.FromMilliseconds(350);
                wait.IsRepeating = false;
                wait.Tick += (_, _) => CatalogStore.Safe(() =>
                {
                    // The check is repeated at tick time: the pointer may have left, or the card
                    // may have been unloaded, during the wait.
                    if (playing != null || card.XamlRoot == null) return;
                    playing = new ClipPlayer(item);
                    picture.Children.Add(playing);
                });
            }
            wait.Start();
        };
        card.PointerExited += (_, _) => Stop();
        card.PointerCanceled += (_, _) => Stop();
        // A recycled card stops even without PointerExited; its catalog
        // entry may be gone and the decoders must not outlive it.
        card.Unloaded += (_, _) => Stop();
    }
}
