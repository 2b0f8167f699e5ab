using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Valdemex.Services;

/// <summary>
/// The account, its licence and the email-code sign-in, as the licence forms show them.
///
/// Speaks JSON to the licence API; the token and the last signed licence live in LicenseStore, so a
/// restart keeps the state. A licence counts only when its signature verifies with the public key
/// in LicenseConfig. Changed is raised after every change, on the context of the call that made
/// it (the UI thread when the UI calls).
/// </summary>
public sealed class LicenseService
{
    private const string DeviceLimitCode = "device_limit";

    private static LicenseService? _shared;

    /// <summary>
    /// The app's one service. The app sets it at start; read before that, it is made for
    /// LicenseConfig.ApiBase.
    /// </summary>
    public static LicenseService Shared
    {
        get => _shared ??= new LicenseService();
        set => _shared = value;
    }

    private readonly HttpClient _http;
    private readonly LicenseStore _store = new();
    private string? _token;
    private string? _email;
    private LicensePayload? _payload;

    public LicenseService(string apiBase = LicenseConfig.ApiBase)
    {
        _http = new HttpClient { BaseAddress = new Uri(apiBase) };
        _token = _store.Read("token");
        _email = _store.Read("email");
        // A saved licence is checked again on every start; one that fails stays untaken.
        if (_store.Read("license") is { } saved && JsonSerializer.Deserialize<ApiLicense>(saved) is { } license)
            _payload = Verified(license);
    }

    public event EventHandler? Changed;

    public bool IsSignedIn => _token is not null;
    public string Email => _email ?? "";
    public bool Busy { get; private set; }
    public bool CodeSent { get; private set; }
    public string? PendingEmail { get; private set; }
    public string? ErrorMessage { get; private set; }
    public DeviceLimit? PendingLimit { get; private set; }
    public bool WelcomeDismissed { get; private set; }

    /// <summary>The account's devices as last loaded by LoadDevicesAsync.</summary>
    public IReadOnlyList<LicenseDevice> Devices { get; private set; } = Array.Empty<LicenseDevice>();
    public int MaxDevices { get; private set; } = 3;

