namespace Valdemex.Views;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Valdemex.Controls;
using Valdemex.Services;
using Valdemex.Theme;
using Valdemex.Views.Settings;

// ========================================================================
//  Shared paywall components
//
//  Everything the licence UI puts on screen lives here, so Settings ▸
//  Account, the full-window gate and the mask read and behave the same:
//      LicenseUi          helpers + the icon paths
//      EmailSignInForm    enter email → get a code → verify
//      DeviceLimitView    "remove a device" for when the cap is hit
//      LicenseGateCard    the card a gate shows
//      LicenseMask        dims a panel behind whichever card applies
// ========================================================================

/// <summary>
/// Small presentation helpers shared by the licence cards.  Kept here so
/// the gate, the Account page and the mask all agree on how a link,
/// an error line and a device row are drawn.
/// </summary>
internal static class LicenseUi
{
    // 24×24 line glyphs for the device rows and the gate.
    public const string DesktopIcon = "M3,4 H21 V16 H3 Z M8,20 H16 M12,16 V20";
    public const string LaptopIcon = "M5,5 H19 V16 H5 Z M2,19 H22";
    public const string PhoneIcon = "M8,3 H16 V21 H8 Z M11,18 H13";
    public const string HourglassIcon =
        "M7,3 H17 M7,21 H17 M8,3 V8 L12,12 L16,8 V3 M8,21 V16 L12,12 L16,16 V21";

    /// <summary>
    /// A bare button template so a LinkButton renders as text only.  The
    /// default Button template draws visible chrome.
    /// </summary>
    private static ControlTemplate? _plainTemplate;

    /// <summary>
    /// Open a URL in the default browser.  Never throws – a machine with no
    /// browser configured shouldn't turn a click into a crash.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // Shell execute hands the URL to the system's default handler. Any failure is logged and
        // swallowed, so a click never throws.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write($"licence: could not open {url}", ex);
        }
    }

    /// <summary>A compact, culture-aware date for status and device rows.</summary>
    public static string FormatDate(DateTime d)
        => d.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A text-only button: lavender, because anything you can click is
    /// lavender in this product.
    /// </summary>
    public static System.Windows.Controls.Button LinkButton(string text, Action onClick, double size = 13)
    {
        // The template is parsed once, on first use, and shared by every link button after that.
        // Only the content is presented, so there is no hover or pressed chrome.
        _plainTemplate ??= (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "TargetType='Button'><ContentPresenter HorizontalAlignment='Center' " +
            "VerticalAlignment='Center'/></ControlTemplate>");
        var label = IndigoTheme.UiText(text, size, FontWeights.Bold, IndigoTheme.LavenderBrush);
        label.TextWrapping = TextWrapping.Wrap;
        label.TextAlignment = TextAlignment.Center;
        var button = new System.Windows.Controls.Button
        {
            Template = _plainTemplate,
            Content = label,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>An error line, coral and prefixed with a warning mark.</summary>
    public static TextBlock ErrorLine(string message)
    {
        var line = IndigoTheme.UiText("⚠  " + message, 12.5, FontWeights.SemiBold, IndigoTheme.QuitBrush);
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }

    /// <summary>The SVG outline for a device, by platform.</summary>
    public static string PlatformIcon(string platform) => platform switch
    {
        "mac" => LaptopIcon,
        "windows" => DesktopIcon,
        _ => PhoneIcon,
    };

    /// <summary>
    /// A single device row for the accounts page and the "too many
    /// devices" card: icon, name and a muted "Last used / This PC" line,
    /// with an optional action button on the right.
    /// </summary>
    public static FrameworkElement DeviceRow(
        LicenseDevice device, string? buttonTitle, Action? onClick, bool busy)
    {
        // A device counts as this PC only when Current is exactly true; null or false shows the
        // last-used date. LastSeenAt is read as Unix seconds and shown in local time.
        var (name, stamp) = (device.Name, device.Current == true
            ? "This PC"
            : "Last used " + FormatDate(DateTimeOffset.FromUnixTimeSeconds(device.LastSeenAt).LocalDateTime));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });   // icon
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });   // gap
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // name + stamp
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // action

        var icon = SettingsLayoutKit.Icon(PlatformIcon(device.Platform), 20, IndigoTheme.LavenderBrush, null, 1.8);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameBlock = IndigoTheme.UiText(name, 14, FontWeights.SemiBold, IndigoTheme.TextBrush);
        nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(nameBlock);
        text.Children.Add(IndigoTheme.UiText(stamp, 12, FontWeights.Medium, IndigoTheme.MutedBrush));
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        if (buttonTitle is not null && onClick is not null)
        {
            var button = SettingsLayoutKit.Pill(buttonTitle, onClick, IndigoButtonKind.Secondary);
            // While a request is in flight the action stops receiving clicks
            // rather than acting on a result that is about to replace this
            // whole panel.
            button.IsEnabled = !busy;
            button.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(button, 3);
            grid.Children.Add(button);
        }
        return grid;
    }
}

