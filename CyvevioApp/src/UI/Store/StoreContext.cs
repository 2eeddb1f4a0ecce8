namespace Cyvevio.App.UI.Store;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

///<summary>
/// Shared state and services every store page gets: the live UiState, an
/// IUiActions to drive the app, the router, a log sink, the window
/// and the banner toggle + cross-page overlay helpers. Pages announce
/// intent through actions and render whatever the next UiState says.
///</summary>
internal sealed class StoreContext
{
    /// <summary>
    /// Replaced by the owner on every state change; pages receive the new value through Update as
    /// well.
    /// </summary>
    public UiState State { get; internal set; }
    public required IUiActions Actions { get; init; }
    public required StoreRouter Router { get; init; }
    public Dictionary<string, string?> Thumbnails { get; } = [];
    /// <summary>Full-size preview stills delivered so far ("preview:&lt;id&gt;"), keyed by wallpaper id.</summary>
    public Dictionary<string, string> Previews { get; } = [];
    public required Action<string> Log { get; init; }
    public required Window Window { get; init; }

    internal Action<UIElement, Action?>? ShowOverlayImpl;
    internal Action<UIElement?>? CloseOverlayImpl;
    /// <summary>
    /// A null text presumably clears the banner; the delegate's implementation decides.
    /// </summary>
    internal Action<string?>? BannerImpl;

    /// <summary>
    /// All three helpers do nothing until the host sets their Impl delegates.
    /// </summary>
    public void ShowOverlay(UIElement overlay, Action? onClosed = null) => ShowOverlayImpl?.Invoke(overlay, onClosed);
    public void CloseOverlay(UIElement? overlay = null) => CloseOverlayImpl?.Invoke(overlay);
    public void Banner(string? text) => BannerImpl?.Invoke(text);
}
