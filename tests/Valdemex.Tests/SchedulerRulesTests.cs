/*
 * Tests how CallDetector maps window titles and meeting links to a call service name.
 */
using Valdemex.Services;
using Xunit;

namespace Valdemex.Tests;

public class SchedulerRulesTests
{
    [Fact]
    public void CallWindowTitleCountsAndOrdinaryPageDoesNot()
    {
        // Only a title from an actual call counts: a Meet code or "Zoom Meeting" gives the
        // service, while the Meet home page and a Teams chat give null.
        Assert.Equal("Meet", CallDetector.ServiceInTitle("Meet - abc-defg-hij - Google Chrome"));
        Assert.Equal("Zoom", CallDetector.ServiceInTitle("Zoom Meeting"));
        Assert.Null(CallDetector.ServiceInTitle("Google Meet - Google Chrome"));
        Assert.Null(CallDetector.ServiceInTitle("Chat | Microsoft Teams"));
    }

    [Fact]
    public void MeetingLinkNamesTheServiceItsCallShows()
    {
        // ServiceOf must return the same name ServiceInTitle finds for that service's call window,
        // and a host merely ending in the Zoom domain name gives null.
        Assert.Equal(CallDetector.ServiceInTitle("Weekly sync Meeting | Microsoft Teams"),
            CallDetector.ServiceOf(new Uri("https://teams.microsoft.com/l/meetup-join/19%3a")));
        Assert.Null(CallDetector.ServiceOf(new Uri("https://notzoom.us/j/1")));
    }
}
