using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>
/// The UI-only mode's captures of single views: with --ui-shot set, a view renders itself to
/// "&lt;name&gt;.png" beside the shot some seconds after it asks, so each onboarding step and the tray
/// panel can be looked at without driving the window by hand. Outside that mode it does nothing.
/// </summary>
internal static class DevRender
{
    // One pending capture per name: a view that redraws again before its time is up restarts the
    // wait, so only its settled look is written.
    private static readonly Dictionary<string, Microsoft.UI.Dispatching.DispatcherQueueTimer> Pending = new();

    public static void Later(FrameworkElement target, string name, double seconds)
    {
        if (UiDev.Shot is not { } shot || target.DispatcherQueue is not { } queue) return;
        if (Pending.Remove(name, out var old)) old.Stop();
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(seconds);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            Pending.Remove(name);
            // A view that has left the tree, or has no size yet, has nothing to render.
            if (target.XamlRoot is null || target.ActualWidth <= 0 || target.ActualHeight <= 0) return;
            var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(shot))!, name + ".png");
            try
            {
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(target);
                var pixels = (await bitmap.GetPixelsAsync()).ToArray();
                var dpi = 96 * target.XamlRoot.RasterizationScale;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var file = File.Create(path);
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, dpi, dpi, pixels);
                await encoder.FlushAsync();
            }
            // A capture that fails only leaves its PNG missing; the window goes on as it is.
            catch (Exception) { }
        };
        Pending[name] = timer;
        timer.Start();
    }
}
