namespace Valdemex.Models;

/// <summary>
/// One occurrence of a calendar event, as IcsParser expands it. <c>Title</c> is the event's
/// SUMMARY; CalendarService stamps <c>CalendarName</c> on each meeting of a named feed.
/// </summary>
public sealed record Meeting(string Id, string Uid, string Summary, DateTime Start, DateTime End,
    string? Location, string? Description, Uri? MeetingUrl, bool IsRecurring, string? Provider,
    ParticipationStatus Participation)
{
    public string Title => Summary;
    public string? CalendarName { get; init; }
}