/// <summary>
/// The email-code flow, in one place so the gate, Settings → Account and
/// the masks can never drift apart: enter an email → we email a 6-digit
/// code → enter it.
/// </summary>
public sealed class EmailSignInForm : UserControl
{
    public enum Variant { Gate, Account }

    private readonly Variant _variant;
    private readonly LicenseService _lic = LicenseService.Shared;

    // The text boxes are rebuilt with the rest of the form on every license
    // change, so these tags mark the two fields to restore focus afterwards.
    private const string EmailTag = "valdemex-email";
    private const string CodeTag = "valdemex-code";
    /// <summary>
    /// This is static rather than per form, because the mask captures focus before it replaces the
    /// whole card and the form instance along with it. The new form then reads the key that the old
    /// one left.
    /// </summary>
    private static string? _refocus;

    public EmailSignInForm(Variant variant = Variant.Gate)
    {
        _variant = variant;
        // Unsubscribe before subscribing, so a form that is loaded again after an unload holds one
        // handler, not two. Each Loaded also rebuilds, so the form catches changes made while it
        // was unloaded.
        Loaded += (_, _) => { _lic.Changed -= OnChanged; _lic.Changed += OnChanged; Rebuild(); };
        // Detach on unload. Otherwise the shared service keeps this form alive and keeps
        // rebuilding it after it has left the screen.
        Unloaded += (_, _) => _lic.Changed -= OnChanged;
        Rebuild();
    }

    /// <summary>
    /// Translate the focused field, if it is one of this form's, into a stable
    /// key before the tree is rebuilt.  A tag has to be checked rather than
    /// carried across, because the two boxes swap roles as the form steps
    /// from email entry to code entry.
    /// </summary>
    public static void CaptureFocus()
    {
        // If neither tagged box has focus, the pending key is left as it was, so a capture from
        // the mask still applies to the form built after it.
        if (Keyboard.FocusedElement is TextBox { Tag: EmailTag }) _refocus = "email";
        else if (Keyboard.FocusedElement is TextBox { Tag: CodeTag }) _refocus = "code";
    }

    private void OnChanged(object? sender, EventArgs e) => Rebuild();

    // The email and code draft live across rebuilds: each change in
    // LicenseService raises Changed, which rebuilds this, so a field seeded
    // from the service would lose what was typed.  Holding the text here
    // lets typing go through uninterrupted.
    private static string _emailDraft = "";
    private static string _codeDraft = "";

    private void Rebuild()
    {
        CaptureFocus();
        // The form draws no container of its own – no fill, border or
        // padding.  The horizontal placement is the host's choice.
        var stack = new StackPanel();
        TextBox? email = null, code = null;

        bool gate = _variant == Variant.Gate;

        // This device is full: the only fix involves another device, so
        // everything else is stood aside while the list is on screen.
        if (gate && _lic.PendingLimit is { } limit)
        {
            // Cancelling the device list clears the typed code and resets the sign-in, which
            // returns the form to email entry.
            stack.Children.Add(new DeviceLimitView(limit, () =>
            {
                _codeDraft = "";
                _lic.ResetSignIn();
            }));
        }
        else if (!_lic.CodeSent)
        {
            var inner = SettingsLayoutKit.PlaceholderBox("you@example.com", out var tb);
            tb.Tag = EmailTag;
            // The check skips a needless assignment, because the TextChanged handlers below would
            // otherwise see a spurious change.
            if (tb.Text != _emailDraft) tb.Text = _emailDraft;
            tb.TextChanged += (_, _) => _emailDraft = tb.Text;
            tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SendCode(); } };
            // Put the caret after any restored draft rather than at the start.
            tb.SelectionStart = tb.Text.Length;
            email = tb;
            stack.Children.Add(inner);

