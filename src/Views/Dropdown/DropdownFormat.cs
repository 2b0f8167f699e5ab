using System.Globalization;
using Valdemex.Models;

namespace Valdemex.Views.Dropdown;

/// <summary>The dropdown's times, countdown digits, repeat labels and calendar links. Free of WPF.</summary>
public static class DropdownFormat
{
    public static string ShortTime(DateTime time) => time.ToString("t", CultureInfo.CurrentCulture);

    /// <summary>"Tomorrow, 9:00", a weekday within the week ("Friday, 9:00"), else the short date.</summary>
    public static string RelativeDateTime(DateTime time)
    {
        var days = (time.Date - DateTime.Today).Days;
        var day = days == 0 ? "Today"
            : days == 1 ? "Tomorrow"
            : days > 1 && days < 7 ? time.ToString("dddd", CultureInfo.CurrentCulture)
            : time.ToString("d", CultureInfo.CurrentCulture);
        return day + ", " + ShortTime(time);
    }

    /// <summary>Whole minutes, rounded up: "1 minute", "25 minutes", "2 hours 5 minutes".</summary>
    public static string RelativeDuration(TimeSpan span)
    {
        var minutes = Math.Max(1, (int)Math.Ceiling(span.TotalMinutes));
        string Unit(int n, string name) => n == 1 ? $"1 {name}" : $"{n} {name}s";
        if (minutes < 60) return Unit(minutes, "minute");
        var hours = Unit(minutes / 60, "hour");
        return minutes % 60 == 0 ? hours : hours + " " + Unit(minutes % 60, "minute");
    }

    /// <summary>The big digits and their unit: "1:05" hr, "12:30" min, "45" sec; "Now" with no
    /// unit once the start has come.</summary>
    public static (string Big, string Unit) CountdownParts(TimeSpan remaining)
    {
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        if (seconds <= 0) return ("Now", "");
        if (seconds >= 3600) return ($"{seconds / 3600}:{seconds % 3600 / 60:00}", "hr");
        var usesMinutes = CountdownFormat.UsesMinutes(seconds);
        return (CountdownFormat.Clock(seconds, usesMinutes), usesMinutes ? "min" : "sec");
    }

    /// <summary>"Daily", "Weekly", "Custom", or the weekdays of a weekday reminder ("Mon Wed").</summary>
    public static string RepeatLabel(Reminder reminder) =>
        reminder.RepeatsOnWeekdays ? ReminderWeekdays.Label(reminder.RepeatDays) : reminder.RepeatRule.DisplayName();

    /// <summary>
    /// The provider's web calendar for a feed, opened by "Schedule a meeting". The email picks the
    /// account where the provider allows it, so each account of a provider opens its own page.
    /// </summary>
    public static Uri WebCalendarUrl(Uri feed, string? email)
    {
        var account = Uri.EscapeDataString(email ?? "");
        return new Uri(ProviderName(feed) switch
        {
            "Google" => "https://calendar.google.com/calendar/r" + (email == null ? "" : "?authuser=" + account),
            "Microsoft" => (feed.Host.Contains("live.com") ? "https://outlook.live.com/calendar/" : "https://outlook.office.com/calendar/")
                           + (email == null ? "" : "?login_hint=" + account),
            "Apple" => "https://www.icloud.com/calendar/",
            "Yahoo" => "https://calendar.yahoo.com/",
            _ => "https://" + feed.Authority + "/",
        });
    }

    public static string ProviderName(Uri feed)
    {
        var host = feed.Host.ToLowerInvariant();
        // Checks run in order and match substrings, so "calendar.google.com" gives "Google". An
        // unknown host is shown as the host itself, and no host at all as "Calendar".
        if (host.Contains("google")) return "Google";
        if (host.Contains("outlook") || host.Contains("office") || host.Contains("live.com")
            || host.Contains("microsoft") || host.Contains("hotmail") || host.Contains("msn"))
            return "Microsoft";
        if (host.Contains("icloud") || host.Contains("apple") || host.Contains("me.com") || host.Contains("mac.com"))
            return "Apple";
        if (host.Contains("yahoo")) return "Yahoo";
        return host.Length == 0 ? "Calendar" : host;
    }
}
