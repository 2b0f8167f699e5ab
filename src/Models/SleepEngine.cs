/*
 * Provides pure time math and display text for sleep mode. Times are stored as "HH:mm" strings and
 * dates as "yyyy-MM-dd", and they are converted to minutes since midnight or DateTime values for
 * the calculations. WindowsStartingOn expands a schedule into the concrete windows that begin on
 * one day. ActiveWindow and NextRun scan those windows over neighbouring days. Validate checks
 * custom schedules, and Summary shows its warnings ahead of the normal description.
 */
using System.Globalization;

namespace Valdemex.Models;

/// <summary>
/// Text is the message to show; IsWarning is true when the text reports a validation problem rather
/// than a description.
/// </summary>
public readonly record struct SleepSummary(string Text, bool IsWarning);

/// <summary>Time math and copy for sleep mode. Glossary: "time" is drag-select clock code
/// (<see cref="SleepSlot"/>, a range <c>start</c>–<c>end</c>). UI copy calls those blocks "time"
/// and calls 0..n slots within a day "times".</summary>
public static class SleepEngine
{
    /// <summary>
    /// Invalid input becomes 0, which is midnight. Callers that must tell bad input apart use
    /// TryParseMinutes.
    /// </summary>
    public static int ParseMinutes(string hhmm) => TryParseMinutes(hhmm, out var m) ? m : 0;

