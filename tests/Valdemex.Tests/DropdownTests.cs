using Valdemex.Services;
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
        Assert.Equal(web, DropdownFormat.WebCalendarUrl(uri, IcsParser.ExtractEmailFromCalendarUrl(uri)).AbsoluteUri);
    }

    [Fact]
    public void OffersOnlyANewerUndismissedVersion()
    {
        var running = new Version(1, 2, 0, 0);
        var newer = new UpdateInfo("1.3.0", new Uri("https://vendor.example/download"));
        Assert.Same(newer, UpdateService.Offer(newer, running, ""));
        Assert.Null(UpdateService.Offer(newer with { Version = "1.2.0.0" }, running, ""));
        Assert.Null(UpdateService.Offer(newer, running, "1.3.0"));
    }
}
