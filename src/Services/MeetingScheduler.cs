using System.Windows.Threading;
using Valdemex.Countdown;
using Valdemex.Models;

namespace Valdemex.Services;

/// <summary>
/// The meeting and reminder engine, created at start as App.Scheduler. It keeps the calendar
/// fresh, opens each meeting's countdown CountdownSeconds before its start and each reminder's
/// screen at its time, and prunes what time has made stale. The licence gate stops both.
/// </summary>
public sealed class MeetingScheduler
{
    private readonly SettingsStore _settings;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(5) };
    // Meeting id → start, for meetings whose countdown moment was handled: one countdown each.
    private readonly Dictionary<string, DateTime> _counted = new(StringComparer.Ordinal);
    // Reminder id → when it may open again: DateTime.MaxValue while on screen, the snooze's end
    // while snoozed.
    private readonly Dictionary<Guid, DateTime> _heldReminders = new();
    private MeetingCountdown? _countdown;
    private Meeting? _next;

    public CalendarService Calendar { get; }

    /// <summary>Raised when the next upcoming meeting changes: a refresh, a dismissal, or its start passing.</summary>
    public event EventHandler? NextMeetingChanged;

    /// <summary>Starts at once: the first refresh, the refresh interval and the one-second clock.</summary>
    public MeetingScheduler(SettingsStore settings)
    {
        _settings = settings;
        Calendar = new CalendarService(settings);
        Calendar.MeetingsChanged += (_, _) => CheckNextMeeting(DateTime.Now);
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SettingsStore.CalendarUrls) or nameof(SettingsStore.CalendarNames)) RefreshNow();
        };
        _refresh.Tick += (_, _) =>
        {
            RefreshNow();
            // A signed-in licence checks in on each refresh, so it is renewed before its CheckBy.
            if (LicenseService.Shared.IsSignedIn) _ = LicenseService.Shared.RefreshAsync();
        };
        _clock.Tick += (_, _) => Tick();
        RefreshNow();
        _refresh.Start();
        _clock.Start();
    }

    public void RefreshNow() => _ = Calendar.RefreshAsync();

    private void Tick()
    {
        var now = DateTime.Now;
        _settings.PruneExpiredDismissals(now);
        _settings.PruneSleepSuppression(now);
        foreach (var id in _counted.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) _counted.Remove(id);
        CheckNextMeeting(now);
        if (LicenseService.Shared.Gate == null)
        {
            CheckCountdown(now);
            CheckReminders(now);
        }
        // What is still past its time now came due behind the licence gate and is dropped; a
        // reminder on screen or snoozed keeps the list until it is answered.
        if (_heldReminders.Count == 0) _settings.PruneExpiredReminders(now);
    }

    private void CheckNextMeeting(DateTime now)
    {
        // Calendar.Meetings is sorted by start and holds no declined meeting.
        var next = Calendar.Meetings.FirstOrDefault(m => m.Start > now && !_settings.IsDismissed(m.Id));
        if (next == _next) return;
        _next = next;
        NextMeetingChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CheckCountdown(DateTime now)
    {
        // One countdown at a time, and none while asleep.
        if (_countdown != null || _settings.IsSleeping(now)) return;
        foreach (var m in Calendar.Meetings)
        {
            var secondsLeft = (m.Start - now).TotalSeconds;
            if (secondsLeft <= 0 || secondsLeft > _settings.CountdownSeconds || !_counted.TryAdd(m.Id, m.Start)) continue;
            if (_settings.IsDismissed(m.Id) || m.Participation == ParticipationStatus.Declined) continue;
            var calls = CallDetector.OpenCalls();
            // Already joined: a call is open on the service this meeting's link opens.
            var joined = CallDetector.ServiceOf(m.MeetingUrl) is { } service && calls.Contains(service);
            // Another meeting: an open call other than the one this meeting's link opens.
            if ((_settings.SkipCountdownIfAlreadyJoined && joined)
                || (_settings.SkipCountdownIfInAnotherMeeting && calls.Count > (joined ? 1 : 0))) continue;
            _countdown = new MeetingCountdown(m, secondsLeft, _settings,
                _settings.CountdownCompactInMeeting && calls.Count > 0, () => _countdown = null);
            return;
        }
    }

    private void CheckReminders(DateTime now)
    {
        // A held reminder that was deleted meanwhile is let go.
        var ids = _settings.Reminders.Select(r => r.Id).ToHashSet();
        foreach (var id in _heldReminders.Keys.Where(id => !ids.Contains(id)).ToList()) _heldReminders.Remove(id);
        foreach (var r in _settings.Reminders.Where(r => r.FireDate <= now).ToList())
        {
            if (_heldReminders.TryGetValue(r.Id, out var until) && until > now) continue;
            var inCall = CallDetector.OpenCalls().Count > 0;
            if (inCall && _settings.ReminderSkipIfInMeeting)
            {
                // Skipped for good: a repeating reminder moves on to its next time.
                _heldReminders.Remove(r.Id);
                _settings.CompleteReminder(r.Id);
                continue;
            }
            _heldReminders[r.Id] = DateTime.MaxValue;
            var id = r.Id;
            _ = new ReminderAlert(r, _settings, inCall && _settings.ReminderCompactInMeeting, snoozed =>
            {
                if (snoozed) _heldReminders[id] = DateTime.Now.AddMinutes(_settings.ReminderSnoozeMinutes);
                else _heldReminders.Remove(id);
            });
        }
    }
}
