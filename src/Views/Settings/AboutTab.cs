using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Valdemex.Controls;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Views.Settings;

/// <summary>
/// “About” settings tab — the version of the running app, the credits, launch at login, and removing Valdemex:
/// launch at login off, the data folder (settings and licence) deleted, then quit.
/// </summary>
public sealed class AboutTab : UserControl
{
    public AboutTab()
    {
        var logo = new ValdemexLogoTile(64, null, null, -8, null, ValdemexLogoTile.Surface.Panel)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        TextBlock name = IndigoTheme.DisplayText("Valdemex", 32, FontWeights.ExtraBold, IndigoTheme.TextBrush);
        name.Margin = new Thickness(0, 14, 0, 0);
        var version = typeof(AboutTab).Assembly.GetName().Version;
        TextBlock versionText = SettingsLayoutKit.Caption("Version " + (version?.ToString(3) ?? "unknown"));
        StackPanel head = new StackPanel { Margin = new Thickness(6, 18, 0, 0) };
        head.Children.Add(logo);
        head.Children.Add(name);
        head.Children.Add(versionText);

        StackPanel credits = ValdemexSection.Create("Credits", null,
            SettingsLayoutKit.LabelText("Typefaces: Bricolage Grotesque, DM Sans and Manrope, under the SIL Open Font License."),
            SettingsLayoutKit.LabelText("Licence signatures are checked with Bouncy Castle, under the MIT License."));

        SettingsToggleRow loginToggle = new SettingsToggleRow("Open Valdemex when I sign in to Windows", App.Settings.LaunchAtLogin);
        loginToggle.Toggled += (bool v) => App.Settings.LaunchAtLogin = v;
        StackPanel startSection = ValdemexSection.Create("Launch at login", null, loginToggle);

        TextBlock removeText = SettingsLayoutKit.LabelText(
            "Stops Valdemex starting at login, deletes its settings, calendars, reminders and sign-in from this PC, then quits. The app itself is removed in Windows Settings ▸ Apps.");
        IndigoButton remove = SettingsLayoutKit.Pill("Remove Valdemex", RemoveValdemex, IndigoButtonKind.DestructiveTinted);
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel removeSection = ValdemexSection.Create("Remove Valdemex", null, removeText, remove);

        StackPanel page = SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap, head, credits, startSection, removeSection);
        Content = SettingsLayoutKit.ScrollPage(page);
    }

    private static async void RemoveValdemex()
    {
        var answer = MessageBox.Show(
            Loc.T("Delete Valdemex's settings, calendars, reminders and sign-in from this PC and quit?"),
            Loc.T("Remove Valdemex"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        if (answer != MessageBoxResult.OK) return;

        LoginItemService.Sync(false);
        // Signing out frees this PC's place on the account; it is forgotten here even offline.
        await LicenseService.Shared.SignOutAsync();
        // settings.json's folder also holds the licence and the log. The app saves its settings on
        // the way out, so the folder is deleted in Exit, which runs after that save.
        var folder = Path.GetDirectoryName(SettingsStore.FilePath)!;
        Application.Current.Exit += (_, _) =>
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            // Best-effort, like the login item: a file another program holds open stays behind.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        };
        Application.Current.Shutdown();
    }
}
