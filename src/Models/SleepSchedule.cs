using System.Collections.Generic;
using System.Globalization;

namespace Valdemex.Models;

/// <summary>
/// Device sleep quiet hours — the user's night schedule: how it repeats, an anchor date, the
/// start/end times, per-day custom slots and a snooze deadline.
/// </summary>
public sealed class SleepSchedule
{
    public const string DefaultStart = "22:00";
    public const string DefaultEnd = "07:00";

    /// <summary>How the schedule repeats.</summary>
    public SleepRepeat Repeat { get; set; } = SleepRepeat.Daily;

    /// <summary>Anchor date (yyyy-MM-dd).</summary>
    public string Date { get; set; } = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public string Start { get; set; } = DefaultStart;
    public string End { get; set; } = DefaultEnd;

    /// <summary>
    /// Whether the sleep protection is on (off by default). A snooze leaves this as it is and uses
    /// <see cref="SuppressedUntil"/> instead.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// A snooze: an ISO deadline before which the schedule is not applied. Null = off.
    /// </summary>
    public string? SuppressedUntil { get; set; }

    /// <summary>
    /// Per-day sleep windows for <see cref="SleepRepeat.Custom"/> mode — 7 lists of slots indexed by
    /// weekday (index 0 = Monday…6 = Sunday). Empty = no slots that day.
    /// </summary>
    public List<List<SleepSlot>> CustomSlots { get; set; } = EmptyWeek();

    /// <summary>
    /// Builds seven fresh, independent lists (Monday to Sunday) so slots added to one day never
    /// appear on another.
    /// </summary>
    public static List<List<SleepSlot>> EmptyWeek()
    {
        List<List<SleepSlot>> list = new(7);
        for (int i = 0; i < 7; i++)
            list.Add(new List<SleepSlot>());
        return list;
    }

    /// <summary>Deep copy.</summary>
    public SleepSchedule Clone()
    {
        var copy = new SleepSchedule
        {
            Enabled = Enabled,
            Repeat = Repeat,
            Date = Date,
            Start = Start,
            End = End,
            SuppressedUntil = SuppressedUntil,
            CustomSlots = EmptyWeek(),
        };
        // Only the first seven day lists are copied; extra entries are dropped and a short list
        // leaves the remaining days empty, so the copy always has exactly seven days.
        for (int i = 0; i < 7 && i < CustomSlots.Count; i++)
        {
            // A null day list stays empty in the copy instead of throwing.
            if (CustomSlots[i] is null) continue;
            foreach (var slot in CustomSlots[i])
                copy.CustomSlots[i].Add(slot.Clone());
        }
        return copy;
    }

    /// <summary>Clamps times, dates and edge cases back to valid values.</summary>
    public void Normalize()
    {
        Start = SleepEngine.NormalizeTime(Start, DefaultStart);
        End = SleepEngine.NormalizeTime(End, DefaultEnd);

        // An unparseable anchor date falls back to today, in the same invariant yyyy-MM-dd format
        // the initializer uses.
        if (!SleepEngine.TryParseDate(Date, out _))
            Date = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // An out-of-range enum value, e.g. from a hand-edited settings file, falls back to Daily.
        if (!Enum.IsDefined(typeof(SleepRepeat), Repeat))
            Repeat = SleepRepeat.Daily;

        // A malformed snooze deadline is dropped.
        if (SuppressedUntil is not null && SleepEngine.ParseDateTime(SuppressedUntil) is null)
            SuppressedUntil = null;

        // Rebuilds the week from scratch: null days and null slots are skipped, days past the
        // seventh are dropped, and every slot's times are clamped, so later code can index days 0
        // to 6 without checks.
        var week = EmptyWeek();
        if (CustomSlots is not null)
        {
            for (int d = 0; d < 7 && d < CustomSlots.Count; d++)
            {
                if (CustomSlots[d] is null) continue;
                foreach (var slot in CustomSlots[d])
                    if (slot is not null)
                        week[d].Add(new SleepSlot(SleepEngine.NormalizeTime(slot.Start, DefaultStart),
                                                  SleepEngine.NormalizeTime(slot.End, DefaultEnd)));
            }
        }
        CustomSlots = week;
    }
}
