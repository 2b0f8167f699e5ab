using System.Net.Http;
using System.Net.Http.Json;

namespace Valdemex.Services;

/// <summary>A published version and where to download it.</summary>
public sealed record UpdateInfo(string Version, Uri Url);

/// <summary>
/// Looks for a newer published version at start and then once a day, beside the licence API:
/// GET {apiBase}/v1/update answers {"version":"1.2.0","url":"https://…"}. Available is the update
/// to offer, null when there is none; Dismiss hides that version for good. Changed is raised when
/// Available changes, possibly off the UI thread.
/// </summary>
public sealed class UpdateService
{
    /// <summary>The app's one service, set at start.</summary>
    public static UpdateService Shared { get; set; } = null!;

    private readonly HttpClient _http;
    private readonly Func<string> _dismissed;
    private readonly Action<string> _dismiss;
    private readonly Version _running = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
    private UpdateInfo? _published;
    private Timer? _timer;

    /// <param name="dismissed">Reads the dismissed version (SettingsStore.DismissedUpdateVersion).</param>
    /// <param name="dismiss">Records a dismissed version.</param>
    public UpdateService(Func<string> dismissed, Action<string> dismiss, string apiBase = LicenseConfig.ApiBase)
    {
        _dismissed = dismissed;
        _dismiss = dismiss;
        _http = new HttpClient { BaseAddress = new Uri(apiBase) };
    }

    public event Action? Changed;

    public UpdateInfo? Available { get; private set; }

    /// <summary>Checks now and then every 24 hours.</summary>
    public void Start() => _timer ??= new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, TimeSpan.FromDays(1));

    public async Task CheckAsync()
    {
        try
        {
            _published = await _http.GetFromJsonAsync<UpdateInfo>("/v1/update");
            Refresh();
        }
        // Offline or a bad answer: the last result stays and the next day tries again.
        catch (Exception ex) { AppLog.Write("update check failed", ex); }
    }

    public void Dismiss()
    {
        if (Available == null) return;
        _dismiss(Available.Version);
        Refresh();
    }

    private void Refresh()
    {
        var offer = Offer(_published, _running, _dismissed());
        if (offer == Available) return;
        Available = offer;
        Changed?.Invoke();
    }

    /// <summary>The published update when it is newer than the running version and not the
    /// dismissed one; otherwise null.</summary>
    private static UpdateInfo? Offer(UpdateInfo? published, Version running, string dismissed) =>
        published != null && Version.TryParse(published.Version, out var version) && version > running
        && published.Version != dismissed ? published : null;
}
