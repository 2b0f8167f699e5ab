/*
 * Unit tests for the rules behind meetings, reminders, sleep mode and countdown text: ICS feed
 * parsing, reminder advancing, sleep-window lookup and validation, and countdown formatting. Each
 * test builds its input inline and checks the returned values directly, with no files or network.
 */
using System.Text;
using Valdemex.Models;
using Valdemex.Services;
using Xunit;

namespace Valdemex.Tests;

public class FeedTests
{
    /// <summary>
    /// The weekly standup starts on the 7th and would recur on the 14th, 21st and 28th; the two
    /// EXDATE entries remove the 14th and 21st. The VALARM block inside it must neither become an
    /// event nor replace the event's summary.
    /// </summary>
    private const string Feed = """
        BEGIN:VCALENDAR
        BEGIN:VEVENT
        UID:standup
        SUMMARY:Standup
        DTSTART:20261207T090000Z
        DTEND:20261207T091500Z
        RRULE:FREQ=WEEKLY
        EXDATE:20261214T090000Z,20261221T090000Z
        DESCRIPTION:Join: https://meet.google.com/abc-defg-hij
        BEGIN:VALARM
        ACTION:DISPLAY
        SUMMARY:Alarm
        DESCRIPTION:Reminder
        END:VALARM
        END:VEVENT
        BEGIN:VEVENT
        UID:review
        SUMMARY:Review
        DTSTART:20261215T130000Z
        DTEND:20261215T140000Z
        ATTENDEE;PARTSTAT=DECLINED:mailto:me@example.com
        END:VEVENT
        END:VCALENDAR
        """;

    [Fact]
    public void ParsesLinkRecurrenceExdateAndDeclinedEvent()
    {
        // The window runs from the 6th up to the 31st; the last argument is the user's own
        // address, matched against ATTENDEE lines to read their participation.
        var meetings = IcsParser.Parse(Encoding.UTF8.GetBytes(Feed),
            new DateTime(2026, 12, 6, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 12, 31, 0, 0, 0, DateTimeKind.Utc), "me@example.com");

        // Days are read in UTC so the expected 7 and 28 do not depend on the test machine's zone.
        var standups = meetings.Where(m => m.Uid == "standup").Select(m => m.Start.ToUniversalTime().Day).ToList();
        Assert.Equal(new[] { 7, 28 }, standups);
        Assert.All(meetings.Where(m => m.Uid == "standup"), m =>
        {
            Assert.True(m.IsRecurring);
            // The meeting link is found in the DESCRIPTION text and kept as a Uri.
            Assert.Equal("https://meet.google.com/abc-defg-hij", m.MeetingUrl?.AbsoluteUri);
            Assert.Equal("Standup", m.Title);
        });
        // The declined event is still returned, with its status recorded rather than the event
        // dropped.
        Assert.Equal(ParticipationStatus.Declined, Assert.Single(meetings, m => m.Uid == "review").Participation);
    }

    // The tests run in New York time (test.runsettings), where a date read as UTC midnight is the evening before.
    [Fact]
    public void AllDayEventsKeepTheirLocalDateAndMonthlyKeepsItsDay()
    {
        // The holiday has a date-only start and a daily rule until the 16th, so UNTIL counts
        // inclusively and gives the 15th and 16th. Rent recurs monthly from the 30th of January;
        // February has no 30th, yet December must still fall on the 30th rather than a shortened
        // day.
        const string feed = """
            BEGIN:VCALENDAR
            BEGIN:VEVENT
            UID:holiday
            DTSTART;VALUE=DATE:20261215
            RRULE:FREQ=DAILY;UNTIL=20261216
            END:VEVENT
            BEGIN:VEVENT
            UID:rent
            DTSTART:20260130T090000Z
            RRULE:FREQ=MONTHLY
            END:VEVENT
            END:VCALENDAR
            """;
        var meetings = IcsParser.Parse(Encoding.UTF8.GetBytes(feed),
            new DateTime(2026, 12, 6, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 12, 31, 0, 0, 0, DateTimeKind.Utc));

        // The expected values are local midnights of unspecified kind: an all-day date must stay
        // midnight of its own day, not UTC midnight moved back to the previous evening.
        Assert.Equal(new[] { new DateTime(2026, 12, 15), new DateTime(2026, 12, 16) },
            meetings.Where(m => m.Uid == "holiday").Select(m => m.Start));
        Assert.Equal(30, Assert.Single(meetings, m => m.Uid == "rent").Start.Day);
    }

