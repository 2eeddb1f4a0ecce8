/*
 * Returns a LicenseCardView for the given context, passing on the optional premium callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Settings → License card.
/// </summary>
static class LicenseCard
{
    public static FrameworkElement Make(StoreContext ctx, System.Action onSeePremium = null) => new LicenseCardView(ctx, onSeePremium);
}
