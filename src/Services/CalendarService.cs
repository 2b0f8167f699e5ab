/*
 * Fetches the iCalendar feeds listed in settings, keeps events in a window around now, merges
 * them, and publishes the sorted list with an error summary. It then raises a change event on the
 * WPF dispatcher. RefreshAsync lets only one fetch loop run at a time and folds overlapping calls
 * into one more pass. FetchOnceAsync fetches each URL on its own and, when a feed fails, reuses
 * the last good result stored for that URL, removing duplicates by meeting id. TestFeedAsync
 * checks a single URL and touches no instance state.
 */
using System.Net.Http;
using Valdemex.Models;

namespace Valdemex.Services;

public sealed class CalendarService
{
    // One shared client for the whole process. HttpClient owns a connection
    // pool, so building one per request wastes connections and sockets.
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Allows only TLS 1.2 and 1.3 and a 45-second timeout per request. It caps a buffered response
    /// at 64 MiB (67,108,864 bytes); a larger body makes GetAsync throw, which the callers' catch
    /// blocks handle.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 },
            // Let pooled connections be cycled instead of living forever.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        });
        http.Timeout = TimeSpan.FromSeconds(45);
        http.MaxResponseContentBufferSize = 64 * 1024 * 1024;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Valdemex/1.0 (Windows)");
        return http;
    }

    private readonly SettingsStore _settings;
    /// <summary>
    /// 0 when idle and 1 while a refresh loop runs; it is changed only through Interlocked.
    /// </summary>
    private int _fetching;
    /// <summary>
    /// Set by a caller that finds a fetch already running; the running loop clears it before each
    /// pass and repeats if it was set again.
    /// </summary>
    private bool _rerunRequested;

    public IReadOnlyList<Meeting> Meetings { get; private set; } = Array.Empty<Meeting>();
    public DateTime? LastFetched { get; private set; }
    public string? LastError { get; private set; }
    public bool IsFetching => _fetching != 0;

    public event EventHandler? MeetingsChanged;

    public CalendarService(SettingsStore settings) => _settings = settings;

    public async Task RefreshAsync()
    {
        // Exchange returns the old value, so only the caller that turns 0 into 1 runs the loop.
        // Any other caller only asks for another pass, and its Task completes before that pass
        // runs.
        if (Interlocked.Exchange(ref _fetching, 1) != 0)
        {
            _rerunRequested = true;
            return;
        }

        try
        {
            do
            {
                _rerunRequested = false;
                await FetchOnceAsync();
            } while (_rerunRequested);
        }
        catch (Exception ex)
        {
            AppLog.Write("CalendarService.RefreshAsync failed", ex);
        }
        finally
        {
            // Reset in finally so a thrown fetch cannot leave IsFetching stuck at true.
            Interlocked.Exchange(ref _fetching, 0);
        }

        // A request that arrived after the last check of the flag, but before the reset above,
        // still gets its pass.
        if (_rerunRequested) await RefreshAsync();
    }

    // Tolerant: one dead feed must not blank the calendar. Each feed is
    // fetched on its own and merged, and events with the same id across
    // feeds are kept only once.
    private readonly Dictionary<string, List<Meeting>> _lastGood = new(StringComparer.Ordinal);

    private async Task FetchOnceAsync()
    {
        var urls = _settings.CalendarUrls.ToList();
        // With no URLs the cache is cleared as well, so a feed added later cannot fall back to
        // stale events.
        if (urls.Count == 0)
        {
            LastError = "No calendar URL configured.";
            _lastGood.Clear();
            Meetings = Array.Empty<Meeting>();
            RaiseChanged();
            return;
        }

        var now = DateTime.Now;
        // The window runs from one day back to the end of the dropdown's 7-day pager. For example,
        // at 10:00 on the 1st it covers 10:00 on the 31st to midnight ending the 7th.
        var from = now.AddDays(-1);
        var to = now.Date.AddDays(7);

        var merged = new List<Meeting>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var errors = new List<string>();

        // Cached results for URLs removed from settings are dropped so they are never used as a
        // fallback; ToList is needed because the dictionary is changed while enumerating.
        foreach (var k in _lastGood.Keys.Where(k => !urls.Contains(k)).ToList())
            _lastGood.Remove(k);

        foreach (var raw in urls)
        {
            var perFeed = new List<Meeting>();
            var feedFailed = false;
            Uri? url = null;
            string host;
            // A URL that does not parse or uses a scheme such as http is reported and loses its
            // cache, so it gets no fallback.
            if (!Uri.TryCreate((raw ?? "").Trim(), UriKind.Absolute, out url)
                || !IsAcceptableScheme(url))
            {
                errors.Add((string.IsNullOrEmpty(url?.Host) ? raw : url!.Host) + ": rejected (not https)");
                _lastGood.Remove(raw ?? "");
                continue;
            }
            host = string.IsNullOrEmpty(url.Host) ? "calendar" : url.Host;

            try
            {
                // webcal forms are rewritten to https here; the scheme check above ran on the
                // original text.
                using var response = await Http.GetAsync(Normalised(raw.Trim()));
                if ((int)response.StatusCode >= 400)
                {
                    errors.Add($"{host}: HTTP {(int)response.StatusCode}");
                    AddLastGood(raw, merged, seen);
                    continue;
                }

                var data = await response.Content.ReadAsByteArrayAsync();
                var userEmail = IcsParser.ExtractEmailFromCalendarUrl(url);
                // Parsing runs on the thread pool so a UI-thread caller is not blocked.
                var parsed = await Task.Run(() => IcsParser.Parse(data, from, to, userEmail));
                var calendarName = _settings.CalendarName(raw);
                foreach (var m in parsed)
                {
                    // The id is claimed before the declined check, so a declined event still hides
                    // the same id in later feeds. When ids clash, the feed listed first wins.
                    if (!seen.Add(m.Id))
                        continue;
                    if (m.Participation == ParticipationStatus.Declined)
                        continue;
                    perFeed.Add(calendarName is null ? m : m with { CalendarName = calendarName });
                }

                // The cache is replaced only on success and holds just this feed's events not
                // already taken by earlier feeds.
                _lastGood[raw] = perFeed;
                merged.AddRange(perFeed);
            }
            catch (Exception ex)
            {
                feedFailed = true;
                errors.Add($"{host}: {Describe(ex)}");
            }

            // A feed that threw adds its previous events, skipping ids already merged.
            if (feedFailed)
                AddLastGood(raw, merged, seen);
        }

        // List.Sort is unstable, so meetings with equal Start may swap places between refreshes.
        merged.Sort((a, b) => a.Start.CompareTo(b.Start));
        Meetings = merged;
        LastFetched = DateTime.Now;
        LastError = errors.Count == 0 ? null : string.Join(" · ", errors);
        RaiseChanged();
    }

    private void AddLastGood(string urlString, List<Meeting> merged, HashSet<string> seen)
    {
        if (!_lastGood.TryGetValue(urlString, out var prev))
            return;
        foreach (var m in prev)
            if (seen.Add(m.Id))
                merged.Add(m);
    }

    /// <summary>
    /// Uses a wider window (7 days back, 60 ahead) and no email, and leaves Meetings and the cache
    /// untouched. Parse errors return their own message and other errors get a "Could not reach"
    /// prefix.
    /// </summary>
    public static async Task<(bool Ok, string? Error, int Count)> TestFeedAsync(string url)
    {
        url = (url ?? "").Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !IsAcceptableScheme(parsed))
            return (false, "Calendar URL must use https://", 0);
        try
        {
            using var response = await Http.GetAsync(Normalised(url)).ConfigureAwait(false);
            if ((int)response.StatusCode >= 400)
                return (false, $"Calendar server returned HTTP {(int)response.StatusCode}.", 0);

            var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var now = DateTime.Now;
            var from = now.AddDays(-7);
            var to = now.AddDays(60);
            var meetings = await Task.Run(() => IcsParser.Parse(data, from, to, null))
                .ConfigureAwait(false);
            return (true, null, meetings.Count);
        }
        catch (IcsParseException ex)
        {
            return (false, ex.Message, 0);
        }
        catch (Exception ex)
        {
            return (false, "Could not reach calendar: " + Describe(ex), 0);
        }
    }

    /// <summary>
    /// HttpClient reports its timeout as a TaskCanceledException; for HttpRequestException the
    /// inner message, such as a socket error, is preferred when present.
    /// </summary>
    private static string Describe(Exception ex) =>
        ex switch
        {
            TaskCanceledException or OperationCanceledException => "the request timed out.",
            HttpRequestException h => h.InnerException?.Message ?? ex.Message,
            _ => ex.Message
        };

    /// <summary>
    /// Only the scheme prefix is swapped, case-insensitively, and the rest of the string is kept as
    /// is; other URLs pass through unchanged.
    /// </summary>
    private static string Normalised(string url)
    {
        if (url.StartsWith("webcals://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url["webcals://".Length..];
        if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url["webcal://".Length..];
        return url;
    }

    private static bool IsAcceptableScheme(Uri url) =>
        url.Scheme.ToLowerInvariant() is "https" or "webcal" or "webcals";

    /// <summary>
    /// The handler is copied before the null check so an unsubscribe in between cannot cause a null
    /// call. It runs at once on the UI thread or when there is no WPF application, and is otherwise
    /// queued to the dispatcher without waiting.
    /// </summary>
    private void RaiseChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        var handler = MeetingsChanged;
        if (handler is null)
            return;
        if (dispatcher is null || dispatcher.CheckAccess())
            handler(this, EventArgs.Empty);
        else
            dispatcher.BeginInvoke(() => handler(this, EventArgs.Empty));
    }

}
