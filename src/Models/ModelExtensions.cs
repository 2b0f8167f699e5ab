namespace Valdemex.Models;

public static class ReminderRepeatExtensions
{
    public static string DisplayName(this ReminderRepeat r) => r switch
    {
        ReminderRepeat.Daily => "Daily",
        ReminderRepeat.Weekly => "Weekly",
        ReminderRepeat.Custom => "Custom",
        _ => "Once",
    };

    /// <summary>The next fire after <paramref name="from"/> for the fixed-step rules; null for
    /// Once and Custom, whose times Reminder.Advanced works out itself.</summary>
    public static DateTime? NextFireDate(this ReminderRepeat r, DateTime from) => r switch
    {
        ReminderRepeat.Daily => from.AddDays(1),
        ReminderRepeat.Weekly => from.AddDays(7),
        _ => null,
    };
}

public static class AppearanceModeExtensions
{
    /// <summary>Light and Dark swap; System, which shows as light, toggles to Dark.</summary>
    public static AppearanceMode Toggled(this AppearanceMode mode) =>
        mode == AppearanceMode.Dark ? AppearanceMode.Light : AppearanceMode.Dark;
}

/// <summary>How a countdown's seconds read on screen and in the dropdown.</summary>
public static class CountdownFormat
{
    /// <summary>A countdown longer than a minute shows m:ss; one of a minute or less shows bare
    /// seconds, as the layouts size their clock.</summary>
    public static bool UsesMinutes(int seconds) => seconds > 60;

    public static string Clock(int remaining, bool usesMinutes) =>
        usesMinutes ? $"{remaining / 60}:{remaining % 60:00}" : remaining.ToString();

    /// <summary>For example 300 gives "5 min", 90 gives "1 min 30 sec" and 10 gives "10 sec".</summary>
    public static string ShortLabel(int seconds) =>
        seconds < 60 ? $"{seconds} sec"
        : seconds % 60 == 0 ? $"{seconds / 60} min"
        : $"{seconds / 60} min {seconds % 60} sec";
}
