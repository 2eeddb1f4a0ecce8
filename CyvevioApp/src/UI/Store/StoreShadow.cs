using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Soft drop shadow matching CSS <c>box-shadow: 0 Y RADIUS rgba(…)</c>, rendered through a
/// Composition <see cref="DropShadow"/> so the blur stays under our control.
/// The shadow mask is the panel's own alpha, so only a solid backing reads behind it.
/// </summary>
internal static class StoreShadow
{
	/// <summary>
	/// DropShadow <c>BlurRadius</c> is a full width (twice the blur distance) where CSS's third
	/// <c>box-shadow</c> value is a radius. Scaling the stated radius up seats the spread where the
	/// CSS blur lands, so <c>0 2 24</c> blurs as a 24px channel which is what the shell was
	/// styled against.
	/// </summary>
	public const double BlurScale = 2.6;

	/// <summary>
	/// Holds a State instance per host so Set can reach the shadow later; typed object so the
	/// private class needs no public type.
	/// </summary>
	private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
		"StoreShadowState", typeof(object), typeof(StoreShadow), new PropertyMetadata(null));

	private sealed class State
	{
		public required Rectangle Shape;
		public required Canvas Layer;
		public SpriteVisual? Sprite;
		public DropShadow? Shadow;
		public Color Color;
		public double Radius;
		public double Y;
		public double X;
	}

	/// <summary>
	/// Wraps <paramref name="element"/> so a shadow renders behind it. The host sizes to the element.
	/// The backdrop is a solid shape rather than the element itself because the element is often a
	/// <see cref="Border"/> whose background is transparent and would cast nothing.
	/// </summary>
	public static Grid Wrap(FrameworkElement element, Color color, double radius, double y, double cornerRadius, double x = 0)
	{
		var host = new Grid { HorizontalAlignment = element.HorizontalAlignment, VerticalAlignment = element.VerticalAlignment };
		var shape = new Rectangle { Fill = new SolidColorBrush(Microsoft.UI.Colors.Black), IsHitTestVisible = false };
		// Rendered but invisible: the rectangle exists only to supply an alpha mask with the
		// rounded corners, so it must stay in the tree at zero opacity rather than be collapsed.
		ElementCompositionPreview.GetElementVisual(shape).Opacity = 0f;
		var layer = new Canvas { IsHitTestVisible = false };
		host.Children.Add(shape);
		host.Children.Add(layer);
		// Order gives the z-order: mask shape, then the shadow layer, then the element on top so
		// the shadow sits behind it.
		host.Children.Add(element);

		var state = new State { Shape = shape, Layer = layer, Color = color, Radius = radius, Y = y, X = x };
		host.SetValue(StateProperty, state);
		host.SizeChanged += (_, e) =>
		{
			// Clamps the corner so it never exceeds half the shorter side, e.g. cornerRadius 40 on
			// a 60px-high host gives 30, a full pill.
			var r = Math.Min(cornerRadius, Math.Min(e.NewSize.Width, e.NewSize.Height) / 2);
			shape.RadiusX = shape.RadiusY = r;
			Update(state, e.NewSize);
		};
		return host;
	}

	/// <summary>Reconfigures an existing shadow without rebuilding it.</summary>
	public static void Set(Grid host, Color color, double radius, double y, double x = 0)
	{
		// Hosts not built by Wrap carry no state and are ignored.
		if (host.GetValue(StateProperty) is not State state) return;
		state.Color = color; state.Radius = radius; state.Y = y; state.X = x;
		var shadow = state.Shadow;
		// Before the first non-empty layout no shadow exists yet; the stored values are applied
		// when Update creates it.
		if (shadow == null) return;
		shadow.Color = color;
		shadow.BlurRadius = (float)(radius * BlurScale);
		shadow.Offset = new System.Numerics.Vector3((float)x, (float)y, 0);
	}

	private static void Update(State st, Windows.Foundation.Size size)
	{
		// Zero-sized layouts are skipped, so the sprite and shadow are created lazily on the first
		// real size.
		if (size.Width <= 0 || size.Height <= 0) return;
		if (st.Sprite == null)
		{
			// The compositor is taken from the layer's own visual so the sprite belongs to the
			// same compositor.
			var compositor = ElementCompositionPreview.GetElementVisual(st.Layer).Compositor;
			st.Shadow = compositor.CreateDropShadow();
			st.Sprite = compositor.CreateSpriteVisual();
			// A transparent fill keeps the sprite itself invisible while it still casts the masked
			// shadow.
			st.Sprite.Brush = compositor.CreateColorBrush(Microsoft.UI.Colors.Transparent);
			st.Sprite.Shadow = st.Shadow;
			ElementCompositionPreview.SetElementChildVisual(st.Layer, st.Sprite);
		}

		st.Sprite.Size = new System.Numerics.Vector2((float)size.Width, (float)size.Height);
		// The mask is refetched on every resize because the shape's size and corner radius change
		// with it.
		st.Shadow!.Mask = st.Shape.GetAlphaMask();
		st.Shadow.Color = st.Color;
		st.Shadow.BlurRadius = (float)(st.Radius * BlurScale);
		st.Shadow.Offset = new System.Numerics.Vector3((float)st.X, (float)st.Y, 0);
	}
}
