/*
 * A horizontal slider built from a grey track, a fill border and a shadowed round knob. Pointer
 * presses and drags turn the pointer's x position into a value between min and max and raise
 * Moved. Drag never changes the stored value. The knob and fill move only when a caller assigns
 * Value, usually from a Moved handler. Place turns the current value into the fill width and the
 * knob offset, and it runs again on every resize because both depend on ActualWidth.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Cyvevio.App.UI.Store;

/// <summary>4px rail with a white 16px knob.</summary>
internal sealed class ThinSlider : Grid
{
    readonly Border _fill;
    readonly Grid _knob;
    readonly TranslateTransform _knobMove = new();
    double _min, _max, _value;
    bool _dragging;

    public event Action<double>? Moved;

    public ThinSlider(double min, double max, double value)
    {
        _min = min; _max = max;
        Height = 28;
        Background = StoreTheme.Brush(StoreTheme.Black(0)); // hit area
        Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.White(0.15)), VerticalAlignment = VerticalAlignment.Center });
        _fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.Text), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        Children.Add(_fill);
        var thumb = new Ellipse
        {
            Width = 16, Height = 16,
            Fill = StoreTheme.Brush(StoreTheme.White(1)),
        };
        _knob = StoreShadow.Wrap(thumb, StoreTheme.Black(0.4), 4, y: 2, cornerRadius: 8);
        _knob.HorizontalAlignment = HorizontalAlignment.Left;
        _knob.VerticalAlignment = VerticalAlignment.Center;
        _knob.RenderTransform = _knobMove; // translate, not left-margin arithmetic
        Children.Add(_knob);
        // The value is only stored here. ActualWidth is still zero at this point, so the first
        // visible placement happens on SizeChanged.
        _value = value;

        SizeChanged += (_, _) => Place();
        // The slider keeps dragging only if pointer capture succeeds, so moves outside its bounds
        // still update the value until release or capture loss.
        PointerPressed += (_, e) => { _dragging = CapturePointer(e.Pointer); Drag(e.GetCurrentPoint(this).Position.X); e.Handled = true; };
        PointerMoved += (_, e) => { if (_dragging) Drag(e.GetCurrentPoint(this).Position.X); };
        PointerReleased += (_, e) => { _dragging = false; ReleasePointerCapture(e.Pointer); };
        PointerCaptureLost += (_, _) => _dragging = false;
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }

    public double Value
    {
        get => _value;
        // The setter does not clamp the stored value and does not raise Moved; Place clamps only
        // what is drawn.
        set { _value = value; Place(); }
    }

    void Drag(double x)
    {
        // Math.Max guards against division by zero before layout. Example: width 200, x 50, range
        // 0 to 10 gives t = 0.25 and a value of 2.5. Pointer positions outside the track clamp to
        // min or max.
        var t = Math.Clamp(x / Math.Max(ActualWidth, 1), 0, 1);
        Moved?.Invoke(_min + t * (_max - _min));
    }

    void Place()
    {
        // The epsilon guard keeps min == max from dividing by zero. In that case t clamps to 0 or
        // 1, depending on which side of min the value falls.
        var t = Math.Clamp((_value - _min) / Math.Max(_max - _min, double.Epsilon), 0, 1);
        var w = ActualWidth;
        _fill.Width = w * t;
        _knobMove.X = w * t - 8; // center on the track end; knob is 16×16
    }
}
