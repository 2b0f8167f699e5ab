/*
 * Maps reminder weekday numbers (Sunday=1) to short English labels, listed Monday first.
 */
namespace Valdemex.Models;

public static class ReminderWeekdays
{
    /// <summary>
    /// The list order is the display order: Monday first and Sunday last, even though Sunday's
    /// value is 1.
    /// </summary>
    public static readonly IReadOnlyList<(int Value, string Label)> Choices =
        new List<(int Value, string Label)>
        {
            (2, "Mon"), (3, "Tue"), (4, "Wed"), (5, "Thu"), (6, "Fri"), (7, "Sat"), (1, "Sun"),
        };

    /// <summary>
    /// Emits labels in Choices order whatever order the input has; duplicates collapse and unknown
    /// numbers are dropped. For example, {1, 2} gives "Mon Sun".
    /// </summary>
    public static string Label(IEnumerable<int> days)
    {
        var set = new HashSet<int>(days);
        return string.Join(" ", Choices.Where(c => set.Contains(c.Value)).Select(c => c.Label));
    }
}
