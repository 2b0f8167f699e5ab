/*
 * Edit helpers that change a draft SleepSchedule in place while the user arranges custom sleep
 * times. Each per-day operation goes through Slots, which pads CustomSlots to seven non-null day
 * lists indexed Monday=0 to Sunday=6. Slots returns the live list, so every add, remove or clear
 * lands directly in the draft.
 */
using System.Linq;

namespace Valdemex.Models;

/// <summary>Helpers for the sleep editor UI. Glossary: "time" is drag-select clock code (<see
/// cref="SleepSlot"/>); the editor copy calls that block "time" and calls 0..n slots within a
/// day "times".</summary>
public static class SleepEditorLogic
{
    public static void SetRepeat(SleepSchedule draft, SleepRepeat repeat)
    {
        draft.Repeat = repeat;
    }

    /// <summary>
    /// Returns the Monday-based index of the draft's start date, or -1 when Date is not a valid
    /// yyyy-MM-dd string.
    /// </summary>
    public static int WeeklyDayIndex(SleepSchedule draft)
    {
        return SleepEngine.TryParseDate(draft.Date, out var d) ? SleepEngine.DayIndex(d) : -1;
    }

    public static bool DayHasTimes(SleepSchedule draft, int day)
    {
        return Slots(draft, day).Count > 0;
    }

    public static int TotalSlotCount(SleepSchedule draft)
    {
        var n = 0;
        for (int d = 0; d < 7; d++) n += Slots(draft, d).Count;
        return n;
    }

    /// <summary>
    /// Fills an empty day with one slot copied from the draft's default Start and End. It returns
    /// false and changes nothing if the day already has slots.
    /// </summary>
    public static bool SeedEmptyDay(SleepSchedule draft, int day)
    {
        var list = Slots(draft, day);
        if (list.Count > 0) return false;
        list.Add(new SleepSlot(draft.Start, draft.End));
        return true;
    }

    public static SleepSlot AddSlot(SleepSchedule draft, int day)
    {
        var list = Slots(draft, day);
        SleepSlot next;
        if (list.Count == 0)
            next = new SleepSlot(draft.Start, draft.End);
        else
        {
            var prev = list[^1];
            // The new slot starts an hour after the last slot's end and lasts an hour, wrapping at
            // midnight. Example: a previous end of 22:30 gives 23:30–00:30, because FormatMinutes
            // also wraps 1470 back to 30.
            var newStart = (SleepEngine.ParseMinutes(prev.End) + 60) % 1440;
            next = new SleepSlot(SleepEngine.FormatMinutes(newStart), SleepEngine.FormatMinutes(newStart + 60));
        }
        list.Add(next);
        return next;
    }

    public static void RemoveSlot(SleepSchedule draft, int day, int slotIndex)
    {
        var list = Slots(draft, day);
        // An out-of-range index is ignored rather than thrown.
        if (slotIndex >= 0 && slotIndex < list.Count) list.RemoveAt(slotIndex);
    }

    public static void CopyToAllDays(SleepSchedule draft, int day)
    {
        // The source slots are cloned before the loop. Otherwise clearing the source day inside
        // the loop would also empty the copy being spread.
        var source = Slots(draft, day).Select(s => s.Clone()).ToList();
        for (int d = 0; d < 7; d++)
        {
            var list = Slots(draft, d);
            list.Clear();
            // Each day gets its own clones, so a later edit on one day does not show up on the
            // others.
            foreach (var s in source) list.Add(s.Clone());
        }
    }

    public static List<SleepSlot> Slots(SleepSchedule draft, int day)
    {
        // The day must be 0–6. CustomSlots is created or padded to seven entries first, so such an
        // index always exists.
        draft.CustomSlots ??= SleepSchedule.EmptyWeek();
        while (draft.CustomSlots.Count < 7) draft.CustomSlots.Add(new List<SleepSlot>());
        draft.CustomSlots[day] ??= new List<SleepSlot>();
        return draft.CustomSlots[day];
    }
}
