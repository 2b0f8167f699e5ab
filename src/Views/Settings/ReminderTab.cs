/*
 * Builds the reminders settings page from four stacked sections, and every control reads and
 * writes the shared SettingsStore directly. RebuildList redraws the reminder list from scratch:
 * one row per reminder, an inline editor in place of the row whose id matches _editingId, then an
 * add editor or an add button depending on _isAdding. Row buttons and editor Closed events set
 * those two flags and rebuild. While the tab is loaded it listens to the store and rebuilds when
 * reminders change, but only while no editor is open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Controls;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace Valdemex.Views.Settings;

/// <summary>
/// “Reminders” settings tab — the list of repeating reminders, the alert on/off
/// switches, the snooze time, and which screens the reminders appear on.
/// </summary>
public sealed class ReminderTab : UserControl
{
    private readonly SettingsStore _store;
    private readonly StackPanel _listPanel = new();
    /// <summary>
    /// Id of the reminder shown as an inline editor, or null. While this is set or _isAdding is
    /// true, store-driven rebuilds are held back.
    /// </summary>
    private Guid? _editingId;
    private bool _isAdding;
    /// <summary>
    /// Tracks whether OnStoreChanged is attached, so a repeated Loaded event does not attach it
    /// twice and Unloaded detaches only what was attached.
    /// </summary>
    private bool _subscribed;

    public ReminderTab(SettingsStore store)
    {
        _store = store;
        StackPanel remindersSection = ValdemexSection.Create("Your reminders", null, new UIElement[] { _listPanel });

        SettingsToggleRow soundToggle = new SettingsToggleRow(
            "Sound",
            _store.ReminderSoundEnabled,
            "Plays the sound chosen below when a reminder appears.");
        soundToggle.Toggled += (bool v) => _store.ReminderSoundEnabled = v;

        SettingsToggleRow skipToggle = new SettingsToggleRow(
            "Skip reminder if I'm in a meeting",
            _store.ReminderSkipIfInMeeting,
            "When on, a reminder that comes due while any browser tab is on a Meet, Zoom, Teams, Webex, BlueJeans, or Whereby call is skipped for good — it is not shown later. Repeating reminders still fire at their next time. Off by default.");
        skipToggle.Toggled += (bool v) => _store.ReminderSkipIfInMeeting = v;

        SettingsToggleRow compactToggle = new SettingsToggleRow(
            "Show a small notice in the corner when I'm in a meeting",
            _store.ReminderCompactInMeeting,
            "Instead of covering the whole screen, the reminder appears as a small card in the bottom-right corner with its message, Snooze and Got it — so it can't be missed during a call. Not used if “Skip reminder if I'm in a meeting” is on. Outside meetings the reminder always fills the screen.");
        compactToggle.Toggled += (bool v) => _store.ReminderCompactInMeeting = v;

        // The picker reads EffectiveReminderSound but writes ReminderAlertSound, so the getter and
        // setter use different store properties.
        SoundChooser soundPicker = new SoundChooser(() => _store.EffectiveReminderSound,
            (string v) => _store.ReminderAlertSound = v);
        StackPanel alertsSection = ValdemexSection.Create("Alerts", null, new UIElement[]
        {
            soundToggle, SettingsLayoutKit.Row("Reminder sound", soundPicker), skipToggle, compactToggle
        });

        StackPanel snoozeSection = ValdemexSection.Create("Snooze",
            "Tapping Snooze on a reminder brings it back after this long.", new UIElement[] { BuildSnooze() });

        ScreenPickerSection reminderScreenPicker =
            new ScreenPickerSection(_store, ScreenPickerTarget.Reminder);
        StackPanel showOnSection = SettingsLayoutKit.InfoSection(
            "Show on screen",
            "Tick the screens to use. Screen 1 is the one with the taskbar.",
            reminderScreenPicker);
        // The section's visibility follows the picker's own visibility, so the heading and card
        // hide whenever the picker hides itself.
        showOnSection.SetBinding(VisibilityProperty,
            new System.Windows.Data.Binding(nameof(ScreenPickerSection.Visibility)) { Source = reminderScreenPicker });

        StackPanel page = SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap,
            remindersSection, alertsSection, snoozeSection, showOnSection);

        Content = SettingsLayoutKit.ScrollPage(page, double.PositiveInfinity);
        // The first build runs here so the list has content before Loaded fires.
        RebuildList();

        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                _store.PropertyChanged += OnStoreChanged;
                _subscribed = true;
            }
            // Rebuilding with an editor open would replace it with a fresh editor and lose the
            // input in progress.
            if (!_editingId.HasValue && !_isAdding) RebuildList();
        };
        // Detaching stops the store's event from holding this tab and rebuilding it while it is
        // off screen.
        Unloaded += (_, _) =>
        {
            if (!_subscribed) return;
            _store.PropertyChanged -= OnStoreChanged;
            _subscribed = false;
        };
    }

    #region Snooze

    // The range 1–30 must stay in step with the "1 min" and "30 min" captions.
    private UIElement BuildSnooze() => SettingsLayoutKit.SliderSetting("Snooze time", 1, 30, 1, "1 min", "30 min",
        () => _store.ReminderSnoozeMinutes, v => _store.ReminderSnoozeMinutes = v, v => v + " min");

    #endregion

    #region List

    /// <summary>
    /// Clears the panel and fills it again from the store. An empty store gives a muted message
    /// instead of rows, and the add button or add editor always comes last.
    /// </summary>
    private void RebuildList()
    {
        _listPanel.Children.Clear();
        // Copies the store's reminders so the loop works on a fixed list.
        List<Reminder> reminders = _store.Reminders.ToList();

        if (reminders.Count == 0)
        {
            TextBlock empty = SettingsLayoutKit.LabelText("There are no reminders in the list.");
            empty.Foreground = IndigoTheme.MutedBrush;
            empty.Margin = new Thickness(0, 0, 0, 14);
            _listPanel.Children.Add(empty);
        }
        else
        {
            foreach (Reminder r in reminders)
            {
                // Only the reminder whose id matches is swapped for an editor, so at most one
                // inline editor exists.
                if (_editingId == r.Id)
                {
                    ReminderEditorControl editor = new ReminderEditorControl(_store, r) { Margin = new Thickness(0, 0, 0, 14) };
                    // Clearing the id before rebuilding turns the editor back into a plain row.
                    editor.Closed += () => { _editingId = null; RebuildList(); };
                    _listPanel.Children.Add(editor);
                }
                else
                {
                    _listPanel.Children.Add(ReminderRow(r));
                }
            }
        }

        if (_isAdding)
        {
            // Null means the editor creates a new reminder instead of changing an existing one.
            ReminderEditorControl add = new ReminderEditorControl(_store, null);
            add.Closed += () => { _isAdding = false; RebuildList(); };
            _listPanel.Children.Add(add);
        }
        else
        {
            IndigoButton add = new IndigoButton
            {
                Content = "＋ Add new reminder",
                Kind = IndigoButtonKind.Primary,
                Compact = true,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Clearing _editingId here, and _isAdding in the edit handler, keeps the add editor
            // and an inline editor from being open at the same time.
            add.Click += (_, _) => { _editingId = null; _isAdding = true; RebuildList(); };
            _listPanel.Children.Add(add);
        }
    }

    private UIElement ReminderRow(Reminder r)
    {
        // Three columns: the star column gives the text all the width left over after the two
        // auto-sized icon buttons.
        Grid row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = SettingsLayoutKit.LabelText(r.Title);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // Caps the wrapped title's height, and CharacterEllipsis trims whatever does not fit.
        title.MaxHeight = 38;
        text.Children.Add(title);
        TextBlock schedule = SettingsLayoutKit.Caption(r.ScheduleSummary());
        schedule.Margin = new Thickness(0, 2, 0, 0);
        text.Children.Add(schedule);
        row.Children.Add(text);

        Button edit = IconButton("\uE70F", "Edit this reminder", IndigoTheme.LavenderBrush);
        edit.Click += (_, _) => { _isAdding = false; _editingId = r.Id; RebuildList(); };
        Grid.SetColumn(edit, 1);
        row.Children.Add(edit);

        Button delete = IconButton("\uE74D", "Delete this reminder", IndigoTheme.QuitBrush);
        delete.Click += (_, _) =>
        {
            // Only this row is removed, with no full rebuild, so any open editor keeps its state.
            _store.RemoveReminder(r.Id);
            _listPanel.Children.Remove(row);
            // A full rebuild is needed only when the last reminder goes, so the empty-list message
            // appears, and only when no editor is open.
            if (!_editingId.HasValue && !_isAdding && _store.Reminders.Count == 0) RebuildList();
        };
        Grid.SetColumn(delete, 2);
        row.Children.Add(delete);

        return row;
    }

    /// <summary>
    /// Makes a 28×28 glyph button. It uses the ValdemexIconButton style when that resource is found
    /// and otherwise falls back to an inline template.
    /// </summary>
    private Button IconButton(string glyph, string tooltip, Brush tint)
    {
        TextBlock icon = new TextBlock
        {
            Text = glyph,
            FontFamily = SleepUi.GlyphFont,
            FontSize = 14,
            Foreground = tint,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Button b = new Button
        {
            Content = icon,
            Width = 28, Height = 28,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = tooltip,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The content is a glyph with no readable text, so the tooltip also serves as the
        // accessible name.
        System.Windows.Automation.AutomationProperties.SetName(b, tooltip);

        Style? style = TryFindResource("ValdemexIconButton") as Style;
        if (style != null) b.Style = style;
        else
        {
            // The corner radius of 14 is half of the 28-pixel size, which makes the border round.
            // The trigger tints the background on hover.
            b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='Transparent' CornerRadius='14'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#14FFFFFF'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            b.BorderThickness = new Thickness(0);
            b.Background = Brushes.Transparent;
        }

        return b;
    }

    #endregion

    private void OnStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Lets through a Reminders change or a null or empty name, which by PropertyChanged
        // convention means all properties changed.
        if (e.PropertyName != nameof(SettingsStore.Reminders) && !string.IsNullOrEmpty(e.PropertyName)) return;
        // Queues the work on this control's dispatcher, so the panel is touched on the UI thread.
        // The editor flags are checked when the work runs, not when the event is raised.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_editingId.HasValue || _isAdding) return;
            RebuildList();
        }));
    }
}
