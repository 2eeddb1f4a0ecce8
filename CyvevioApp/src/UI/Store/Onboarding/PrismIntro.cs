using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>The first moments of the design: light arrives, meets a prism, refracts into a spectrum, and the
/// wordmark settles in it. Everything draws itself each frame from a single clock, in the app's own logical
/// pixels so the scene keeps its composition at any window size. Any click, or the eight and a half seconds
/// playing out, skips the scene.</summary>
internal sealed class PrismIntro : Grid
{
    /// <summary>
    /// Total scene length in seconds; the skip timer fires at this point, so it bounds the whole
    /// timeline below.
    /// </summary>
    const double Length = 8.5;
    /// <summary>
    /// Nominal prism side in logical pixels; every prism, beam and band position derives from it.
    /// </summary>
    const double Side = 124;
    readonly System.Action _onDone;
    readonly System.DateTime _start;

    /// <summary>
    /// Not hit-testable, so taps fall through to the Grid, whose Tapped handler skips the scene.
    /// </summary>
    readonly Canvas _art = new() { Height = 300, IsHitTestVisible = false };
    readonly Line _beam = new() { StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    readonly Line _beamGlow = new() { StrokeThickness = 12, Opacity = 0.35, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    readonly Ellipse _head = new() { Width = 30, Height = 30 };
    readonly Ellipse _flare = new();
    readonly Polygon[] _bands = new Polygon[6];
    readonly Polygon[] _bandGlows = new Polygon[6];
    readonly Polygon[] _shine = new Polygon[6];
    readonly LinearGradientBrush _shineBrush = new() { MappingMode = BrushMappingMode.Absolute };
    readonly Polygon _prism = new() { Fill = StoreTheme.Brush(StoreTheme.White(1)) };
    readonly Polygon _halo = new() { Fill = StoreTheme.Brush(StoreTheme.White(1)) };
    readonly StackPanel _wordmark = new() { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock _tagline;
    readonly TextBlock _hint;
    readonly TranslateTransform _wordShift = new();
    readonly DispatcherTimer _done = new() { Interval = System.TimeSpan.FromSeconds(Length) };
    bool _running;

    public PrismIntro(System.Action onDone)
    {
        _onDone = onDone;
        _start = System.DateTime.UtcNow;
        Background = StoreTheme.Brush(StoreTheme.Black(0));

        _beam.Stroke = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientStops =
        {
            new GradientStop { Color = StoreTheme.White(0.05) },
            new GradientStop { Color = StoreTheme.White(0.95), Offset = 1 },
        } };
        // The glow shares the beam's brush, so moving the gradient end each frame moves both.
        _beamGlow.Stroke = _beam.Stroke;
        _head.Fill = new RadialGradientBrush { GradientStops =
        {
            new GradientStop { Color = StoreTheme.White(1) },
            new GradientStop { Color = StoreTheme.White(0.6), Offset = 0.35 },
            new GradientStop { Color = StoreTheme.White(0), Offset = 1 },
        } };
        _shineBrush.GradientStops.Add(new GradientStop { Color = StoreTheme.White(0), Offset = 0 });
        _shineBrush.GradientStops.Add(new GradientStop { Color = StoreTheme.White(0.45), Offset = 0.5 });
        _shineBrush.GradientStops.Add(new GradientStop { Color = StoreTheme.White(0), Offset = 1 });

        _art.Children.Add(_beamGlow);
        _art.Children.Add(_beam);
        _art.Children.Add(_head);
        _art.Children.Add(_flare);
        for (var i = 0; i < 6; i++)
        {
            _bandGlows[i] = new Polygon { Fill = StoreTheme.Brush(StoreTheme.Spectrum[i]), Opacity = 0.25 };
            _bands[i] = new Polygon { Fill = StoreTheme.Brush(StoreTheme.Spectrum[i]) };
            _shine[i] = new Polygon { Fill = _shineBrush };
            _art.Children.Add(_bandGlows[i]);
        }
        // Added after all glows so every band draws above every glow, then the shines above the
        // bands and the prism last, on top.
        foreach (var band in _bands) _art.Children.Add(band);
        foreach (var s in _shine) _art.Children.Add(s);
        _art.Children.Add(_halo);
        _art.Children.Add(_prism);

        var column = new StackPanel { Spacing = 30, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
        column.Children.Add(_art);
        var mark = StoreFonts.Label("TallaRia", 52, StoreFonts.Semibold, StoreTheme.Text);
        // Trimming is turned off so the name is never cut with an ellipsis at narrow widths.
        mark.TextTrimming = TextTrimming.None;
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        _wordmark.Children.Add(mark);
        _tagline = StoreFonts.Label(L.S("onboarding.tagline"), 17, StoreFonts.Regular, StoreTheme.White(0.62));
        _tagline.HorizontalAlignment = HorizontalAlignment.Center;
        _tagline.TextTrimming = TextTrimming.None;
        _wordmark.Children.Add(_tagline);
        _wordmark.RenderTransform = _wordShift;
        column.Children.Add(_wordmark);
        _hint = StoreFonts.Label(L.S("onboarding.intro.skipHint"), 13, StoreFonts.Regular, StoreTheme.White(1));
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(_hint);
        Children.Add(column);

        // Both a tap and the timer end in Finish, so onDone can run twice if the tap and the tick
        // land close together; Stop itself is idempotent.
        Tapped += (_, _) => Finish();
        _done.Tick += (_, _) => Finish();
        Loaded += (_, _) =>
        {
            // Loaded can fire again after a re-parent; the flag keeps OnFrame from being
            // subscribed twice.
            if (_running) return;
            _running = true;
            CompositionTarget.Rendering += OnFrame;
            _done.Start();
        };
        Unloaded += (_, _) => Stop();
        // Draws the zero frame so the first layout shows the start state instead of unplaced
        // shapes.
        Draw(0);
    }

    /// Re-reads the tagline when the interface language changes mid-scene, so a replay speaks the new tongue.
    public void Relocalize()
    {
        _tagline.Text = L.S("onboarding.tagline");
        _hint.Text = L.S("onboarding.intro.skipHint");
    }

    /// <summary>
    /// Safe to call repeatedly, and it is also called on Unloaded, so the per-frame handler never
    /// outlives the visual tree.
    /// </summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
        _done.Stop();
    }

    void Finish() { Stop(); _onDone(); }

    /// <summary>
    /// Time comes from the wall clock, not a frame count, so dropped frames skip ahead rather than
    /// slowing the scene.
    /// </summary>
    void OnFrame(object sender, object e) => Draw((System.DateTime.UtcNow - _start).TotalSeconds);

    // An 8.5-second timeline of the coded animation: the light travels until 2.0s, the prism assembles from
    // 1.7s, the colours fan out from 2.0s until 3.9s, and the wordmark lands from 3.6s while a silvery shine
    // sweeps over the finished spectrum.

    static double Progress(double t, double from, double over) => System.Math.Clamp((t - from) / over, 0, 1);
    /// <summary>
    /// Cubic ease-out on 0..1: for example, 0.5 maps to 0.875.
    /// </summary>
    static double Ease(double x) => 1 - System.Math.Pow(1 - x, 3);
    /// <summary>
    /// Back-style ease: 0 at x=0, 1 at x=1, peaking just above 1 near the end; for example, x=0.8
    /// gives about 1.05.
    /// </summary>
    static double Overshoot(double x) => 1 + 2.7 * System.Math.Pow(x - 1, 3) + 1.7 * System.Math.Pow(x - 1, 2);

    void Draw(double t)
    {
        // Before the first layout ActualWidth is 0, so a 1280 width stands in to keep the geometry
        // finite.
        var w = ActualWidth > 0 ? ActualWidth : 1280;
        _art.Width = w;
        // With Side 124 this gives 38.44, the faces' offset from the centre line at the beam's
        // height.
        var triHalf = Side / 2 * 0.62;                      // the faces' half-distance at the beam's height
        var triH = Side * 0.866;                            // point up to base
        var apex = new Point(w / 2, 40);
        // The beam height is 62% of the way down the triangle: 40 + 107.4 × 0.62 ≈ 106.6.
        var triY = apex.Y + triH * 0.62;
        var triLeft = apex.X - triHalf;
        var triRight = apex.X + triHalf;

        // 1. the beam travels in from the left to the prism's edge.
        var travel = Ease(Progress(t, 0.5, 1.5));
        // The tip runs from x=0 to the prism's left face as travel goes from 0 to 1.
        var tip = triLeft * travel;
        _beam.Visibility = _beamGlow.Visibility = travel > 0 ? Visibility.Visible : Visibility.Collapsed;
        _beam.X1 = _beamGlow.X1 = 0;
        _beam.X2 = _beamGlow.X2 = tip;
        _beam.Y1 = _beamGlow.Y1 = _beamGlow.Y2 = _beam.Y2 = triY;
        // The head dissolves as it reaches the edge; only the light inside the prism carries on.
        ((LinearGradientBrush)_beam.Stroke).StartPoint = new Point(0, 0);
        ((LinearGradientBrush)_beam.Stroke).EndPoint = new Point(System.Math.Max(tip, 1), 0);
        _head.Visibility = travel > 0 && travel < 1 ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(_head, tip - 15);
        Canvas.SetTop(_head, triY - 15);
        // A light flare where it enters the glass.
        var flare = Progress(t, 1.85, 1.2);
        // The flare is only shown between 1.85s and 3.05s; outside that window its brush isn't
        // rebuilt.
        _flare.Visibility = flare > 0 && flare < 1 ? Visibility.Visible : Visibility.Collapsed;
        if (_flare.Visibility == Visibility.Visible)
        {
            var r = 40 + 240 * Ease(flare);
            _flare.Width = _flare.Height = r * 2;
            Canvas.SetLeft(_flare, apex.X - r);
            Canvas.SetTop(_flare, triY - r);
            _flare.Fill = new RadialGradientBrush { GradientStops =
            {
                new GradientStop { Color = StoreTheme.White(0.7 * (1 - flare)) },
                new GradientStop { Color = StoreTheme.White(0), Offset = 1 },
            } };
        }

        // 2. the six bands split from the exit face and fan out, each with its own shine sweeping along.
        for (var i = 0; i < 6; i++)
        {
            // Each band starts 0.12s after the previous one, so the last starts at 2.6s and
            // settles at 3.9s.
            var g = Ease(Progress(t, 2.0 + 0.12 * i, 1.3));
            var vis = g > 0 ? Visibility.Visible : Visibility.Collapsed;
            _bands[i].Visibility = _bandGlows[i].Visibility = _shine[i].Visibility = vis;
            // Hidden bands keep their old points; geometry is only updated once a band is visible.
            if (g <= 0) continue;
            var sx = triRight + (w - triRight) * g;
            var gap = 20 * g;
            // Bands stack around index 3, so at g=1 band 0 sits 60px above and band 5 40px below,
            // all shifted 26px down.
            var baseMid = triY + (i - 3) * gap + 26 * g;   // a little below, from the band's middle height
            // All bands share one apex near the exit face, fanning from a half-pixel offset each.
            var top = new Point(triRight, triY - 1.5 + i * 0.5);
            Set(_bands[i], top, new Point(sx, baseMid), new Point(sx, baseMid + gap));
            Set(_shine[i], top, new Point(sx, baseMid), new Point(sx, baseMid + gap));
            Set(_bandGlows[i], new Point(top.X, top.Y - 3), new Point(sx, baseMid - 8), new Point(sx, baseMid + gap + 8));
        }

        // 3. a silvery shine sweeps across the spectrum as the wordmark forms.
        var sweepX = triRight + (w - triRight) * ((t * 0.30) % 1.3 - 0.15);
        _shineBrush.StartPoint = new Point(sweepX - 90, 0);
        _shineBrush.EndPoint = new Point(sweepX + 90, 0);

        // 4. the prism assembles with a soft overshoot.
        var assemble = Progress(t, 1.7, 0.7);
        _prism.Visibility = _halo.Visibility = assemble > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (assemble > 0)
        {
            // Scale grows from 0.55 to 1, briefly overshooting past full size before settling.
            var k = 0.55 + 0.45 * Overshoot(assemble);
            var half = Side * k / 2;
            var h = triH * k;
            // The apex is placed so the beam height stays at 62% of the scaled height, keeping the
            // beam aimed at the same point while the prism grows.
            var p0 = new Point(apex.X, triY - h * 0.62);
            Set(_prism, p0, new Point(p0.X + half, p0.Y + h), new Point(p0.X - half, p0.Y + h));
            Set(_halo, new Point(p0.X, p0.Y - 12), new Point(p0.X + half + 14, p0.Y + h + 8), new Point(p0.X - half - 14, p0.Y + h + 8));
            _halo.Opacity = 0.20 * System.Math.Min(assemble * 2, 1);
            _prism.Opacity = System.Math.Min(assemble * 3, 1);
        }

        // 5. the wordmark and its line rise into place.
        var word = Ease(Progress(t, 3.6, 1.4));
        _wordmark.Opacity = word;
        _wordShift.Y = 14 * (1 - word);
        // The hint fades in from 2.4s to a 0.35 ceiling.
        _hint.Opacity = 0.35 * Progress(t, 2.4, 0.8);
    }

    static void Set(Polygon p, Point a, Point b, Point c)
    {
        var points = p.Points;
        // The first call fills an empty collection; later calls replace the points in place rather
        // than rebuilding it.
        if (points.Count != 3)
        {
            points.Clear();
            points.Add(a);
            points.Add(b);
            points.Add(c);
            return;
        }
        points[0] = a;
        points[1] = b;
        points[2] = c;
    }
}
