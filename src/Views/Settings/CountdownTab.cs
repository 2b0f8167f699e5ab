/*
 * Builds the Countdown settings page straight from the SettingsStore: each control is handed the
 * store's current value, or a getter for it, plus a callback that writes the new value back at
 * once, so there is no save or cancel step. The four sections are stacked with the standard
 * section gap inside a scroll page, in the order they appear on screen. The "Show on screen"
 * section takes its visibility from the screen picker inside it rather than deciding it here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Valdemex.Controls;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Views.Settings;

/// <summary>
/// “Countdown” settings tab — how many seconds of heads-up, the alert sound, what happens at
/// the end, when the countdown is skipped, and which screens it appears on.
/// </summary>
public sealed class CountdownTab : UserControl
{
    /// <summary>
    /// Every control's callback writes straight into this store, so a change takes effect as soon
    /// as a toggle or the slider moves.
    /// </summary>
    private readonly SettingsStore _store;

    public CountdownTab(SettingsStore store)
    {
        _store = store;

        StackPanel headsUpSection = ValdemexSection.Create("Heads-up",
            "The countdown starts this long before each meeting.", new UIElement[] { BuildSeconds() });

        // The picker gets a getter and a setter rather than a value; it reads the saved sound once
        // to preselect it, then stores and plays each new pick.
        SoundChooser soundPicker = new SoundChooser(() => _store.AlertSound, (string v) => _store.AlertSound = v);
        SettingsToggleRow openToggle = new SettingsToggleRow(
            "Open the meeting link when the countdown ends",
            _store.AutoOpenMeetingUrl);
        // Toggled passes the new state, which is written directly to the matching store property;
        // each toggle below is wired the same way.
        openToggle.Toggled += (bool v) => _store.AutoOpenMeetingUrl = v;
        StackPanel alertsSection = ValdemexSection.Create("Alerts", null, new UIElement[]
        {
            SettingsLayoutKit.Row("Alert sound", soundPicker), openToggle
        });

        SettingsToggleRow joinedToggle = new SettingsToggleRow(
            "Skip the countdown if I've already joined",
            _store.SkipCountdownIfAlreadyJoined);
        joinedToggle.Toggled += (bool v) => _store.SkipCountdownIfAlreadyJoined = v;

        SettingsToggleRow otherToggle = new SettingsToggleRow(
            "Skip the countdown if I'm in another meeting",
            _store.SkipCountdownIfInAnotherMeeting);
        otherToggle.Toggled += (bool v) => _store.SkipCountdownIfInAnotherMeeting = v;

        // Only this toggle passes a third argument, the longer explanation of what the compact
        // card does.
        SettingsToggleRow compactToggle = new SettingsToggleRow(
            "Show a small notice in the corner when I'm in a meeting",
            _store.CountdownCompactInMeeting,
            "Instead of covering the whole screen, the countdown appears as a small card in the bottom-right corner while you are in a call. Outside meetings the countdown always fills the screen.");
        compactToggle.Toggled += (bool v) => _store.CountdownCompactInMeeting = v;

        StackPanel meetingSection = ValdemexSection.Create("While in a meeting", null, new UIElement[]
        {
            joinedToggle, otherToggle, compactToggle
        });

        // ScreenPickerTarget.Countdown selects which of the store's screen choices this picker
        // reads and edits.
        ScreenPickerSection countdownScreenPicker =
            new ScreenPickerSection(_store, ScreenPickerTarget.Countdown);
        StackPanel showOnSection = SettingsLayoutKit.InfoSection(
            "Show on screen", ScreenPickerSection.Hint, countdownScreenPicker);
        // As on the Reminder tab, the picker alone decides when this section is hidden.
        showOnSection.SetBinding(VisibilityProperty,
            new System.Windows.Data.Binding(nameof(ScreenPickerSection.Visibility)) { Source = countdownScreenPicker });

        // The argument order is the top-to-bottom order of the sections on the page.
        StackPanel page = SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap,
            headsUpSection, alertsSection, meetingSection, showOnSection);

        Content = SettingsLayoutKit.ScrollPage(page);
    }

    /// <summary>The heads-up slider, 3 seconds to 5 minutes: the range the store clamps to.</summary>
    private UIElement BuildSeconds() => SettingsLayoutKit.SliderSetting("Countdown length", 3, 300, 10, "3 sec", "5 min",
        () => _store.CountdownSeconds, v => _store.CountdownSeconds = v, CountdownFormat.ShortLabel);
}
