/*
 * Edits the sleep schedule on a working copy kept in _draft and writes it to the SettingsStore
 * only when Save schedule is pressed, while the Reminder alarms switch writes to the store at
 * once. The constructor builds every control, then pushes the draft into them with _loading set so
 * their change handlers stay quiet. After that, each user edit updates _draft and calls Touched,
 * which sets _dirty and runs RefreshDerived to redraw the labels, the repeat section, the summary
 * and the Save button state. The Custom repeat mode has its own section, rebuilt by RebuildCustom,
 * with seven day circles and an editor for the selected day's time slots. While loaded, the editor
 * listens to the store, and SyncFromStore reloads the draft from it only when there are no unsaved
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Valdemex.Models;
using Valdemex.Services;

namespace Valdemex.Controls;

/// <summary>
/// Sleep mode with an automatic schedule.
///
/// The schedule is a draft until Save schedule is pressed: the hour pickers, repeat
/// rows and day circles only change what is shown, and nothing else in the app reacts
/// until the draft is saved.
/// </summary>
public sealed class SleepModeEditor : UserControl
{
    /// <summary>
    /// Shared settings object: the saved schedule is read from it at start and on every sync, and
    /// written back to it only in Save.
    /// </summary>
    private readonly SettingsStore _store;
    private readonly bool _compact;
    /// <summary>
    /// Working copy that every picker, circle and repeat option edits; it is replaced wholesale by
    /// SyncFromStore when the draft isn't dirty.
    /// </summary>
    private SleepSchedule _draft;
    /// <summary>
    /// Day index from 0 to 6 whose slot editor is shown in Custom mode, or -1 when no day is chosen
    /// and no editor is shown.
    /// </summary>
    private int _selectedDay = -1;
    /// <summary>
    /// Whether the repeat options list is expanded; it is display state only and never marks the
    /// draft dirty.
    /// </summary>
    private bool _repeatOpen;
    /// <summary>
    /// Starts true so that setting control values in the constructor doesn't count as a user edit;
    /// every handler that records an edit checks it first.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by Touched, cleared by Save; while true, SyncFromStore keeps the draft instead of
    /// reloading it from the store.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Guards the store subscription, since Loaded and Unloaded can fire more than once for the
    /// same control.
    /// </summary>
    private bool _subscribed;

    private readonly StackPanel _fields = new();
    private readonly CheckBox _scheduleSwitch;
    private readonly TextBlock _offText;
    private readonly TextBlock _dateLabel;
    private readonly DatePicker _datePicker = new();
    private readonly TimeOfDayPicker _startPicker;
    private readonly TimeOfDayPicker _endPicker;
    private readonly TextBlock _hint;
    private readonly Border _repeatHost = new();
    private readonly StackPanel _customHost = new();
    private readonly Border _summaryBox = new();
    private readonly TextBlock _summaryText;
    private readonly TextBlock _summaryIcon = new();
    private readonly TextBlock _finishedText;
    private readonly CheckBox _alarmSwitch;
    private readonly TextBlock _alarmSub;
    private readonly IndigoButton _save = new();
    /// <summary>
    /// Non-null only while the "Saved" caption is showing; RefreshDerived checks it before putting
    /// the normal caption back.
    /// </summary>
    private DispatcherTimer? _savedTimer;
    /// <summary>
    /// One entry per slot of the selected day, added in slot order, so entry i belongs to slot i
    /// when RefreshOverlap marks conflicts.
    /// </summary>
    private readonly List<(Border Row, TextBlock Warning)> _slotRows = new();

    public SleepModeEditor(SettingsStore store, bool showSleepCard, bool compact)
    {
        _store = store;
        _compact = compact;
        // The editor works on the result of Clone rather than on the store's own schedule object,
        // so edits stay in the draft until saved.
        _draft = _store.SleepSchedule.Clone();
        _draft.Normalize();
        // Opens Custom mode on the first day that already has times; with none, no day editor is
        // shown until a circle is clicked.
        _selectedDay = FirstDayWithTimes();

        var page = new StackPanel();

        // ---- Top-level sleep mode card (optional) -----------------------------
        if (showSleepCard)
        {
            // This card is built from the store directly and has no connection to the draft or to
            // the Save button.
            page.Children.Add(new SleepModeCard(store, compact));
        }

        // ---- Sleep schedule card ---------------------------------------------
        var card = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(SleepUi.Text("Schedule", 14, SleepUi.TextBrush, true));
        var subtitle = SleepUi.Text("Turn on and off automatically", 12, SleepUi.Muted);
        subtitle.Margin = new Thickness(0, 2, 0, 0);
        titles.Children.Add(subtitle);
        header.Children.Add(titles);

        // Flipping the switch changes only the draft: ApplyEnabled swaps the field block and the
        // off text, and Touched marks the draft dirty.
        _scheduleSwitch = SleepUi.Switch("Automatic schedule", _draft.Enabled, on =>
        {
            _draft.Enabled = on;
            ApplyEnabled();
            Touched();
        });
        Grid.SetColumn(_scheduleSwitch, 1);
        header.Children.Add(_scheduleSwitch);
        card.Children.Add(header);

        _offText = SleepUi.Text("Sleep mode only turns on when you switch it on above.", 12.5, SleepUi.Muted);
        _offText.Margin = new Thickness(0, 12, 0, 0);
        card.Children.Add(_offText);

        // The fields below stay hidden while the switch is off.
        _dateLabel = SleepUi.Text("", 12, SleepUi.Muted, true);
        _fields.Children.Add(_dateLabel);

        _datePicker.HorizontalAlignment = HorizontalAlignment.Left;
        _datePicker.Width = compact ? 200 : 230;
        _datePicker.Margin = new Thickness(0, 4, 0, 0);
        System.Windows.Automation.AutomationProperties.SetName(_datePicker, "Start date");
        _datePicker.SelectedDateChanged += (_, _) =>
        {
            // A cleared date (null SelectedDate) is ignored, so the draft keeps its last date; the
            // _loading check stops PushDraftToControls from counting as an edit.
            if (!_loading && _datePicker.SelectedDate is { } d)
            {
                _draft.Date = SleepEngine.FormatDate(d);
                Touched();
            }
        };
        _fields.Children.Add(_datePicker);

        _startPicker = SleepUi.TimePicker(_draft.Start, "Turns on");
        _endPicker = SleepUi.TimePicker(_draft.End, "Turns off");
        // Both time handlers return early while loading, so seeding the pickers from the draft
        // doesn't mark it dirty.
        _startPicker.ValueChanged += (_, _) =>
        {
            if (_loading) { return; }
            _draft.Start = SleepUi.PickerHhmm(_startPicker);
            Touched();
        };
        _endPicker.ValueChanged += (_, _) =>
        {
            if (_loading) { return; }
            _draft.End = SleepUi.PickerHhmm(_endPicker);
            Touched();
        };

        var times = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        times.Children.Add(LabelledPicker("Turns on", _startPicker, new Thickness(0, 0, 18, 6)));
        times.Children.Add(LabelledPicker("Turns off", _endPicker, new Thickness(0, 0, 0, 6)));
        _fields.Children.Add(times);

        _hint = SleepUi.Text("", 11.5, SleepUi.Muted);
        _hint.Margin = new Thickness(0, 2, 0, 0);
        _fields.Children.Add(_hint);

        var repeatCaption = SleepUi.Text("Repeat", 12, SleepUi.Muted, true);
        repeatCaption.Margin = new Thickness(0, 14, 0, 4);
        _fields.Children.Add(repeatCaption);
        _fields.Children.Add(_repeatHost);

        _customHost.Margin = new Thickness(0, 12, 0, 0);
        _fields.Children.Add(_customHost);

        // Summary: quiet when fine, an amber warning otherwise.
        _summaryText = SleepUi.Text("", 12.5, SleepUi.Mint);
        _summaryBox.CornerRadius = new CornerRadius(14);
        _summaryBox.Margin = new Thickness(0, 14, 0, 0);
        var summaryGrid = new Grid();
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _summaryIcon.Text = "\uE7BA";
        _summaryIcon.FontFamily = SleepUi.GlyphFont;
        _summaryIcon.FontSize = 12;
        _summaryIcon.Foreground = SleepUi.Orange;
        _summaryIcon.VerticalAlignment = VerticalAlignment.Top;
        _summaryIcon.Margin = new Thickness(0, 2, 8, 0);
        _summaryIcon.Visibility = Visibility.Collapsed;
        summaryGrid.Children.Add(_summaryIcon);
        Grid.SetColumn(_summaryText, 1);
        summaryGrid.Children.Add(_summaryText);
        _summaryBox.Child = summaryGrid;
        _fields.Children.Add(_summaryBox);

        _finishedText = SleepUi.Text("This one-time schedule has already run. Pick a new date to use it again.", 11.5, SleepUi.Muted);
        _finishedText.Margin = new Thickness(2, 6, 0, 0);
        _fields.Children.Add(_finishedText);

        _fields.Margin = new Thickness(0, 14, 0, 0);
        card.Children.Add(_fields);

        var scheduleBorder = SleepUi.Card(
            card,
            compact ? new Thickness(14, 12, 14, 14) : new Thickness(18, 16, 18, 18));
        SleepUi.MarginTop(scheduleBorder, showSleepCard ? 12 : 0);
        page.Children.Add(scheduleBorder);

        // ---- Allow Reminder alarms card --------------------------------------
        var alarm = new Grid();
        alarm.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        alarm.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        alarm.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        alarm.Children.Add(SleepUi.GlyphBadge(SleepUi.GlyphBell, compact ? 36 : 40));

        var alarmTitles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        alarmTitles.Children.Add(SleepUi.Text("Allow Reminder alarms", 14, SleepUi.TextBrush, true));
        // The subtitle follows the stored value, not the draft, because this setting is not part
        // of the schedule.
        _alarmSub = SleepUi.Text(SleepEngine.AlarmsSubtitle(_store.SleepAllowReminderAlarms), 12, SleepUi.Muted);
        _alarmSub.Margin = new Thickness(0, 2, 0, 0);
        alarmTitles.Children.Add(_alarmSub);
        Grid.SetColumn(alarmTitles, 1);
        alarm.Children.Add(alarmTitles);

        // Unlike the schedule fields, this switch writes to the store immediately and needs no
        // Save.
        _alarmSwitch = SleepUi.Switch("Allow Reminder alarms", _store.SleepAllowReminderAlarms, on =>
        {
            _store.SleepAllowReminderAlarms = on;
            _alarmSub.Text = SleepEngine.AlarmsSubtitle(on);
        });
        Grid.SetColumn(_alarmSwitch, 2);
        alarm.Children.Add(_alarmSwitch);

        var alarmBorder = SleepUi.Card(
            alarm,
            compact ? new Thickness(12, 10, 14, 10) : new Thickness(16, 14, 18, 14));
        SleepUi.MarginTop(alarmBorder, 12);
        page.Children.Add(alarmBorder);

        // ---- Save schedule ---------------------------------------------------
        _save.Content = "Save schedule";
        _save.Kind = IndigoButtonKind.Primary;
        _save.Compact = compact;
        _save.HorizontalAlignment = HorizontalAlignment.Right;
        _save.MinWidth = 170;
        _save.Margin = new Thickness(0, 16, 0, 4);
        System.Windows.Automation.AutomationProperties.SetName(_save, "Save schedule");
        _save.Click += (_, _) => Save();
        page.Children.Add(_save);

        Content = page;

        // Order matters here: the controls and the Custom section are filled while _loading is
        // still true, so none of their handlers mark the draft dirty. Only then is _loading
        // cleared and RefreshDerived run to fill the labels, summary and Save state.
        PushDraftToControls();
        RebuildCustom();
        _loading = false;
        RefreshDerived();

        // The store may have changed while the control was unloaded, so each load subscribes once
        // and then resyncs straight away.
        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                _store.PropertyChanged += OnStoreChanged;
                _subscribed = true;
            }
            SyncFromStore();
        };
        // Unsubscribing here means an editor that has left the visual tree stops reacting to store
        // changes; the next Loaded subscribes again.
        Unloaded += (_, _) =>
        {
            if (_subscribed)
            {
                _store.PropertyChanged -= OnStoreChanged;
                _subscribed = false;
            }
        };
    }

    /// <summary>
    /// Stacks a caption above a picker; the margin is the caller's, so the two time columns can
    /// space themselves in the WrapPanel.
    /// </summary>
    private static StackPanel LabelledPicker(string label, UIElement picker, Thickness margin)
    {
        var column = new StackPanel { Margin = margin };
        var caption = SleepUi.Text(label, 12, SleepUi.Muted, true);
        caption.Margin = new Thickness(0, 0, 0, 4);
        column.Children.Add(caption);
        column.Children.Add(picker);
        return column;
    }

    /// <summary>The first weekday that already has times, or -1 when none do.</summary>
    private int FirstDayWithTimes()
    {
        // Asks SleepEditorLogic about each of the seven day indexes in order, so the lowest index
        // with any times wins.
        for (var day = 0; day < 7; day++)
        {
            if (SleepEditorLogic.DayHasTimes(_draft, day))
            {
                return day;
            }
        }
        return -1;
    }

    // =======================================================================
    // Rendering
    // =======================================================================

    private void ApplyEnabled()
    {
        // Exactly one of the two is visible: the fields when the schedule is enabled, the
        // explanatory text when it is not.
        _fields.Visibility = _draft.Enabled ? Visibility.Visible : Visibility.Collapsed;
        _offText.Visibility = _draft.Enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PushDraftToControls()
    {
        // The previous flag is restored rather than forced to false, so calls from SyncFromStore,
        // which has already set _loading, don't end its quiet period early.
        var wasLoading = _loading;
        _loading = true;
        try
        {
            _scheduleSwitch.IsChecked = _draft.Enabled;
            // A date that doesn't parse falls back to today, so the picker always shows a date.
            _datePicker.SelectedDate = SleepEngine.TryParseDate(_draft.Date, out var date) ? date : DateTime.Today;
            // The pickers hold a full DateTime, so minutes past midnight are added to today; for
            // example, 1350 minutes gives today at 22:30.
            _startPicker.Value = DateTime.Today.AddMinutes(SleepEngine.ParseMinutes(_draft.Start));
            _endPicker.Value = DateTime.Today.AddMinutes(SleepEngine.ParseMinutes(_draft.End));
            ApplyEnabled();
        }
        finally
        {
            _loading = wasLoading;
        }
    }

    private void Touched()
    {
        // Programmatic changes during loading are not edits, so they neither set _dirty nor
        // trigger a redraw.
        if (_loading) { return; }
        _dirty = true;
        RefreshDerived();
    }

    /// <summary>
    /// Recomputes everything that depends on the draft. It is called after every edit and after
    /// every sync, so each piece must be rebuilt from _draft alone, not from earlier display state.
    /// </summary>
    private void RefreshDerived()
    {
        _dateLabel.Text = SleepEngine.DateLabel(_draft.Repeat);
        // In Custom mode the main start and end pickers only seed new days, so the hint explains
        // that instead of describing the start-to-end span.
        _hint.Text = _draft.Repeat == SleepRepeat.Custom
            ? "Used as the first time when you add a new day below."
            : SleepEngine.EndHint(_draft.Start, _draft.End);

        // The repeat row's preview text depends on the date and start time, so it is rebuilt on
        // every edit, not just when the repeat mode changes.
        RebuildRepeat();

        var summary = SleepEngine.Summary(_draft);
        _summaryText.Text = summary.Text;
        // Warnings get the orange text, icon, soft background and padding; otherwise the box is
        // transparent with no padding, so it reads as plain text.
        _summaryText.Foreground = summary.IsWarning ? SleepUi.Orange : SleepUi.Muted;
        _summaryIcon.Visibility = summary.IsWarning ? Visibility.Visible : Visibility.Collapsed;
        _summaryBox.Background = summary.IsWarning ? SleepUi.OrangeSoft : Brushes.Transparent;
        _summaryBox.Padding = summary.IsWarning ? new Thickness(10) : new Thickness(0);

        // The already-run note shows only for an enabled schedule that SleepEngine reports as
        // finished at the current time.
        _finishedText.Visibility = _draft.Enabled && SleepEngine.IsOnceFinished(_draft, DateTime.Now)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Save stays disabled until the draft validates, and Save itself checks again.
        _save.IsEnabled = SleepEngine.Validate(_draft) == SleepValidation.Ok;
        // Save's caption goes back to "Save schedule" unless the "Saved" confirmation is still showing.
        if (_savedTimer is null)
        {
            _save.Content = "Save schedule";
        }
    }

    // ---- Repeat row + expanded options --------------------------------------

    private void RebuildRepeat()
    {
        // The whole repeat section is rebuilt from scratch each time, so every handler below
        // captures fresh state and no old row needs updating.
        var column = new StackPanel();

        var name = SleepEngine.RepeatName(_draft.Repeat);
        var when = SleepEngine.RepeatPreview(_draft.Repeat, _draft.Date, _draft.Start);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel();
        labels.Children.Add(SleepUi.Text(name, 14, SleepUi.TextBrush, true));
        var whenText = SleepUi.Text(when, 12, SleepUi.Muted);
        whenText.Margin = new Thickness(0, 1, 0, 0);
        labels.Children.Add(whenText);
        row.Children.Add(labels);
        var chevron = SleepUi.Icon(SleepUi.ChevronData, 12, SleepUi.Muted, 1.8);
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        // The chevron turns 180 degrees while the list is open; the accent border and the
        // automation item status follow the same flag.
        chevron.RenderTransform = new RotateTransform(_repeatOpen ? 180 : 0);
        chevron.Margin = new Thickness(10, 0, 2, 0);
        Grid.SetColumn(chevron, 1);
        row.Children.Add(chevron);

        var rowButton = SleepUi.FlatButton(
            row,
            "Repeat, " + name + ", " + when,
            fill: SleepUi.InputFill,
            corner: 14,
            padding: new Thickness(14, 9, 14, 9),
            borderBrush: _repeatOpen ? SleepUi.Accent : SleepUi.InputBorder,
            borderThickness: _repeatOpen ? 2 : 1);
        rowButton.ToolTip = "Choose how often Sleep mode repeats";
        System.Windows.Automation.AutomationProperties.SetItemStatus(rowButton, _repeatOpen ? "expanded" : "collapsed");
        // Opening or closing the list rebuilds only this section and doesn't call Touched, because
        // it doesn't change the draft.
        rowButton.Click += (_, _) => { _repeatOpen = !_repeatOpen; RebuildRepeat(); };
        column.Children.Add(rowButton);

        // Expanded: one row per option, chosen one carries a check.
        if (_repeatOpen)
        {
            var options = new StackPanel();
            // Each option previews its own timing from the draft's date and start, so a row shows
            // what choosing it would mean.
            var all = new[] { SleepRepeat.Once, SleepRepeat.Daily, SleepRepeat.Weekly, SleepRepeat.Custom };
            foreach (var option in all)
            {
                var chosen = option == _draft.Repeat;
                var optionName = SleepEngine.RepeatName(option);
                var optionWhen = SleepEngine.RepeatPreview(option, _draft.Date, _draft.Start);

                var optionRow = new Grid();
                optionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                optionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var labelColumn = new StackPanel();
                labelColumn.Children.Add(SleepUi.Text(optionName, 13, SleepUi.TextBrush, chosen));
                var optionWhenText = SleepUi.Text(optionWhen, 12, SleepUi.Muted);
                optionWhenText.Margin = new Thickness(0, 1, 0, 0);
                labelColumn.Children.Add(optionWhenText);
                optionRow.Children.Add(labelColumn);
                if (chosen)
                {
                    var check = SleepUi.Icon(SleepUi.CheckData, 14, SleepUi.Accent, 2);
                    check.Margin = new Thickness(10, 0, 4, 0);
                    Grid.SetColumn(check, 1);
                    optionRow.Children.Add(check);
                }

                var optionLabel = optionName + ", " + optionWhen + (chosen ? ", selected" : "");
                var optionButton = SleepUi.FlatButton(
                    optionRow,
                    optionLabel,
                    fill: chosen ? SleepUi.NeutralSoft : null,
                    corner: 14,
                    padding: new Thickness(10, 7, 10, 7),
                    hover: true);
                // Choosing an option applies it through SetRepeat, closes the list and rebuilds
                // the Custom section, whose visibility depends on the mode. Touched then redraws
                // this row with the new name.
                optionButton.Click += (_, _) =>
                {
                    SleepEditorLogic.SetRepeat(_draft, option);
                    _repeatOpen = false;
                    // Switching into Custom with no day chosen picks the first day with times, so
                    // the day editor appears when one exists.
                    if (option == SleepRepeat.Custom && _selectedDay < 0)
                    {
                        _selectedDay = FirstDayWithTimes();
                    }
                    RebuildCustom();
                    Touched();
                };
                options.Children.Add(optionButton);
            }

            var optionsBorder = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = SleepUi.InputFill,
                Padding = new Thickness(6),
                Margin = new Thickness(0, 6, 0, 0),
                Child = options,
            };
            column.Children.Add(optionsBorder);
        }

        _repeatHost.Child = column;
    }

    // ---- Custom: day circles + selected day editor ---------------------------

    private void RebuildCustom()
    {
        // _slotRows is cleared together with the children because BuildDayEditor adds fresh
        // entries; stale rows would shift the indexes RefreshOverlap uses.
        _customHost.Children.Clear();
        _slotRows.Clear();
        _customHost.Visibility = _draft.Repeat == SleepRepeat.Custom ? Visibility.Visible : Visibility.Collapsed;
        // Outside Custom mode the section is left empty and collapsed.
        if (_draft.Repeat != SleepRepeat.Custom) { return; }

        var days = DayCircle.NewRow();
        for (var day = 0; day < 7; day++)
        {
            days.Children.Add(BuildDayCircle(day));
        }
        _customHost.Children.Add(days);

        var summary = SleepUi.Text("Tap a day to set its times. A dot means the day has times set.", 11.5, SleepUi.Muted);
        summary.Margin = new Thickness(0, 8, 0, 0);
        _customHost.Children.Add(summary);

        // Without a selected day only the circles and the help text are shown.
        if (_selectedDay >= 0)
        {
            _customHost.Children.Add(BuildDayEditor(_selectedDay));
        }
    }

    private UIElement BuildDayCircle(int day)
    {
        var slotCount = SleepEditorLogic.Slots(_draft, day).Count;
        var selected = day == _selectedDay;
        var hasTimes = slotCount > 0;
        var name = SleepEngine.DayName(day);
        // Builds the spoken count: 0 slots gives "no times", 1 gives "1 time", and 3 gives "3
        // times".
        var timeCount = hasTimes ? (slotCount == 1 ? "1 time" : slotCount + " times") : "no times";

        var circle = new DayCircle(SleepEngine.DayLetter(day), name, selected, hasTimes);
        System.Windows.Automation.AutomationProperties.SetName(circle, name + ", " + timeCount + (selected ? ", selected" : ""));
        // Clicking selects the day, and SeedEmptyDay may give an empty day its first times.
        // Touched runs on every click, so even selecting a day that already has times marks the
        // draft dirty and stops store syncs until a save.
        circle.Click += (_, _) =>
        {
            _selectedDay = day;
            if (SleepEditorLogic.SeedEmptyDay(_draft, day))
            {
                _dirty = true;
            }
            RebuildCustom();
            Touched();
        };
        return circle;
    }

    private UIElement BuildDayEditor(int day)
    {
        // The editor is built from this list, and its row handlers write into these slot objects
        // directly.
        var slots = SleepEditorLogic.Slots(_draft, day);
        var name = SleepEngine.DayName(day);

        var column = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(SleepUi.Text(name, 14, SleepUi.TextBrush, true));
        // Copying is offered only when the day has something to copy.
        if (slots.Count > 0)
        {
            var copyContent = SleepUi.Text("Copy to all days", 12.5, SleepUi.Accent, true);
            var copy = SleepUi.FlatButton(
                copyContent,
                "Copy " + name + " times to all days",
                corner: 8,
                padding: new Thickness(8, 4, 8, 4),
                hover: true);
            // Copying replaces the other days' times rather than adding to them, as the tooltip
            // tells the user.
            copy.ToolTip = "Replace every day's times with a copy of " + name + "'s times";
            copy.Click += (_, _) =>
            {
                SleepEditorLogic.CopyToAllDays(_draft, day);
                RebuildCustom();
                Touched();
            };
            Grid.SetColumn(copy, 1);
            header.Children.Add(copy);
        }
        column.Children.Add(header);

        if (slots.Count == 0)
        {
            var empty = SleepUi.Text("No times yet. Sleep mode won't turn on this day.", 12.5, SleepUi.Muted);
            empty.Margin = new Thickness(0, 8, 0, 0);
            column.Children.Add(empty);
        }

        for (var i = 0; i < slots.Count; i++)
        {
            // C# for-loop closures share one loop variable, so the index is copied here to give
            // each remove button the slot it was built for.
            var index = i;
            var slot = slots[i];

            var start = SleepUi.TimePicker(slot.Start, "Time " + (i + 1) + " on " + name + ", turns on");
            var end = SleepUi.TimePicker(slot.End, "Time " + (i + 1) + " on " + name + ", turns off");
            // Time edits don't rebuild the section, which would replace the picker being used;
            // instead Touched redraws the summary and RefreshOverlap updates the borders in place.
            start.ValueChanged += (_, _) =>
            {
                slot.Start = SleepUi.PickerHhmm(start);
                Touched();
                RefreshOverlap();
            };
            end.ValueChanged += (_, _) =>
            {
                slot.End = SleepUi.PickerHhmm(end);
                Touched();
                RefreshOverlap();
            };

            var pickers = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            pickers.Children.Add(start);
            var arrow = SleepUi.Icon(SleepUi.ArrowData, 14, SleepUi.Muted, 1.6);
            arrow.Margin = new Thickness(8, 0, 8, 0);
            pickers.Children.Add(arrow);
            pickers.Children.Add(end);

            var remove = SleepUi.FlatButton(
                SleepUi.Icon(SleepUi.CrossData, 11, SleepUi.Muted, 1.8),
                "Remove time " + (i + 1) + " on " + name,
                corner: 16,
                hover: true);
            remove.Width = 32;
            remove.Height = 32;
            remove.VerticalAlignment = VerticalAlignment.Center;
            remove.ToolTip = "Remove time " + (i + 1) + " on " + name;
            // Removing a slot changes every later index, so the whole Custom section is rebuilt to
            // renumber the labels and _slotRows.
            remove.Click += (_, _) =>
            {
                SleepEditorLogic.RemoveSlot(_draft, day, index);
                RebuildCustom();
                Touched();
            };

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.Children.Add(pickers);
            Grid.SetColumn(remove, 1);
            rowGrid.Children.Add(remove);

            var row = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = SleepUi.InputFill,
                BorderThickness = new Thickness(1),
                BorderBrush = SleepUi.InputBorder,
                Padding = new Thickness(6, 4, 4, 4),
                Margin = new Thickness(0, 8, 0, 0),
                Child = rowGrid,
            };

            var warning = SleepUi.Text("Overlaps another time on this day", 11.5, SleepUi.Red);
            warning.Margin = new Thickness(8, 3, 0, 0);
            warning.Visibility = Visibility.Collapsed;

            var slotColumn = new StackPanel();
            slotColumn.Children.Add(row);
            slotColumn.Children.Add(warning);
            column.Children.Add(slotColumn);
            // Rows are registered in the same order as the slots, and RefreshOverlap relies on
            // this pairing.
            _slotRows.Add((row, warning));
        }

        var addContent = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = SleepUi.Accent,
            Child = SleepUi.Icon(SleepUi.PlusData, 11, SleepUi.OnAccent, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        addContent.Children.Add(badge);
        // The add button reads "Add a time" on an empty day and "Add another time" otherwise; its
        // accessible name appends the day name.
        var addLabel = slots.Count == 0 ? "Add a time" : "Add another time";
        var labelText = SleepUi.Text(addLabel, 13, SleepUi.Accent, true);
        labelText.Margin = new Thickness(8, 0, 0, 0);
        addContent.Children.Add(labelText);

        var add = SleepUi.FlatButton(
            addContent,
            addLabel + " on " + name,
            corner: 10,
            padding: new Thickness(4, 6, 8, 6),
            hover: true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.HorizontalContentAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 8, 0, 0);
        add.Click += (_, _) =>
        {
            SleepEditorLogic.AddSlot(_draft, day);
            RebuildCustom();
            Touched();
        };
        column.Children.Add(add);

        var editor = new Border { Margin = new Thickness(0, 12, 0, 0), Child = column };
        // Marks conflicts as soon as the rows exist; they are already in _slotRows, even before
        // this editor is added to the section.
        RefreshOverlap();
        return editor;
    }

    private void RefreshOverlap()
    {
        // Nothing to mark without a selected day or outside Custom mode, where _slotRows is empty.
        if (_selectedDay < 0 || _draft.Repeat != SleepRepeat.Custom) { return; }
        var conflicts = SleepEngine.OverlappingSlotIndexes(SleepEditorLogic.Slots(_draft, _selectedDay));
        for (var i = 0; i < _slotRows.Count; i++)
        {
            // Index i in the conflict set flags row i; for example, conflicts {0, 2} give rows 0
            // and 2 a red 1.5 border and show their warnings, while row 1 stays plain.
            var flagged = conflicts.Contains(i);
            _slotRows[i].Row.BorderBrush = flagged ? SleepUi.Red : SleepUi.InputBorder;
            _slotRows[i].Row.BorderThickness = new Thickness(flagged ? 1.5 : 1);
            _slotRows[i].Warning.Visibility = flagged ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // =======================================================================
    // Save
    // =======================================================================

    private void Save()
    {
        // Invalid drafts are refused here as well, whatever state the button is in.
        if (SleepEngine.Validate(_draft) != SleepValidation.Ok) { return; }

        var saved = _draft.Clone();
        // The copy written to the store is normalized separately, so the draft the user keeps
        // editing is not the same object the store now holds.
        saved.Normalize();
        // The stored suppression value is kept over the one the draft was loaded with, so saving
        // the schedule doesn't change it.
        saved.SuppressedUntil = _store.SleepSchedule.SuppressedUntil;
        _store.SleepSchedule = saved;

        // Cleared after the store write; from now on SyncFromStore may reload the draft again.
        _dirty = false;
        _save.Content = "Saved";
        // A second save within the window stops the old timer, so the "Saved" caption lasts 1.5
        // seconds from the latest save.
        _savedTimer?.Stop();
        _savedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _savedTimer.Tick += (_, _) =>
        {
            // Nulling the timer lets RefreshDerived put the normal caption back during later
            // edits.
            _savedTimer?.Stop();
            _savedTimer = null;
            _save.Content = "Save schedule";
        };
        _savedTimer.Start();

        // Raised last, once the store holds the new schedule and the caption has changed.
        Saved?.Invoke();
    }

    /// <summary>Raised after Save schedule stores the schedule.</summary>
    public event Action? Saved;

    // =======================================================================
    // Syncing with the store
    // =======================================================================

    private void OnStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the three listed properties trigger a sync; a null or empty name means all
        // properties changed, so it syncs too.
        var name = e.PropertyName;
        if (name != nameof(SettingsStore.SleepSchedule)
            && name != nameof(SettingsStore.SleepAllowReminderAlarms)
            && name != nameof(SettingsStore.IsPaused)
            && !string.IsNullOrEmpty(name))
        {
            return;
        }

        // Store notifications may arrive off the UI thread, so the sync is posted to the control's
        // dispatcher when needed.
        if (Dispatcher.CheckAccess())
        {
            SyncFromStore();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(SyncFromStore));
        }
    }

    private void SyncFromStore()
    {
        // The alarm switch is synced even when there are unsaved edits, because it is not part of
        // the draft; it is set only when its value differs.
        var allowAlarms = _store.SleepAllowReminderAlarms;
        if (_alarmSwitch.IsChecked != allowAlarms)
        {
            _alarmSwitch.IsChecked = allowAlarms;
        }
        _alarmSub.Text = SleepEngine.AlarmsSubtitle(allowAlarms);

        // Never throw away unsaved edits because the store changed underneath.
        if (_dirty) { return; }

        var fromStore = _store.SleepSchedule.Clone();
        fromStore.Normalize();
        // _loading stays set while the controls are refilled, so none of their handlers mark the
        // freshly loaded draft dirty.
        _loading = true;
        try
        {
            _draft = fromStore;
            // A valid selected day survives the reload; only -1 or an out-of-range index is
            // replaced by the first day with times.
            if (_selectedDay < 0 || _selectedDay > 6)
            {
                _selectedDay = FirstDayWithTimes();
            }
            PushDraftToControls();
            RebuildCustom();
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is cleared, so the labels, summary and Save state match the reloaded
        // draft.
        RefreshDerived();
    }
}
