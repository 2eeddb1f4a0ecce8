/*
 * Builds the store's purchase page and redraws its lower card whenever the premium part of the app
 * state changes. The constructor builds the fixed layers once: the tilted thumbnail wall, a fade,
 * a glow, the scrolling column and the close button. It also builds the email, coupon and code
 * fields once, so Render can move them in and out of the card without recreating them. Update
 * compares each new premium record with the last one seen and renders again only when it differs.
 * It also chains a pending Buy onto a coupon quote that comes back. A static flag set by
 * RequestCode opens the license-code row on the page that is alive now, or on the next one shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Cyvevio.Core.Licensing;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Text;

namespace Cyvevio.App.UI.Store;

// The buy page: a tilted wall of the catalogue's wallpapers behind a column
// that lists what the license unlocks, the price and one gold button —
// Stripe for whoever wants it, Pix for whoever is in Brazil.
internal sealed class PremiumPage : StorePageBase
{
    /// <summary>
    /// Page background colour; the horizontal fade reuses it so the wall blends into the area
    /// behind the column.
    /// </summary>
    private static readonly Windows.UI.Color Night = StoreTheme.Rgb(15, 16, 19);
    /// <summary>
    /// Secondary text colour for the struck-through price, the "once" note and the rail and code
    /// links.
    /// </summary>
    private static readonly Windows.UI.Color Small = StoreTheme.Rgb(174, 179, 188);

    // The email survives page rebuilds.
    private static string _savedEmail = "";

    // Set from RequestCode, consumed the next time the page appears.
    private static bool _pendingHaveCode;
    /// <summary>
    /// The most recently constructed page, which the constructor sets. RequestCode uses it to apply
    /// the flag at once when a page exists. When none exists yet, Shown picks the flag up later.
    /// </summary>
    private static PremiumPage? _live;

    /// <summary>
    /// Asks the page to open the license-code row and focus it. This works whether the page is on
    /// screen now or appears later.
    /// </summary>
    public static void RequestCode()
    {
        _pendingHaveCode = true;
        // When no page has been built yet, the flag stays set until ApplyPending runs from Shown.
        _live?.ApplyPending();
    }

    // The card is rebuilt by Render() on every state change; building these
    // once means the fields survive those rebuilds instead of being destroyed
    // and recreated — TextBox does not keep its caret across that, which is
    // what made typing slow.
    private readonly Canvas _wall;
    /// <summary>
    /// Right-aligned column of fixed width inside the scroll viewer. It holds the head row, the
    /// headline, the benefits and the rebuilt state card.
    /// </summary>
    private readonly StackPanel _column;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _headline;
    /// <summary>
    /// The only part Render clears and refills: the price, buttons, messages or license card for
    /// the current premium state.
    /// </summary>
    private readonly StackPanel _state;

    /// <summary>
    /// Payment rail the user picked with the switch link. When it is null, CurrentRail falls back
    /// to the server's default rail.
    /// </summary>
    private Rail? _rail;
    /// <summary>
    /// Becomes true the first time Buy finds no plausible email. From then on Render keeps the
    /// email block in the card.
    /// </summary>
    private bool _askEmail;
    private bool _showCoupon, _showCode;
    /// <summary>
    /// Set when Buy sends a typed but unapplied coupon for a quote. Update then completes the
    /// purchase once the quote stops being busy.
    /// </summary>
    private bool _buyAfterCoupon;

    private readonly FrameworkElement _emailBlock;
    private readonly FrameworkElement _couponRow;
    private readonly FrameworkElement _codeRow;
    private readonly TextBox _email;
    private readonly TextBox _coupon;
    private readonly TextBox _code;
    private readonly PlainButton _applyCoupon;
    private readonly PlainButton _activate;

    private LicenseCardView? _license;
    /// <summary>
    /// Last premium record passed to Update. Buy, Enable and the link handlers read the busy flag
    /// and coupon from it, and Render is called again with it.
    /// </summary>
    private UiPremium? _last;
    /// <summary>
    /// Signature of the thumbnails now on the wall, so UpdateWall rebuilds only when the first 18
    /// entries change.
    /// </summary>
    private string? _wallKey;

    public PremiumPage(StoreContext ctx, StoreRoute route) : base(ctx, route)
    {
        // The wall is decoration only, so it takes no hit tests and clicks reach the page.
        _wall = new Canvas { IsHitTestVisible = false };
        _column = new StackPanel { Spacing = 22, Width = 468, HorizontalAlignment = HorizontalAlignment.Right };
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };

        _headline = StoreFonts.Label("", 44, StoreFonts.Heavy, StoreTheme.Text, -1.2, 0, TextAlignment.Left);
        _state = new StackPanel { Spacing = 22 };

        {
            // Replaces any earlier instance, so RequestCode always reaches the newest page.
            _live = this;
            Background = StoreTheme.Brush(Night);

            // The wall is clipped to its host so the tilted cards cannot draw
            // outside the page.
            var wallHost = new Grid { IsHitTestVisible = false };
            wallHost.Children.Add(_wall);
            // The clip follows every resize so that the rotated, oversized canvas never paints
            // past the page bounds.
            wallHost.SizeChanged += (_, e) => wallHost.Clip = new RectangleGeometry
            {
                Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
            };
            Children.Add(wallHost);

            // Layers are added back to front: wall, then this fade, then glow, scroll and close
            // button. The fade is transparent up to 30% of the width, 85% opaque at 52%, and fully
            // opaque from 62%, which darkens the right side behind the column.
            Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = StoreTheme.Horizontal((StoreTheme.WithAlpha(Night, 0), 0.30),
                                                   (StoreTheme.WithAlpha(Night, 0.85), 0.52),
                                                   (Night, 0.62)),
            });
            // A gold radial glow centred in a 600×500 box. The negative margins push it up and
            // past the right edge.
            Border glow = new()
            {
                Width = 600, Height = 500, IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -120, -100, 0),
                Background = new RadialGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    Center = new Point(300, 250), GradientOrigin = new Point(300, 250),
                    RadiusX = 250, RadiusY = 250,
                    GradientStops =
                    {
                        new GradientStop { Color = StoreTheme.WithAlpha(StoreTheme.GoldDark, 0.16), Offset = 0 },
                        new GradientStop { Color = StoreTheme.WithAlpha(StoreTheme.GoldDark, 0), Offset = 1 },
                    },
                },
            };
            Children.Add(glow);

            // The large right margin keeps the column clear of the close button's corner.
            _column.Margin = new Thickness(0, 86, 72, 40);
            _scroll.Content = _column;
            Children.Add(_scroll);

            // The application's own icon next to the lifetime badge.
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            head.Children.Add(AppIcon(52, 13));
            head.Children.Add(Capsule.Round(new Border
            {
                Padding = new Thickness(11, 6, 11, 6),
                Background = StoreTheme.Gold(), VerticalAlignment = VerticalAlignment.Center,
                Child = StoreFonts.Label(L.S("store.premium.lifetime"), 11, StoreFonts.Heavy, StoreTheme.GoldInk,
                                         1.6, 1, TextAlignment.Left),
            }));
            _column.Children.Add(head);
            // Four units tighter than the default line height for 44-point text, so the two-line
            // headline sits compact.
            _headline.LineHeight = StoreFonts.LineHeight(44) - 4;
            _column.Children.Add(_headline);

            // The four things the license actually unlocks.
            StackPanel benefits = new() { Spacing = 14 };
            benefits.Children.Add(Benefit(StoreIcon.Grid, "store.premium.b1"));
            benefits.Children.Add(Benefit(StoreIcon.Rotate, "store.premium.b2"));
            benefits.Children.Add(Benefit(StoreIcon.Video, "store.premium.b3"));
            benefits.Children.Add(Benefit(StoreIcon.Devices, "store.premium.b4"));
            _column.Children.Add(benefits);

            _column.Children.Add(_state);

            var (emailField, email) = SettingsKit.GlassField(L.S("paywall.email.placeholder"));
            _email = email;
            // Restores the email from the static copy, so a newly constructed page shows what was
            // typed before.
            _email.Text = _savedEmail;
            _email.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } };
            _email.TextChanged += (_, _) => _savedEmail = _email.Text;
            // Pressing Enter in the email box runs the same path as the Buy button, including the
            // email check and the coupon chaining.
            SettingsKit.OnSubmit(_email, Buy);
            var emailBlock = new StackPanel { Spacing = 6 };
            emailBlock.Children.Add(emailField);
            emailBlock.Children.Add(SettingsKit.Wrap(L.S("win.paywall.email.note"), 11, StoreTheme.Muted));
            _emailBlock = emailBlock;

            var (couponField, coupon) = SettingsKit.GlassField(L.S("win.paywall.coupon.placeholder"));
            _coupon = coupon;
            // Coupons are shown in upper case and limited to 40 characters. ApplyCoupon only trims
            // them.
            _coupon.CharacterCasing = CharacterCasing.Upper;
            _coupon.MaxLength = 40;
            _applyCoupon = SettingsKit.Panel(L.S("win.paywall.coupon.apply"), ApplyCoupon, primary: false, height: 38);
            // Typing in either field re-evaluates its button, so Apply and Activate stay disabled
            // while their box is blank.
            _coupon.TextChanged += (_, _) => Enable();
            SettingsKit.OnSubmit(_coupon, ApplyCoupon);
            _couponRow = FieldRow(couponField, _applyCoupon);

            var (codeField, code) = SettingsKit.GlassField(L.S("settings.premium.licenseCode"));
            _code = code;
            _activate = SettingsKit.Panel(L.S("settings.premium.activate"), Activate, primary: true, height: 38);
            _code.TextChanged += (_, _) => Enable();
            SettingsKit.OnSubmit(_code, Activate);
            _codeRow = FieldRow(codeField, _activate);

            // A glyph, not the word; Escape backs out too.
            var close = new PlainButton(CloseGlyph(), () => Ctx.Router.Back(), L.S("win.premium.close"))
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 44, 22, 0),
            };
            // Added after the scroll viewer, so it draws above the column and stays clickable.
            Children.Add(close);

            KeyboardAccelerator esc = new() { Key = VirtualKey.Escape };
            // Marked handled so Escape is not processed again after the router goes back.
            esc.Invoked += (_, e) => { e.Handled = true; Ctx.Router.Back(); };
            KeyboardAccelerators.Add(esc);
        }

        // Draws the initial card from the current state, with nothing drawn when no state exists
        // yet. Update then records the premium record and fills the wall.
        Render(ctx.State?.Premium);
        if (ctx.State is { } start) Update(start);
    }

    // A grey disc with the close glyph centred on it.
    private static FrameworkElement CloseGlyph()
    {
        // Fixed 34×34 tile; the ellipse stretches to fill it, giving the disc behind the glyph.
        Grid grid = new() { Width = 34, Height = 34 };
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = StoreTheme.Brush(StoreTheme.White(0.08)) });
        FrameworkElement icon = StoreIcons.View(StoreIcon.Close, 14, 2.4, StoreTheme.Text);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        return grid;
    }

    // The shipped icon. `size` is the tile.
    internal static FrameworkElement AppIcon(double size, double radius) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(radius),
        Child = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/AppIcon-128.png")),
            Stretch = Stretch.UniformToFill,
        },
    };

    // Field and button on one line.
    private static Grid FieldRow(FrameworkElement field, FrameworkElement button)
    {
        // The field takes the star column and the button keeps its natural width in the auto
        // column.
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(field);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    // What the unlock buys: a line and a note under it.
    private static FrameworkElement Benefit(StoreIcon icon, string key)
    {
        // Icon column sized to the glyph, text column taking the rest so the wrapped text has a
        // bound width.
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement mark = StoreIcons.View(icon, 20, 2, StoreTheme.Premium);
        mark.VerticalAlignment = VerticalAlignment.Top;
        // A one-pixel nudge lines the icon up with the first text line.
        mark.Margin = new Thickness(0, 1, 0, 0);
        row.Children.Add(mark);

        StackPanel text = new() { Spacing = 1 };
        text.Children.Add(SettingsKit.Wrap(L.S(key), 14, StoreTheme.Text));
        // Each benefit needs two string resources: `key` for the line and `key + ".note"` for the
        // note.
        text.Children.Add(SettingsKit.Wrap(L.S(key + ".note"), 12, StoreTheme.Muted));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    public override void Shown(StoreRoute route)
    {
        base.Shown(route);
        // A message left from an earlier visit is cleared before the page shows again.
        Ctx.Actions.ClearPremiumMessage();
        ApplyPending();
    }

    // Runs from RequestCode and from Shown, so a request made before the page
    // is on screen is still honoured when it appears.
    private void ApplyPending()
    {
        if (!_pendingHaveCode) return;
        _pendingHaveCode = false;
        _showCode = true;
        // Calling Render again puts the code row into the card. Focus comes after it because the
        // row must be in the tree to take focus.
        Render(_last);
        _code.Focus(FocusState.Programmatic);
    }

    public override void Update(UiState state)
    {
        UiPremium premium = state.Premium;
        // The license card and the wall follow every state change. Only the premium card below is
        // skipped when the premium record is unchanged.
        _license?.Update(state);
        UpdateWall(state);
        if (premium == _last) return;

        UiPremium? previous = _last;
        _last = premium;

        // Coupon typed, Buy pressed: once the quote lands, take the payment.
        if (_buyAfterCoupon && previous is { Busy: true } && !premium.Busy)
        {
            _buyAfterCoupon = false;
            if (premium.Coupon is not null) Ctx.Actions.Purchase(CurrentRail(premium), _email.Text.Trim());
        }

        // A coupon that did not take puts the box back, with the reason shown under it.
        if (previous?.Coupon is not null && premium.Coupon is null && premium.Message is not null)
            _showCoupon = true;

        Render(premium);
    }

    /// <summary>
    /// Order of choice: the user's switch, then the server's default rail, then BRL when no state
    /// exists.
    /// </summary>
    private Rail CurrentRail(UiPremium? p) => _rail ?? p?.DefaultRail ?? Rail.Brl;
    /// <summary>
    /// On the USD rail every localised label uses the `key + ".usd"` variant, so each
    /// rail-dependent key needs both resources.
    /// </summary>
    private string RailText(UiPremium? p, string key) => L.S(CurrentRail(p) == Rail.Usd ? key + ".usd" : key);

    private void Render(UiPremium? p)
    {
        // The headline switches to the thank-you text as soon as the state reports premium, even
        // before the card below is built.
        _headline.Text = L.S(p?.IsPremium == true ? "store.premium.thanks" : "store.premium.headline");

        // The fields outlive the rebuild: take them out of their old parents
        // before the card is cleared, or they stay where they were.
        foreach (FrameworkElement f in new FrameworkElement[] { _emailBlock, _couponRow, _codeRow })
            if (f.Parent is Panel old) old.Children.Remove(f);
        // Clearing after detaching leaves the three persistent fields free to be added again
        // below.
        _state.Children.Clear();

        if (p is null) return;
        // Premium users, and anyone while AlphaOpen is set, see the license card instead of a
        // price. A checkout already in progress shows the waiting panel.
        if (p.IsPremium || p.AlphaOpen)
        {
            // The license card is created once and reused across renders. It is updated at once so
            // it does not show stale content.
            _license ??= new LicenseCardView(Ctx, null);
            _license.Margin = new Thickness(0, 6, 0, 0);
            _state.Children.Add(_license);
            if (Ctx.State is { } s) _license.Update(s);
        }
        else if (p.PendingCheckoutUrl is not null) Waiting(p);
        else Purchase(p);

        // Button states depend on the busy flag of the record just rendered, so they are refreshed
        // after every rebuild.
        Enable();
    }

    private void Purchase(UiPremium p)
    {
        Rail rail = CurrentRail(p);
        StackPanel balance = new() { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 4, 0, 0) };
        // With a coupon the large price is computed locally from the discount. Without one it is
        // the rail's localised price string.
        balance.Children.Add(StoreFonts.Label(p.Coupon is not null ? CouponPrice(rail, p.CouponDiscount) : RailText(p, "paywall.offer.price"), 46,
                                              StoreFonts.Heavy, StoreTheme.Text, -1.2, 1, TextAlignment.Left));
        StackPanel nextTo = new() { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 9) };
        if (p.Coupon is not null)
        {
            TextBlock original = StoreFonts.Label(RailText(p, "paywall.offer.price"), 13, StoreFonts.Regular, Small,
                                                  0, 1, TextAlignment.Left);
            // The undiscounted price stays visible but struck through next to the discounted one.
            original.TextDecorations = TextDecorations.Strikethrough;
            nextTo.Children.Add(original);
        }
        nextTo.Children.Add(StoreFonts.Label(L.S("store.premium.once"), 13, StoreFonts.Regular,
                                              Small, 0, 2, TextAlignment.Left));
        balance.Children.Add(nextTo);
        _state.Children.Add(balance);

        // The payment rail: Stripe cards against Pix. The choice is remembered
        // for as long as the page lives.
        var rails = SettingsKit.Link(L.S(rail == Rail.Usd ? "paywall.rail.toBRL" : "paywall.rail.toUSD"), () =>
        {
            // The handler flips relative to `rail`, the value captured when this card was built.
            // Each render captures it again, so repeated clicks alternate.
            _rail = rail == Rail.Brl ? Rail.Usd : Rail.Brl;
            // A quote from the other rail must go, or Buy would charge it.
            Ctx.Actions.ClearPremiumMessage();
            // Rebuilt straight away so the price, labels and buy text switch rails without waiting
            // for a new state.
            Render(_last);
        }, Small, 13);
        // The negative top margin pulls the link up under the price, offsetting the card's
        // 22-pixel spacing.
        rails.Margin = new Thickness(0, -12, 0, 0);
        _state.Children.Add(rails);

        if (_askEmail) _state.Children.Add(_emailBlock);
        // The coupon box and the applied-coupon line never show together. An applied coupon
        // replaces the box.
        if (_showCoupon && p.Coupon is null) _state.Children.Add(_couponRow);
        if (p.Coupon is { } code)
        {
            StackPanel applied = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            applied.Children.Add(StoreFonts.Label(L.F("win.paywall.coupon.on", code, p.CouponDiscount), 13,
                                                  StoreFonts.Semibold, StoreTheme.Premium,
                                                  0, 1, TextAlignment.Left));
            var remove = new PlainButton(StoreIcons.View(StoreIcon.Close, 11, 2.4, Small), () =>
            {
                // The box is emptied too, so a later Buy does not quote the removed code again
                // from the typed text.
                _coupon.Text = "";
                Ctx.Actions.RemoveCoupon();
            }, L.S("win.paywall.coupon.remove")) { VerticalAlignment = VerticalAlignment.Center, IsEnabled = !p.Busy };
            applied.Children.Add(remove);
            _state.Children.Add(applied);
        }

        if (p.Message is { } message)
            _state.Children.Add(SettingsKit.Wrap(message, 12, LicenseCardView.IsInfo(message) ? StoreTheme.Muted : SettingsKit.Error));

        // A gold capsule with its shadow under it.
        StackPanel face = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // While a request runs, a spinner shows beside the label and the button is disabled.
        if (p.Busy) face.Children.Add(SettingsKit.Spinner(16, StoreTheme.GoldInk));
        face.Children.Add(StoreFonts.Label(RailText(p, "paywall.buy.store"), 16, StoreFonts.Heavy, StoreTheme.GoldInk,
                                            0, 1, TextAlignment.Left));

        Border capsule = Capsule.Round(new Border { Height = 54, Background = StoreTheme.Gold(), Child = face });
        // The shadow wraps the whole capsule. The press handler dims this wrapper, so the glow
        // fades with the button.
        Grid glowing = StoreShadow.Wrap(capsule, StoreTheme.WithAlpha(StoreTheme.GoldDark, 0.30),
                                               17, 12, 27);
        PlainButton buy = new(glowing, Buy) { HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !p.Busy };
        buy.Pressed += d => glowing.Opacity = d ? 0.85 : 1;
        // The face is made of visuals only, so the button's automation name is set from the same
        // label text.
        AutomationProperties.SetName(buy, RailText(p, "paywall.buy.store"));
        _state.Children.Add(buy);

        // Both links share one grid cell. The first keeps its default alignment and the second is
        // aligned right.
        Grid links = new();
        links.Children.Add(SettingsKit.Link(L.S("store.premium.coupon"), () =>
        {
            _showCoupon = !_showCoupon;
            Render(_last);
            // Focus is set only after Render has placed the row, and only when the toggle opened
            // it.
            if (_showCoupon) _coupon.Focus(FocusState.Programmatic);
        }, size: 13));
        var haveCode = SettingsKit.Link(L.S("store.premium.haveCode"), () =>
        {
            _showCode = !_showCode;
            Render(_last);
            if (_showCode) _code.Focus(FocusState.Programmatic);
        }, Small, 13);
        haveCode.HorizontalAlignment = HorizontalAlignment.Right;
        links.Children.Add(haveCode);
        _state.Children.Add(links);

        // The code row is added last, below the links, so it opens under "have a code".
        if (_showCode) _state.Children.Add(_codeRow);
    }

    private void Waiting(UiPremium p)
    {
        StackPanel column = new() { Spacing = 14, Margin = new Thickness(0, 4, 0, 0) };
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ProgressRing ring = SettingsKit.Spinner();
        ring.VerticalAlignment = VerticalAlignment.Top;
        ring.Margin = new Thickness(0, 2, 0, 0);
        row.Children.Add(ring);
        StackPanel text = new() { Spacing = 6 };
        text.Children.Add(StoreFonts.Label(L.S("paywall.waiting.title"), 17, StoreFonts.Bold, StoreTheme.Text,
                                           0, 1, TextAlignment.Left));
        // The checkout counts as USD when its URL contains that host, in any case, or when the
        // current rail is USD. Either test alone is enough.
        bool usd = p.PendingCheckoutUrl?.Contains("stripe.com", StringComparison.OrdinalIgnoreCase) == true || CurrentRail(p) == Rail.Usd;
        text.Children.Add(SettingsKit.Wrap(L.S(usd ? "win.paywall.waiting.body.usd" : "win.paywall.waiting.body"), 13, StoreTheme.Soft));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        column.Children.Add(row);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each of the three buttons only calls its action; the resulting state comes back through
        // Update.
        actions.Children.Add(SettingsKit.Panel(L.S("paywall.waiting.cancel"), () => Ctx.Actions.AbandonCheckout(), height: 38));
        actions.Children.Add(SettingsKit.Panel(L.S("paywall.waiting.reopen"), () => Ctx.Actions.ReopenCheckout(), true, 38));
        actions.Children.Add(SettingsKit.Panel(L.S("paywall.checkActivation"), () => Ctx.Actions.CheckActivation(), height: 38));
        column.Children.Add(actions);

        if (p.Message is { } message)
            column.Children.Add(SettingsKit.Wrap(message, 12, LicenseCardView.IsInfo(message) ? StoreTheme.Muted : SettingsKit.Error));
        _state.Children.Add(column);
    }

    private void Enable()
    {
        // No state is treated as not busy. The buttons then depend only on whether their boxes
        // hold non-blank text.
        bool busy = _last?.Busy == true;
        _applyCoupon.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_coupon.Text);
        _activate.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_code.Text);
    }

    private void Buy()
    {
        UiPremium? p = _last;
        // Presses made while a request is running, or before any state has arrived, are ignored.
        if (p is null || p.Busy) return;
        string email = _email.Text.Trim();
        if (!Cyvevio.Core.Licensing.LicenseClient.IsPlausibleEmail(email))
        {
            bool wasHidden = !_askEmail;
            _askEmail = true;
            // Render runs again only the first time the block is revealed. Later presses just move
            // focus back to the email box.
            if (wasHidden) Render(p);
            _email.Focus(FocusState.Programmatic);
            return;
        }

        // A coupon only counts once the server has seen it, and a quote from a
        // different email is not the one to charge. When the coupon is still in
        // the box rather than applied, quote first and pay on the way back;
        // one press, no second Buy.
        string typed = _coupon.Text.Trim();
        // A coupon in a hidden box is ignored, and Buy goes straight to purchase at the plain
        // price.
        if (p.Coupon is null && _showCoupon && typed.Length > 0)
        {
            _buyAfterCoupon = true;
            Ctx.Actions.ApplyCoupon(typed, email);
            return;
        }
        // Purchase is given the rail and the trimmed email; the resulting state returns through
        // Update.
        Ctx.Actions.Purchase(CurrentRail(p), email);
    }

    private void ApplyCoupon()
    {
        string code = _coupon.Text.Trim();
        if (code.Length == 0 || _last?.Busy == true) return;
        // The email goes with the code, because the quote is tied to the email that will pay.
        Ctx.Actions.ApplyCoupon(code, _email.Text.Trim());
    }

    private void Activate()
    {
        string code = _code.Text.Trim();
        // Activation needs only the code; the email field plays no part here.
        if (code.Length == 0 || _last?.Busy == true) return;
        Ctx.Actions.Activate(code);
    }

    // The labels are hardcoded prices: these must agree with the server and
    // the marketing page.
    internal static string CouponPrice(Rail rail, int percent)
    {
        // Both amounts are whole cents, and the result is formatted back as units and cents.
        int full = rail == Rail.Usd ? 899 : 2490;
        // Example: USD with 20% gives 899 × 80 / 100 = 719.2, which rounds to 719. Halves round
        // up, so 2490 at 15% gives 2116.5, which becomes 2117.
        int discounted = (int)Math.Round(full * (100 - percent) / 100.0, MidpointRounding.AwayFromZero);
        string cents = L.Language.StartsWith("pt", StringComparison.Ordinal) ? "," : ".";
        // With the figures above this gives "US$ 7.19", or "US$ 7,19" when the UI language starts
        // with "pt". The `00` format pads single-digit cents, so 705 gives "7.05".
        return (rail == Rail.Usd ? "US$ " : "R$ ") + $"{discounted / 100}{cents}{discounted % 100:00}";
    }

    // The wall shows the catalogue's most-installed wallpapers, falling back
    // to the local lineup while the catalogue is empty.
    private void UpdateWall(UiState state)
    {
        // Catalogue entries carry a remote URL and no cached path. Entries from the local lineup
        // carry a cached path and no URL.
        var pool = state.Catalog.Items
            .OrderByDescending(i => i.Installs)
            .Select(i => (i.Id, i.ThumbUrl, (string?)null)).ToList();
        if (pool.Count == 0)
        {
            // Falls back to the lineup when present, otherwise to the wallpaper list. The
            // thumbnail path comes from the entry or from the context's cache.
            pool = (state.Lineup ?? state.Wallpapers)
                .Select(w => (w.Id, (string?)null, w.Thumbnail ?? Ctx.Thumbnails.GetValueOrDefault(w.Id))).ToList();
        }

        // The key joins id plus URL or path for the first 18 entries, the most the wall can show.
        // Changes further down the list do not cause a rebuild.
        string key = string.Join("|", pool.Take(18).Select(x => x.Id + (x.Item2 ?? x.Item3)));
        if (key == _wallKey) return;
        _wallKey = key;

        _wall.Children.Clear();
        Canvas cols = new() { Width = 820, Height = 1200 };
        double[] offsets = { -60, 20, -120 };
        for (int c = 0; c < 3; c++)
        {
            // Entries are dealt round-robin, so column 0 gets indexes 0, 3, 6…; each column takes
            // at most six.
            var items = pool.Where((_, i) => i % 3 == c).Take(6).ToList();
            // Every column always holds six cards. Missing entries become default tuples, which
            // WallCard draws as empty tiles.
            for (int i = 0; i < Math.Max(items.Count, 6); i++)
            {
                var item = (i < items.Count) ? items[i] : default;
                FrameworkElement card = WallCard(item);
                Canvas.SetLeft(card, c * 264);
                // The offsets stagger the columns. For example, column 2, card 1 sits at −120 +
                // 120 + 170 = 170, and column 0, card 0 at 60.
                Canvas.SetTop(card, offsets[c] + 120 + i * 170);
                cols.Children.Add(card);
            }
        }
        cols.RenderTransformOrigin = new Point(0.5, 0.5);
        // The whole canvas is rotated −12° about its centre, then shifted up and left so its edges
        // fall outside the clipped host.
        cols.RenderTransform = new RotateTransform { Angle = -12 };
        Canvas.SetLeft(cols, -90);
        Canvas.SetTop(cols, -170);
        _wall.Children.Add(cols);
    }

    private static FrameworkElement WallCard((string id, string? url, string? cached) item)
    {
        Grid card = new() { Width = 250, Height = 156, CornerRadius = new CornerRadius(14),
                            Background = StoreTheme.Brush(StoreTheme.Card) };
        ImageSource? source = null;
        // A valid absolute URL wins. A cached path is used only if the file exists; otherwise the
        // card stays a plain filled tile.
        if (item.url is not null && Uri.TryCreate(item.url, UriKind.Absolute, out Uri? uri))
            source = new BitmapImage(uri) { DecodePixelWidth = 500 };
        else if (item.cached is not null && File.Exists(item.cached))
            source = new BitmapImage(new Uri(item.cached)) { DecodePixelWidth = 500 };
        if (source is not null) card.Children.Add(new Image { Source = source, Stretch = Stretch.UniformToFill });
        // The rim is drawn over the card with the same 14-pixel radius, and the result is wrapped
        // in a dark shadow.
        return StoreShadow.Wrap(Rim.Over(card, StoreTheme.White(0.08), 14), StoreTheme.Black(0.5), 20, 16, 14);
    }
}
