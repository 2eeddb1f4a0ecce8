using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Cyvevio.Core.Package;
using System.IO;
using System.Threading.Tasks;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// A store entry: either a wallpaper from the catalogue or lineup, or one of
/// the user's own still images.
/// </summary>
internal sealed record EntryInfo(
    string Id,
    string Title,
    WallpaperType Type,
    string Picture,
    bool UserImage,
    UiWallpaper? Wallpaper)
{
    public bool IsStill => Type == WallpaperType.Image;

    /// <summary>Resolves a wallpaper, lineup or still id.</summary>
    public static EntryInfo? Find(UiState? s, string id)
    {
        if (s is null || id is null) return null;
        // Catalogue wallpapers are checked before the lineup, and both before the user's images,
        // so a shared id resolves to the first match.
        var w = s.Wallpapers.FirstOrDefault(x => x.Id == id)
                ?? s.Lineup?.FirstOrDefault(x => x.Id == id);
        if (w is not null)
            return new EntryInfo(w.Id, w.Title, w.Type, w.Thumbnail, false, w);
        var i = s.Images?.FirstOrDefault(x => x.Id == id);
        if (i is not null)
            return new EntryInfo(i.Id, i.Title, WallpaperType.Image, i.Path, true, null);
        return null;
    }
    /// <summary>
    /// Showing takes priority over Shows when both are set.
    /// </summary>
    public static string? Showing(UiScreen screen) => screen.Showing ?? screen.Shows;
}
/// <summary>
/// Preview pictures for store entries, tracked per entry id so that a
/// resolved file can replace every live picture of that entry.
/// </summary>
internal sealed class EntryArt
{
    private StoreContext _ctx;
    private readonly Dictionary<string, List<WeakReference<Microsoft.UI.Xaml.Controls.Image>>> _images;
    public EntryArt(StoreContext ctx) { this._ctx = ctx; _images = new(); }

    /// <summary>
    /// A preview picture: the known thumbnail file, else the entry's own
    /// picture, else a gradient keyed by the entry title or id.
    /// <paramref name="decodeWidth"/> controls the backing-store resolution.
    /// </summary>
    public Microsoft.UI.Xaml.Controls.Grid Picture(string id, System.Int32 decodeWidth = 480)
    {
        var entry = EntryInfo.Find(this._ctx.State, id);
        var root = new Microsoft.UI.Xaml.Controls.Grid { Background = Placeholder(entry?.Title ?? id) };
        var img = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        root.Children.Add(img);
        if (!_images.TryGetValue(id, out var list)) _images[id] = list = new();
        // Pictures already collected drop out here, so the list for an id only grows with live
        // pictures.
        list.RemoveAll(r => !r.TryGetTarget(out _));
        list.Add(new(img));
        // The width goes on the image itself so that a later Set reloads it at the same
        // resolution.
        img.Tag = decodeWidth;
        // A known thumbnail file takes priority over the entry's own picture; with neither, only
        // the gradient shows.
        var path = this._ctx.Thumbnails.GetValueOrDefault(id) ?? entry?.Picture;
        // Loading is not awaited, so the grid returns at once with its gradient showing.
        if (path is not null) _ = Load(img, path, decodeWidth);
        return root;
    }

    /// <summary>Replaces every live picture for an entry with one resolved file.</summary>
    public void Set(String id, String path)
    {
        // An id that has never had a picture built has nothing to update.
        if (!_images.TryGetValue(id, out var list)) return;
        foreach (var reference in list)
            if (reference.TryGetTarget(out var image))
                _ = Load(image, path, image.Tag is Int32 width ? width : 480);
    }

    /// <summary>
    /// Loads image bytes from a file; missing or unreadable files fail
    /// silently, leaving the placeholder. A shared cache prevents re-decoding
    /// the same file at the same resolution.
    /// </summary>
    public static async Task Load(Microsoft.UI.Xaml.Controls.Image image, string path, System.Int32 decodeWidth)
    {
        // Entries are keyed by path and width, so one file decoded at two widths is stored twice.
        if (EntryArt.Memo.TryGetValue((path, decodeWidth), out var cached))
        {
            image.Source = cached;
            return;
        }
        try
        {
            var b = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = decodeWidth, DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical };
            using (var stream = File.OpenRead(path))
            {
                await b.SetSourceAsync(stream.AsRandomAccessStream());
            }
            // Only a successful decode gets this far, so a failed file is tried again on the next
            // call.
            EntryArt.Memo[(path, decodeWidth)] = b;
            image.Source = b;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException) { }
    }

    private static readonly Dictionary<(String Path, System.Int32 Width), Microsoft.UI.Xaml.Media.Imaging.BitmapImage> Memo = new();

    /// <summary>A gradient from the spectrum palette, stable per seed.</summary>
    public static Microsoft.UI.Xaml.Media.Brush Placeholder(string seed)
    {
        int hash = 0;
        foreach (var ch in seed) hash = hash * 31 + ch;
        // The hash may overflow and wrap negative, so the remainder lies in -5..5 and Math.Abs
        // maps it to 0..5; a seed with no characters gives 0.
        hash = Math.Abs(hash % 6);
        // The second colour sits two palette slots on, wrapping, so both ends never share a
        // colour; for hash 5 they are slots 5 and 1.
        var (a, b) = (global::Windows.UI.Color.FromArgb(255, StoreTheme.Spectrum[hash].R, StoreTheme.Spectrum[hash].G, StoreTheme.Spectrum[hash].B),
                      global::Windows.UI.Color.FromArgb(255, StoreTheme.Spectrum[(hash + 2) % 6].R, StoreTheme.Spectrum[(hash + 2) % 6].G, StoreTheme.Spectrum[(hash + 2) % 6].B));
        return new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(1, 1),
            GradientStops = { new() { Color = Mix(a, StoreTheme.CardRaised, 0.55), Offset = 0 },
                              new() { Color = Mix(b, StoreTheme.Card, 0.7),         Offset = 1 } }
        };
    }

    /// <summary>
    /// Opacity is forced to 255 and each channel moves by the fraction t towards the mix colour;
    /// red 200 mixed with 100 at 0.55 gives 145.
    /// </summary>
    private static Windows.UI.Color Mix(Windows.UI.Color c, Windows.UI.Color with, double t) =>
        Windows.UI.Color.FromArgb(255,
            (byte)(c.R + (with.R - c.R) * t), (byte)(c.G + (with.G - c.G) * t), (byte)(c.B + (with.B - c.B) * t));
}
