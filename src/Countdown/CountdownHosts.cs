using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;
using Valdemex.Views;

namespace Valdemex.Countdown;

/// <summary>Opens overlay panels on the chosen screens, or one in the corner.</summary>
internal static class OverlayScreens
{
    /// <summary>
    /// One full-screen panel on each chosen screen, each holding its own copy of the content.
    /// When none of the saved screens is connected, Screen 1 is used.
    /// </summary>
    public static List<OverlayPanel> FullScreen(bool allScreens, List<string> screenIds, bool transparent, Func<UIElement> content)
    {
        var screens = ScreenService.All();
        var chosen = allScreens ? screens.ToList()
                                : screens.Where(s => screenIds.Contains(s.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (chosen.Count == 0) chosen = screens.Take(1).ToList();
        var panels = new List<OverlayPanel>();
        foreach (var screen in chosen)
        {
            var panel = new OverlayPanel(transparent, false) { Content = content() };
            panel.Place(screen.BoundsPx, ScreenService.DpiScaleFor(screen));
            panel.Show();
            panels.Add(panel);
        }
        return panels;
    }

    /// <summary>A see-through panel in the bottom-right corner of Screen 1's work area that never takes focus.</summary>
    public static OverlayPanel Corner(UIElement content, double width, double height)
    {
        var panel = new OverlayPanel(true, true) { Content = content, Width = width, Height = height };
        if (ScreenService.All().FirstOrDefault() is { } screen)
        {
            var dpi = ScreenService.DpiScaleFor(screen);
            var wa = screen.WorkAreaPx;
            panel.Place(new Rect(wa.Right - width * dpi, wa.Bottom - height * dpi, width * dpi, height * dpi), dpi);
        }
        panel.Show();
        return panel;
    }

}

/// <summary>
/// One meeting's countdown: full screen on the chosen screens, or the corner card (Hide, or in
/// a call when CountdownCompactInMeeting); a click on the card brings the full screen back.
/// </summary>
internal sealed class MeetingCountdown
{
    private readonly SettingsStore _settings;
    private readonly CountdownViewModel _vm;
    private readonly List<OverlayPanel> _panels = new();

    public MeetingCountdown(Meeting meeting, double secondsLeft, SettingsStore settings, bool compact, Action closed)
    {
        _settings = settings;
        _vm = new CountdownViewModel(meeting, secondsLeft);
        _vm.OnJoinNow = () => { OpenLink(meeting.MeetingUrl); settings.Dismiss(meeting); ClosePanels(); closed(); };
        _vm.OnCancel = () => { settings.Dismiss(meeting); ClosePanels(); closed(); };
        _vm.OnComplete = () =>
        {
            if (settings.AutoOpenMeetingUrl) OpenLink(meeting.MeetingUrl);
            ClosePanels();
            closed();
        };
        _vm.OnMinimize = ShowCorner;
        _vm.OnRestore = ShowFullScreen;
        if (compact) ShowCorner(); else ShowFullScreen();
        _vm.Start();
        AlertSounds.Play(settings.AlertSound);
    }

    private static void OpenLink(Uri? url)
    {
        if (url is not null) LicenseUi.OpenUrl(url.ToString());
    }

    private void ShowFullScreen()
    {
        ClosePanels();
        var layout = _settings.CountdownLayout;
        // The Unloading layout dims the desktop under its fill, so its panels are see-through.
        _panels.AddRange(OverlayScreens.FullScreen(_settings.CountdownAllScreens, _settings.CountdownScreenIds,
            layout == CountdownLayout.Unloading,
            () => new CountdownScreenControl(_vm, _settings, layout, _settings.ColorThemeFor(layout), false)));
    }

    private void ShowCorner()
    {
        ClosePanels();
        _panels.Add(OverlayScreens.Corner(new CountdownMiniControl(_vm, _settings),
            CountdownMiniControl.WindowWidth, CountdownMiniControl.WindowHeight));
    }

    private void ClosePanels()
    {
        foreach (var panel in _panels) panel.Close();
        _panels.Clear();
    }
}

/// <summary>
/// One due reminder: full screen on the chosen screens, or a small corner card with its title,
/// Snooze and Got it. Got it completes the reminder; closed reports true for a snooze.
/// </summary>
internal sealed class ReminderAlert
{
    private readonly List<OverlayPanel> _panels = new();

    public ReminderAlert(Reminder reminder, SettingsStore settings, bool compact, Action<bool> closed)
    {
        var vm = new CountdownViewModel(CountdownViewModel.StandInFor(reminder), 0, CountdownKind.Reminder);
        vm.OnSnooze = () => { ClosePanels(); closed(true); };
        vm.OnAcknowledge = () => { ClosePanels(); settings.CompleteReminder(reminder.Id); closed(false); };
        if (compact) _panels.Add(OverlayScreens.Corner(Card(vm), CountdownMiniControl.WindowWidth, 130));
        else _panels.AddRange(OverlayScreens.FullScreen(settings.ReminderAllScreens, settings.ReminderScreenIds, false,
            () => new ReminderScreenControl(vm, settings)));
        vm.Start();
        if (settings.ReminderSoundEnabled
            && SleepEngine.ShouldPlayReminderSound(settings.IsSleeping(), settings.SleepAllowReminderAlarms))
            AlertSounds.Play(settings.EffectiveReminderSound);
    }

    private static UIElement Card(CountdownViewModel vm)
    {
        var pal = BrandPalette.Valdemex;
        var title = new TextBlock
        {
            Text = vm.Title, FontFamily = IndigoTheme.Display(FontWeights.Bold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.Bold), FontSize = 14,
            Foreground = IndigoTheme.Fixed.TextBrush, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var got = new IndigoScreenButton("Got it", IndigoScreenButtonKind.Primary, pal, true, 90) { ToolTip = "Dismiss this reminder." };
        got.Click += (_, _) => vm.Acknowledge();
        var snooze = new IndigoScreenButton("Snooze", IndigoScreenButtonKind.Secondary, pal, true, 90) { Margin = new Thickness(10, 0, 0, 0) };
        snooze.Click += (_, _) => vm.Snooze();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(got);
        buttons.Children.Add(snooze);
        var column = new StackPanel();
        column.Children.Add(title);
        column.Children.Add(buttons);
        // The same card as the meeting's corner countdown, sitting at the bottom of its panel.
        return new Border
        {
            Width = 264, Margin = new Thickness(14), VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(16), Padding = new Thickness(15, 13, 15, 13),
            Background = IndigoTheme.Fixed.SurfaceBrush, BorderBrush = IndigoTheme.Fixed.LineBrush,
            BorderThickness = new Thickness(1), Child = column,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, Opacity = 0.55, BlurRadius = 14, ShadowDepth = 4, Direction = 270,
            },
        };
    }

    private void ClosePanels()
    {
        foreach (var panel in _panels) panel.Close();
        _panels.Clear();
    }
}
