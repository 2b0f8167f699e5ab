/*
 * Holds a reminder with a one-time, daily, weekly or custom repeat rule, and works out where it
 * fires next. Advanced starts from a Clone, so the caller's reminder is never changed, and then
 * moves the copy's FireDate past a given moment. Custom reminders use one of two sources: a
 * weekday-and-time pattern scanned by NextOccurrence, or an explicit queue of future times kept in
 * LaterTimes. Weekday numbers run Sunday=1 to Saturday=7, the same numbering ReminderWeekdays
 * uses.
 */
using System.Text.Json.Serialization;

namespace Valdemex.Models;

public sealed class Reminder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public DateTime FireDate { get; set; }
    public ReminderRepeat RepeatRule { get; set; }
    public List<DateTime> LaterTimes { get; set; } = new();

    /// <summary>Applies to Custom only. Each day in <c>RepeatDays</c> fires at every time in
    /// <c>TimesOfDay</c>, so n days × m times = n·m fires a week. When <see cref="RepeatDays"/>
    /// is empty the calendar week times still live in <c>FireDate</c> + <c>LaterTimes</c>.</summary>
    public List<int> RepeatDays { get; set; } = new();

    /// <summary>Minutes since midnight, one fire each.</summary>
    public List<int> TimesOfDay { get; set; } = new();

    /// <summary>
    /// Derived values are not serialized. A Custom reminder counts as weekday-based only when both
    /// lists are non-empty; otherwise Advanced falls back to the LaterTimes queue.
    /// </summary>
    [JsonIgnore] public bool RepeatsOnWeekdays => RepeatRule == ReminderRepeat.Custom && RepeatDays.Count > 0 && TimesOfDay.Count > 0;
    /// <summary>
    /// Counts the pending FireDate plus each queued later time, so it is never below 1.
    /// </summary>
    [JsonIgnore] public int RemainingTimeCount => 1 + LaterTimes.Count;

    /// <summary>
    /// Copies each list into a new one, so later edits to the copy's lists do not reach this
    /// instance.
    /// </summary>
    public Reminder Clone()
    {
        return new Reminder
        {
            Id = Id,
            Title = Title,
            FireDate = FireDate,
            RepeatRule = RepeatRule,
            LaterTimes = new List<DateTime>(LaterTimes),
            RepeatDays = new List<int>(RepeatDays),
            TimesOfDay = new List<int>(TimesOfDay),
        };
    }

    /// <summary>
    /// Shifts DayOfWeek by one, so Sunday gives 1 and Saturday gives 7, matching the values in
    /// ReminderWeekdays.Choices.
    /// </summary>
    public static int WeekdayNumber(DateTime d) => (int) d.DayOfWeek + 1;

    /// <summary>
    /// Returns the first day-plus-time that is strictly later than moment, or null when either
    /// input set is empty. Times are minutes since midnight and are tried in ascending order on
    /// each day.
    /// </summary>
    public static DateTime? NextOccurrence(IEnumerable<int> times, ISet<int> weekdays, DateTime moment)
    {
        var minutes = times.OrderBy(t => t).ToList();
        if (minutes.Count == 0 || weekdays.Count == 0) return null;

        var day = moment.Date;
        // Scanning nine days (today plus eight more) reaches every weekday at least once after
        // today. A weekday whose times have all passed today is therefore still found a week
        // later.
        for (int offset = 0; offset <= 8; offset++)
        {
            var date = day.AddDays(offset);
            if (!weekdays.Contains(WeekdayNumber(date))) continue;
            foreach (var t in minutes)
            {
                var candidate = date.AddMinutes(t);
                // Strict comparison, so a time exactly equal to moment is skipped. Example: moment
                // is Tue 10:00, weekdays {2}, times {480}. Tue through Sun do not match, and the
                // result is the following Mon at 08:00.
                if (candidate > moment) return candidate;
            }
        }
        return null;
    }

    /// <summary>Returns the reminder moved to its next occurrence after <paramref name="now"/>, or
    /// null when it has none and should be removed outright.</summary>
    public Reminder? Advanced(DateTime? now = null)
    {
        // The optional parameter lets callers pin the clock; without it the local current time is
        // used.
        var moment = now ?? DateTime.Now;
        var result = Clone();

        switch (RepeatRule)
        {
            case ReminderRepeat.Once:
                return null;

            case ReminderRepeat.Daily:
            case ReminderRepeat.Weekly:
            {
                var next = RepeatRule.NextFireDate(FireDate);
                if (next is null) return null;
                var candidate = next.Value;
                // Keeps stepping forward from the next rule date until it passes moment. The guard
                // caps this at 10000 steps, and a candidate still not past moment yields null.
                for (int guard = 0; candidate <= moment && guard < 10000; guard++) candidate = RepeatRule.NextFireDate(candidate)!.Value;
                if (candidate <= moment) return null;
                result.FireDate = candidate;
                return result;
            }
            case ReminderRepeat.Custom:
            {
                if (RepeatsOnWeekdays)
                {
                    // Never searches from before FireDate, so a reminder whose FireDate is still
                    // ahead does not fire earlier than that.
                    var startAt = moment > FireDate ? moment : FireDate;
                    var next = NextOccurrence(TimesOfDay, new HashSet<int>(RepeatDays), startAt);
                    if (next is null) return null;
                    result.FireDate = next.Value;
                    // The weekday pattern supplies every future fire, so any queued explicit times
                    // are dropped.
                    result.LaterTimes = new List<DateTime>();
                    return result;
                }

                // Explicit queue: the current FireDate is treated as used, and past entries are
                // discarded. Example: the queue is [09:00, 12:00, 15:00] and moment is 10:00. The
                // result fires at 12:00 with [15:00] still queued.
                var times = LaterTimes.OrderBy(t => t).ToList();
                while (times.Count > 0 && times[0] <= moment) times.RemoveAt(0);
                if (times.Count == 0) return null;
                result.FireDate = times[0];
                times.RemoveAt(0);
                result.LaterTimes = times;
                return result;
            }
            default:
                return null;
        }
    }
}
