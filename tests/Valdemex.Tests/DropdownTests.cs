/*
 * Tests two things the dropdown relies on: which provider a calendar feed address belongs to and
 * which web calendar page "Schedule a meeting" opens for it, and that UpdateService offers the
 * update LicenseStandIn publishes until it is dismissed. The update test talks to a real loopback
 * listener on a free port.
 */
using Valdemex.Services;
using Valdemex.Stubs;
using Valdemex.Views.Dropdown;
using Xunit;

namespace Valdemex.Tests;

public class DropdownTests
{
    // What "Schedule a meeting" opens for a feed: the provider's web calendar, for the feed's account.
    [Theory]
    [InlineData("https://calendar.google.com/calendar/ical/ann%40gmail.com/private-abc/basic.ics",
        "Google", "https://calendar.google.com/calendar/r?authuser=ann%40gmail.com")]
    [InlineData("https://outlook.office365.com/owa/calendar/0a1b2c/bob@contoso.com/calendar.ics",
        "Microsoft", "https://outlook.office.com/calendar/?login_hint=bob%40contoso.com")]
    [InlineData("webcal://p42-caldav.icloud.com/published/2/MTIzNDU2",
        "Apple", "https://www.icloud.com/calendar/")]
    public void ScheduleOpensTheProvidersWebCalendar(string feed, string provider, string web)
    {
        var uri = new Uri(feed);
        Assert.Equal(provider, DropdownFormat.ProviderName(uri));
        // The account is read from the feed address itself; when one is found, the web address
        // carries it as authuser or login_hint with the @ escaped as %40, and the Apple row
        // expects no account in the address.
        Assert.Equal(web, DropdownFormat.WebCalendarUrl(uri, IcsParser.ExtractEmailFromCalendarUrl(uri)).AbsoluteUri);
    }

    // The stand-in publishes a newer version: it is offered until dismissed. Publishing nothing offers nothing.
    [Fact]
    public async Task StandInsPublishedUpdateIsOfferedUntilDismissed()
    {
        // The dismissed version lives here: UpdateService reads it through the first delegate and
        // writes it through the second.
        var dismissed = "";
        // Each listener gets its own free loopback port, taken fresh from FreePort.
        var port = LicenseServiceTests.FreePort();
        // Disposing the listener at the end of the block stops it, which ends its answer loop.
        using (LicenseStandIn.Start(port, "9.4.0", "https://downloads.example.org/valdemex-9.4.0.exe"))
        {
            var updates = new UpdateService(() => dismissed, v => dismissed = v, $"http://127.0.0.1:{port}");
            await updates.CheckAsync();
            // Assert.Equal compares two separate UpdateInfo instances, so the check passes only on
            // equal version and download address.
            Assert.Equal(new UpdateInfo("9.4.0", new Uri("https://downloads.example.org/valdemex-9.4.0.exe")), updates.Available);
            // Dismiss clears Available and writes "9.4.0" through the setter.
            updates.Dismiss();
            Assert.Null(updates.Available);
            Assert.Equal("9.4.0", dismissed);
        }
        port = LicenseServiceTests.FreePort();
        // Started with no version, the listener answers /v1/update with a 404 refusal, so nothing
        // is offered.
        using (LicenseStandIn.Start(port))
        {
            var updates = new UpdateService(() => "", _ => { }, $"http://127.0.0.1:{port}");
            await updates.CheckAsync();
            Assert.Null(updates.Available);
        }
    }
}