    /// <summary>
    /// Read from the verified payload each time, so a trial ends and a missed check-in turns into
    /// NeedsOnline while the app runs.
    /// </summary>
    public LicenseState State => _token is null ? LicenseState.SignedOut
        : StateOf(_payload, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>
    /// A verified payload at <paramref name="now"/> (Unix seconds): past CheckBy, it needs a
    /// check-in.
    /// </summary>
    internal static LicenseState StateOf(LicensePayload? p, long now)
    {
        if (p is null || now > p.CheckBy) return LicenseState.NeedsOnline;
        var trialEnds = Time(p.TrialEndsAt);
        var nowLocal = DateTimeOffset.FromUnixTimeSeconds(now).LocalDateTime;
        return p.State switch
        {
            "trial" when trialEnds > nowLocal => new LicenseState(LicenseKind.Trial, trialEnds),
            "trial" or "expired" => new LicenseState(LicenseKind.Expired, trialEnds),
            "active" => new LicenseState(LicenseKind.Active, trialEnds, p.Plan, Time(p.PeriodEnd)),
            _ => LicenseState.NoTrial,
        };
    }

    /// <summary>The account has had its trial: its licence names when the trial ends or ended.</summary>
    public bool TrialUsed => _payload?.TrialEndsAt is not null;

    /// <summary>Null only while a trial runs or a plan is active.</summary>
    public LicenseGate? Gate => _token is null ? LicenseGate.NeedsEmail
        : State.Kind is LicenseKind.Trial or LicenseKind.Active ? null : LicenseGate.NeedsPlan;

    public void DismissWelcome()
    {
        WelcomeDismissed = true;
        Raise();
    }

    /// <summary>Back to email entry: drops the sent code, the device list and the error.</summary>
    public void ResetSignIn()
    {
        CodeSent = false;
        PendingEmail = null;
        PendingLimit = null;
        ErrorMessage = null;
        Raise();
    }

    public Task RequestCodeAsync(string email)
    {
        email = email.Trim();
        if (email.Length == 0)
        {
            ErrorMessage = "Enter your email address.";
            Raise();
            return Task.CompletedTask;
        }
        return Run(async () =>
        {
            await Send<OkResponse>(HttpMethod.Post, "/v1/auth/request-code", new { email });
            PendingEmail = email;
            CodeSent = true;
        });
    }

    /// <summary>
    /// Signs in with the emailed code. When the account is on too many devices, PendingLimit lists
    /// them and CompleteSignInAsync finishes the sign-in.
    /// </summary>
    public Task VerifyCodeAsync(string code) => Run(() => SignInAsync("/v1/auth/verify",
        new { email = PendingEmail, code = code.Trim(), device = ThisDevice() }));

    public Task CompleteSignInAsync(int deviceIdToRemove) => Run(() => SignInAsync("/v1/auth/link",
        new { linkToken = PendingLimit?.LinkToken, removeDeviceId = deviceIdToRemove, device = ThisDevice() }));

    /// <summary>Checks in: fetches this device's current licence.</summary>
    public Task RefreshAsync() => Run(async () =>
        TakeLicense((await Send<LicenseResponse>(HttpMethod.Get, "/v1/license")).License));

    public Task LoadDevicesAsync() => Run(LoadDevices);

    public Task RemoveDeviceAsync(int deviceId) => Run(async () =>
    {
        await Send<OkResponse>(HttpMethod.Delete, $"/v1/devices/{deviceId}");
        await LoadDevices();
    });

    /// <summary>Ends the session on the server; this PC forgets it even when the server cannot be reached.</summary>
    public Task SignOutAsync() => Run(async () =>
    {
        try { await Send<OkResponse>(HttpMethod.Post, "/v1/auth/sign-out"); }
        finally
        {
            _token = _email = null;
            _payload = null;
            Devices = Array.Empty<LicenseDevice>();
            _store.Delete("token");
            _store.Delete("email");
            _store.Delete("license");
        }
    });

    private async Task SignInAsync(string path, object body)
    {
        SignInResponse response;
        try { response = await Send<SignInResponse>(HttpMethod.Post, path, body); }
        catch (LicenseException ex) when (ex.Code == DeviceLimitCode)
        {
            PendingLimit = new DeviceLimit(ex.LinkToken, ex.Devices);
            return;
        }
        // The licence is checked before anything is kept, so one that fails leaves this PC signed out.
        TakeLicense(response.License);
        _token = response.Token;
        _email = response.Account.Email;
        _store.Write("token", _token);
        _store.Write("email", _email);
        CodeSent = false;
        PendingEmail = null;
        PendingLimit = null;
    }

    private async Task LoadDevices()
    {
        var response = await Send<DevicesResponse>(HttpMethod.Get, "/v1/devices");
        Devices = response.Devices;
        MaxDevices = response.MaxDevices;
    }

    private void TakeLicense(ApiLicense license)
    {
        _payload = Verified(license)
            ?? throw new LicenseException("invalid_license", "The licence from the server could not be verified.");
        _store.Write("license", JsonSerializer.Serialize(license));
    }

    /// <summary>The payload when the signature verifies over its bytes, otherwise null.</summary>
    private static LicensePayload? Verified(ApiLicense license)
    {
        try
        {
            var payload = Convert.FromBase64String(license.Payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(LicenseConfig.PublicKeyBase64)));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(Convert.FromBase64String(license.Signature))
                ? JsonSerializer.Deserialize<LicensePayload>(payload, JsonSerializerOptions.Web)
                : null;
        }
        catch (FormatException) { return null; }
    }

    private static DateTime? Time(double? unixSeconds) => unixSeconds is { } s
        ? DateTimeOffset.FromUnixTimeMilliseconds((long)(s * 1000)).LocalDateTime
        : null;

    private static object ThisDevice() => new { name = Environment.MachineName, platform = "windows" };

    /// <summary>
    /// One request at a time: Busy while it runs, its refusal or failure in ErrorMessage after.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        if (Busy) return;
        Busy = true;
        ErrorMessage = null;
        Raise();
        try { await work(); }
        catch (LicenseException ex) { ErrorMessage = ex.Message; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLog.Write("licence: request failed", ex);
            ErrorMessage = "Could not reach the licence server. Check your connection and try again.";
        }
        finally
        {
            Busy = false;
            Raise();
        }
    }

    /// <summary>Any answer but a success becomes a LicenseException with the server's code and message.</summary>
    private async Task<T> Send<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
            throw new LicenseException(error.Code, error.Message)
            {
                LinkToken = error.LinkToken,
                Devices = error.Devices ?? new List<LicenseDevice>(),
            };
        }
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>The body of every refusal.</summary>
    private sealed class ApiError
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string? LinkToken { get; set; }
        public List<LicenseDevice>? Devices { get; set; }
    }
}
