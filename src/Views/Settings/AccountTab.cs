using System;
using System.Windows;
using System.Windows.Controls;
using Valdemex.Controls;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Views.Settings;

/// <summary>
/// “Account” settings tab — the email sign-in while signed out; once signed in, the account's
/// email, its trial or plan, its devices, the plans link and Sign out. Rebuilt on every change of
/// the licence service.
/// </summary>
public sealed class AccountTab : UserControl
{
    private readonly LicenseService _lic = LicenseService.Shared;
    private bool _loadedSignedIn;

    public AccountTab()
    {
        // Subscribed only while loaded, like the sign-in form, so the shared service does not keep
        // a closed window's tab alive. Loading fetches the device list for a signed-in account.
        Loaded += (_, _) =>
        {
            _lic.Changed -= OnChanged;
            _lic.Changed += OnChanged;
            Rebuild();
        };
        Unloaded += (_, _) => _lic.Changed -= OnChanged;
        Rebuild();
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // The service may raise Changed off the UI thread.
        if (Dispatcher.CheckAccess()) Rebuild();
        else Dispatcher.BeginInvoke(new Action(Rebuild));
    }

    private void Rebuild()
    {
        // The device list is fetched once per sign-in seen while loaded: on opening the tab signed
        // in, and again right after a sign-in completes here. A busy service would drop the
        // request, so it waits for the next change.
        if (IsLoaded && _lic.IsSignedIn && !_loadedSignedIn && !_lic.Busy)
        {
            _loadedSignedIn = true;
            _ = _lic.LoadDevicesAsync();
        }
        if (!_lic.IsSignedIn) _loadedSignedIn = false;

        StackPanel page = _lic.IsSignedIn
            ? SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap, AccountSection(), DevicesSection())
            : SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap, SignInSection());

        // The form shows no service error in its Account variant, so the page shows it.
        if (_lic.ErrorMessage is { } error)
            SettingsLayoutKit.AddRows(page, 12, new UIElement[] { LicenseUi.ErrorLine(error) });

        Content = SettingsLayoutKit.ScrollPage(page);
    }

    private UIElement SignInSection()
    {
        // The form's Account variant leaves the device limit to its host.
        UIElement body = _lic.PendingLimit is { } limit
            ? new DeviceLimitView(limit, () => _lic.ResetSignIn())
            : new EmailSignInForm(EmailSignInForm.Variant.Account);
        TextBlock intro = SettingsLayoutKit.Caption(
            "Enter your email to start your free 21-day trial. We send you a code to sign in. No credit card, no spam.");
        return ValdemexSection.Create("Sign in", null, intro, body);
    }

    private UIElement AccountSection()
    {
        TextBlock email = SettingsLayoutKit.LabelText(_lic.Email);
        IndigoTheme.ApplyUi(email, 16, FontWeights.Bold);
        TextBlock status = SettingsLayoutKit.Caption(StatusText(_lic.State));

        bool active = _lic.State.Kind == LicenseKind.Active;
        IndigoButton plans = SettingsLayoutKit.Pill(active ? "Manage" : "View plans",
            () => LicenseUi.OpenUrl(active ? LicenseConfig.ManageUrl : LicenseConfig.PricingUrl));
        IndigoButton signOut = SettingsLayoutKit.Pill("Sign out", () => _lic.SignOutAsync(), IndigoButtonKind.Secondary);
        signOut.IsEnabled = !_lic.Busy;
        signOut.Margin = new Thickness(10, 0, 0, 0);
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(plans);
        buttons.Children.Add(signOut);

        StackPanel who = SettingsLayoutKit.VStack(4, email, status);
        return ValdemexSection.Create("Account", null, who, buttons);
    }

    /// <summary>The trial or plan as one line, e.g. "Free trial, ends 3 Mar 2026".</summary>
    private string StatusText(LicenseState state) => state.Kind switch
    {
        LicenseKind.Trial => "Free trial" + (state.TrialEndsAt is { } end ? ", ends " + LicenseUi.FormatDate(end) : ""),
        LicenseKind.Active => (string.IsNullOrWhiteSpace(state.Plan) ? "Subscribed" : state.Plan!)
            + (state.PeriodEnd is { } renews ? ", renews " + LicenseUi.FormatDate(renews) : ""),
        LicenseKind.Expired => "Your free trial has ended",
        LicenseKind.NeedsOnline => "Valdemex needs to go online once to check your licence",
        _ => _lic.TrialUsed ? "Your free trial was already used" : "No plan yet",
    };

    private UIElement DevicesSection()
    {
        StackPanel rows = new StackPanel();
        var devices = _lic.Devices;
        if (devices.Count == 0)
            rows.Children.Add(SettingsLayoutKit.Caption(_lic.Busy ? "Please wait…" : "No devices loaded."));
        foreach (LicenseDevice device in devices)
        {
            // This PC leaves through Sign out; every other device can be removed from here.
            var d = device;
            FrameworkElement row = d.Current == true
                ? LicenseUi.DeviceRow(d, null, null, _lic.Busy)
                : LicenseUi.DeviceRow(d, "Remove", () => _lic.RemoveDeviceAsync(d.Id), _lic.Busy);
            if (rows.Children.Count > 0) row.Margin = new Thickness(0, 12, 0, 0);
            rows.Children.Add(row);
        }
        return ValdemexSection.Create("Devices", $"Valdemex runs on up to {_lic.MaxDevices} devices per account.", rows);
    }
}
