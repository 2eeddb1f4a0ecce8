/*
 * Builds the small controls used on settings screens: pressable panels, chips, a toggle switch, a
 * segmented picker, text fields, a slider, links and a modal confirmation. Most factories wrap
 * their visual in a PlainButton, dim it while pressed and set automation names so screen readers
 * announce the label and on/off state. Per-control state lives in closures: the switch keeps its
 * current value, and the slider keeps its value and drag flag and exposes a setter through Tag,
 * which SetSlider calls. Confirm builds a dimmed overlay that is shown through the StoreContext
 * and closed by cancel, confirm or Escape.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>Small chrome: clickable wrappers, links, chips, switches, sliders, fields and
/// the confirmation prompt.</summary>
internal static class SettingsKit
{
    public static readonly Color Placeholder = StoreTheme.Rgb(174, 179, 188);   // #AEB3BC
    public static readonly Color Error = StoreTheme.Rgb(255, 138, 138);        // #FF8A8A
    public static readonly Color SwitchOn = StoreTheme.Rgb(52, 199, 89);       // #34C759
    /// <summary>
    /// Inside this class, Colors resolves to this nested class rather than any Colors type brought
    /// in by the using directives, so Colors.White and Colors.Transparent always mean these two
    /// values.
    /// </summary>
    private static class Colors
    {
        public static readonly Color White = Color.FromArgb(255, 255, 255, 255);
        public static readonly Color Transparent = Color.FromArgb(0, 0, 0, 0);
    }

    // ----- clickable wrappers (pressed dim) -------------------------------------------

    public static PlainButton Panel(object content, Action click, bool primary = false, double height = 38)
    {
        // A UIElement is used as the content directly; any other content is shown as its ToString
        // text, centred, and styled bold and dark on a light plate when primary.
        var label = content as UIElement ?? Center(StoreFonts.Label(content.ToString() ?? "", 13,
            primary ? StoreFonts.Bold : StoreFonts.Regular, primary ? StoreTheme.Ink : StoreTheme.Text));
        var plate = Capsule.Round(new Border
        {
            Height = height,
            Padding = new Thickness(16, 0, 16, 0),
            Background = StoreTheme.Brush(primary ? StoreTheme.Text : StoreTheme.White(0.08)),
            Child = label,
        });
        var button = new PlainButton(plate, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Only string content gives the button an automation name; element content leaves the name
        // to the caller.
        if (content is string text) AutomationProperties.SetName(button, text);
        button.Pressed += p => plate.Opacity = p ? 0.8 : 1;
        // The pressed dim and the disabled dim both write the plate's Opacity, so whichever fires
        // last sets it; a disabled button shows at 0.45.
        button.RegisterPropertyChangedCallback(Control.IsEnabledProperty, (_, _) => plate.Opacity = button.IsEnabled ? 1 : 0.45);
        return button;
    }

    /// <summary>
    /// The chip is drawn once from on and never restyles itself after a click, so the caller must
    /// rebuild it to show a new state.
    /// </summary>
    public static PlainButton Chip(string title, bool on, Action click, double height = 30, double padding = 12, double size = 12)
    {
        var plate = Capsule.Round(new Border
        {
            Height = height,
            Padding = new Thickness(padding, 0, padding, 0),
            Background = StoreTheme.Brush(on ? StoreTheme.Text : StoreTheme.White(0.08)),
            Child = Center(StoreFonts.Label(title, size, on ? StoreFonts.Bold : StoreFonts.Regular,
                on ? StoreTheme.Ink : StoreTheme.Rgb(227, 230, 235))),
        });
        var button = new PlainButton(plate, click) { VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, title);
        AutomationProperties.SetItemStatus(button, on ? "on" : "off");
        button.Pressed += p => plate.Opacity = p ? 0.8 : 1;
        return button;
    }

    /// <summary>The gold "Premium" badge.</summary>
    public static Border GoldPill() => Capsule.Round(new Border
    {
        Padding = new Thickness(8, 3, 8, 3),
        Background = StoreTheme.Gold(),
        VerticalAlignment = VerticalAlignment.Center,
        Child = StoreFonts.Label(L.S("badge.premium"), 10, StoreFonts.Bold, StoreTheme.GoldInk, tracking: 0.6),
    });

    /// <summary>
    /// The switch keeps its own value, so each click flips it, repaints and then reports the new
    /// value through toggle.
    /// </summary>
    public static PlainButton Switch(bool on, Action<bool> toggle, bool enabled = true)
    {
        // Track and knob share one 44 by 26 grid; the 22 pixel knob with a 2 pixel margin sits
        // flush inside that height.
        var track = Capsule.Round(new Border { Width = 44, Height = 26 });
        var knob = new Ellipse { Width = 22, Height = 22, Fill = StoreTheme.Brush(Colors.White), Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        var host = new Grid { Width = 44, Height = 26 };
        host.Children.Add(track);
        host.Children.Add(knob);
        void Apply(bool v)
        {
            track.Background = StoreTheme.Brush(v ? SwitchOn : StoreTheme.White(0.18));
            // The knob moves by alignment alone: left-aligned it spans x 2 to 24, right-aligned x
            // 20 to 42, so it travels 18 pixels.
            knob.HorizontalAlignment = v ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
        Apply(on);
        var value = on;
        // No click action goes to the constructor because the Click handler below has to update
        // the captured value before calling toggle.
        var button = new PlainButton(host, null) { IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center, Opacity = enabled ? 1 : 0.45 };
        button.Click += (_, _) => { value = !value; Apply(value); toggle(value); };
        AutomationProperties.SetItemStatus(button, on ? "on" : "off");
        return button;
    }

    /// <summary>A segmented control.</summary>
    public static FrameworkElement Segmented<T>(IReadOnlyList<(T id, string title)> options, T selection, Action<T> choose)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (id, title) in options)
        {
            // Selection is matched with the default equality comparer for T, so value types and
            // strings compare by value.
            var on = EqualityComparer<T>.Default.Equals(id, selection);
            var plate = new Border
            {
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(9),
                Background = StoreTheme.Brush(on ? StoreTheme.Text : Colors.Transparent),
                Child = Center(StoreFonts.Label(title, 12, on ? StoreFonts.Bold : StoreFonts.Regular,
                    on ? StoreTheme.Ink : StoreTheme.Rgb(223, 226, 231))),
            };
            var id0 = id;
            // Choosing the segment that is already selected does nothing; like Chip, the bar does
            // not restyle, so the caller rebuilds it with the new selection.
            var button = new PlainButton(plate, () => { if (!on) choose(id0); });
            AutomationProperties.SetName(button, title);
            AutomationProperties.SetItemStatus(button, on ? "on" : "off");
            bar.Children.Add(button);
        }
        // The 4 pixel padding leaves a visible track around the selected segment's light plate.
        return new Border
        {
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(12),
            Background = StoreTheme.Brush(StoreTheme.White(0.07)),
            Child = bar,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
    }

    // ----- fields ---------------------------------------------------------------------

    /// <summary>A rounded glass input with an optional leading element and a placeholder.</summary>
    public static (FrameworkElement host, TextBox box) GlassField(string placeholder, double height = 44, double size = 14, double padding = 16, UIElement leading = null)
    {
        var box = PlainTextBox(placeholder, size);
        // The right inset is 6 pixels smaller than the left, for example 16 on the left and 10 on
        // the right at the default padding.
        var row = new Grid { Height = height, Padding = new Thickness(padding, 0, padding - 6, 0), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A leading element goes into the auto-sized first column by default, and the text box
        // fills the star column.
        if (leading != null) row.Children.Add(leading);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        // The rim's corner radius is half the height so it matches the capsule, for example 22 for
        // a 44 pixel field; the box is returned so callers can read text and attach handlers.
        return (Rim.Over(Capsule.Round(new Border { Background = StoreTheme.Brush(StoreTheme.White(0.07)), Child = row }),
                        StoreTheme.White(0.12), height / 2), box);
    }

    /// <summary>The underlying text box: no frame, transparent, themed selection.</summary>
    public static TextBox PlainTextBox(string placeholder, double size = 14)
    {
        var box = new TextBox { PlaceholderText = placeholder, BorderThickness = new Thickness(0), Padding = new Thickness(0), MinHeight = 0, VerticalAlignment = VerticalAlignment.Center, Background = StoreTheme.Brush(Colors.Transparent) };
        // The inner presenter draws its own fill and border, so retheme every state of it.
        var clear = StoreTheme.Brush(Colors.Transparent);
        // Setting these keys in the box's own Resources changes only this box, not other text
        // controls.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBackgroundDisabled", "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
            "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" })
            box.Resources[key] = clear;
        foreach (var key in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
            box.Resources[key] = StoreTheme.Brush(StoreTheme.Text);
        foreach (var key in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused" })
            box.Resources[key] = StoreTheme.Brush(Placeholder);
        box.Resources["TextControlButtonForeground"] = StoreTheme.Brush(Placeholder);
        box.Resources["TextControlButtonForegroundPointerOver"] = StoreTheme.Brush(StoreTheme.Text);
        // Zeroing the theme padding and focused border thickness keeps the text from shifting when
        // the box gains focus.
        box.Resources["TextControlThemePadding"] = new Thickness(0);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.Foreground = StoreTheme.Brush(StoreTheme.Text);
        // An empty placeholder leaves the box without an automation name, so callers must name it
        // another way.
        if (placeholder.Length > 0) AutomationProperties.SetName(box, placeholder);
        box.SelectionHighlightColor = StoreTheme.Brush(StoreTheme.Rgb(58, 110, 216));
        StoreFonts.Style(box, size, StoreFonts.Regular);
        return box;
    }

    /// <summary>Submits on Enter, like a search field.</summary>
    public static void OnSubmit(TextBox box, Action action) => box.KeyDown += (_, e) =>
    {
        // Marking Enter handled stops it from reaching other handlers, and each Enter press,
        // including key repeats, calls action once.
        if (e.Key == VirtualKey.Enter) { e.Handled = true; action(); }
    };

    // ----- slider ---------------------------------------------------------------------

    /// <summary>A pointer-draggable track with a luminous knob; snaps to <paramref name="step"/>.</summary>
    public static FrameworkElement Slider(double value, double min, double max, double step, Action<double> changed, double width = 200)
    {
        var g = new Grid { Width = width, Height = 16, Background = StoreTheme.Brush(Colors.Transparent), VerticalAlignment = VerticalAlignment.Center };
        var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.White(0.15)), VerticalAlignment = VerticalAlignment.Center };
        var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = StoreTheme.Brush(StoreTheme.Text), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var knob = new Ellipse { Width = 16, Height = 16, Fill = StoreTheme.Brush(Colors.White), HorizontalAlignment = HorizontalAlignment.Left };
        var knobHost = StoreShadow.Wrap(knob, StoreTheme.Black(0.4), radius: 4, y: 2, cornerRadius: 8);
        knobHost.HorizontalAlignment = HorizontalAlignment.Left;
        g.Children.Add(track);
        g.Children.Add(fill);
        g.Children.Add(knobHost);
        // v is the slider's current value, shared by Layout, Pull and the Tag setter; dragging
        // blocks outside updates while the pointer holds the knob.
        double v = value;
        bool dragging = false;

        void Layout()
        {
            // The value maps to a fraction of the width: with min 0, max 10, v 2.5 and width 200,
            // the fraction is 0.25, the fill is 50 wide and the knob margin is 42, which centres
            // the 16 pixel knob on x 50.
            var frac = Math.Clamp((v - min) / (max - min), 0, 1);
            fill.Width = width * frac;
            knobHost.Margin = new Thickness(width * frac - 8, 0, 0, 0);
        }
        void Pull(PointerRoutedEventArgs e)
        {
            var x = e.GetCurrentPoint(g).Position.X;
            // The pointer x maps back to a value and is then snapped to multiples of step counted
            // from zero: x 150 of 200 over 0 to 10 gives 7.5, and with step 2 that rounds to 4
            // times 2, which is 8.
            var newValue = min + Math.Clamp(x / width, 0, 1) * (max - min);
            if (step > 0) newValue = Math.Round(newValue / step) * step;
            // An unchanged value skips both the relayout and the callback, so changed fires only
            // when the snapped value actually moves.
            if (newValue == v) return;
            v = newValue;
            Layout();
            changed(v);
        }
        Layout();
        // Capturing the pointer keeps moves arriving after the pointer leaves the grid, and the
        // immediate Pull makes a plain click jump the knob to that spot.
        g.PointerPressed += (_, e) => { dragging = true; g.CapturePointer(e.Pointer); Pull(e); e.Handled = true; };
        g.PointerMoved += (_, e) => { if (dragging) Pull(e); };
        g.PointerReleased += (_, e) => { dragging = false; g.ReleasePointerCapture(e.Pointer); };
        // If capture is lost without a release, dragging is cleared here so later moves stop
        // pulling the value.
        g.PointerCaptureLost += (_, _) => dragging = false;
        // The setter kept in Tag ignores external values during a drag, so a model update cannot
        // yank the knob out from under the pointer.
        g.Tag = (Action<double>)(nv => { if (!dragging) { v = nv; Layout(); } });
        return g;
    }

    public static void SetSlider(FrameworkElement slider, double value)
    {
        // An element whose Tag is not this setter is silently left unchanged.
        if (slider.Tag is Action<double> set) set(value);
    }

    // ----- spinner and links ----------------------------------------------------------

    public static ProgressRing Spinner(double size = 16, Color? color = null) => new()
    {
        IsActive = true,
        Width = size,
        Height = size,
        MinWidth = 0,
        MinHeight = 0,
        Foreground = StoreTheme.Brush(color ?? StoreTheme.Text),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>An underlined text link.</summary>
    public static PlainButton Link(string text, Action click, Color? color = null, double size = 13)
    {
        var label = StoreFonts.Label(text, size, StoreFonts.Regular, color ?? StoreTheme.Text, 0, 2);
        label.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        var button = new PlainButton(label, click) { HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>Body-copy text block (wrapping).</summary>
    public static TextBlock Wrap(string text, double size, Color color, Windows.UI.Text.FontWeight? weight = null) =>
        StoreFonts.Label(text, size, weight ?? StoreFonts.Regular, color, 0, 0);

    /// <summary>The calm confirmation prompt for destructive actions.</summary>
    public static void Confirm(StoreContext ctx, string title, string body, string action, Action confirm, bool destructive = true)
    {
        // The scrim is the overlay root: cancel, confirm and Escape all pass this same instance to
        // CloseOverlay.
        var scrim = new Grid { Background = StoreTheme.Brush(StoreTheme.Black(0.5)) };
        var dialog = new StackPanel { Spacing = 10, Width = 380 };
        dialog.Children.Add(Wrap(title, 17, StoreTheme.Text, StoreFonts.Bold));
        dialog.Children.Add(Wrap(body, 13, StoreTheme.Soft));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };
        row.Children.Add(Panel(L.S("rotation.cancel"), () => ctx.CloseOverlay(scrim)));
        var confirmMark = Capsule.Round(new Border
        {
            Height = 38, Padding = new Thickness(16, 0, 16, 0),
            Background = StoreTheme.Brush(StoreTheme.Rgb(255, 69, 58)),
            Child = Center(StoreFonts.Label(action, 13, StoreFonts.Bold, Colors.White)),
        });
        // The destructive confirm uses the red plate on a bare PlainButton with no press dim,
        // while the other case uses a primary Panel; both close the overlay before running
        // confirm.
        row.Children.Add(destructive ? new PlainButton(confirmMark, () => { ctx.CloseOverlay(scrim); confirm(); }) : Panel(action, () => { ctx.CloseOverlay(scrim); confirm(); }, primary: true));
        dialog.Children.Add(row);
        var card = Rim.Over(new Border
        {
            Padding = new Thickness(24), CornerRadius = new CornerRadius(20),
            Background = StoreTheme.Brush(StoreTheme.CardRaised),
            Child = dialog,
        }, StoreTheme.White(0.10), 20);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // The card goes into the scrim inside a shadow wrapper, so Children[0] on the next lines
        // is that wrapper and it is centred as well.
        scrim.Children.Add(StoreShadow.Wrap(card, StoreTheme.Black(0.5), radius: 30, y: 20, cornerRadius: 20));
        (scrim.Children[0] as FrameworkElement).HorizontalAlignment = HorizontalAlignment.Center;
        (scrim.Children[0] as FrameworkElement).VerticalAlignment = VerticalAlignment.Center;
        // Escape closes the prompt only when the key event reaches the scrim, which needs focus to
        // be inside the overlay.
        scrim.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; ctx.CloseOverlay(scrim); } };
        ctx.ShowOverlay(scrim);
    }

    /// <summary>
    /// Returns the same element so it can be centred inline inside an initializer.
    /// </summary>
    private static T Center<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }
}
