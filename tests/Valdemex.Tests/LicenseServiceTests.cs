/*
 * Tests LicenseService against loopback HttpListeners: either LicenseStandIn, which refuses every
 * licence route, or Serve, which answers each path with whatever status and JSON body a test
 * chooses. They cover a refused sign-in, the rule that turns payload times into a licence kind, a
 * blank email refused without a request, a licence whose signature fails, and the device-limit
 * answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Valdemex.Services;
using Valdemex.Stubs;
using Xunit;

namespace Valdemex.Tests;

public class LicenseServiceTests
{
    // LicenseStore and AppLog write under the user's config folder, which on Linux follows
    // XDG_CONFIG_HOME: point it at a scratch folder before the first store is made.
    static LicenseServiceTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "valdemex-tests"));

    [Fact]
    public async Task SignInIsRefusedByTheStandIn()
    {
        var port = FreePort();
        using var standIn = LicenseStandIn.Start(port);
        var lic = new LicenseService($"http://127.0.0.1:{port}");

        // LicenseStandIn answers request-code with 404 and no_account; the service shows that
        // message and stays at the NeedsEmail gate.
        await lic.RequestCodeAsync("someone@example.com");

        Assert.Equal("No account uses this email.", lic.ErrorMessage);
        Assert.False(lic.CodeSent);
        Assert.False(lic.IsSignedIn);
        Assert.Equal(LicenseGate.NeedsEmail, lic.Gate);
    }

    [Fact]
    public void OnlyARunningTrialOrPlanWithinItsCheckInCounts()
    {
        // Times are Unix seconds; every payload was issued 100 s before now and must be checked by
        // 100 s after.
        const long now = 1_800_000_000;
        LicensePayload Payload(string state, double trialEndsAt) =>
            new() { State = state, TrialEndsAt = trialEndsAt, IssuedAt = now - 100, CheckBy = now + 100 };

        // A trial ending 50 s ahead is Trial and one ended 50 s ago is Expired; an active plan
        // ignores TrialEndsAt and is Active while now is before CheckBy, but at now + 101, past
        // CheckBy, it is NeedsOnline.
        Assert.Equal(LicenseKind.Trial, LicenseService.StateOf(Payload("trial", now + 50), now).Kind);
        Assert.Equal(LicenseKind.Expired, LicenseService.StateOf(Payload("trial", now - 50), now).Kind);
        Assert.Equal(LicenseKind.Active, LicenseService.StateOf(Payload("active", now - 50), now).Kind);
        Assert.Equal(LicenseKind.NeedsOnline, LicenseService.StateOf(Payload("active", now - 50), now + 101).Kind);
    }

    [Fact]
    public async Task EmptyEmailIsRefusedWithoutARequest()
    {
        var asked = false;
        // The handler sets asked on any request at all, so the test can prove the blank email
        // never reaches the network.
        using var server = Serve(out var lic, _ => { asked = true; return (200, new { ok = true }); });

        // An email of only whitespace counts as empty.
        await lic.RequestCodeAsync("   ");

        Assert.False(asked);
        Assert.NotNull(lic.ErrorMessage);
        Assert.False(lic.CodeSent);
    }

    [Fact]
    public async Task LicenceThatFailsToVerifyIsNotTaken()
    {
        // The payload alone would be an active plan with a far-off checkBy, so a sign-in refused
        // here is refused for its signature.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { state = "active", checkBy = 4102444800 });
        using var server = Serve(out var lic, path => path == "/v1/auth/verify"
            ? (200, new
            {
                token = "t",
                account = new { email = "someone@example.com" },
                license = new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(new byte[64]) },
            })
            : (200, new { ok = true }));

        await lic.RequestCodeAsync("someone@example.com");
        await lic.VerifyCodeAsync("123456");

        // Though the server returned a token and an account, failed verification leaves the
        // service signed out with an error.
        Assert.False(lic.IsSignedIn);
        Assert.Equal(LicenseKind.SignedOut, lic.State.Kind);
        Assert.NotNull(lic.ErrorMessage);
    }

    [Fact]
    public async Task DeviceLimitRefusalFillsPendingLimit()
    {
        // A 409 with code device_limit carries a link token and the account's devices; the service
        // keeps them in PendingLimit instead of signing in.
        using var server = Serve(out var lic, path => path == "/v1/auth/verify"
            ? (409, new
            {
                code = "device_limit",
                message = "Too many devices.",
                linkToken = "link-1",
                devices = new[] { new { id = 7, name = "Office PC", platform = "windows", lastSeenAt = 0 } },
            })
            : (200, new { ok = true }));

        await lic.RequestCodeAsync("someone@example.com");
        await lic.VerifyCodeAsync("123456");

        Assert.Equal("link-1", lic.PendingLimit?.LinkToken);
        Assert.Equal(7, Assert.Single(lic.PendingLimit!.Devices).Id);
        Assert.False(lic.IsSignedIn);
    }

    /// <summary>A service talking to a loopback listener that answers each path as told.</summary>
    private static HttpListener Serve(out LicenseService lic, Func<string, (int Status, object Body)> answer)
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop ends when the listener is disposed and GetContextAsync throws; bodies are
        // written without a content type.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var (status, body) = answer(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
                context.Response.Close();
            }
        });
        // The service is made after the listener has started, so its first request finds the port
        // already bound.
        lic = new LicenseService($"http://127.0.0.1:{port}");
        return listener;
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS pick any free loopback port; the probe is stopped at once so
        // HttpListener can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
