namespace Cyvevio.App.UI.Store;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Base for every store page: holds the shared context and the route it was built for, and provides
/// the lifecycle hooks the router-driven host calls.
/// </summary>
internal abstract class StorePageBase : Grid
{
    protected StoreContext Ctx { get; }
    protected StoreRoute Route { get; private set; }

    protected StorePageBase(StoreContext ctx, StoreRoute route)
    {
        Ctx = ctx;
        Route = route;
        // Every page paints the store background itself so pages swapped in do not show what lies
        // beneath.
        Background = StoreTheme.Brush(StoreTheme.Background);
    }

    // -------- lifecycle hooks ------------------------------------------

    // Rebuild for new UiState. Called on every state change; keep work
    // bounded to text/visibility/selection.
    public virtual void Update(UiState state) { }

    // A box-art thumb landed (catalog card / detail key-art). Default no-op.
    public virtual void SetThumbnail(string id, string? path) { }

    // Optional nav hooks -- Shown records the route the page is shown
    // for; Hidden lets a page stop its activity while out of view.
    public virtual void Shown(StoreRoute route) => Route = route;
    public virtual void Hidden() { }

    public virtual void ShowConfig(UiConfig config) { }

    // Flip the shared top bar to solid once the scroller leaves the top.
    protected void TrackScroll(ScrollViewer scroller) =>
        scroller.ViewChanged += (_, _) => Ctx.Router.BarSolid = scroller.VerticalOffset > 0.5;
}
