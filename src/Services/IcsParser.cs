using System.Globalization;
using System.Linq;
using System.Text;
using Valdemex.Models;

namespace Valdemex.Services;

/// <summary>
/// Parses an RFC 5545 calendar payload into <see cref="Meeting"/> objects, expanding
/// recurrences and resolving attendee participation.
/// </summary>
public static class IcsParser
{
    public const int MaxPayloadBytes = 5 * 1024 * 1024;
    public const int MaxRecurrenceInstances = 365;

    /// <summary>
    /// A meeting as assembled from the VEVENT, before recurrence expansion.
    /// </summary>
    private sealed class RawEvent
    {
        public string Uid = Guid.NewGuid().ToString().ToUpperInvariant();
        public string Summary = "Meeting";
        public string? Location;
        public string? Description;
        public Uri? Url;
        public DateTime? Start;
        public DateTime? End;
        public bool AllDay;
        public Dictionary<string, string>? RRule;
        public DateTime? RecurrenceId;
        public string? Status;
        public List<DateTime> ExDates = new();
        public ParticipationStatus Participation;
    }

    private static readonly Dictionary<string, TimeZoneInfo?> ZoneCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object ZoneLock = new();

    /// <summary>
    /// Parses an iCalendar payload into the meetings that intersect the given window, expanding
    /// recurring events into concrete occurrences.
    /// </summary>
    public static List<Meeting> Parse(byte[] data, DateTime from, DateTime to, string? userEmail = null)
    {
        if (data.Length > MaxPayloadBytes)
        {
            throw new IcsParseException(IcsParseError.PayloadTooLarge,
                "Calendar feed is unusually large (over 5 MB).");
        }

        string text;
        try
        {
            // Strict UTF-8: a bad payload (HTML error page, images, ...) fails loudly instead of
            // silently turning into junk.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(data);
        }
        catch (DecoderFallbackException)
        {
            throw new IcsParseException(IcsParseError.NotUtf8, "Calendar feed is not valid UTF-8.");
        }

        // A byte-order mark would otherwise glue itself onto the first property name.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }

        var windowStart = from.ToUniversalTime();
        var windowEnd = to.ToUniversalTime();

        var lines = UnfoldLines(text);
        var events = ExtractEvents(lines);
        string? normalisedEmail = userEmail?.Trim().ToLowerInvariant();

        var raws = events.Select(e => ParseEvent(e, normalisedEmail)).ToList();

        // RECURRENCE-ID overrides: for each recurring series (by UID), the original start-times
        // of individual occurrences the organizer moved/edited. Those are suppressed in the
        // expansion below and replaced by the corresponding non-recurring override event's own
        // Meeting (generated at its normal position by Expand).
        var overriddenOriginals = new Dictionary<string, List<DateTime>>();
        foreach (var raw in raws)
        {
            if (raw.RecurrenceId is DateTime rid)
            {
                if (!overriddenOriginals.TryGetValue(raw.Uid, out var list))
                {
                    list = new List<DateTime>();
                    overriddenOriginals[raw.Uid] = list;
                }
                list.Add(rid);
            }
        }

        var meetings = new List<Meeting>();
        foreach (var raw in raws)
        {
            // STATUS is already trimmed and upper-cased by ParseEvent, so an exact match suffices.
            // A cancelled override drops out here, but its RECURRENCE-ID was collected above, so
            // that occurrence vanishes from the series too.
            if (raw.Status == "CANCELLED")
            {
                continue;
            }

            overriddenOriginals.TryGetValue(raw.Uid, out var suppressing);
            meetings.AddRange(Expand(raw, windowStart, windowEnd, suppressing ?? new List<DateTime>()));
        }

        // Ids are "UID@unix-seconds", so two VEVENTs with the same UID and start (such as a
        // duplicated event) yield one meeting. The first one in feed order wins, and only after
        // that is the list sorted by start.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return meetings
            .Where(m => seen.Add(m.Id))
            .OrderBy(m => m.Start)
            .ToList();
    }

    // ---- Unfolding ----

