/*
 * Builds the store's reusable WinUI pieces: a bare button that reports its press state, corner
 * badges, a box whose height follows its width, picture cards that scale on hover, several pill
 * and round button styles, a hairline rim overlay, section headers, row labels and rimmed panels.
 * The button factories put a styled Border or Grid inside a PlainButton and subscribe to its
 * Pressed event to give press feedback, since the button's template has no visuals of its own.
 * Rim.Over is shared by the glass button and the panel, and ArtCard places StoreBadge output in
 * its corner. PlainButton's parsed style is cached in one static field for all instances.
 */
using System;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Cyvevio.App.UI.Store {
    internal sealed class PlainButton : Button {
        /// <summary>
        /// Raised with the new IsPressed value each time that property changes, so subscribers see
        /// true on press and false on release.
        /// </summary>
        public event Action<bool> Pressed;
        /// <summary>
        /// Parsed once by PlainStyle and then reused by every PlainButton.
        /// </summary>
        private static Style _style;

        /// <summary>
        /// The style is applied first, then a property-changed callback turns IsPressed changes
        /// into Pressed events.
        /// </summary>
        public PlainButton() {
            Style = PlainStyle();
            RegisterPropertyChangedCallback(ButtonBase.IsPressedProperty,
                (_, _) => Pressed?.Invoke(IsPressed));
        }

        /// <summary>
        /// Chains to the parameterless constructor so the style and the Pressed hookup always
        /// exist. When help is given, it becomes both the tooltip and the automation name, so
        /// screen readers announce the same text the tooltip shows.
        /// </summary>
        public PlainButton(UIElement content, Action click = null, string help = null) : this() {
            Content = content;
            if (click != null) Click += (_, _) => click();
            if (help != null) { ToolTipService.SetToolTip(this, help); AutomationProperties.SetName(this, help); }
        }

        /// <summary>
        /// The `??=` means XamlReader parses the markup only on the first call. The template is
        /// just a ContentPresenter with zero padding and stretched content, so the content fills
        /// the button and there are no built-in hover or pressed states.
        /// </summary>
        private static Style PlainStyle() => _style ??= (Style)XamlReader.Load(
@"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""Button"">
  <Setter Property=""Padding"" Value=""0""/>
  <Setter Property=""Background"" Value=""Transparent""/>
  <Setter Property=""BorderThickness"" Value=""0""/>
  <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
  <Setter Property=""VerticalContentAlignment"" Value=""Stretch""/>
  <Setter Property=""UseSystemFocusVisuals"" Value=""True""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""Button"">
        <ContentPresenter Content=""{TemplateBinding Content}"" Background=""{TemplateBinding Background}""
          HorizontalContentAlignment=""{TemplateBinding HorizontalContentAlignment}""
          VerticalContentAlignment=""{TemplateBinding VerticalContentAlignment}""/>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
    }

    internal static class StoreBadge {
        /// <summary>
        /// Label and tint come from the kind. The text and color arguments only matter for kinds
        /// outside the four named ones. For example, Free uses the "badge.free" string with the
        /// Still tint, and any passed text is ignored.
        /// </summary>
        public static Border Make(BadgeKind kind, string text = null, System.Nullable<Color> color = default) {
            string label = kind switch {
                BadgeKind.Live => L.S("badge.live"), BadgeKind.Still => L.S("badge.still"), BadgeKind.Free => L.S("badge.free"),
                BadgeKind.Premium => L.S("badge.premium"), _ => text ?? ""
            };
            Color tint = kind switch {
                BadgeKind.Live => StoreTheme.Live, BadgeKind.Still or BadgeKind.Free => StoreTheme.Still,
                BadgeKind.Premium => StoreTheme.Premium, _ => color ?? StoreTheme.Text
            };
            // The inner capsule is a 55% black plate holding a 10pt bold label in the tint colour.
            var tag = Capsule.Round(new Border {
                Background = StoreTheme.Brush(StoreTheme.Black(0.55)), Padding = new Thickness(8, 4, 8, 4),
                Child = StoreFonts.Label(label, 10, StoreFonts.Bold, tint, tracking: 0.6),
            });
            // The outer capsule is aligned top-left by default; callers such as ArtCard override
            // HorizontalAlignment to move it to another corner.
            return Capsule.Round(new Border {
                Background = StoreTheme.Material(StoreTheme.Black(0.0), 0), Child = tag,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            });
        }
    }

    /// <summary>
    /// A grid whose height is always width divided by Ratio. For example, a width of 320 with Ratio
    /// 1.6 gives a height of 200.
    /// </summary>
    internal sealed class RatioBox : Grid {
        public double Ratio { get; set; } = 1.6;
        public RatioBox(double ratio = 1.6) { Ratio = ratio; }
        protected override Size MeasureOverride(Size available) {
            // With an infinite width, such as inside a horizontal StackPanel, the width is treated
            // as 0, so the box measures as 0 by 0.
            double w = double.IsInfinity(available.Width) ? 0 : available.Width;
            var s = new Size(w, w / Ratio);
            // Children are measured against the derived size, and their own desired sizes are
            // ignored.
            base.MeasureOverride(s);
            return s;
        }
        protected override Size ArrangeOverride(Size final) {
            // The final height offered by the parent is ignored; the height is derived from the
            // width again.
            var s = new Size(final.Width, final.Width / Ratio);
            base.ArrangeOverride(s);
            return s;
        }
    }

    // Picture with a gradient caption overlay, as one self-contained card tile.
    internal sealed class ArtCard : Grid {
        /// <summary>
        /// _clip rounds the corners of the picture, gradient, caption and badge. _stroke sits above
        /// it to show selection, and _host is the shadow wrapper that hover scaling acts on.
        /// </summary>
        private readonly Grid _clip;
        private readonly Rectangle _stroke;
        private readonly Grid _host;
        private bool _selected;
        private readonly double _radius;

        public Grid View => _host;

        public ArtCard(UIElement picture, string title = null, string subtitle = null,
            BadgeKind? badge = null, bool selected = false, double radius = 18, string badgeText = null, System.Nullable<Color> badgeColor = default) {
            _radius = radius;
            _clip = new Grid { CornerRadius = new CornerRadius(radius) };
            _clip.Children.Add(picture);
            // The 70px gradient, from clear to 72% black, and the caption are only added when a
            // title or subtitle exists, so the text stays readable over the picture.
            if (title != null || subtitle != null) {
                _clip.Children.Add(new Rectangle {
                    Height = 70, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
                    Fill = StoreTheme.Vertical((StoreTheme.Black(0), 0), (StoreTheme.Black(0.72), 1)),
                });
                var stack = new StackPanel { Margin = new Thickness(14, 0, 14, 12), Spacing = 1, VerticalAlignment = VerticalAlignment.Bottom };
                if (title != null) stack.Children.Add(StoreFonts.Label(title, 14, StoreFonts.Semibold, StoreTheme.Text, maxLines: 1));
                if (subtitle != null) stack.Children.Add(StoreFonts.Label(subtitle, 11, StoreFonts.Regular, StoreTheme.Soft, maxLines: 1));
                _clip.Children.Add(stack);
            }
            // The badge is moved to the top-right corner with a 10px inset, overriding Make's left
            // alignment.
            if (badge is { } kind) {
                var b = StoreBadge.Make(kind, badgeText, badgeColor);
                b.HorizontalAlignment = HorizontalAlignment.Right;
                b.Margin = new Thickness(10);
                _clip.Children.Add(b);
            }
            // The stroke is added after _clip so it draws on top, with the same corner radius so
            // the outline follows the clipped corners.
            _stroke = new Rectangle { RadiusX = radius, RadiusY = radius, IsHitTestVisible = false };
            Children.Add(_clip);
            Children.Add(_stroke);
            // Set only after _stroke exists, because the setter writes to it.
            Selected = selected;
            // The scale transform goes on the wrapper and is centred by the 0.5, 0.5 origin, while
            // the pointer events are taken from the card itself.
            _host = StoreShadow.Wrap(this, StoreTheme.Black(0.35), 15, 14, radius);
            var scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
            _host.RenderTransform = scale;
            _host.RenderTransformOrigin = new Point(0.5, 0.5);
            PointerEntered += (_, _) => Hover(scale, true);
            PointerExited += (_, _) => Hover(scale, false);
        }

        public bool Selected { get => _selected; set {
            _selected = value;
            // Selected gives a 3px stroke in the text colour; unselected gives a 1px hairline.
            _stroke.Stroke = StoreTheme.Brush(value ? StoreTheme.Text : StoreTheme.Hairline);
            _stroke.StrokeThickness = value ? 3 : 1;
        } }

        private void Hover(ScaleTransform scale, bool on) {
            // The shadow changes at once, without animation; only the scale is animated.
            StoreShadow.Set(_host, StoreTheme.Black(on ? 0.5 : 0.35), on ? 20 : 15, on ? 18 : 14);
            // A new storyboard is built on every enter or exit. Because each animation sets only
            // To, it starts from the current scale, so leaving halfway through growing eases back
            // from wherever it is.
            var sb = new Storyboard();
            foreach (var prop in new[] { "ScaleX", "ScaleY" }) {
                var anim = new DoubleAnimation { To = on ? 1.02 : 1, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(anim, scale);
                Storyboard.SetTargetProperty(anim, prop);
                sb.Children.Add(anim);
            }
            sb.Begin();
        }
    }

    internal static class StoreButtons {
        /// <summary>
        /// A UIElement is passed through unchanged. Any other object becomes a single-line label
        /// from ToString, centred by Centered.
        /// </summary>
        private static UIElement Content(object content, double size, Windows.UI.Text.FontWeight weight, Color color) =>
            content as UIElement ?? StoreFonts.Label(content.ToString() ?? "", size, weight, color, maxLines: 1) switch {
                var t => Centered(t)
            };

        private static FrameworkElement Centered(TextBlock t) { t.VerticalAlignment = VerticalAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; return t; }

        public static PlainButton Primary(object content, Action click = null, double height = 44, double fontSize = 14, double padding = 22) {
            // A corner radius of half the height makes a pill shape.
            Border plate = new Border {
                Height = height, Padding = new Thickness(padding, 0, padding, 0), CornerRadius = new CornerRadius(height / 2),
                Background = StoreTheme.Brush(StoreTheme.Text), Child = Content(content, fontSize, StoreFonts.Bold, StoreTheme.Ink),
            };
            PlainButton b = new(plate, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // While pressed, the fill drops to 80% alpha.
            b.Pressed += p => plate.Background = StoreTheme.Brush(StoreTheme.WithAlpha(StoreTheme.Text, p ? 0.8 : 1));
            return b;
        }

        public static PlainButton Glass(object content, Action click = null, double height = 44) {
            Border plate = new Border {
                Height = height, Padding = new Thickness(18, 0, 18, 0), CornerRadius = new CornerRadius(height / 2),
                Background = StoreTheme.Brush(StoreTheme.White(0.10)),
                Child = Content(content, 14, StoreFonts.Medium, StoreTheme.Text),
            };
            // The rim uses the same half-height radius, so it traces the pill's edge.
            PlainButton b = new(Rim.Over(plate, StoreTheme.White(0.12), height / 2), click) {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            };
            // Pressing raises the white fill from 10% to 18%.
            b.Pressed += p => plate.Background = StoreTheme.Brush(StoreTheme.White(p ? 0.18 : 0.10));
            return b;
        }

        // Gold button with a soft glow.
        public static PlainButton Gold(object content, Action click = null, double height = 42) {
            Border plate = new Border {
                Height = height, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(height / 2),
                Background = StoreTheme.Gold(), Child = Content(content, 13, StoreFonts.Bold, StoreTheme.GoldInk),
            };
            var glow = StoreShadow.Wrap(plate, StoreTheme.WithAlpha(StoreTheme.GoldDark, 0.25), 10, 6, height / 2);
            PlainButton b = new(glow, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // Pressing dims the whole wrapper to 85%, shadow included.
            b.Pressed += p => glow.Opacity = p ? 0.85 : 1;
            return b;
        }

        // Filter chip — filled in when selected.
        public static PlainButton Chip(string title, bool selected, Action click = null, string detail = null) {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(StoreFonts.Label(title, 12, selected ? StoreFonts.Bold : StoreFonts.Regular, selected ? StoreTheme.Ink : StoreTheme.ChipText, maxLines: 1));
            if (detail != null) label.Children.Add(StoreFonts.Label(detail, 11, StoreFonts.Regular, StoreTheme.Muted, maxLines: 1));
            return new PlainButton(new Border {
                Height = 32, Padding = new Thickness(13, 0, 13, 0), CornerRadius = new CornerRadius(16),
                Background = StoreTheme.Brush(selected ? StoreTheme.Text : StoreTheme.White(0.07)), Child = label,
            }, click) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        }

        // Floating circular utility button (back, close…).
        public static PlainButton RoundGlass(StoreIcon icon, string help, Action click = null, double size = 42, double iconSize = 17, double stroke = 1.8, System.Nullable<Color> fill = default, bool active = false) {
            // When active, the glyph uses the ink colour so it stands out on the solid
            // text-coloured circle drawn below it.
            FrameworkElement glyph = StoreIcons.View(icon, iconSize, stroke, active ? StoreTheme.Ink : StoreTheme.Text);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            Grid plate = new Grid { Width = size, Height = size };
            if (active) {
                plate.Children.Add(new Ellipse { Fill = StoreTheme.Brush(StoreTheme.Text) });
            } else {
                // When inactive, a material fill defaulting to GlassFill gets a 12% white outline
                // ellipse on top.
                plate.Children.Add(new Ellipse { Fill = StoreTheme.Material(fill ?? StoreTheme.GlassFill) });
                plate.Children.Add(new Ellipse { Stroke = StoreTheme.Brush(StoreTheme.White(0.12)), StrokeThickness = 1 });
            }
            // The glyph is added last so it draws above the ellipses.
            plate.Children.Add(glyph);
            // help is always passed on, so the tooltip and automation name are set whenever help
            // is non-null.
            return new PlainButton(plate, click, help) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        }
    }

    internal static class Rim {
        // Lays a rounded hairline border over the element.
        public static Grid Over(FrameworkElement element, Color color, double cornerRadius, double thickness = 1) {
            // The wrapper copies the element's alignment so the wrapping does not change how the
            // element is placed.
            var grid = new Grid { HorizontalAlignment = element.HorizontalAlignment, VerticalAlignment = element.VerticalAlignment };
            grid.Children.Add(element);
            // The border has no background and does not take hit tests, so only the outline shows
            // and clicks reach the element underneath.
            grid.Children.Add(new Border {
                CornerRadius = new CornerRadius(cornerRadius), BorderBrush = StoreTheme.Brush(color),
                BorderThickness = new Thickness(thickness), IsHitTestVisible = false,
            });
            return grid;
        }
    }

    // Section header used throughout: big title, muted subtitle, right-side trailing control.
    internal static class ShelfHeader {
        public static Grid Make(string title, string subtitle = null, UIElement trailing = null) {
            // The title column takes the remaining width, and the trailing column is only as wide
            // as its control.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { Spacing = 3 };
            text.Children.Add(StoreFonts.Label(title, 21, StoreFonts.Bold, StoreTheme.Text, tracking: -0.3));
            if (subtitle != null) text.Children.Add(StoreFonts.Label(subtitle, 13, StoreFonts.Regular, StoreTheme.Muted));
            grid.Children.Add(text);
            // A trailing UIElement that is not a FrameworkElement is not added.
            if (trailing is FrameworkElement fe) {
                fe.VerticalAlignment = VerticalAlignment.Bottom;
                Grid.SetColumn(fe, 1);
                grid.Children.Add(fe);
            }
            return grid;
        }
    }

    internal static class RowLabel {
        public static TextBlock Make(string text) =>
            StoreFonts.Label(text.ToUpper(CultureInfo.CurrentCulture), 11, StoreFonts.Bold, StoreTheme.Muted, tracking: 1);
    }

    // Rounded, rimmed content panel.
    internal static class StorePanel {
        /// <summary>
        /// The rim radius of 20 matches the border's corner radius so the outline lines up with the
        /// panel edge.
        /// </summary>
        public static Grid Make(UIElement content, double padding = 20) =>
            Rim.Over(new Border {
                Padding = new Thickness(padding), CornerRadius = new CornerRadius(20),
                Background = StoreTheme.Brush(StoreTheme.Card), Child = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            }, StoreTheme.White(0.06), 20);
    }
}
