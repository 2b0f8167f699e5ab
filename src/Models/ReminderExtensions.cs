/*
 * Builds a one-line, human-readable description of a reminder's next fire and its repeat rule.
 * Days near today get relative labels, and the text after the dot depends on the repeat kind.
 */
namespace Valdemex.Models;

public static class ReminderExtensions
{
    public static string ScheduleSummary(this Reminder r)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var nextFireDate = r.FireDate;
        // Compares against the local clock, so the same reminder's label changes across midnight.
        var today = DateTime.Now.Date;
        string dayLabel;
        if (nextFireDate.Date == today)
            dayLabel = "Today";
        else if (nextFireDate.Date == today.AddDays(1))
            dayLabel = "Tomorrow";
        else if (nextFireDate.Date == today.AddDays(-1))
            dayLabel = "Yesterday";
        else
            dayLabel = nextFireDate.ToString("d", culture);
        // Both the date and the time use the current culture's short patterns.
        var detail = dayLabel + ", " + nextFireDate.ToString("t", culture);
        switch (r.RepeatRule)
        {
            case ReminderRepeat.Daily:
            case ReminderRepeat.Weekly:
                return detail + " · " + r.RepeatRule.DisplayName();
            case ReminderRepeat.Custom:
                // A weekday pattern shows its day labels, for example "Custom · Mon Wed".
                // Otherwise the count of remaining times appears only when more than one is
                // pending.
                return r.RepeatsOnWeekdays
                    ? detail + " · Custom · " + ReminderWeekdays.Label(r.RepeatDays)
                    : r.RemainingTimeCount > 1  ? detail + " · Custom · " + r.RemainingTimeCount + " times"
                    : detail + " · Custom";
            default:
                return detail;
        }
    }
}
