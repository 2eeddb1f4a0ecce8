/*
 * Builds a license card that shows whether premium is active, takes a license code and offers
 * deactivate, check-activation or see-plans actions. The constructor builds the control tree once.
 * Update then refreshes the badge, texts, visibility and footer buttons from each new premium
 * state, and skips a state equal to the last one. Activate passes the trimmed code to the
 * context's actions and sets a flag, so that when the busy phase ends with premium active, Update
 * clears the code box. Enable keeps the activate button in step with both the busy state and the
 * typed text.
 */
using System;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Cyvevio.Platform;
using Windows.UI;

namespace Cyvevio.App.UI.Store;

/// <summary>Lizenz-Haupttafel: Premium-Medaille, Aktiv/Frei-Titel, Code-Feld, rechts Primär- und Sekundäroberfläche.</summary>
internal sealed class LicenseCardView : Grid
{
    private readonly StoreContext _ctx;
    private readonly Action? _onSeePremium;
    private readonly Grid _badge;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly TextBlock _mismatch;
    private readonly FrameworkElement _codeRow;
    private readonly TextBox _code;
    private readonly PlainButton _activate;
    private readonly StackPanel _footer;
    private readonly Grid _footerRow;
    private readonly TextBlock _message;
    private readonly ProgressRing _spinner;
    /// <summary>
    /// Last premium state applied. Update compares against it to skip repeats and to spot the end
    /// of a busy phase, and Enable and Activate read its Busy flag.
    /// </summary>
    private UiPremium? _last;
    /// <summary>
    /// True from a code submitted here until the first non-busy state arrives. This limits code
    /// clearing to this card's own activation, not other busy actions such as checking activation.
    /// </summary>
    private bool _activating;

    public LicenseCardView(StoreContext ctx, Action? onSeePremium)
    {
        _ctx = ctx;
        _onSeePremium = onSeePremium;
        _badge = new Grid { Width = 42, Height = 42, VerticalAlignment = VerticalAlignment.Top };
        _title = StoreFonts.Label("", 17, StoreFonts.Bold, StoreTheme.Text);
        _subtitle = SettingsKit.Wrap("", 13, StoreTheme.Soft);
        _mismatch = SettingsKit.Wrap(L.S("win.premium.keyMismatch"), 12, StoreTheme.Premium);
        _footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        _footerRow = new Grid { ColumnSpacing = 10 };
        _message = SettingsKit.Wrap("", 12, StoreTheme.Muted);
        _spinner = SettingsKit.Spinner(16);

        var content = new StackPanel { Spacing = 16 };

        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(_badge);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(_title);
        text.Children.Add(_subtitle);
        Grid.SetColumn(text, 1);
        head.Children.Add(text);
        content.Children.Add(head);

        content.Children.Add(_mismatch);

        var (codeField, code) = SettingsKit.GlassField(L.S("settings.premium.licenseCode"));
        _code = code;
        _activate = SettingsKit.Panel(L.S("settings.premium.activate"), Activate, primary: true, height: 38);
        // Re-evaluates the button on every keystroke. Before the first Update, _last is null, so
        // any non-blank text enables it.
        _code.TextChanged += (_, _) => Enable();
        // Pressing Enter takes the same path as the button, so Activate repeats the button's
        // guards itself.
        SettingsKit.OnSubmit(_code, Activate);
        var codeRow = new Grid { ColumnSpacing = 8 };
        codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        codeRow.Children.Add(codeField);
        Grid.SetColumn(_activate, 1);
        codeRow.Children.Add(_activate);
        _codeRow = codeRow;
        content.Children.Add(codeRow);

        _footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _footerRow.Children.Add(_spinner);
        _message.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_message, 1);
        _footerRow.Children.Add(_message);
        Grid.SetColumn(_footer, 2);
        _footerRow.Children.Add(_footer);
        content.Children.Add(_footerRow);

        var border = new Border
        {
            Padding = new Thickness(22),
            CornerRadius = new CornerRadius(24),
            Background = StoreTheme.Material(StoreTheme.WithAlpha(StoreTheme.Card, 0.75)),
            Child = content,
        };
        Children.Add(Rim.Over(border, StoreTheme.White(0.1), 24));