    /// <summary>
    /// Undoes RFC 5545 line folding (§3.1): any line that continues an earlier one starts with a
    /// space or tab, and its leading whitespace was inserted by folding.
    /// </summary>
    private static List<string> UnfoldLines(string text)
    {
        var normalised = text.Replace("\r\n", "\n");
        var unfolded = new List<string>();
        foreach (var raw in normalised.Split('\n'))
        {
            // A continuation line with nothing before it is kept as its own line instead of being
            // dropped. Only the single folding character is removed; any further leading
            // whitespace is kept.
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && unfolded.Count > 0)
            {
                unfolded[unfolded.Count - 1] += raw[1..];
                continue;
            }

            unfolded.Add(raw);
        }

        return unfolded;
    }

    private static List<List<string>> ExtractEvents(List<string> lines)
    {
        var events = new List<List<string>>();
        List<string>? current = null;
        int nested = 0;
        foreach (var line in lines)
        {
            // Exact, case-sensitive match. Any nested BEGIN:VEVENT restarts the current event, and
            // lines outside an event are ignored, as are the lines of a component inside it (a
            // VALARM's own SUMMARY and DESCRIPTION are not the event's).
            if (line == "BEGIN:VEVENT")
            {
                current = new List<string>();
                nested = 0;
            }
            else if (line == "END:VEVENT")
            {
                if (current is not null)
                {
                    events.Add(current);
                }

                current = null;
            }
            else if (current is not null && line.StartsWith("BEGIN:", StringComparison.Ordinal))
            {
                nested++;
            }
            else if (nested > 0)
            {
                if (line.StartsWith("END:", StringComparison.Ordinal)) nested--;
            }
            else
            {
                current?.Add(line);
            }
        }

        return events;
    }

    // ---- Property lines ----

    private static RawEvent ParseEvent(List<string> lines, string? userEmail)
    {
        var raw = new RawEvent();
        var attendees = new List<(string Email, string Partstat)>();
        string? organizerEmail = null;
        string? msBusyStatus = null;
        string? msIntended = null;
        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            // Property parameters contain no colons in practice (times carry TZID param + date).
            string name = line[..colon];
            // Unescaping happens before parameters are read, and it runs on every property, date
            // values included.
            string value = UnescapeText(line[(colon + 1)..]);

            var nameParts = name.Split(';');
            string baseName = nameParts[0].ToUpperInvariant();
            var prms = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < nameParts.Length; i++)
            {
                string param = nameParts[i];
                int eq = param.IndexOf('=');
                if (eq > 0 && eq < param.Length - 1)
                {
                    prms[param[..eq].ToUpperInvariant()] = param[(eq + 1)..];
                }
            }

            switch (baseName)
            {
                case "UID":
                    if (value.Length > 0) raw.Uid = value;
                    break;
                case "SUMMARY":
                    raw.Summary = value.Length == 0 ? "Meeting" : value;
                    break;
                case "LOCATION":
                    raw.Location = value.Length == 0 ? null : value;
                    break;
                case "DESCRIPTION":
                    raw.Description = value.Length == 0 ? null : value;
                    break;
                case "URL":
                    raw.Url = SanitizeUrl(value);
                    break;
                case "DTSTART":
                    // The value is parsed twice; both calls take the same input and return the
                    // same result. AllDay is sticky once set.
                    raw.Start = ParseDate(value, prms).Date;
                    raw.AllDay = ParseDate(value, prms).AllDay || raw.AllDay;
                    break;
                case "DTEND":
                    raw.End = ParseDate(value, prms).Date;
                    break;
                case "RRULE":
                    raw.RRule = ParseRRule(value);
                    break;
                case "EXDATE":
                    // One EXDATE may list several dates, separated by commas.
                    foreach (var part in value.Split(','))
                    {
                        if (ParseDate(part, prms).Date is DateTime exDate)
                        {
                            raw.ExDates.Add(exDate);
                        }
                    }

                    break;
                case "RECURRENCE-ID":
                    raw.RecurrenceId = ParseDate(value, prms).Date;
                    break;
                case "STATUS":
                    raw.Status = value.Trim().ToUpperInvariant();
                    break;
                case "ATTENDEE":
                    // Attendees keep their upper-cased PARTSTAT, with NEEDS-ACTION assumed when
                    // the parameter is absent.
                    if (EmailFromMailto(value) is string att)
                    {
                        string partstat = prms.TryGetValue("PARTSTAT", out var p)
                            ? p
                            : "NEEDS-ACTION";
                        attendees.Add((att, partstat.ToUpperInvariant()));
                    }

                    break;
                case "ORGANIZER":
                    organizerEmail = EmailFromMailto(value);
                    break;
                case "X-MICROSOFT-CDO-BUSYSTATUS":
                    msBusyStatus = value.Trim().ToUpperInvariant();
                    break;
                case "X-MICROSOFT-CDO-INTENDEDSTATUS":
                    msIntended = value.Trim().ToUpperInvariant();
                    break;
            }
        }

        raw.Participation = ResolveParticipation(
            attendees, organizerEmail, userEmail, raw.Status, msBusyStatus, msIntended);

        // A missing DTEND becomes one local day for all-day events and one hour otherwise. For
        // example, 09:00 gives 10:00.
        if (raw.End is null && raw.Start is DateTime start)
        {
            raw.End = raw.AllDay
                ? AddLocalDays(start, 1)
                : start.AddSeconds(3600);
        }

        return raw;
    }

    /// <summary>
    /// Which attendee entry is ours decides; absent that, our own organiser copy counts as
    /// accepted, and anything we can't decide defaults to accepted.
    /// </summary>
    private static ParticipationStatus ResolveParticipation(
        List<(string Email, string Partstat)> attendees,
        string? organizerEmail,
        string? userEmail,
        string? status,
        string? msBusyStatus,
        string? msIntendedStatus)
    {
        if (!string.IsNullOrEmpty(userEmail))
        {
            foreach (var (email, partstat) in attendees)
            {
                // Emails are already lower-cased by EmailFromMailto and userEmail by Parse, so
                // ordinal equality is a case-insensitive match.
                if (email == userEmail)
                {
                    return ParticipationFor(partstat);
                }
            }
        }

        if (!string.IsNullOrEmpty(userEmail)
            && organizerEmail is not null
            && organizerEmail.ToLowerInvariant() == userEmail)
        {
            return ParticipationStatus.Accepted;
        }

        // With no attendees there is nobody to decline, so the event counts as accepted.
        if (attendees.Count == 0)
        {
            return ParticipationStatus.Accepted;
        }

        // Exchange's own busy/intended status wins over whatever is written in the attendees'
        // PARTSTAT values.
        if (msBusyStatus == "TENTATIVE")
        {
            return ParticipationStatus.Tentative;
        }

        if (msIntendedStatus == "TENTATIVE")
        {
            return ParticipationStatus.Tentative;
        }

        if (status?.ToUpperInvariant() == "TENTATIVE")
        {
            return ParticipationStatus.Tentative;
        }

        // These checks run only when the user is not among the attendees, so they summarise
        // everyone's replies. Any ACCEPTED wins, then any DECLINED, then all NEEDS-ACTION.
        // TENTATIVE mixed only with NEEDS-ACTION gives Tentative; anything else falls through to
        // Accepted.
        var parts = attendees.Select(a => a.Partstat).ToList();
        if (parts.Contains("ACCEPTED"))
        {
            return ParticipationStatus.Accepted;
        }

        if (parts.Contains("DECLINED") && !parts.Contains("ACCEPTED"))
        {
            return ParticipationStatus.Declined;
        }

        if (parts.All(p => p == "NEEDS-ACTION"))
        {
            return ParticipationStatus.NeedsAction;
        }

        if (parts.All(p => p == "TENTATIVE" || p == "NEEDS-ACTION"))
        {
            return ParticipationStatus.Tentative;
        }

        return ParticipationStatus.Accepted;
    }

    private static ParticipationStatus ParticipationFor(string partstat) => partstat.ToUpperInvariant() switch
    {
        "ACCEPTED" => ParticipationStatus.Accepted,
        "TENTATIVE" => ParticipationStatus.Tentative,
        "DECLINED" => ParticipationStatus.Declined,
        "DELEGATED" => ParticipationStatus.Delegated,
        _ => ParticipationStatus.NeedsAction
    };

    /// <summary>
    /// Extracts the email address from a calendar-publish URL's path. Exchange's
    /// publish/webcal URL (<c>/owa/calendar/&lt;UUID&gt;/&lt;address&gt;/calendar.ics</c>) embeds
    /// the account address as a path segment while the feed's ORGANIZER is a non-address
    /// distinguished name, so this is the only place that address is visible in that shape of
    /// feed.
    /// </summary>
    public static string? ExtractEmailFromCalendarUrl(Uri url)
    {
        foreach (var segment in url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(segment);
            }
            catch
            {
                // Invalid percent-encoding: skip this segment.
                continue;
            }

            if (decoded.Contains('@') && decoded.Contains('.') && !decoded.Contains('/'))
            {
                var trimmed = decoded.Trim();
                if (trimmed.Split('@', StringSplitOptions.RemoveEmptyEntries).Length == 2)
                {
                    return trimmed.ToLowerInvariant();
                }
            }
        }

        return null;
    }

    private static string? EmailFromMailto(string raw)
    {
        // Lower-casing here is what keeps every attendee and organiser address comparable to the
        // normalised user email.
        string v = raw.Trim().ToLowerInvariant();
        int idx = v.IndexOf("mailto:", StringComparison.Ordinal);
        if (idx >= 0)
        {
            string rest = v[(idx + "mailto:".Length)..].Trim();
            return rest.Length == 0 ? null : rest;
        }

        return v.Contains('@') ? v : null;
    }

    // ---- Dates ----

    /// <summary>
    /// Parses DTSTART/DTEND/EXDATE/RECURRENCE-ID, including VALUE=DATE (all-day), TZIDs given
    /// as paths instead of ids, and floating times.
    /// </summary>
    private static (DateTime? Date, bool AllDay) ParseDate(string value, Dictionary<string, string> prms)
    {
        prms.TryGetValue("VALUE", out var kind);
        // An 8-character value is treated as a date even without VALUE=DATE. For example,
        // "20240301" counts as all-day.
        bool allDay = kind == "DATE" || value.Length == 8;

        string? tzid = prms.TryGetValue("TZID", out var tz) ? tz.Trim().Trim('"') : null;
        bool trailingZ = value.EndsWith("Z", StringComparison.Ordinal);
        string core = trailingZ ? value[..^1] : value;

        if (allDay)
        {
            if (!DateTime.TryParseExact(core, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var ymd))
            {
                return (null, true);
            }

            // A date with no TZID is taken as local midnight.
            var zone = (tzid is null ? null : FindZone(tzid)) ?? TimeZoneInfo.Local;
            return (WallToUtc(ymd, zone), true);
        }

        if (!DateTime.TryParseExact(core, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
        {
            return (null, false);
        }

        TimeZoneInfo zoneOut;
        if (trailingZ)
        {
            zoneOut = TimeZoneInfo.Utc;
        }
        else if (tzid is not null && FindZone(tzid) is TimeZoneInfo found)
        {
            zoneOut = found;
        }
        else
        {
            zoneOut = TimeZoneInfo.Local;
        }

        return (WallToUtc(parsed, zoneOut), false);
    }

    private static DateTime WallToUtc(DateTime wall, TimeZoneInfo zone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        // Ambiguous fall-back times are not valid-time errors; ConvertTimeToUtc picks the
        // standard-time reading for them.
        if (zone.IsInvalidTime(wall))
        {
            // Spring-forward gap: nudge into a valid hour instead of throwing.
            wall = wall.AddHours(1);
        }

        return TimeZoneInfo.ConvertTimeToUtc(wall, zone);
    }

    /// <summary>
    /// Resolves a TZID to a zone: Windows id, IANA id (converted), path form
    /// (<c>/mozilla.org/20050126_1/Europe/London</c>) or an etc/UTC alias.
    /// </summary>
    private static TimeZoneInfo? FindZone(string id)
    {
        id = id.Trim().Trim('"');
        if (id.Length == 0)
        {
            return null;
        }

        // The cache stores null results as well, so unknown TZIDs are resolved only once. The lock
        // makes the shared dictionary usable from concurrent Parse calls.
        lock (ZoneLock)
        {
            if (ZoneCache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var resolved = ResolveZone(id);
            ZoneCache[id] = resolved;
            return resolved;
        }
    }

    private static TimeZoneInfo? ResolveZone(string id)
    {
        if (id.Equals("UTC", StringComparison.OrdinalIgnoreCase)
            || id.Equals("GMT", StringComparison.OrdinalIgnoreCase)
            || id.Equals("Z", StringComparison.OrdinalIgnoreCase)
            || id.Equals("Etc/UTC", StringComparison.OrdinalIgnoreCase))
        {
            return TimeZoneInfo.Utc;
        }

        if (TryFind(id) is TimeZoneInfo windowsOrIana)
        {
            return windowsOrIana;
        }

        if (id.StartsWith("/", StringComparison.Ordinal))
        {
            var parts = id.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // <source>/<version>/<area>/<city> -> <area>/<city>, then <city>.
            if (parts.Length >= 2 && TryFind(parts[^2] + "/" + parts[^1]) is TimeZoneInfo cityArea)
            {
                return cityArea;
            }

            if (parts.Length >= 1 && TryFind(parts[^1]) is TimeZoneInfo byCity)
            {
                return byCity;
            }
        }

        return null;
    }

    private static TimeZoneInfo? TryFind(string id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch
        {
        }

        try
        {
            // On Windows only Windows ids are in the system list; mail feeds carry IANA ids.
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId)
                && !string.IsNullOrEmpty(windowsId))
            {
                return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
            }
        }
        catch
        {
        }

        try
        {
            // On Linux/macOS only IANA ids are in the system list; an Outlook feed carries
            // Windows ids instead.
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId)
                && !string.IsNullOrEmpty(ianaId))
            {
                return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// UTC instants for local wall clock; spring-forward gaps nudge into a valid hour instead of
    /// throwing.
    /// </summary>
    private static DateTime LocalToUtc(DateTime local)
    {
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (TimeZoneInfo.Local.IsInvalidTime(wall))
        {
            wall = wall.AddHours(1);
        }

        return TimeZoneInfo.ConvertTimeToUtc(wall, TimeZoneInfo.Local);
    }

    /// <summary>
    /// Adds <paramref name="days"/> local calendar days. Walks wall-clock time so the all-day end
    /// date stays correct when the step crosses a daylight-saving change.
    /// </summary>
    private static DateTime AddLocalDays(DateTime utc, int days)
    {
        try
        {
            var local = utc.ToLocalTime();
            return LocalToUtc(local.AddDays(days));
        }
        catch
        {
            // A local time outside the DateTime range makes this fall back to plain 24-hour days.
            return utc.AddDays(days);
        }
    }

    /// <summary>
    /// Comparing by local calendar day means an EXDATE or override suppresses any occurrence that
    /// falls on the same local day, not only the exact instant.
    /// </summary>
    private static bool IsSameDay(DateTime aUtc, DateTime bUtc) =>
        aUtc.ToLocalTime().Date == bUtc.ToLocalTime().Date;

    // ---- RRULE ----

    private static Dictionary<string, string> ParseRRule(string value)
    {
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var piece in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = piece.IndexOf('=');
            if (eq > 0 && eq < piece.Length - 1)
            {
                parts[piece[..eq].ToUpperInvariant()] = piece[(eq + 1)..];
            }
        }

        return parts;
    }

    /// <summary>
    /// Undoes RFC 5545 escaping: backslash-comma, backslash-semicolon, backslash-backslash and
    /// newlines become their literal characters in text-valued properties.
    /// </summary>
    private static string UnescapeText(string input)
    {
        if (input.IndexOf('\\') < 0)
        {
            return input;
        }

        var output = new StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '\\' && i + 1 < input.Length)
            {
                char next = input[++i];
                if (next == 'n' || next == 'N')
                {
                    output.Append('\n');
                }
                else
                {
                    output.Append(next);
                }
            }
            else if (c == '\\')
            {
                // A lone trailing backslash ends the value and is dropped.
                break;
            }
            else
            {
                output.Append(c);
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Rejects anything that isn't http(s): schemes like javascript:, data: or file: end up in
    /// a button that opens a browser.
    /// </summary>
    private static Uri? SanitizeUrl(string raw)
    {
        // Only spaces and tabs are trimmed, since newlines were already removed by unfolding.
        if (!Uri.TryCreate(raw.Trim(' ', '\t'), UriKind.Absolute, out var url))
        {
            return null;
        }

        string scheme = url.Scheme.ToLowerInvariant();
        return scheme == "https" || scheme == "http" ? url : null;
    }

    // ---- Expansion ----

    private static List<Meeting> Expand(RawEvent raw, DateTime windowStart, DateTime windowEnd,
        List<DateTime> suppressing)
    {
        if (raw.Start is not DateTime start || raw.End is not DateTime end)
        {
            return new List<Meeting>();
        }

        var duration = end - start;

        if (raw.RRule is null)
        {
            // Both ends are inclusive, so an event that ends exactly at the window start is still
            // kept.
            if (start > windowEnd || end < windowStart)
            {
                return new List<Meeting>();
            }

            return new List<Meeting> { MakeMeeting(raw, start, duration, isRecurring: false) };
        }

        return ExpandRecurrence(raw, start, duration, windowStart, windowEnd, suppressing);
    }

    private static Meeting MakeMeeting(RawEvent raw, DateTime startUtc, TimeSpan duration, bool isRecurring)
    {
        var endUtc = startUtc + duration;
        // The start is converted to whole seconds, so starts that differ by less than a second
        // share an id.
        long startStamp = ((DateTimeOffset)DateTime.SpecifyKind(startUtc, DateTimeKind.Utc))
            .ToUnixTimeSeconds();
        string id = $"{raw.Uid}@{startStamp}";

        var meetingUrl = MeetingLinkExtractor.FirstMeetingUrl(
            string.Join("\n", new[] { raw.Url?.AbsoluteUri, raw.Location, raw.Description }
                .Where(s => s is not null)));

        return new Meeting(
            Id: id,
            Uid: raw.Uid,
            Summary: raw.Summary,
            Start: DateTime.SpecifyKind(startUtc, DateTimeKind.Utc).ToLocalTime(),
            End: DateTime.SpecifyKind(endUtc, DateTimeKind.Utc).ToLocalTime(),
            Location: raw.Location,
            Description: raw.Description,
            MeetingUrl: meetingUrl,
            IsRecurring: isRecurring,
            Provider: null,
            Participation: raw.Participation);
    }

    private static List<Meeting> ExpandRecurrence(RawEvent raw, DateTime start, TimeSpan duration,
        DateTime windowStart, DateTime windowEnd, List<DateTime> suppressing)
    {
        var meetings = new List<Meeting>();

        if (raw.RRule is null || !raw.RRule.TryGetValue("FREQ", out var freq))
        {
            return meetings;
        }

        int interval = 1;
        if (raw.RRule.TryGetValue("INTERVAL", out var intervalValue)
            && int.TryParse(intervalValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
        {
            interval = i;
        }

        // An INTERVAL of zero or below becomes 1. Without that, the cursor would never advance.
        interval = Math.Max(1, interval);

        int? count = null;
        if (raw.RRule.TryGetValue("COUNT", out var countValue)
            && int.TryParse(countValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c))
        {
            count = c;
        }

        DateTime? until = null;
        if (raw.RRule.TryGetValue("UNTIL", out var untilValue))
        {
            // A timed UNTIL is read as UTC, and a date alone as local midnight, like an all-day
            // start. A TZID-style local UNTIL without "Z" fails to parse and is ignored.
            var fmt = untilValue.Contains('T') ? "yyyyMMdd'T'HHmmss'Z'" : "yyyyMMdd";
            if (DateTime.TryParseExact(untilValue, fmt, CultureInfo.InvariantCulture,
                    (fmt == "yyyyMMdd" ? DateTimeStyles.AssumeLocal : DateTimeStyles.AssumeUniversal) | DateTimeStyles.AdjustToUniversal, out var u))
            {
                until = DateTime.SpecifyKind(u, DateTimeKind.Utc);
            }
        }

        var byDay = ByDayWeekdays(raw.RRule);
        // BYDAY is used only with WEEKLY. For other frequencies it is ignored and each step emits
        // the cursor alone.
        bool isWeeklyByDay = freq.ToUpperInvariant() == "WEEKLY" && byDay.Count > 0;

        // A weekly rule with a BYDAY list means "a weekly pattern on these weekdays", not "one
        // meeting a week on the original weekday". For FREQ=WEEKLY we therefore walk the week of
        // the original occurrence and emit an instance for each matching weekday, honouring
        // INTERVAL by skipping whole off weeks. Week boundaries follow local time.
        var cursor = start;
        if (isWeeklyByDay)
        {
            var startLocal = start.ToLocalTime();
            int offset = (int)startLocal.DayOfWeek; // Sunday == 0, matching RFC 5545 SU..SA
            // This moves to the local Sunday of the start's week. For example, a Wednesday start
            // steps back 3 days.
            cursor = AddLocalDays(start, -offset);
        }

        // Each step is counted from the first cursor, so a monthly series on the 31st that passes
        // a shorter month comes back to the 31st instead of keeping the shorter month's day.
        var origin = cursor;

        int produced = 0;
        int iterations = 0;
        bool reachedEnd = false;

        // The 1460-step cap bounds long daily series that start far before the window, for example
        // four years of daily steps.
        while (!reachedEnd && iterations < 1460 && cursor <= windowEnd)
        {
            iterations++;

            var occurrences = isWeeklyByDay
                ? byDay.Select(d => AddLocalDays(cursor, d))
                    .Where(d => d >= start)
                    .OrderBy(d => d)
                    .ToList()
                : new List<DateTime> { cursor };

            foreach (var occurrence in occurrences)
            {
                if (count is int c0 && produced >= c0)
                {
                    reachedEnd = true;
                    break;
                }

                if (until is DateTime u0 && occurrence > u0)
                {
                    reachedEnd = true;
                    break;
                }

                if (occurrence > windowEnd)
                {
                    reachedEnd = true;
                    break;
                }

                // COUNT counts every occurrence, skipped or not, which is how RFC 5545 defines it.
                // The occurrences before the window also count toward it.
                produced++;

                bool skipped = raw.ExDates.Any(ex => IsSameDay(ex, occurrence))
                    || suppressing.Any(s => IsSameDay(s, occurrence));

                // Occurrences that end before the window are still counted but produce no meeting.
                if (!skipped && occurrence + duration >= windowStart)
                {
                    meetings.Add(MakeMeeting(raw, occurrence, duration, isRecurring: true));
                    if (meetings.Count >= MaxRecurrenceInstances)
                    {
                        reachedEnd = true;
                        break;
                    }
                }
            }

            if (reachedEnd)
            {
                break;
            }

            var next = Step(origin, freq, interval * iterations);
            // A missing or non-advancing step, such as an unknown FREQ or a date past the DateTime
            // range, ends the series.
            if (next is not DateTime n || n <= cursor)
            {
                break;
            }

            cursor = n;
        }

        return meetings;
    }

    /// <summary>
    /// Weekday indexes (0 = Sunday … 6 = Saturday, RFC 5545 convention) from
    /// <c>BYDAY="MO,WE,FR"</c>. Occurrence numbers such as <c>2TU</c> or <c>-1FR</c> keep their
    /// weekday suffix; unrecognised entries are ignored.
    /// </summary>
    private static List<int> ByDayWeekdays(Dictionary<string, string>? rrule)
    {
        if (rrule is null || !rrule.TryGetValue("BYDAY", out var value) || string.IsNullOrWhiteSpace(value))
        {
            return new List<int>();
        }

        var codes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["SU"] = 0, ["MO"] = 1, ["TU"] = 2, ["WE"] = 3, ["TH"] = 4, ["FR"] = 5, ["SA"] = 6
        };

        var result = new SortedSet<int>();
        foreach (var token in value.Split(','))
        {
            string entry = token.Trim();
            // Only the last two letters decide the weekday. For example, "2TU" and "-1TU" both
            // mean Tuesday, so the ordinal is lost.
            if (entry.Length >= 2 && codes.TryGetValue(entry[^2..], out var d))
            {
                result.Add(d);
            }
        }

        return result.ToList();
    }

    private static DateTime? Step(DateTime currentUtc, string freq, int interval)
    {
        try
        {
            var local = currentUtc.ToLocalTime();
            return freq.ToUpperInvariant() switch
            {
                "DAILY" => LocalToUtc(local.AddDays(interval)),
                "WEEKLY" => LocalToUtc(local.AddDays(7 * interval)),
                "MONTHLY" => LocalToUtc(local.AddMonths(interval)),
                "YEARLY" => LocalToUtc(local.AddYears(interval)),
                _ => null
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

public sealed class IcsParseException : Exception
{
    public IcsParseError Error { get; }
    public IcsParseException(IcsParseError error, string message) : base(message) => Error = error;
}
