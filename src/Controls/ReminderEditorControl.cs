/*
 * Builds a reminder editor card in code: a title box, date and time pickers, a repeat selector
 * and, for the Custom rule, a panel with extra times, a weekly switch and day circles. The
 * constructor copies an existing reminder, or a fresh one due in 15 minutes, into private state,
 * builds the controls, then RefreshAll pushes that state into them. While the controls are being
 * set, the _loading flag keeps their change handlers from writing back. After that, the handlers
 * write user edits into _date, _rule, _repeatWeekly, _days and _extras. Save checks that state,
 * passes it to the SettingsStore and raises Closed only when the store accepts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>
/// The floating editor for a reminder, shown as a rounded card.
///
/// The date comes from a date picker and the time from a time-of-day picker; the day circles are
/// custom WPF buttons.
/// </summary>
public sealed class ReminderEditorControl : UserControl
{
    private readonly SettingsStore _store;
    private readonly Reminder? _reminder;
    /// <summary>
    /// Each extra keeps a full DateTime, but only its hour and minute matter, because Save moves
    /// every extra onto the chosen date with OnDay.
    /// </summary>
    private readonly List<ExtraTime> _extras = new();
    /// <summary>
    /// Weekday numbers as used by ReminderWeekdays.Choices and Reminder.WeekdayNumber; a set, so
    /// toggling a day twice cannot add it twice.
    /// </summary>
    private readonly HashSet<int> _days = new();

    private readonly TextBox _title = new();
    private readonly TextBlock _hint = new();
    private readonly DatePicker _datePicker = new();
    private readonly TimeOfDayPicker _timePicker;
    private readonly ComboBox _repeatBox = new();
    private readonly StackPanel _customPanel = new();
    private readonly StackPanel _extrasPanel = new();
    private readonly CheckBox _repeatSwitch = new();
    private readonly WrapPanel _dayRow = DayCircle.NewRow();
    /// <summary>
    /// Keyed by weekday number so RefreshAll and OnRepeatToggled can set each circle from _days.
    /// </summary>
    private readonly Dictionary<int, DayCircle> _dayCircles = new();
    private readonly TextBlock _error = new();
    private readonly IndigoButton _save = new();

    /// <summary>
    /// The chosen date and time with seconds cut to zero; both pickers are kept in step with it.
    /// </summary>
    private DateTime _date;
    private ReminderRepeat _rule;
    private bool _repeatWeekly;
    /// <summary>
    /// Starts true so events raised while BuildUi sets up controls are ignored; handlers return
    /// early whenever it is set, so code that fills controls does not write back into state.
    /// </summary>
    private bool _loading = true;

    /// <summary>Raised when the editor closes — after a save or a cancel.</summary>
    public event Action? Closed;

    /// <summary>One "also at" time of day.</summary>
    private sealed class ExtraTime
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Gives each slot its own identity, so the remove button deletes the right row even when
        /// two extras hold the same time.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
    }

    public ReminderEditorControl(SettingsStore store, Reminder? existing)
    {
        _store = store;
        _reminder = existing;

        // A new reminder starts with an empty title and a fire time 15 minutes from now.
        var seed = existing ?? new Reminder { Title = "", FireDate = DateTime.Now.AddMinutes(15) };
        // Drops seconds and fractions but keeps Kind, so 09:41:37.5 becomes 09:41:00.
        _date = new DateTime(seed.FireDate.Year, seed.FireDate.Month, seed.FireDate.Day,
                             seed.FireDate.Hour, seed.FireDate.Minute, 0, seed.FireDate.Kind);
        _rule = seed.RepeatRule;
        _repeatWeekly = seed.RepeatsOnWeekdays;
        foreach (int d in seed.RepeatDays) _days.Add(d);

        if (seed.RepeatsOnWeekdays)
        {
            // Weekly schedules store times as minutes since midnight, and the main time is skipped
            // so it is not listed twice: main 08:30 is 510, so TimesOfDay [510, 1200] gives one
            // extra at 20:00 on the fire date.
            int mainMinute = seed.FireDate.Hour * 60 + seed.FireDate.Minute;
            foreach (int minute in seed.TimesOfDay)
                if (minute != mainMinute)
                    _extras.Add(new ExtraTime { Date = seed.FireDate.Date.AddMinutes(minute) });
        }
        else if (seed.RepeatRule == ReminderRepeat.Custom)
        {
            // Non-weekly Custom reminders keep their extra times as full date-times.
            foreach (DateTime t in seed.LaterTimes)
                _extras.Add(new ExtraTime { Date = t });
        }

        // Created only after _date is set, because the picker is seeded from it.
        _timePicker = new TimeOfDayPicker(_date);
        BuildUi(seed.Title);
        // Cleared before RefreshAll, which sets it again while it fills the controls.
        _loading = false;
        RefreshAll();
    }

    // --- layout pieces

    private static TextBlock Caption(string text, double size = 12) => new()
    {
        Text = text,
        FontFamily = IndigoTheme.UiFamily, FontWeight = FontWeights.Bold, FontSize = size,
        Foreground = IndigoTheme.MutedBrush, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// A flat button with no chrome; its template draws only a rounded background around the content.
    /// </summary>
    private static Button FlatButton(object content, Brush? background = null, double cornerRadius = 0)
    {
        // The corner radius travels in Tag because Button has no CornerRadius property and the
        // template binds its Border's corners to Tag.
        var b = new Button { Content = content, Background = background ?? Brushes.Transparent,
                             BorderThickness = new Thickness(0), Padding = new Thickness(0),
                             Cursor = Cursors.Hand, Focusable = true, Tag = new CornerRadius(cornerRadius) };
        // The template is parsed from XAML on every call and replaces the default chrome; only
        // Background, Tag and Padding are bound into it.
        b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "TargetType='Button'><Border Background='{TemplateBinding Background}' " +
            "CornerRadius='{TemplateBinding Tag}' Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Border></ControlTemplate>");
        return b;
    }

    private void BuildUi(string initialTitle)
    {
        var root = new StackPanel();

        // Title, with a placeholder hint shown while it is empty; Enter saves.
        _title.Text = initialTitle;
        _title.MaxLength = 200;
        _title.Margin = new Thickness(0);
        // The theme style is used only if the resource is found; otherwise the TextBox keeps its
        // default look.
        if (TryFindResource("IndigoInputOnSurface") is Style inputStyle) _title.Style = inputStyle;
        _title.TextChanged += (_, _) => { UpdateHint(); UpdateSaveEnabled(); };
        _title.KeyDown += (_, e) =>
        {
            // Enter calls Save directly; marking it handled stops the key going further.
            if (e.Key == Key.Enter) { Save(); e.Handled = true; }
        };
        _hint.Text = "What do you want to be reminded of?";
        _hint.FontFamily = IndigoTheme.UiMedium;
        _hint.FontSize = 13;
        _hint.Foreground = IndigoTheme.MutedBrush;
        // Not hit-testable, so clicks on the hint reach the TextBox sharing its Grid cell.
        _hint.IsHitTestVisible = false;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.Margin = new Thickness(7, 0, 0, 0);
        // Both children sit in the same cell, so the hint overlays the empty text box.
        var titleBox = new Grid();
        titleBox.Children.Add(_title);
        titleBox.Children.Add(_hint);
        root.Children.Add(titleBox);

        // Date + time + repeat: one tidy inset panel.
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var panes = new WrapPanel();

        _datePicker.SelectedDate = _date.Date;
        _datePicker.Margin = new Thickness(0, 0, 8, 6);
        _datePicker.HorizontalAlignment = HorizontalAlignment.Left;
        _datePicker.SelectedDateChanged += (_, _) =>
        {
            // Ignores events during loading and a cleared picker; the hour and minute come from
            // the current _date, so 2nd 14:05 with the 9th picked becomes 9th 14:05.
            if (_loading || _datePicker.SelectedDate is not { } pickedDate) return;
            _date = pickedDate.Date.AddHours(_date.Hour).AddMinutes(_date.Minute);
            _timePicker.Value = _date;
        };
        panel.Children.Add(_datePicker);

        _timePicker.Margin = new Thickness(0, 0, 12, 6);
        _timePicker.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            DateTime t = _timePicker.Value;
            // Only the hour and minute are taken from the picker; the date part stays that of
            // _date.
            _date = _date.Date.AddHours(t.Hour).AddMinutes(t.Minute);
        };
        panes.Children.Add(_timePicker);

        // Repeat.
        var repeatRow = new StackPanel { Orientation = Orientation.Horizontal,
                                         Margin = new Thickness(0, 0, 0, 6) };
        var repeatLabel = Caption("Repeat");
        repeatLabel.Margin = new Thickness(0, 0, 6, 0);
        repeatLabel.VerticalAlignment = VerticalAlignment.Center;
        repeatRow.Children.Add(repeatLabel);
        // Items go in enum order, and the cast on SelectedIndex relies on the enum values running
        // 0, 1, 2 in that same order; RefreshAll uses the same mapping the other way.
        foreach (var rule in Enum.GetValues<ReminderRepeat>())
            _repeatBox.Items.Add(rule.DisplayName());
        _repeatBox.MinWidth = 84;
        _repeatBox.ToolTip = "How often this reminder should repeat.";
        _repeatBox.SelectionChanged += (_, _) =>
        {
            if (_loading || _repeatBox.SelectedIndex < 0) return;
            _rule = (ReminderRepeat)_repeatBox.SelectedIndex;
            // Changing the rule only shows or hides the Custom panel; extras and days are kept,
            // and Save ignores them unless the rule is Custom.
            ApplyRuleVisibility();
        };
        repeatRow.Children.Add(_repeatBox);
        panes.Children.Add(repeatRow);
        panel.Children.Add(panes);

        root.Children.Add(panel);

        // "Different days" (Custom) extra times and day-of-week schedule — shown when repeat is Custom.
        BuildCustomPanel();
        root.Children.Add(_customPanel);

        // Error line.
        _error.FontFamily = IndigoTheme.UiSemiBold;
        _error.FontSize = 12;
        _error.Foreground = new SolidColorBrush(Color.FromRgb(255, 149, 0));
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Margin = new Thickness(0, 8, 0, 0);
        // Only ShowError makes this line visible.
        _error.Visibility = Visibility.Collapsed;
        root.Children.Add(_error);

        // Buttons.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                       HorizontalAlignment = HorizontalAlignment.Left,
                                       Margin = new Thickness(0, 12, 0, 0) };
        var cancel = new IndigoButton { Content = "Cancel", Kind = IndigoButtonKind.Secondary, Compact = true };
        // Cancel leaves the store untouched and only raises Closed.
        cancel.Click += (_, _) => Closed?.Invoke();
        buttons.Children.Add(cancel);

        _save.Content = "Save";
        _save.Kind = IndigoButtonKind.Primary;
        _save.Compact = true;
        // Enter is handled by the title box's KeyDown, not by a default button.
        _save.IsDefault = false;
        _save.Click += (_, _) => Save();
        _save.Margin = new Thickness(10, 0, 0, 0);
        buttons.Children.Add(_save);
        root.Children.Add(buttons);

        var card = new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = IndigoTheme.SurfaceBrush,
            Padding = new Thickness(14),
            Child = root,
        };
        Content = card;

        // Only a new reminder takes focus on load; editing an existing one leaves focus alone.
        Loaded += (_, _) => { if (_reminder is null) _title.Focus(); };
    }

    /// <summary>The day circles, the "also at" times, and the repeat-it switch. Shown for Custom.</summary>
    private void BuildCustomPanel()
    {
        _customPanel.Margin = new Thickness(0, 4, 0, 0);

        // Extra times on the same day.
        var addTime = FlatButton(new TextBlock
        {
            Text = "＋ Add time", FontFamily = IndigoTheme.UiFamily, FontWeight = FontWeights.Bold,
            FontSize = 12, Foreground = IndigoTheme.LavenderBrush,
        });
        addTime.HorizontalAlignment = HorizontalAlignment.Left;
        addTime.ToolTip = "Also remind me at another time on this day.";
        addTime.Margin = new Thickness(0, 0, 0, 8);
        addTime.Click += (_, _) => AddTime();
        _customPanel.Children.Add(addTime);

        // Repeat it.
        if (TryFindResource("ValdemexSwitch") is Style toggleStyle) _repeatSwitch.Style = toggleStyle;
        _repeatSwitch.Content = "Repeat it";
        _repeatSwitch.HorizontalAlignment = HorizontalAlignment.Stretch;
        _repeatSwitch.Margin = new Thickness(0, 0, 0, 10);
        _repeatSwitch.Focusable = true;
        // Both events go through OnRepeatToggled, which ignores them while loading, so RefreshAll
        // setting IsChecked does not change state.
        _repeatSwitch.Checked += (_, _) => OnRepeatToggled(true);
        _repeatSwitch.Unchecked += (_, _) => OnRepeatToggled(false);
        _customPanel.Children.Add(_repeatSwitch);

        // The seven day circles.
        foreach (var (number, name) in ReminderWeekdays.Choices)
        {
            // A copy of the loop value for the click handler.
            int captured = number;
            // The circle shows the upper-cased first letter of the day name and is also given the
            // full name.
            var circle = new DayCircle(name[..1].ToUpperInvariant(), name, false, false);
            circle.Click += (_, _) =>
            {
                if (_loading) return;
                // The circle and _days change together on each click; circles are never rebuilt.
                circle.IsOn = !circle.IsOn;
                if (circle.IsOn) _days.Add(captured); else _days.Remove(captured);
            };
            _dayCircles[captured] = circle;
            _dayRow.Children.Add(circle);
        }
        _dayRow.Margin = new Thickness(0, 0, 0, 2);
        _customPanel.Children.Add(_dayRow);
        _customPanel.Children.Add(_extrasPanel);
    }

    private void RefreshAll()
    {
        // The flag is cleared in finally so later user edits are not ignored if setting a control
        // throws.
        _loading = true;
        try
        {
            UpdateHint();
            _datePicker.SelectedDate = _date.Date;
            _timePicker.Value = _date;
            _repeatBox.SelectedIndex = (int)_rule;
            _repeatSwitch.IsChecked = _repeatWeekly;
            foreach (var (number, circle) in _dayCircles) circle.IsOn = _days.Contains(number);
        }
        finally
        {
            _loading = false;
        }
        // These run after the flag is cleared and only read state.
        ApplyRuleVisibility();
        RebuildExtras();
        UpdateSaveEnabled();
    }

    private void ApplyRuleVisibility()
    {
        // The Custom panel shows only for the Custom rule, and the day row inside it also needs
        // the weekly switch on.
        _customPanel.Visibility = _rule == ReminderRepeat.Custom ? Visibility.Visible : Visibility.Collapsed;
        _dayRow.Visibility = _repeatWeekly ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateHint() =>
        _hint.Visibility = string.IsNullOrEmpty(_title.Text) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A title of only spaces leaves Save disabled; Save checks the trimmed title again.
    /// </summary>
    private void UpdateSaveEnabled() => _save.IsEnabled = _title.Text.Trim().Length > 0;

    // --- the "different days" rows

    private void OnRepeatToggled(bool on)
    {
        if (_loading) return;
        _repeatWeekly = on;
        // Turning repeat on with no days ticks the weekday of the chosen date, so the schedule
        // starts non-empty; circles are resynced under the flag so their events are ignored.
        if (on && _days.Count == 0)
        {
            _days.Add(Reminder.WeekdayNumber(_date));
            _loading = true;
            try
            {
                foreach (var (number, c) in _dayCircles) c.IsOn = _days.Contains(number);
            }
            finally
            {
                _loading = false;
            }
        }
        ApplyRuleVisibility();
    }

    private void RebuildExtras()
    {
        // All rows are rebuilt from _extras each time, and each picker writes straight into its
        // own slot.
        _extrasPanel.Children.Clear();
        foreach (var slot in _extras.ToList())
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var picker = new TimeOfDayPicker(slot.Date);
            // The picker value is stored whole; Save later keeps only its time of day.
            picker.ValueChanged += (_, _) => slot.Date = picker.Value;
            Grid.SetColumn(picker, 0);
            row.Children.Add(picker);

            var remove = FlatButton(new TextBlock
            {
                Text = "✕", FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = IndigoTheme.MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }, IndigoTheme.LineBrush, cornerRadius: 11);
            remove.Width = 22; remove.Height = 22;
            remove.ToolTip = "Remove this time";
            // Removes by Id, then rebuilds every row.
            remove.Click += (_, _) => { _extras.RemoveAll(e => e.Id == slot.Id); RebuildExtras(); };
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);

            _extrasPanel.Children.Add(row);
        }
    }

    private void AddTime()
    {
        // A new time is one hour after the latest existing time, or after the main time if there
        // are none. Main time 10:00 and extras 11:00 and 12:00 give 13:00.
        // Extras are compared by their time on the chosen day, since they keep the day they were
        // added on.
        DateTime latest = _extras.Count > 0 ? _extras.Max(e => OnDay(e.Date)) : _date;
        DateTime next = latest.AddHours(1);
        // Crossing midnight clamps to 23:59 on the chosen day: a latest time of 23:30 gives 00:30
        // the next day, which becomes 23:59.
        if (next.Date != _date.Date) next = _date.Date.AddHours(23).AddMinutes(59);
        _extras.Add(new ExtraTime { Date = next });
        RebuildExtras();
    }

    // --- saving

    private void ShowError(string text)
    {
        // Each message gets a warning sign in front of it.
        _error.Text = "⚠ " + text;
        _error.Visibility = Visibility.Visible;
    }

    /// <summary>The time of day of <paramref name="t"/>, placed on the editor's chosen date.</summary>
    private DateTime OnDay(DateTime t) => _date.Date.AddHours(t.Hour).AddMinutes(t.Minute);

    private void Save()
    {
        string title = _title.Text.Trim();
        // Checks run in order, and the first failure shows its message and returns without saving.
        if (title.Length == 0) { ShowError("Type what you want to be reminded of."); return; }

        // The weekly switch only counts under the Custom rule; other rules ignore it.
        bool weekly = _rule == ReminderRepeat.Custom && _repeatWeekly;
        if (weekly && _days.Count == 0) { ShowError("Tick at least one day to repeat on."); return; }
        // A weekly schedule recurs, so only non-weekly reminders must lie in the future.
        if (!weekly && _date <= DateTime.Now) { ShowError("Pick a time in the future."); return; }

        DateTime fire = _date;
        var later = new List<DateTime>();
        if (_rule == ReminderRepeat.Custom)
        {
            // Extras are moved onto the chosen date, so if the date changed from the 3rd to the
            // 5th, an extra at 3rd 18:00 is saved as 5th 18:00.
            fire = OnDay(_date);
            later = _extras.Select(e => OnDay(e.Date)).ToList();
            if (!weekly)
            {
                var now = DateTime.Now;
                // For a non-weekly Custom reminder, the main time and every extra time must all be
                // in the future.
                if (fire <= now || later.Any(t => t <= now))
                {
                    ShowError("Every time needs to be in the future.");
                    return;
                }
            }
        }

        // Days are only saved when the reminder repeats weekly.
        var days = weekly ? _days.OrderBy(d => d).ToList() : new List<int>();

        // Adding counts as success when the store returns a non-null result; updating uses the
        // store's bool.
        bool ok = _reminder is null
            ? _store.AddReminder(title, fire, _rule, later, days) is not null
            : _store.UpdateReminder(_reminder.Id, title, fire, _rule, later, days);

        // On failure the editor stays open with a message, so the user can pick another time.
        if (ok) Closed?.Invoke();
        else ShowError("Couldn't save that reminder. Try a different time.");
    }
}