    /// <summary>Strictly parses "HH:mm". Rejects non-ASCII digits and out-of-range hours.</summary>
    public static bool TryParseMinutes(string? hhmm, out int minutes)
    {
        minutes = 0;
        if (string.IsNullOrWhiteSpace(hhmm)) return false;
        var parts = hhmm.Trim().Split(':');
        if (parts.Length != 2) return false;
        // NumberStyles.None rejects signs and surrounding spaces in each part, but any number of
        // digits is accepted. For example, "7:5" parses to 425.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)) return false;
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)) return false;
        if (h < 0 || h > 23 || m < 0 || m > 59) return false;
        minutes = h * 60 + m;
        return true;
    }

    public static string FormatMinutes(int minutes)
    {
        // The double modulo wraps negative values and values past a day into 0–1439. For example,
        // -30 becomes "23:30" and 1500 becomes "01:00".
        minutes = ((minutes % 1440) + 1440) % 1440;
        return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
               (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>Returns a clean "HH:mm" from any valid time string, or the supplied
    /// fallback for garbage input. Outputs canonical zero-padded form so the same
    /// clock time never lives in two different cases.</summary>
    public static string NormalizeTime(string? hhmm, string fallback) =>
        TryParseMinutes(hhmm, out var m) ? FormatMinutes(m) : fallback;

    /// <summary>
    /// Parses only the exact yyyy-MM-dd form with the invariant culture, so no locale date formats
    /// are accepted.
    /// </summary>
    public static bool TryParseDate(string? iso, out DateTime date) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static DateTime? ParseDateTime(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;

    public static string FormatDateTime(DateTime dt) => dt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Day index with Monday=0 … Sunday=6 (matches <see cref="SleepSchedule.CustomSlots"/>).</summary>
    public static int DayIndex(DateTime date) => ((int) date.DayOfWeek + 6) % 7;

    /// <summary>
    /// Equal start and end also count as ending the next day, so such a slot spans a full 24 hours.
    /// </summary>
    public static bool EndsNextDay(string start, string end) => ParseMinutes(end) <= ParseMinutes(start);

    /// <summary>Concrete start/end instant for a <see cref="SleepSlot"/> whose start day is <paramref name="day"/>.</summary>
    public static (DateTime Start, DateTime End) Instance(DateTime day, string start, string end)
    {
        var s = ParseMinutes(start);
        var e = ParseMinutes(end);
        var baseDay = day.Date;
        var startAt = baseDay.AddMinutes(s);
        // Example: on Mon, 22:00–06:00 gives Mon 22:00 to Tue 06:00. An end at or before the start
        // moves to the next day, so no window is longer than 24 hours.
        var endAt = (e <= s ? baseDay.AddDays(1) : baseDay).AddMinutes(e);
        return (startAt, endAt);
    }

    /// <summary>Every window whose start falls on <paramref name="day"/> under <paramref name="schedule"/>.</summary>
    public static List<(DateTime Start, DateTime End)> WindowsStartingOn(SleepSchedule schedule, DateTime day, DateTime fallbackFirstDay)
    {
        var windows = new List<(DateTime, DateTime)>();
        var queryDay = day.Date;
        // Without a valid schedule date, the fallback day acts as the anchor, and days before the
        // anchor produce no windows.
        var anchor = TryParseDate(schedule.Date, out var a) ? a.Date : fallbackFirstDay.Date;
        if (queryDay < anchor) return windows;

        // Once fires only on the anchor day, Daily every day, Weekly on the anchor's weekday, and
        // Custom uses the slots for that weekday. Any other value adds nothing.
        switch (schedule.Repeat)
        {
            case SleepRepeat.Once:
                if (queryDay == anchor) windows.Add(Instance(queryDay, schedule.Start, schedule.End));
                break;
            case SleepRepeat.Daily:
                windows.Add(Instance(queryDay, schedule.Start, schedule.End));
                break;
            case SleepRepeat.Weekly:
                if (queryDay.DayOfWeek == anchor.DayOfWeek) windows.Add(Instance(queryDay, schedule.Start, schedule.End));
                break;
            case SleepRepeat.Custom:
                foreach (var slot in DaySlots(schedule, DayIndex(queryDay)))
                    windows.Add(Instance(queryDay, slot.Start, slot.End));
                break;
        }
        return windows;
    }

    /// <summary>Latest end of the current window for an instant inside a sleep window, else null.</summary>
    public static DateTime? ActiveWindow(SleepSchedule schedule, DateTime now)
    {
        DateTime? activeEnd = null;
        // Windows that started yesterday are checked too, because they can run past midnight into
        // today. The end is exclusive, and when windows overlap, the latest end wins. Passing now
        // as the fallback anchor means a schedule without a valid date skips yesterday's windows.
        for (int back = 1; back >= 0; back--)
        {
            foreach (var (start, end) in WindowsStartingOn(schedule, now.Date.AddDays(-back), now))
            {
                if (now < start || now >= end) continue;
                if (activeEnd is not null && end <= activeEnd) continue;
                activeEnd = end;
            }
        }
        return activeEnd;
    }

    /// <summary>The soonest window that starts strictly after <paramref name="after"/>, or null when there's none.</summary>
    public static (DateTime Start, DateTime End)? NextRun(SleepSchedule schedule, DateTime after)
    {
        (DateTime Start, DateTime End)? best = null;
        // Nine consecutive days cover every weekday after today, so weekly and custom windows are
        // found. Within a day, custom slots can be unordered, hence the earliest-start comparison.
        for (int offset = 0; offset <= 8; offset++)
        {
            foreach (var w in WindowsStartingOn(schedule, after.Date.AddDays(offset), after))
            {
                if (w.Start <= after) continue;
                if (best is null || w.Start < best.Value.Start) best = w;
            }
        }
        return best;
    }

    /// <summary>True when a one-time schedule's window has fully passed, so the switch should shut off.</summary>
    public static bool IsOnceFinished(SleepSchedule schedule, DateTime now) =>
        schedule.Repeat == SleepRepeat.Once && TryParseDate(schedule.Date, out var day) &&
        Instance(day, schedule.Start, schedule.End).End <= now;

    /// <summary>Indexes (into <paramref name="slots"/>) of any slot that overlaps an earlier one.</summary>
    public static HashSet<int> OverlappingSlotIndexes(IList<SleepSlot> slots)
    {
        // Both indexes of every overlapping pair are added. Overnight slots are extended past 1440
        // so they compare on one axis. Spans are half-open, so 08:00–09:00 and 09:00–10:00 do not
        // overlap.
        var hits = new HashSet<int>();
        var spans = new List<(int Start, int End)>();
        foreach (var s in slots)
        {
            var start = ParseMinutes(s.Start);
            var end = ParseMinutes(s.End);
            if (end <= start) end += 1440;
            spans.Add((start, end));
        }
        for (int i = 0; i < spans.Count; i++)
        {
            for (int j = i + 1; j < spans.Count; j++)
            {
                if (spans[i].Start < spans[j].End && spans[j].Start < spans[i].End)
                {
                    hits.Add(i);
                    hits.Add(j);
                }
            }
        }
        return hits;
    }

    public static SleepValidation Validate(SleepSchedule schedule)
    {
        // Only Custom schedules are checked; every other repeat kind is Ok.
        if (schedule.Repeat != SleepRepeat.Custom) return SleepValidation.Ok;

        var any = false;
        for (int d = 0; d < 7; d++)
        {
            var slots = DaySlots(schedule, d);
            if (slots.Count > 0) any = true;
            // An overlap on any day is reported immediately, so it takes precedence over an empty
            // week.
            if (OverlappingSlotIndexes(slots).Count > 0) return SleepValidation.Overlap;
        }
        if (!any) return SleepValidation.CustomEmpty;
        return SleepValidation.Ok;
    }

    /// <summary>True when a timed reminder should sound while sleep mode is on.</summary>
    public static bool ShouldPlayReminderSound(bool sleeping, bool allowReminderAlarms) =>
        !sleeping || allowReminderAlarms;

    private static CultureInfo CultureOrCurrent(CultureInfo? culture) => culture ?? CultureInfo.CurrentCulture;

    /// <summary>
    /// While sleeping, the On text shows whether or not the schedule is enabled.
    /// </summary>
    public static string StatusLine(bool sleepingNow, bool scheduleEnabled) =>
        !sleepingNow ? (scheduleEnabled ? StatusOffScheduled : StatusOff) : StatusOn;

    /// <summary>
    /// Any value other than the three named ones is shown as "Custom".
    /// </summary>
    public static string RepeatName(SleepRepeat r) => r switch
    {
        SleepRepeat.Once => "Once",
        SleepRepeat.Daily => "Daily",
        SleepRepeat.Weekly => "Weekly",
        _ => "Custom"
    };

    public static string DateLabel(SleepRepeat r) => r == SleepRepeat.Once ? "Date" : "Starts on";

    public static string EndHint(string start, string end) =>
        EndsNextDay(start, end) ? HintNextMorning : HintSameDay;

    public static string DateText(DateTime date, CultureInfo? culture = null) =>
        date.ToString("ddd, d MMM", CultureOrCurrent(culture));

    /// <summary>
    /// An unparseable string is returned unchanged instead of failing.
    /// </summary>
    public static string DateText(string iso, CultureInfo? culture = null)
    {
        if (!TryParseDate(iso, out var date)) return iso;
        return DateText(date, culture);
    }

    public static string TimeText(string hhmm, CultureInfo? culture = null)
    {
        // The fixed date only carries the time of day into culture formatting. Unparseable input
        // shows as midnight.
        var time = new DateTime(2000, 1, 1).AddMinutes(ParseMinutes(hhmm));
        return time.ToString("t", CultureOrCurrent(culture));
    }

    /// <summary>
    /// The "(next day)" suffix also appears when start equals end, matching EndsNextDay.
    /// </summary>
    public static string RangeText(string start, string end, CultureInfo? culture = null) =>
        TimeText(start, culture) + " – " + TimeText(end, culture) + (EndsNextDay(start, end) ? " (next day)" : "");

    public static string WeekdayName(DateTime date, CultureInfo? culture = null) =>
        CultureOrCurrent(culture).DateTimeFormat.GetDayName(date.DayOfWeek);

    /// <summary>Index 0=Mon … 6=Sun.</summary>
    public static string DayName(int dayIndex, CultureInfo? culture = null) =>
        CultureOrCurrent(culture).DateTimeFormat.GetDayName(IndexToDayOfWeek(dayIndex));

    public static string DayShortName(int dayIndex, CultureInfo? culture = null) =>
        CultureOrCurrent(culture).DateTimeFormat.GetAbbreviatedDayName(IndexToDayOfWeek(dayIndex));

    public static string DayLetter(int dayIndex, CultureInfo? culture = null)
    {
        var shortName = DayShortName(dayIndex, culture);
        // Returns the upper-cased first character of the abbreviated day name, or "?" when the
        // culture gives an empty name.
        return shortName.Length == 0 ? "?" : shortName[..1].ToUpper(CultureOrCurrent(culture));
    }

    /// <summary>
    /// Read-only counterpart of SleepEditorLogic.Slots: a missing or short week gives a fresh empty
    /// list, and nothing is written into the schedule.
    /// </summary>
    private static IList<SleepSlot> DaySlots(SleepSchedule schedule, int dayIndex)
    {
        if (schedule.CustomSlots is null || dayIndex >= schedule.CustomSlots.Count || schedule.CustomSlots[dayIndex] is null)
            return new List<SleepSlot>();
        return schedule.CustomSlots[dayIndex];
    }

    public static string RepeatPreview(SleepRepeat r, string dateIso, string start, CultureInfo? culture = null) => r switch
    {
        SleepRepeat.Once => "Only on " + DateText(dateIso, culture),
        SleepRepeat.Daily => "Every day at " + TimeText(start, culture),
        SleepRepeat.Weekly =>
            "Every " +
            (TryParseDate(dateIso, out var d) ? WeekdayName(d, culture) : "week") +
            " at " + TimeText(start, culture),
        _ => "Choose days and times"
    };

    /// <summary>
    /// Validation warnings replace the description. An unparseable Date appears as raw text through
    /// DateText.
    /// </summary>
    public static SleepSummary Summary(SleepSchedule s, CultureInfo? culture = null)
    {
        switch (Validate(s))
        {
            case SleepValidation.CustomEmpty:
                return new SleepSummary(WarnCustomEmpty, true);
            case SleepValidation.Overlap:
                return new SleepSummary(WarnOverlap, true);
        }

        var date = DateText(s.Date, culture);
        var hours = RangeText(s.Start, s.End, culture);
        switch (s.Repeat)
        {
            case SleepRepeat.Once:
                return new SleepSummary($"Turns on once, {date}, {hours}.", false);
            case SleepRepeat.Daily:
                return new SleepSummary($"Every day, {hours} · starting {date}", false);
            case SleepRepeat.Weekly:
                var day = TryParseDate(s.Date, out var d) ? WeekdayName(d, culture) : "week";
                return new SleepSummary($"Every {day}, {hours} · starting {date}", false);
            default:
                // Days appear in Monday-to-Sunday order with their slot counts summed. For
                // example, two slots on Monday and one on Wednesday gives "Repeats every Mon, Wed
                // · 3 times a week" under an English culture.
                var days = new List<string>();
                var total = 0;
                for (int i = 0; i < 7; i++)
                {
                    var n = DaySlots(s, i).Count;
                    if (n == 0) continue;
                    days.Add(DayShortName(i, culture));
                    total += n;
                }
                var slotsLabel = total == 1 ? SingularSlotSuffix : total + SlotSuffixPlural;
                return new SleepSummary($"Repeats every {string.Join(", ", days)} · {slotsLabel} · starting {date}", false);
        }
    }

    /// <summary>Short one-liner for the sleep-mode main card.</summary>
    public static string ScheduleBrief(SleepSchedule s, CultureInfo? culture = null)
    {
        // A disabled schedule shows the Off text, whatever its repeat kind.
        if (!s.Enabled) return StatusOff;
        if (s.Repeat == SleepRepeat.Custom) return "Custom";
        return $"{RepeatName(s.Repeat)} · {TimeText(s.Start, culture)} – {TimeText(s.End, culture)}";
    }

    public static string AlarmsSubtitle(bool allow) =>
        allow ? AlarmsOnText : AlarmsOffText;

    /// <summary>
    /// UI copy; in this file, "time" means one slot and "times" means several slots.
    /// </summary>
    public const string StatusOn = "On now · notifications silenced";
    public const string StatusOffScheduled = "Off · scheduled";
    public const string StatusOff = "Off";
    public const string ScheduleOffText = "Sleep mode only turns on when you switch it on above.";
    public const string HintNextMorning = "Turns off the next morning.";
    public const string HintSameDay = "Turns off the same day.";
    public const string HintCustom = "Used as the first time when you add a new day below.";
    public const string DayHelper = "Tap a day to set its times. A dot means the day has times set.";
    public const string EmptyDayText = "No times yet. Sleep mode won't turn on this day.";
    public const string OverlapText = "Overlaps another time on this day";
    public const string WarnCustomEmpty = "Pick a day and add at least one time.";
    public const string WarnOverlap = "Some times overlap on the same day. Adjust them to save.";
    private const string SingularSlotSuffix = "1 time a week";
    /// <summary>
    /// The leading space is needed because this suffix follows the slot count.
    /// </summary>
    private const string SlotSuffixPlural = " times a week";
    public const string AlarmsOnText = "Reminders will still ring while Sleep mode is on.";
    public const string AlarmsOffText = "Reminders stay silent while Sleep mode is on.";

    /// <summary>
    /// Reverses DayIndex: 0 maps to Monday through (0+1)%7 = 1, and 6 maps to Sunday through 7%7 =
    /// 0.
    /// </summary>
    private static DayOfWeek IndexToDayOfWeek(int dayIndex) => (DayOfWeek) (((dayIndex % 7) + 1) % 7);
}

/// <summary>One sleep interval for a day (drag-select block). UI copy calls it "time".</summary>
public sealed class SleepSlot
{
    /// <summary>
    /// A parameterless slot takes the schedule-wide default start and end.
    /// </summary>
    public string Start { get; set; } = SleepSchedule.DefaultStart;
    public string End { get; set; } = SleepSchedule.DefaultEnd;

    public SleepSlot() { }
    public SleepSlot(string start, string end) { Start = start; End = end; }

    /// <summary>
    /// Gives an independent copy, which CopyToAllDays relies on so that days do not share slot
    /// objects.
    /// </summary>
    public SleepSlot Clone() => new(Start, End);
}
