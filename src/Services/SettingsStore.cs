/*
 * Holds every user setting as one observable object, saved to a per-user JSON file. Each property
 * setter goes through Set or Touch, which raise PropertyChanged and restart a 400 ms one-shot
 * timer; when the timer fires, the save is marshalled to the UI dispatcher and Flush writes the
 * whole object atomically, sealed with DPAPI. Load reads the file, unseals or accepts plaintext,
 * normalizes reminders and the sleep schedule, applies the theme and login item, then saves once.
 * Reminder, calendar, dismissal and sleep helpers change the backing collections directly and call
 * Touch with the property name so bindings and saves still follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Valdemex.Models;
using Valdemex.Theme;

namespace Valdemex.Services;

/// <summary>
/// 致汐's single source of truth for every setting. It is an observable object: WPF bindings and
/// the service layer listen for changes instead of polling. Every mutation saves
/// shortly afterwards (debounced).
/// </summary>
public sealed partial class SettingsStore : INotifyPropertyChanged
{
    /// <summary>
    /// Lives in the roaming application-data folder; the temporary write file and any ".bad" copy
    /// are created beside it by appending a suffix to this path.
    /// </summary>
    [JsonIgnore]
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Valdemex", "settings.json");

    /// <summary>
    /// Flush and Load share these options, so null properties are left out on write and read back
    /// as the field defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // DPAPI sealing: settings.json holds calendar SAS tokens and dismissed-meeting titles that otherwise
    // sit in plaintext. A magic marker distinguishes sealed files from pre-upgrade plaintext ones.
    private static readonly byte[] Marker = { (byte)'S', (byte)'Z', (byte)'P', (byte)'1' };
    /// <summary>
    /// Must be the same value in Protect and Unprotect; a file sealed with different entropy fails
    /// to unseal, and Load then falls back to defaults after copying the file aside.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valdemex.settings.v1");

    // ---- onboarding ----
    private bool _hasCompletedOnboarding;

    // ---- language & updates ----
    private string _language = "";
    /// <summary>
    /// String settings are never null: their setters turn null into an empty string.
    /// </summary>
    private string _dismissedUpdateVersion = "";

    // ---- countdown ----
    private int _countdownSeconds = 10;
    /// <summary>
    /// An empty or whitespace AlertSound is coerced back to Off.
    /// </summary>
    private string _alertSound = AlertSounds.Off;
    private CountdownLayout _countdownLayout = CountdownLayout.Ring;

    // ---- appearance ----
    private AppearanceMode _appearanceMode = AppearanceMode.System;

    /// <summary>
    /// Raised only when the mode really changes, and only after the theme resources have been
    /// switched.
    /// </summary>
    public event EventHandler<AppearanceMode>? AppearanceModeChanged;

    /// <summary>Toggle between Light and Dark. Used by the tray menu and the settings' appearance toggle.</summary>
    public void ToggleAppearanceMode() => AppearanceMode = _appearanceMode.Toggled();

    /// <summary>Each countdown look remembers its own colour theme. App-wide — not synced.</summary>
    private ColorThemeID _defaultColorTheme = ColorThemeID.Valdemex;
    private ColorThemeID _traceColorTheme = ColorThemeID.Valdemex;
    private ColorThemeID _leaderColorTheme = ColorThemeID.Valdemex;
    private ColorThemeID _coinColorTheme = ColorThemeID.Valdemex;
    private ColorThemeID _unloadingColorTheme = ColorThemeID.Valdemex;

    // ---- meetings & countdown ----
    private bool _autoOpenMeetingUrl = true;
    private bool _skipIfJoined;
    private bool _skipIfInAny;

    // ---- standalone reminders ----
    private string _reminderAlertSound = "";
    private bool _reminderSoundEnabled = true;
    private bool _reminderSkipIfInMeeting;
    private int _reminderSnoozeMinutes = ReminderSnoozeDefault;
    /// <summary>
    /// ReminderSnoozeMinutes is clamped to this range, so 0 becomes 1 and 45 becomes 30.
    /// </summary>
    public const int ReminderSnoozeMin = 1, ReminderSnoozeMax = 30, ReminderSnoozeDefault = 5;
    /// <summary>
    /// Kept sorted by FireDate: every method that adds or changes a reminder rebuilds the list in
    /// that order.
    /// </summary>
    private List<Reminder> _reminders = new();

    /// <summary>
    /// Raised with a reminder's id after it has been edited and saved, so an open editor can keep
    /// track of which reminder it is showing.
    /// </summary>
    [JsonIgnore] public EventHandler<Guid>? ReminderEdited;

    // ---- meeting compact pill + countdown scope ----
    private bool _reminderCompactInMeeting = true;
    private bool _countdownCompactInMeeting = true;
    private bool _countdownAllScreens = true;
    /// <summary>
    /// List and dictionary properties only notify and save when the whole collection is assigned
    /// through the setter or changed by a helper here; editing the returned instance in place does
    /// neither.
    /// </summary>
    private List<string> _countdownScreenIds = new();
    private bool _reminderAllScreens = true;
    private List<string> _reminderScreenIds = new();

    // ---- launch ----
    private bool _launchAtLogin = true;

    // ---- sleep ----
    private bool _isPaused;
    private SleepSchedule _sleepSchedule = new();
    private bool _sleepAllowReminderAlarms = true;

    // ---- calendar ----
    private List<string> _calendarUrls = new();
    private Dictionary<string, string> _calendarNames = new();
    /// <summary>
    /// Meeting id mapped to that meeting's start time; a dismissal counts only until that start
    /// time.
    /// </summary>
    private Dictionary<string, DateTime> _dismissed = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set only while Load runs its normalization, so those steps neither schedule a debounced save
    /// nor sync the login item; Load then applies the theme, syncs and flushes explicitly.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Returns false and does nothing when the default comparer finds the value unchanged, so
    /// callers such as AppearanceMode and LaunchAtLogin can run side effects only on a real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (!_loading) ScheduleSave();
        return true;
    }

    /// <summary>
    /// Notifies and saves with no equality check; used for collections and the sleep schedule, and
    /// helper methods pass the property name explicitly because the caller name would be wrong.
    /// </summary>
    private void Touch([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (!_loading) ScheduleSave();
    }

    // ================================ properties ================================

    public bool HasCompletedOnboarding
    {
        get => _hasCompletedOnboarding;
        set => Set(ref _hasCompletedOnboarding, value);
    }

    public string Language
    {
        get => _language;
        set => Set(ref _language, value ?? "");
    }

    public string DismissedUpdateVersion
    {
        get => _dismissedUpdateVersion;
        set => Set(ref _dismissedUpdateVersion, value ?? "");
    }

    public int CountdownSeconds
    {
        get => _countdownSeconds;
        // Clamped to 3..300 seconds, so 1 is stored as 3 and 600 as 300.
        set => Set(ref _countdownSeconds, Math.Clamp(value, 3, 300));
    }

    public string AlertSound
    {
        get => _alertSound;
        set => Set(ref _alertSound, string.IsNullOrWhiteSpace(value) ? AlertSounds.Off : value);
    }

    public CountdownLayout CountdownLayout
    {
        get => _countdownLayout;
        set => Set(ref _countdownLayout, value);
    }

    public AppearanceMode AppearanceMode
    {
        get => _appearanceMode;
        set
        {
            // An unchanged value returns before the theme is reapplied or the event fires.
            if (!Set(ref _appearanceMode, value)) return;
            // Push ONTO the same dictionary — every open window re-resolves live.
            IndigoTheme.ApplyMode(value);
            AppearanceModeChanged?.Invoke(this, value);
        }
    }

    public ColorThemeID DefaultColorTheme
    {
        get => _defaultColorTheme;
        // Ring, Trace, Coin and Unloading swap Colors for the default theme through NoColors.
        set => Set(ref _defaultColorTheme, NoColors(value));
    }

    public ColorThemeID TraceColorTheme
    {
        get => _traceColorTheme;
        set => Set(ref _traceColorTheme, NoColors(value));
    }

    public ColorThemeID LeaderColorTheme
    {
        get => _leaderColorTheme;
        // Unlike the other looks, this setter stores Colors as given.
        set => Set(ref _leaderColorTheme, value);
    }

    public ColorThemeID CoinColorTheme
    {
        get => _coinColorTheme;
        set => Set(ref _coinColorTheme, NoColors(value));
    }

    public ColorThemeID UnloadingColorTheme
    {
        get => _unloadingColorTheme;
        set => Set(ref _unloadingColorTheme, NoColors(value));
    }

    /// <summary>Decorative look — a palette choice makes no sense for it.</summary>
    private static ColorThemeID NoColors(ColorThemeID t) => t == ColorThemeID.Colors ? ColorThemeID.Valdemex : t;

    /// <summary>The colour theme for a countdown look.</summary>
    public ColorThemeID ColorThemeFor(CountdownLayout layout) => layout switch
    {
        CountdownLayout.Ring => DefaultColorTheme,
        CountdownLayout.Trace => TraceColorTheme,
        CountdownLayout.Leader => LeaderColorTheme,
        CountdownLayout.Coin => CoinColorTheme,
        CountdownLayout.Unloading => UnloadingColorTheme,
        _ => ColorThemeID.Valdemex,
    };

    /// <summary>
    /// Assigns through the property setters, so the NoColors rule, notification and debounced save
    /// all apply; a layout not listed here is ignored.
    /// </summary>
    public void SetColorTheme(ColorThemeID theme, CountdownLayout layout)
    {
        switch (layout)
        {
            case CountdownLayout.Ring: DefaultColorTheme = theme; break;
            case CountdownLayout.Trace: TraceColorTheme = theme; break;
            case CountdownLayout.Leader: LeaderColorTheme = theme; break;
            case CountdownLayout.Coin: CoinColorTheme = theme; break;
            case CountdownLayout.Unloading: UnloadingColorTheme = theme; break;
        }
    }

    /// <summary>Restore every countdown look to its built-in defaults.</summary>
    public void ResetAppearance()
    {
        CountdownLayout = CountdownLayout.Ring;
        // The chained assignment runs each setter from right to left; the edits land inside one
        // 400 ms window and so end in one save.
        DefaultColorTheme = TraceColorTheme = LeaderColorTheme = CoinColorTheme = UnloadingColorTheme = ColorThemeID.Valdemex;
    }

    public bool AutoOpenMeetingUrl
    {
        get => _autoOpenMeetingUrl;
        set => Set(ref _autoOpenMeetingUrl, value);
    }

    public bool SkipCountdownIfAlreadyJoined
    {
        get => _skipIfJoined;
        set => Set(ref _skipIfJoined, value);
    }

    public bool SkipCountdownIfInAnotherMeeting
    {
        get => _skipIfInAny;
        set => Set(ref _skipIfInAny, value);
    }

    public string ReminderAlertSound
    {
        get => _reminderAlertSound;
        // An empty value means reminders inherit AlertSound, as EffectiveReminderSound shows.
        set => Set(ref _reminderAlertSound, value ?? "");
    }

    /// <summary>What a new reminder inherits — its own sound, else 致汐's.</summary>
    [JsonIgnore]
    public string EffectiveReminderSound =>
        !string.IsNullOrWhiteSpace(_reminderAlertSound) ? _reminderAlertSound : _alertSound;

    public bool ReminderSoundEnabled
    {
        get => _reminderSoundEnabled;
        set => Set(ref _reminderSoundEnabled, value);
    }

    public bool ReminderSkipIfInMeeting
    {
        get => _reminderSkipIfInMeeting;
        set => Set(ref _reminderSkipIfInMeeting, value);
    }

    public int ReminderSnoozeMinutes
    {
        get => _reminderSnoozeMinutes;
        set => Set(ref _reminderSnoozeMinutes, Math.Clamp(value, ReminderSnoozeMin, ReminderSnoozeMax));
    }

    public bool ReminderCompactInMeeting
    {
        get => _reminderCompactInMeeting;
        set => Set(ref _reminderCompactInMeeting, value);
    }

    public bool CountdownCompactInMeeting
    {
        get => _countdownCompactInMeeting;
        set => Set(ref _countdownCompactInMeeting, value);
    }

    public bool CountdownAllScreens
    {
        get => _countdownAllScreens;
        set => Set(ref _countdownAllScreens, value);
    }

    public List<string> CountdownScreenIds
    {
        get => _countdownScreenIds;
        // Touch runs even when the same list instance is assigned again.
        set { _countdownScreenIds = value ?? new List<string>(); Touch(); }
    }

    public bool ReminderAllScreens
    {
        get => _reminderAllScreens;
        set => Set(ref _reminderAllScreens, value);
    }

    public List<string> ReminderScreenIds
    {
        get => _reminderScreenIds;
        set { _reminderScreenIds = value ?? new List<string>(); Touch(); }
    }

    public bool LaunchAtLogin
    {
        get => _launchAtLogin;
        set
        {
            // The OS login item is synced only on a real change outside loading; Load syncs the
            // loaded value itself.
            if (Set(ref _launchAtLogin, value) && !_loading) LoginItemService.Sync(value);
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set => Set(ref _isPaused, value);
    }

    public SleepSchedule SleepSchedule
    {
        get => _sleepSchedule;
        // The assigned instance is normalized in place and kept, and a null becomes a fresh
        // schedule.
        set { _sleepSchedule = value ?? new SleepSchedule(); _sleepSchedule.Normalize(); Touch(); }
    }

    public bool SleepAllowReminderAlarms
    {
        get => _sleepAllowReminderAlarms;
        set => Set(ref _sleepAllowReminderAlarms, value);
    }

    /// <summary>Sleep window end if inside a scheduled window, not suppressed, and the toggle is on — else null.</summary>
    public DateTime? ScheduledSleepEnd(DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        var s = _sleepSchedule;
        if (!s.Enabled) return null;
        // SleepEngine gives the end of the window containing the given time, or null outside any
        // window.
        var end = SleepEngine.ActiveWindow(s, at);
        if (end == null) return null;
        var suppressed = SleepEngine.ParseDateTime(s.SuppressedUntil);
        // A suppression still in the future cancels the scheduled window; once the time reaches
        // SuppressedUntil the window counts again.
        if (suppressed is DateTime t && at < t) return null;
        return end;
    }

    /// <remarks>
    /// True while sleep is switched on by hand or a scheduled sleep window is active.
    /// </remarks>
    public bool IsSleeping(DateTime? now = null) => _isPaused || IsScheduledSleepNow(now);

    public bool IsScheduledSleepNow(DateTime? now = null) => ScheduledSleepEnd(now) != null;

    public void SetSleepSwitch(bool on, DateTime? now = null)
    {
        // Switching on only sets the manual pause; the schedule is left untouched.
        if (on) { IsPaused = true; return; }
        // Switching off while a scheduled window is active would still leave IsSleeping true, so
        // the window is suppressed until its own end.
        if (ScheduledSleepEnd(now) is DateTime end)
        {
            // A copy is edited and assigned through the setter, which normalizes it, notifies and
            // saves.
            var s = _sleepSchedule.Clone();
            s.SuppressedUntil = SleepEngine.FormatDateTime(end);
            SleepSchedule = s;
        }
        IsPaused = false;
    }

    public void PruneSleepSuppression(DateTime? now = null)
    {
        // No suppression means nothing to prune, so no save is scheduled.
        if (_sleepSchedule.SuppressedUntil == null) return;
        // A suppression still in the future is kept; one already passed, or one that does not
        // parse to a time, is cleared.
        if (SleepEngine.ParseDateTime(_sleepSchedule.SuppressedUntil) is DateTime t
            && (now ?? DateTime.Now) < t) return;
        var s = _sleepSchedule.Clone();
        s.SuppressedUntil = null;
        SleepSchedule = s;
    }

    public List<string> CalendarUrls
    {
        get => _calendarUrls;
        set { _calendarUrls = value ?? new List<string>(); Touch(); }
    }

    /// <summary>Custom names for calendar URLs (URL → name; blank/absent = auto-detect).</summary>
    public Dictionary<string, string> CalendarNames
    {
        get => _calendarNames;
        set { _calendarNames = value ?? new Dictionary<string, string>(); Touch(); }
    }

    /// <summary>
    /// Entries that are not absolute URIs are skipped here but stay stored in CalendarUrls.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Uri> CalendarUris =>
        _calendarUrls.Select(s => Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null)
                     .OfType<Uri>();

    public bool AddCalendarUrl(string url, string? name = null)
    {
        // Trimmed before the duplicate check, so " x " and "x" count as the same URL; an empty
        // result or an ordinal duplicate returns false and changes nothing.
        url = url.Trim();
        if (url.Length == 0 || _calendarUrls.Contains(url, StringComparer.Ordinal)) return false;
        _calendarUrls.Add(url);
        Touch(nameof(CalendarUrls));
        // The name is stored only after the URL is added; an empty name goes to SetCalendarName's
        // removal branch and so stores nothing.
        if (name != null) SetCalendarName(url, name);
        return true;
    }

    public void RemoveCalendarUrl(string url)
    {
        // The URL must match a stored entry exactly, since no trimming happens here.
        if (!_calendarUrls.Remove(url)) return;
        Touch(nameof(CalendarUrls));
        // Its custom name goes too, so no orphaned entry is left in CalendarNames.
        if (_calendarNames.Remove(url)) Touch(nameof(CalendarNames));
    }

    /// <summary>A calendar's custom name, if any.</summary>
    public string? CalendarName(string url) =>
        _calendarNames.TryGetValue(url, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : null;

    public void SetCalendarName(string url, string name)
    {
        if (string.IsNullOrEmpty(name)) { if (_calendarNames.Remove(url)) Touch(nameof(CalendarNames)); return; }
        // Names longer than 60 characters are cut, so a 75-character name keeps its first 60.
        var n = name.Length > 60 ? name[..60] : name;
        if (_calendarNames.TryGetValue(url, out var cur) && cur == n) return;   // round-trip of sync — no churn
        _calendarNames[url] = n;
        Touch(nameof(CalendarNames));
    }

    /// <summary>meeting id → its start time (used to expire dismissals once the meeting has passed).</summary>
    public Dictionary<string, DateTime> DismissedMeetings
    {
        get => _dismissed;
        set { _dismissed = value ?? new Dictionary<string, DateTime>(); Touch(); }
    }

    /// <summary>
    /// A dismissal lapses at the meeting's start: dismissed at 09:00 for a 10:00 meeting, it is
    /// true at 09:59 and false from 10:00 on.
    /// </summary>
    public bool IsDismissed(string meetingId) =>
        _dismissed.TryGetValue(meetingId, out var t) && t > DateTime.Now;

    public void Dismiss(Meeting meeting)
    {
        // Dismissing again keeps the first recorded start time.
        if (_dismissed.ContainsKey(meeting.Id)) return;
        _dismissed[meeting.Id] = meeting.Start;
        Touch(nameof(DismissedMeetings));
    }

    public void RestoreMeeting(string meetingId)
    {
        if (_dismissed.Remove(meetingId)) Touch(nameof(DismissedMeetings));
    }

    public void PruneExpiredDismissals(DateTime? now = null)
    {
        var cutoff = now ?? DateTime.Now;
        // Expired ids are gathered into a list first because the dictionary cannot be changed
        // while it is being enumerated.
        var expired = _dismissed.Where(kv => kv.Value <= cutoff).Select(kv => kv.Key).ToList();
        if (expired.Count == 0) return;
        foreach (var id in expired) _dismissed.Remove(id);
        Touch(nameof(DismissedMeetings));
    }

    // ---------------------------------------------------------------------
    // Standalone reminders.
    // ---------------------------------------------------------------------

    public List<Reminder> Reminders
    {
        get => _reminders;
        set { _reminders = value ?? new List<Reminder>(); Touch(); }
    }

    /// <summary>Truncate a reminder's time to whole minutes — consistent across new/edited/recorded.</summary>
    private static DateTime WholeMinute(DateTime d) => new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0, d.Kind);

    /// <summary>
    /// Returns null when BuildReminder rejects the input, for example a blank title or a time
    /// already past, and the list is left unchanged.
    /// </summary>
    public Reminder? AddReminder(string title, DateTime fireDate,
                                 ReminderRepeat repeatRule = ReminderRepeat.Once,
                                 IEnumerable<DateTime>? extraTimes = null,
                                 IEnumerable<int>? repeatDays = null)
    {
        var id = Guid.NewGuid();
        var reminder = BuildReminder(id, title, fireDate, repeatRule, extraTimes?.ToList() ?? new List<DateTime>(), repeatDays?.ToList() ?? new List<int>());
        if (reminder == null) return null;
        _reminders.Add(reminder);
        // A new sorted list replaces the field, so a reference taken from Reminders earlier no
        // longer sees later changes.
        _reminders = _reminders.OrderBy(x => x.FireDate).ToList();
        Touch(nameof(Reminders));
        return reminder;
    }

    public bool UpdateReminder(Guid id, string title, DateTime fireDate, ReminderRepeat repeatRule,
                               IEnumerable<DateTime>? extraTimes = null, IEnumerable<int>? repeatDays = null)
    {
        // An unknown id returns false before anything is built.
        var idx = _reminders.FindIndex(r => r.Id == id);
        if (idx < 0) return false;
        var reminder = BuildReminder(id, title, fireDate, repeatRule, extraTimes?.ToList() ?? new List<DateTime>(), repeatDays?.ToList() ?? new List<int>());
        // A rejected edit leaves the existing reminder untouched.
        if (reminder == null) return false;
        _reminders[idx] = reminder;
        _reminders = _reminders.OrderBy(x => x.FireDate).ToList();
        Touch(nameof(Reminders));
        // Tell an open editor this reminder was saved (by id), so its delete path can't remove a different one.
        ReminderEdited?.Invoke(this, id);
        return true;
    }

    /// <summary>
    /// Validates input and builds a new reminder; it reads no store state and depends only on its
    /// arguments and the current time.
    /// </summary>
    private static Reminder? BuildReminder(Guid id, string rawTitle, DateTime fireDate, ReminderRepeat repeatRule,
                                           List<DateTime> extraTimes, List<int> repeatDays)
    {
        var title = rawTitle.Trim();
        if (title.Length == 0) return null;
        // Titles are trimmed first, then cut to 200 characters.
        if (title.Length > 200) title = title[..200];

        // Seconds and fractions are dropped, so 09:30:45.5 becomes 09:30:00, and the DateTime kind
        // is kept.
        fireDate = WholeMinute(fireDate);                       // same shape as custom extras
        extraTimes = extraTimes.Select(WholeMinute).ToList();

        // Custom weekly rule: chosen weekdays + the shared times of day (1-7, Sunday=1).
        var custom = new HashSet<int>(repeatDays.Where(d => d >= 1 && d <= 7));
        if (repeatRule == ReminderRepeat.Custom && custom.Count > 0)
        {
            // Only the time of day matters: 09:30 becomes 570, and 09:30 on two different dates
            // collapses into one entry.
            var minutes = new[] { fireDate }.Concat(extraTimes)
                                    .Select(t => t.Hour * 60 + t.Minute)
                                    .Distinct().OrderBy(m => m)
                                    .ToList();                  // the shared text boxes: fireDate + extras
            // The search starts at the later of now and the last second before the chosen date, so
            // a future start date is honoured; with fireDate next Monday and Mon/Wed selected on a
            // Tuesday, the first occurrence is that Monday, not tomorrow.
            var beforeFireDay = fireDate.Date.AddSeconds(-1);   // first-occurrence search starts from now
            var start = DateTime.Now > beforeFireDay ? DateTime.Now : beforeFireDay;
            var first = Reminder.NextOccurrence(minutes, custom, start);
            // No future occurrence means the reminder is rejected and the caller gets null.
            if (first == null) return null;                     // every minute has passed — "past remind"
            return new Reminder
            {
                Id = id, Title = title, FireDate = first.Value,
                RepeatRule = ReminderRepeat.Custom,
                RepeatDays = custom.OrderBy(d => d).ToList(),
                TimesOfDay = minutes,
            };
        }

        // From here every rule requires the primary time itself to be in the future.
        if (fireDate <= DateTime.Now) return null;              // block nonsense past remind
        var primary = fireDate;
        var more = new List<DateTime>();
        if (repeatRule == ReminderRepeat.Custom)
        {
            var now = DateTime.Now;
            // Future, distinct, stored in FULL-date order — a later date than today no longer sinks.
            var all = new[] { fireDate }.Concat(extraTimes)
                                .Where(t => t > now)
                                .Distinct().OrderBy(t => t)
                                .ToList();
            if (all.Count > 0)                                  // else every time's passed — "no future remind"
            {
                primary = all[0];
                more = all.Skip(1).ToList();
            }
        }

        // For rules other than Custom, extra times are ignored and LaterTimes stays empty.
        return new Reminder
        {
            Id = id, Title = title, FireDate = primary,
            RepeatRule = repeatRule, LaterTimes = more,
        };
    }

    /// <summary>
    /// Advanced yields the next occurrence of a repeating reminder; null means none is left, so the
    /// reminder is removed.
    /// </summary>
    public void CompleteReminder(Guid id)
    {
        var idx = _reminders.FindIndex(r => r.Id == id);
        if (idx < 0) return;
        var next = _reminders[idx].Advanced();
        if (next != null)
        {
            _reminders[idx] = next;
            _reminders = _reminders.OrderBy(x => x.FireDate).ToList();
        }
        else _reminders.RemoveAt(idx);
        Touch(nameof(Reminders));
    }

    public void RemoveReminder(Guid id)
    {
        if (_reminders.RemoveAll(r => r.Id == id) > 0) Touch(nameof(Reminders));
    }

    /// <summary>
    /// Drops every reminder at or before the cutoff, repeating or not; nothing is advanced here,
    /// unlike the load-time normalization.
    /// </summary>
    public void PruneExpiredReminders(DateTime? now = null)
    {
        var cutoff = now ?? DateTime.Now;
        var kept = _reminders.Where(r => r.FireDate > cutoff).ToList();
        if (kept.Count != _reminders.Count) { _reminders = kept; Touch(nameof(Reminders)); }
    }

    /// <summary>
    /// Runs inside Load with the field assigned directly, so no notification is raised; overdue
    /// reminders that can advance past now are kept in advanced form and the rest are dropped.
    /// </summary>
    private void NormalizeRemindersOnLoad()
    {
        var now = DateTime.Now;
        var normalized = new List<Reminder>();
        foreach (var r in _reminders)
        {
            if (r.FireDate > now) normalized.Add(r);
            else if (r.Advanced(now) is { } adv) normalized.Add(adv);
        }
        _reminders = normalized.OrderBy(r => r.FireDate).ToList();
    }

    // ---------------------------------------------------------------------
    // Persistence — debounced atomic JSON saves.
    // ---------------------------------------------------------------------

    private readonly object _saveLock = new();
    /// <summary>
    /// Flush can be reached from Load, the dispatcher and direct callers, so the temporary-file
    /// write and move are serialized here.
    /// </summary>
    private readonly object _ioLock = new();   // serializes the atomic tmp-write+move
    /// <summary>
    /// Created lazily on the first save request and reused for every later one.
    /// </summary>
    private Timer? _saveTimer;

    private void ScheduleSave()
    {
        lock (_saveLock)
        {
            _saveTimer ??= new Timer(_ => FlushOnUiThread(), null,
                           Timeout.Infinite, Timeout.Infinite);
            // Each call restarts the one-shot countdown: edits at 0, 200 and 500 ms produce a
            // single save at about 900 ms.
            _saveTimer.Change(400, Timeout.Infinite);
        }
    }

    /// <remarks>
    /// <see cref="Flush"/> serializes the whole store, walking the same lists and
    /// dictionaries (<see cref="DismissedMeetings"/>, <see cref="CalendarUrls"/>, …)
    /// that the UI thread mutates. The 400 ms debounce timer fires on a pool thread,
    /// so the save is marshalled onto the UI dispatcher to keep enumeration and
    /// mutation on a single thread.
    /// </remarks>
    private void FlushOnUiThread()
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, or when already on the UI thread, the save runs at once on the
            // current thread.
            if (dispatcher == null || dispatcher.CheckAccess()) Flush();
            else dispatcher.BeginInvoke(new Action(Flush));
        }
        catch
        {
            // Debounced background persistence must never crash because the
            // UI dispatcher is shutting down.
        }
    }

    /// <summary>
    /// Public, so callers can force an immediate save; it serializes every public property not
    /// marked JsonIgnore.
    /// </summary>
    public void Flush()
    {
        try
        {
            lock (_ioLock)
            {
                var json = JsonSerializer.Serialize(this, JsonOptions);
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var temp = FilePath + ".tmp";
                // Writing the whole sealed file before moving it means a failed write never
                // replaces the existing settings file.
                File.WriteAllBytes(temp, Protect(json));    // sealed
                File.Move(temp, FilePath, overwrite: true);
            }
        }
        catch
        {
            // Disk errors on save must never crash the app — the next save retries.
        }
    }

    public static SettingsStore Load()
    {
        SettingsStore? loaded = null;
        try
        {
            // A missing file simply leaves loaded null, which falls back to defaults without any
            // ".bad" copy.
            if (File.Exists(FilePath))
                loaded = JsonSerializer.Deserialize<SettingsStore>(Unprotect(File.ReadAllBytes(FilePath)), JsonOptions);
        }
        catch
        {
            // Corrupt settings — fall back to defaults rather than failing to start. The unreadable
            // file is copied aside first, so the save below does not destroy the user's settings.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
        }

        loaded ??= new SettingsStore();
        // The steps between setting and clearing this flag change state without scheduling
        // debounced saves.
        loaded._loading = true;
        loaded.NormalizeRemindersOnLoad();
        // Guards against a missing schedule before normalizing it.
        loaded._sleepSchedule ??= new SleepSchedule();
        loaded._sleepSchedule.Normalize();
        // Clears a suppression that expired while the app was not running.
        loaded.PruneSleepSuppression();
        loaded._loading = false;
        IndigoTheme.ApplyMode(loaded._appearanceMode);
        LoginItemService.Sync(loaded.LaunchAtLogin);
        // The closing save writes the normalized state and rewrites any plaintext file in sealed
        // form.
        loaded.Flush();
        return loaded;
    }

    // ---------------------------------------------------------------------
    // Sealing — WINDOWS-ONLY at rest. DPAPI (user-scope) encrypts settings.json so the
    // calendar SAS tokens and dismissed meetings stop sitting in plaintext on disk.
    // ---------------------------------------------------------------------
    private static byte[] Protect(string json)
    {
        // CurrentUser scope ties the blob to the Windows user account, so a copy of the file
        // cannot be unsealed under another account.
        var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        // Layout on disk: the four marker bytes followed directly by the DPAPI blob.
        var output = new byte[Marker.Length + sealed_.Length];
        Buffer.BlockCopy(Marker, 0, output, 0, Marker.Length);
        Buffer.BlockCopy(sealed_, 0, output, Marker.Length, sealed_.Length);
        return output;
    }

    private static string Unprotect(byte[] file)
    {
        // A file must be longer than the marker and start with it to count as sealed; ordinary
        // JSON, which begins with text, fails this check.
        var hasMarker = file.Length > Marker.Length;
        for (var i = 0; hasMarker && i < Marker.Length; i++) hasMarker = file[i] == Marker[i];
        // Plaintext is decoded as UTF-8 with any leading byte-order mark removed.
        if (!hasMarker) return Encoding.UTF8.GetString(file).TrimStart('\uFEFF');   // pre-upgrade plaintext
        var sealed_ = new byte[file.Length - Marker.Length];
        Buffer.BlockCopy(file, Marker.Length, sealed_, 0, sealed_.Length);
        // Throws if the blob was sealed by another user or with other entropy; Load catches that
        // and falls back to defaults.
        var plain = ProtectedData.Unprotect(sealed_, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }
}
