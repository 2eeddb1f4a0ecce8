using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// A shelf of cards you scroll along — wheel, chevrons, drag — and, deliberately, not a panel that grows:
/// a desktop grid is a sorting problem, a shelf is a <em>getting at</em> problem, and the thing it is
/// getting at is the wallpaper at the end of it.
/// </summary>
/// <remarks>
/// <para>
/// The wheel scroll is done by hand rather than by a <c>ScrollViewer</c> because the ScrollViewer swallows
/// a vertical wheel for its own vertical track. Only a horizontal wheel or <c>Shift+wheel</c> moves the
/// strip; a plain vertical wheel is left alone so the page around it can scroll.
/// </para>
/// <para>
/// The track is <em>clipped</em> (plus some padding above and below): the drop-shadow bleed
/// above and below the cards, and the outer card's to either side of the narrowed track, all land <em>on</em>
/// the shelf, because that bleed is where the outer card lives. A clip is what makes the narrowing read as
/// "the next card is coming in at the edge" rather than as a tightrope.
/// </para>
/// </remarks>
internal sealed class ShelfStrip : Grid
{
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
    private readonly TranslateTransform _move = new();
    private readonly RectangleGeometry _clip = new();
    private readonly double _step;
    private double _offset;
    private int _first;
    private Storyboard? _board;

    public double Spacing { get => _row.Spacing; set => _row.Spacing = value; }

    /// <param name="step">
    /// How far <em>‹ ›</em> move the strip.
    /// </param>
    public ShelfStrip(double step, double padding)
    {
        _step = step;
        // The 64 side padding keeps the first and last cards off the clipped edges; vertical
        // padding leaves room for shadow bleed.
        _row.Padding = new Microsoft.UI.Xaml.Thickness(StoreTheme.ContentMargin, padding, StoreTheme.ContentMargin, padding);
        // Negative margin cancels the vertical padding so the strip takes no extra layout space.
        Margin = new Microsoft.UI.Xaml.Thickness(0, -padding, 0, -padding);
        _row.RenderTransform = _move;
        // A Canvas gives the row unbounded width, so it measures every card instead of being
        // squeezed to the strip.
        var host = new Canvas { Children = { _row } };
        Children.Add(host);
        // The Canvas reports no size of its own, so the strip takes its height from the row.
        _row.SizeChanged += (_, e) => Height = e.NewSize.Height;
        Clip = _clip;
        // A transparent brush makes the empty area hit-testable, so wheel events over gaps still
        // arrive.
        Background = new SolidColorBrush(Colors.Transparent);
        // A resize changes MaxOffset, so the offset is re-clamped without animation to keep the
        // end of the track in view.
        SizeChanged += (_, e) => { _clip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height); Scroll(_offset, animate: false); };
        PointerWheelChanged += OnWheel;
    }

    /// <summary>Add one card to the shelf.</summary>
    public void Add(Microsoft.UI.Xaml.FrameworkElement item) => _row.Children.Add(item);

    /// <summary>
    /// Zero when the row fits, so no scrolling happens.
    /// </summary>
    private double MaxOffset => Math.Max(0, _row.ActualWidth - ActualWidth);

    /// <summary>
    /// Move the strip from card to card — or by a fixed amount per card when a step is set — between zero
    /// and the end of the track.
    /// </summary>
    public void Page(int count)
    {
        var items = _row.Children.Count;
        if (items == 0)
        {
            return;
        }

        // _first counts cards, not pixels; it stays within the card range even when the offset
        // itself is clamped shorter.
        _first = Math.Clamp(_first + count, 0, items - 1);
        var to = 0.0;
        for (var i = 0; i < _first; i++)
        {
            to += ((Microsoft.UI.Xaml.FrameworkElement)_row.Children[i]).ActualWidth + _row.Spacing;
        }

        // A positive step overrides measured widths, e.g. step 300 with _first 2 scrolls to 600
        // before clamping.
        Scroll(_step > 0 ? _first * _step : to, animate: true);
    }

    private void Scroll(double to, bool animate)
    {
        // The stored offset is the target, so a wheel turn during a slide builds on where it is
        // heading.
        _offset = Math.Clamp(to, 0, MaxOffset);
        if (!animate)
        {
            _board?.Stop();
            _move.X = -_offset;
            return;
        }

        var slide = new DoubleAnimation { To = -_offset, Duration = TimeSpan.FromMilliseconds(380), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(slide, _move);
        Storyboard.SetTargetProperty(slide, nameof(TranslateTransform.X));
        var board = new Storyboard();
        board.Children.Add(slide);
        _board = board;
        board.Begin();
    }

    private void OnWheel(object _, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this).Properties;
        // `IsHorizontalMouseWheel` and `Shift+wheel` are the two ways a wheel says "along"; a plain
        // vertical wheel is not, and the strip does not take it.
        if (!point.IsHorizontalMouseWheel && (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) == 0)
        {
            return;
        }

        // Vertical delta is negated so Shift+wheel down moves the strip forward, e.g. delta -120
        // adds 120.
        Scroll(_offset + (point.IsHorizontalMouseWheel ? point.MouseWheelDelta : -point.MouseWheelDelta), animate: false);
        // Handled only when the strip moved, so a plain wheel still reaches the page.
        e.Handled = true;
    }
}
