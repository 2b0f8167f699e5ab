using System.Text.RegularExpressions;

namespace Valdemex.Services;

/// <summary>
/// Extracts the first meeting join URL from a calendar event's text (notes, location).
/// A URL on a known provider host is preferred, and matching is locale-independent.
/// </summary>
public static class MeetingLinkExtractor
{
    // Known meeting-provider hosts (lowercased, www. stripped).
    private static readonly string[] ProviderHosts =
    [
        "zoom.us", "zoomgov.com",
        "meet.google.com",
        "teams.microsoft.com", "teams.live.com",
        "webex.com", "gotomeeting.com", "goto.com",
        "bluejeans.com",
        "whereby.com",
        "around.co",
        "discord.gg", "discord.com",
        "slack.com",
        "8x8.vc", "jit.si", "meet.jit.si",
        "ringcentral.com",
        "skype.com",
    ];

    // Paths that look like an actual join URL; prefer these over a bare provider link
    // (e.g. a Zoom host/account URL) that can still live in the notes.
    private static readonly string[] JoinPathHints =
    [
        "/j/", "/wc/", "/s/", "/huddle/", "/meetup-join", "/l/meetup-join",
        "/meet/", "/join", "/event/",
    ];

    /// Matches https:// URLs.
    private static readonly Regex UrlRegex = new(@"https://[^\s<>""'\\]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// First URL on a known meeting-provider host, preferring real join-path URLs over
    /// generic provider links. Null when none is found.
    public static Uri? FirstMeetingUrl(string? text)
    {
        // Only https links are considered; a plain http join link is never returned.
        if (string.IsNullOrEmpty(text)) return null;
        var urls = ExtractUrls(text);
        if (urls.Count == 0) return null;
        var providerUrls = urls.Where(url =>
        {
            var host = url.Host.ToLowerInvariant();
            // Matching requires a dot boundary, so "us.zoom.us" matches but "notzoom.us" does not.
            return ProviderHosts.Any(p => host == p || host.EndsWith("." + p, StringComparison.Ordinal));
        }).ToList();
        if (providerUrls.Count == 0) return null;
        foreach (var url in providerUrls)
        {
            string path;
            // Percent-encoded paths are decoded before hint matching; a decode failure falls back
            // to the raw path.
            try { path = Uri.UnescapeDataString(url.AbsolutePath).ToLowerInvariant(); }
            catch { path = url.AbsolutePath.ToLowerInvariant(); }
            // The first provider URL in text order that has a join hint wins, even if a bare
            // provider link appears earlier.
            if (JoinPathHints.Any(h => path.Contains(h, StringComparison.Ordinal))) return url;
        }
        // With no join-path URL, the earliest provider link is returned.
        return providerUrls[0];
    }

    private static List<Uri> ExtractUrls(string text)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<Uri>();
        foreach (Match m in UrlRegex.Matches(text))
        {
            var raw = TrimTrailingPunctuation(m.Value);
            // Reject degenerate "https://" matches that trimming would otherwise leave.
            if (raw.Length <= "https://".Length) continue;
            if (Uri.TryCreate(raw, UriKind.Absolute, out var url) &&
                url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(url.Host) &&
                seen.Add(url.AbsoluteUri))
                result.Add(url);
        }
        return result;
    }

    private static string TrimTrailingPunctuation(string s)
    {
        while (s.Length > 0)
        {
            var c = s[^1];
            if (c is '.' or ',' or ';' or ':' or '!' or '?') { s = s[..^1]; continue; }
            // Keep a closing paren/bracket/brace only when it balances an opener inside the URL.
            if (c == ')' && Count(s, '(') < Count(s, ')')) { s = s[..^1]; continue; }
            if (c == ']' && Count(s, '[') < Count(s, ']')) { s = s[..^1]; continue; }
            if (c == '}' && Count(s, '{') < Count(s, '}')) { s = s[..^1]; continue; }
            break;
        }
        return s;
    }

    private static int Count(string s, char c)
    {
        var n = 0;
        foreach (var ch in s) if (ch == c) n++;
        return n;
    }
}
