/*
 * Provides an animated on/off switch built from a track Border and a knob Ellipse, hosted in a
 * PlainButton. Clicking does not change the switch. It raises Flipped with the opposite value, and
 * the owner sets IsOn to accept it. Set keeps the track colour, the knob offset and the automation
 * item status in step.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace Cyvevio.App.UI.Store;

/// <summary>
/// Pill switch: 40x24 track, 20px knob, green when on, white 18% when off, the knob easing
/// between the two ends. The item status carries the state as 0/1.
/// </summary>
sealed class PillSwitch
{
    private readonly Border _track;
    private readonly TranslateTransform _knob = new();
    private bool _on;

    public PlainButton View { get; }
    public event Action<bool> Flipped;

    public PillSwitch(bool on, string help = null)
    {
        _track = new Border { Width = 40, Height = 24, CornerRadius = new CornerRadius(12) };
        var knob = new Ellipse
        {
            Width = 20, Height = 20, Fill = StoreTheme.Brush(StoreTheme.White(1)),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2),
            RenderTransform = _knob,
        };
        var stack = new Grid { Width = 40, Height = 24 };
        stack.Children.Add(_track);
        stack.Children.Add(knob);
        // View is assigned before Set runs, because Set writes the automation status onto View.
        View = new PlainButton(stack, () => Flipped?.Invoke(!_on), help) { VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetItemStatus(View, on ? "1" : "0");
        // The initial state is applied without animation so the knob starts at the correct end.
        Set(on, animate: false);
    }

    /// <summary>
    /// Setting IsOn always animates, even when the value does not change.
    /// </summary>
    public bool IsOn { get => _on; set => Set(value, animate: true); }

    private void Set(bool on, bool animate)
    {
        _on = on;
        _track.Background = StoreTheme.Brush(on ? SettingsKit.SwitchOn : StoreTheme.White(0.18));
        AutomationProperties.SetItemStatus(View, on ? "1" : "0");
        // Knob travel is 16: the 40 track minus the 20 knob minus 2 of margin on each side.
        var to = on ? 16 : 0;
        if (!animate) { _knob.X = to; return; }
        // Ease-out cubic.
        var anim = new DoubleAnimation { To = to, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // The animation runs on the knob's shared transform. A new storyboard is started for every
        // change.
        Storyboard.SetTarget(anim, _knob);
        Storyboard.SetTargetProperty(anim, "X");
        var board = new Storyboard();
        board.Children.Add(anim);
        board.Begin();
    }
}