    [Fact]
    public void RefusesOversizedAndNonUtf8Payloads()
    {
        var from = DateTime.UtcNow;
        // One byte past MaxPayloadBytes is enough to be refused; the cause is checked through the
        // exception's Error value, not its message.
        Assert.Equal(IcsParseError.PayloadTooLarge,
            Assert.Throws<IcsParseException>(() => IcsParser.Parse(new byte[IcsParser.MaxPayloadBytes + 1], from, from.AddDays(1))).Error);
        // 0xFF and 0xFE never occur in valid UTF-8, so decoding must fail with NotUtf8 rather than
        // substitute characters.
        Assert.Equal(IcsParseError.NotUtf8,
            Assert.Throws<IcsParseException>(() => IcsParser.Parse(new byte[] { 0x42, 0xFF, 0xFE }, from, from.AddDays(1))).Error);
    }
}

public class ReminderTests
{
    [Fact]
    public void DailyMovesPastNowAndOnceIsRemoved()
    {
        var r = new Reminder { Title = "Stretch", FireDate = new DateTime(2026, 12, 10, 9, 0, 0), RepeatRule = ReminderRepeat.Daily };
        // Daily at 9:00, asked at 10:00 on the 14th: that day's 9:00 has passed, so Advanced jumps
        // over all missed days straight to the 15th at 9:00.
        Assert.Equal(new DateTime(2026, 12, 15, 9, 0, 0), r.Advanced(new DateTime(2026, 12, 14, 10, 0, 0))!.FireDate);
        r.RepeatRule = ReminderRepeat.Once;
        // A Once reminder has no next occurrence, so Advanced returns null.
        Assert.Null(r.Advanced(new DateTime(2026, 12, 14, 10, 0, 0)));
    }

    [Fact]
    public void CustomWeekdaysFireOnTheNextChosenDay()
    {
        // Monday 14 Dec 2026 at 10:00; the reminder fires Wednesdays (4) and Fridays (6) at 08:30.
        var r = new Reminder
        {
            Title = "Report", FireDate = new DateTime(2026, 12, 1, 8, 30, 0), RepeatRule = ReminderRepeat.Custom,
            RepeatDays = new() { 4, 6 }, TimesOfDay = new() { 8 * 60 + 30 },
        };
        // Asked on Monday at 10:00, the next chosen day is Wednesday the 16th. TimesOfDay holds
        // minutes after midnight, 8 * 60 + 30 = 510 for 08:30, and RepeatDays counts Sunday as 1.
        Assert.Equal(new DateTime(2026, 12, 16, 8, 30, 0), r.Advanced(new DateTime(2026, 12, 14, 10, 0, 0))!.FireDate);
    }
}

public class SleepTests
{
    [Fact]
    public void DailyWindowRunsAcrossMidnight()
    {
        // A start later than the end makes the daily window cross midnight.
        var s = new SleepSchedule { Repeat = SleepRepeat.Daily, Start = "22:00", End = "07:00", Date = "2026-12-01", Enabled = true };
        // At 01:00 the window begun at 22:00 the night before is active, and ActiveWindow returns
        // its end, 07:00 that morning; at noon none is active, so null.
        Assert.Equal(new DateTime(2026, 12, 15, 7, 0, 0), SleepEngine.ActiveWindow(s, new DateTime(2026, 12, 15, 1, 0, 0)));
        Assert.Null(SleepEngine.ActiveWindow(s, new DateTime(2026, 12, 15, 12, 0, 0)));
    }

    [Fact]
    public void CustomValidationFindsOverlapAndEmptyWeeks()
    {
        // A custom week with no slot on any day is CustomEmpty.
        var s = new SleepSchedule { Repeat = SleepRepeat.Custom };
        Assert.Equal(SleepValidation.CustomEmpty, SleepEngine.Validate(s));
        // Both slots sit on the same day and cross midnight, and 23:00–01:00 lies inside
        // 22:00–07:00, so Validate reports Overlap.
        s.CustomSlots[2].Add(new SleepSlot("22:00", "07:00"));
        s.CustomSlots[2].Add(new SleepSlot("23:00", "01:00"));
        Assert.Equal(SleepValidation.Overlap, SleepEngine.Validate(s));
    }
}

public class CountdownFormatTests
{
    [Fact]
    public void AMinuteOrLessReadsInSecondsLongerInMinutes()
    {
        // UsesMinutes picks the style from the length: 60 seconds still reads as bare seconds,
        // "60", while 90 reads as minutes and seconds, "1:30".
        Assert.Equal("60", CountdownFormat.Clock(60, CountdownFormat.UsesMinutes(60)));
        Assert.Equal("1:30", CountdownFormat.Clock(90, CountdownFormat.UsesMinutes(90)));
        Assert.Equal("5 min", CountdownFormat.ShortLabel(300));
    }
}