            // The wizard's pill, so this button has the same size and the
            // same voice as every other one on the flow.
            var send = SettingsLayoutKit.Pill(gate ? "Send me a code" : "Send code", SendCode, IndigoButtonKind.Primary);
            send.HorizontalAlignment = HorizontalAlignment.Left;
            send.IsEnabled = !_lic.Busy && _emailDraft.Trim().Length > 0;

            // Enabled only while the service is not busy and the trimmed text is non-empty. An
            // email of only spaces leaves Send disabled.
            tb.TextChanged += (_, _) => { send.IsEnabled = !_lic.Busy && tb.Text.Trim().Length > 0; };
            stack.Children.Add(Row(send));
        }
        else
        {
            var inner = SettingsLayoutKit.PlaceholderBox("6-digit code", out var tb);
            tb.Tag = CodeTag;
            if (tb.Text != _codeDraft) tb.Text = _codeDraft;
            tb.TextChanged += (_, _) => _codeDraft = tb.Text;
            tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Verify(); } };
            tb.SelectionStart = tb.Text.Length;
            code = tb;
            inner.Margin = new Thickness(0, 12, 0, 0);

            var msg = gate
                ? $"We sent a 6-digit code to {_lic.PendingEmail}. It expires in 10 minutes."
                : $"We sent a code to {_lic.PendingEmail}. It expires in 10 minutes.";
            var line = IndigoTheme.UiText(msg, 13, FontWeights.SemiBold, IndigoTheme.TextBrush);
            line.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(line);
            stack.Children.Add(inner);

            var go = SettingsLayoutKit.Pill(gate ? "Continue" : "Sign in", Verify, IndigoButtonKind.Primary);
            go.IsEnabled = !_lic.Busy && _codeDraft.Trim().Length > 0;
            tb.TextChanged += (_, _) => { go.IsEnabled = !_lic.Busy && tb.Text.Trim().Length > 0; };
            var change = SettingsLayoutKit.Pill(
                gate ? "Change email" : "Use a different email",
                () => { _codeDraft = ""; _lic.ResetSignIn(); },
                IndigoButtonKind.Secondary);
            change.Margin = new Thickness(10, 0, 0, 0);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(go);
            row.Children.Add(change);
            stack.Children.Add(Row(row));
        }

        if (_lic.Busy)
        {
            // The same muted hint the wizard uses for "can't continue yet",
            // beneath the whole set.
            var busy = IndigoTheme.UiText("Please wait…", 12.5, FontWeights.Medium, IndigoTheme.MutedBrush);
            busy.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(busy);
        }

        // Only the gate variant shows the service's error here.
        if (gate && _lic.ErrorMessage is { } error)
        {
            var line = LicenseUi.ErrorLine(error);
            line.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(line);
        }

        Content = stack;

        // A rebuild always makes a new box, so the field that was being typed
        // into has to be focussed again or the very next key falls through to
        // whatever the mask leaves behind it.  Posted rather than applied
        // directly: the new tree is not loaded until this call returns.
        if ((_refocus == "code" ? code : _refocus == "email" ? email : null) is { } target)
        {
            // The key is cleared once it is used, so a later rebuild does not pull focus back to a
            // field the user has since left.
            _refocus = null;
            // Input priority runs after layout and loading have finished, so the new box can
            // actually take focus. The caret goes to the end so typing carries on after the
            // restored draft.
            Dispatcher.BeginInvoke(() =>
            {
                target.Focus();
                target.CaretIndex = target.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private static UIElement Row(UIElement child)
    {
        if (child is FrameworkElement fe)
            fe.Margin = new Thickness(fe.Margin.Left, 12, fe.Margin.Right, fe.Margin.Bottom);
        return child;
    }

    /// <summary>
    /// This call is not awaited. Progress and errors reach the form only through the service's
    /// Changed event and the rebuild it causes.
    /// </summary>
    private void SendCode() => _lic.RequestCodeAsync(_emailDraft);

    private async void Verify()
    {
        await _lic.VerifyCodeAsync(_codeDraft);
        // Drafts are cleared only once sign-in succeeds. After a failed verify both stay, so the
        // user can correct the code without typing it all again.
        if (_lic.IsSignedIn) { _codeDraft = ""; _emailDraft = ""; }
    }
}

/// <summary>
/// The account's device cap is reached: the devices on the account, each
/// with a remove button, and no way other than removing one to go on.
/// </summary>
public sealed class DeviceLimitView : StackPanel
{
    public DeviceLimitView(DeviceLimit limit, Action onCancel, double textSize = 13)
    {
        var lic = LicenseService.Shared;
        var intro = IndigoTheme.UiText(
            $"This account is already on {limit.Devices.Count} devices. Remove one to use Valdemex on this PC.",
            textSize, FontWeights.Medium, IndigoTheme.MutedBrush);
        intro.TextWrapping = TextWrapping.Wrap;
        Children.Add(intro);

        foreach (var device in limit.Devices)
        {
            // Each remove action takes its own device id from a per-iteration copy.
            var d = device;
            var row = LicenseUi.DeviceRow(
                d, "Remove", () => lic.CompleteSignInAsync(d.Id), lic.Busy);
            row.Margin = new Thickness(0, 12, 0, 0);
            Children.Add(row);
        }

        var cancel = SettingsLayoutKit.Pill("Cancel", onCancel, IndigoButtonKind.Secondary);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Margin = new Thickness(0, 14, 0, 0);
        Children.Add(cancel);
    }
}

/// <summary>
/// The paywall card: the sign-in form for the email gate, otherwise an
/// hourglass, the trial status and the way to subscribe.
/// </summary>
public sealed class LicenseGateCard : Border
{
    public LicenseGateCard(
        LicenseGate gate,
        string? title = null,
        string? message = null,
        Action? onNotNow = null)
    {
        var lic = LicenseService.Shared;
        Background = IndigoTheme.SurfaceBrush;
        CornerRadius = new CornerRadius(22);
        Padding = new Thickness(20);
        Margin = new Thickness(16);
        MaxWidth = 300;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // Children do not inherit Foreground from a host the way they inherit
        // FontFamily, so without this the controls below came out in the
        // near-black defaults.
        SetValue(TextElement.ForegroundProperty, IndigoTheme.TextBrush);

        var stack = new StackPanel();

        if (gate == LicenseGate.NeedsEmail)
        {
            // The logo and the pitch only when no device list is showing;
            // the device list explains itself.
            if (lic.PendingLimit is null)
            {
                var logo = new ValdemexLogoTile(44, null, null, -8, null, ValdemexLogoTile.Surface.Panel)
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                stack.Children.Add(logo);

                var heading = IndigoTheme.DisplayText(
                    title ?? "Welcome to Valdemex", 22, FontWeights.ExtraBold, IndigoTheme.TextBrush);
                heading.TextWrapping = TextWrapping.Wrap;
                heading.Margin = new Thickness(0, 12, 0, 0);
                stack.Children.Add(heading);

                var sub = IndigoTheme.UiText(message
                        ?? "Enter your email to start your free 21-day trial. We use it to sign you in, keep track of your trial and remind you before it ends. No credit card, no spam.",
                    13, FontWeights.Medium, IndigoTheme.MutedBrush);
                sub.TextWrapping = TextWrapping.Wrap;
                sub.Margin = new Thickness(0, 12, 0, 12);
                stack.Children.Add(sub);
            }

            stack.Children.Add(new EmailSignInForm());

            if (onNotNow is not null && lic.PendingLimit is null)
            {
                var not = LicenseUi.LinkButton("Not now", onNotNow);
                not.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(not);
            }
        }
        else
        {
            stack.HorizontalAlignment = HorizontalAlignment.Stretch;

            // A line-art hourglass in the lavender accent rather than an
            // emoji glyph, which would ignore Foreground.
            var sand = IndigoTheme.LavenderBrush;
            var hourglass = SettingsLayoutKit.Icon(LicenseUi.HourglassIcon, 30, sand, null, 2);
            hourglass.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(hourglass);
            var heading = IndigoTheme.DisplayText(
                lic.TrialUsed && lic.State.Kind == LicenseKind.NoTrial
                    ? "Your free trial was already used" : "Your free trial has ended",
                21, FontWeights.ExtraBold, IndigoTheme.TextBrush);
            heading.TextWrapping = TextWrapping.Wrap;
            heading.TextAlignment = TextAlignment.Center;
            heading.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(heading);
            var sub = IndigoTheme.UiText(
                "Subscribe to keep your countdowns and reminders running.",
                13, FontWeights.Medium, IndigoTheme.MutedBrush);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.TextAlignment = TextAlignment.Center;
            sub.Margin = new Thickness(0, 12, 0, 12);
            stack.Children.Add(sub);

            var subscribe = new IndigoButton
            {
                Content = "View plans",
                Kind = IndigoButtonKind.Primary,
                MinWidth = 200,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The email is read when the button is clicked, not when the card is built, so the
            // link uses the current account.
            subscribe.Click += (_, _) => LicenseUi.OpenUrl(LicenseConfig.SubscribeUrl(LicenseService.Shared.Email));
            stack.Children.Add(subscribe);

            // The result arrives through the service's Changed event. Unlike Send or Continue,
            // this button is not refreshed on change, so it stays disabled until the card is
            // rebuilt.
            var check = LicenseUi.LinkButton("I've subscribed, check again", () => lic.RefreshAsync(), 12.5);
            check.IsEnabled = !lic.Busy;
            check.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(check);
        }

        Child = stack;
    }
}

/// <summary>
/// Dims whatever panel it is stacked over and puts a card on top.  One
/// instance per host, because a mask only covers what is inside it.
/// </summary>
public sealed class LicenseMask : Border
{
    /// <summary>
    /// Maps a gate to the mask's visible copy, or nulls for the defaults.
    /// </summary>
    private readonly Func<LicenseGate, (string? Title, string? Message)>? _texts;
    private readonly Action? _onNotNow;

    private LicenseGate? _shown;
    private string _shownKey = "";

    public LicenseMask(
        double cornerRadius = 0,
        Func<LicenseGate, (string? Title, string? Message)>? texts = null,
        Action? onNotNow = null)
    {
        _texts = texts;
        _onNotNow = onNotNow;
        CornerRadius = new CornerRadius(cornerRadius);
        // A dark scrim over the host so the card reads against it.
        Background = new SolidColorBrush(Color.FromArgb(158, 0, 0, 0));
        Visibility = Visibility.Collapsed;
        // Swallow clicks so the disabled feature behind cannot receive them.
        MouseDown += (_, e) => e.Handled = true;
        Focusable = false;
    }

    public bool IsShowing => Visibility == Visibility.Visible;

    /// <summary>
    /// Sets what the mask shows and whether it shows at all.  A null gate
    /// hides it; the card is only rebuilt when something it shows changed.
    /// </summary>
    public void SetGate(LicenseGate? gate)
    {
        if (gate is null)
        {
            _shown = null;
            _shownKey = "";
            // Dropping the card when hidden means the next SetGate always builds a fresh one.
            Child = null;
            Visibility = Visibility.Collapsed;
            return;
        }

        var lic = LicenseService.Shared;
        // Everything the card branches on, not only the gate, so a change in
        // any of them builds a fresh card.
        var key = $"{gate}|{lic.PendingLimit is not null}|{lic.TrialUsed}|{lic.State.Kind}";
        if (_shown == gate && key == _shownKey && Child is not null)
        {
            // The key matches, the gate matches and a card is already built, so only the
            // visibility is restored. The current card and whatever is typed into it stay in
            // place.
            Visibility = Visibility.Visible;
            return;
        }

        // The card below replaces the old one, so the focused field has to
        // be remembered before it is gone.
        EmailSignInForm.CaptureFocus();

        _shown = gate;
        _shownKey = key;
        var (title, message) = _texts?.Invoke(gate.Value) ?? (null, null);

        // Only the email gate offers "Not now".
        bool NeedsEmail = gate == LicenseGate.NeedsEmail;
        var grid = new Grid();
        grid.Children.Add(new LicenseGateCard(gate!.Value, title, message,
            NeedsEmail ? _onNotNow : null));
        Child = grid;
        Visibility = Visibility.Visible;
    }
}