        // Renders at once only if the context already has a state; otherwise the texts stay empty
        // until the owner calls Update.
        if (ctx.State is { } state) Update(state);
    }

    public void Update(UiState state)
    {
        var p = state.Premium;
        // An equal state returns early. Otherwise the badge and footer buttons are rebuilt from
        // scratch.
        if (p == _last) return;
        // Gerade aktiviert: den Code nicht stehen lassen.
        if (_last is { Busy: true } && !p.Busy && _activating && p.IsPremium) _code.Text = "";
        // Any non-busy state ends the attempt, whether it succeeded or failed. A later unrelated
        // busy-to-premium change therefore leaves the text alone.
        if (!p.Busy) _activating = false;
        _last = p;

        var premium = p.IsPremium;
        // Premium uses the Still colour and free uses the Premium colour, for both the badge tint
        // and the icon.
        var tier = premium ? StoreTheme.Still : StoreTheme.Premium;
        _badge.Children.Clear();
        _badge.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = StoreTheme.Brush(StoreTheme.WithAlpha(tier, 0.14)) });
        var icon = StoreIcons.View(premium ? StoreIcon.GemStroke : StoreIcon.PlanCircle, 18, 2.4, tier);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        _badge.Children.Add(icon);

        // Alpha-open takes precedence over premium status for the texts and hides the code row and
        // footer actions.
        if (p.AlphaOpen)
        {
            _title.Text = L.S("win.premium.alphaTitle");
            _subtitle.Text = L.S("win.premium.alphaOpen");
        }
        else if (!premium)
        {
            _title.Text = L.S("settings.premium.statusFree");
            _subtitle.Text = L.S("store.license.free");
        }
        else if (p.Plan == "lifetime" || p.PlanEnds is null)
        {
            _title.Text = L.S(p.Plan == "lifetime" ? "store.license.lifetime" : "settings.premium.statusActive");
            _subtitle.Text = L.S("store.license.lifetime.body");
        }
        else
        {
            _title.Text = L.S("settings.premium.statusActive");
            // The cast is safe because a null PlanEnds took the branch above. The end date is
            // shown in local time, in the current culture's short date format.
            _subtitle.Text = L.F("win.license.planEnds", ((DateTimeOffset)p.PlanEnds).ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
        }
        _mismatch.Visibility = p.KeyMismatch ? Visibility.Visible : Visibility.Collapsed;
        // Example: premium with a key mismatch still shows the row, so a matching code can be
        // entered. Free status shows it too, unless alpha is open.
        _codeRow.Visibility = (!premium || p.KeyMismatch) && !p.AlphaOpen ? Visibility.Visible : Visibility.Collapsed;

        _spinner.Visibility = p.Busy ? Visibility.Visible : Visibility.Collapsed;
        _message.Text = p.Message ?? "";
        _message.Visibility = p.Message is null ? Visibility.Collapsed : Visibility.Visible;
        // Known success messages and a null message use the muted colour; any other message is
        // shown in the error colour.
        _message.Foreground = StoreTheme.Brush(IsInfo(p.Message) ? StoreTheme.Muted : SettingsKit.Error);

        _footer.Children.Clear();
        if (!p.AlphaOpen)
        {
            if (premium)
            {
                // Deactivation runs only after a destructive confirmation dialog.
                var deactivate = SettingsKit.Panel(L.S("win.premium.deactivate"),
                    () => SettingsKit.Confirm(_ctx, L.S("store.license.deactivate.title"),
                        L.S("store.license.deactivate.body"), L.S("win.premium.deactivate"),
                        () => _ctx.Actions.Deactivate(), destructive: true),
                    height: 38);
                deactivate.IsEnabled = !p.Busy;
                ToolTipService.SetToolTip(deactivate, L.S("win.premium.deactivate.help"));
                _footer.Children.Add(deactivate);
            }
            else
            {
                var check = SettingsKit.Panel(L.S("paywall.checkActivation"), () => _ctx.Actions.CheckActivation(), height: 38);
                check.IsEnabled = !p.Busy;
                _footer.Children.Add(check);
                // The see-plans button appears only when the owner supplied a callback.
                if (_onSeePremium is { } onSeePremium)
                {
                    var plans = StoreButtons.Gold(L.S("settings.premium.seePlans"), onSeePremium, height: 38);
                    AutomationProperties.SetName(plans, L.S("settings.premium.seePlans"));
                    _footer.Children.Add(plans);
                }
            }
        }
        // Example: alpha open, not busy and no message gives no buttons, so the whole row
        // collapses and leaves no empty space.
        _footerRow.Visibility = _footer.Children.Count > 0 || p.Busy || p.Message is not null
            ? Visibility.Visible : Visibility.Collapsed;
        // Runs last because _last has just changed and the busy state affects the button.
        Enable();
    }

    /// <summary>
    /// Matches by comparing with localized strings, so a message counts as info only if it equals
    /// one of them in the current language.
    /// </summary>
    internal static bool IsInfo(string? message)
        => message is null
        || message == L.S("win.premium.activated")
        || message == L.S("win.premium.deactivated")
        || message == L.S("win.premium.alphaOpen");

    private void Enable()
        => _activate.IsEnabled = _last is not { Busy: true } && !string.IsNullOrWhiteSpace(_code.Text);

    private void Activate()
    {
        var code = _code.Text.Trim();
        // Repeats Enable's checks because Enter submits even when the button is disabled.
        if (code.Length == 0 || _last is { Busy: true }) return;
        _activating = true;
        _ctx.Actions.Activate(code);
    }
}
