namespace Valdemex.Models;

public static class ReminderExtensions
{
    public static string ScheduleSummary(this Reminder r)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var nextFireDate = r.FireDate;
        // Labels compare calendar dates against local today, so a FireDate near midnight reads as
        // Today or Tomorrow by date, not by hours left.
        var today = DateTime.Now.Date;
        string nextDate;
        if (nextFireDate.Date == today)
            nextDate = "Today";
        else if (nextFireDate.Date == today.AddDays(1))
            nextDate = "Tomorrow";
        else if (nextFireDate.Date == today.AddDays(-1))
            nextDate = "Yesterday";
        else
            nextDate = nextFireDate.ToString("d", culture);
        var detail = nextDate + ", " + nextFireDate.ToString("t", culture);
        switch (r.RepeatRule)
        {
            case ReminderRepeat.Daily:
            case ReminderRepeat.Weekly:
                return detail + " · " + r.RepeatRule.DisplayName();
            case ReminderRepeat.Custom:
                return r.RepeatsOnWeekdays
                    ? detail + " · Custom · " + ReminderWeekdays.Label(r.RepeatDays)
                    : r.RemainingTimeCount > 1  ? detail + " · Custom · " + r.RemainingTimeCount + " times"
                    : detail + " · Custom";
            default:
                return detail;
        }
    }
}
