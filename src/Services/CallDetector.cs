using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Valdemex.Services;

/// <summary>
/// Tells from the open windows' titles whether I am on a call — a Meet, Zoom, Teams, Webex,
/// BlueJeans or Whereby call in any browser tab or app window. A browser window's title is its
/// active tab's title.
/// </summary>
public static class CallDetector
{
    // The call services and the hosts of their links (lowercased, a dot boundary before each).
    private static readonly (string Service, string[] Hosts)[] Services =
    [
        ("Meet", ["meet.google.com"]),
        ("Zoom", ["zoom.us", "zoomgov.com"]),
        ("Teams", ["teams.microsoft.com", "teams.live.com"]),
        ("Webex", ["webex.com"]),
        ("BlueJeans", ["bluejeans.com"]),
        ("Whereby", ["whereby.com"]),
    ];

    // A Meet call's tab reads "Meet - abc-defg-hij" or "Meet – <title>"; the Meet home page is
    // "Google Meet", which is not a call.
    private static readonly Regex MeetCall = new(@"^Meet [-–] ", RegexOptions.CultureInvariant);

    // The other services count only when the title also says it is a meeting, call or webinar,
    // so "Zoom Meeting" counts and "Chat | Microsoft Teams" does not.
    private static readonly Regex CallWord = new(@"\b(meeting|call|webinar)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The service whose call a window title shows, or null for any other window.</summary>
    public static string? ServiceInTitle(string title)
    {
        if (MeetCall.IsMatch(title)) return "Meet";
        if (!CallWord.IsMatch(title)) return null;
        foreach (var (service, _) in Services.Skip(1))
            if (Regex.IsMatch(title, $@"\b{service}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return service;
        return null;
    }

    /// <summary>The service a meeting link opens, or null for another link or none.</summary>
    public static string? ServiceOf(Uri? link)
    {
        var host = link?.Host.ToLowerInvariant() ?? "";
        foreach (var (service, hosts) in Services)
            if (hosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal)))
                return service;
        return null;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    /// <summary>The services of the calls open right now, one entry a call window.</summary>
    public static List<string> OpenCalls()
    {
        var calls = new List<string>();
        EnumWindows((hWnd, _) =>
        {
            // Hidden windows are skipped: an app can keep a hidden window titled like a call.
            if (!IsWindowVisible(hWnd)) return true;
            var length = GetWindowTextLength(hWnd);
            if (length == 0) return true;
            var text = new StringBuilder(length + 1);
            GetWindowText(hWnd, text, text.Capacity);
            if (ServiceInTitle(text.ToString()) is { } service) calls.Add(service);
            return true;
        }, IntPtr.Zero);
        return calls;
    }
}
