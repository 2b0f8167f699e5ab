// A stand-in for the licence server, not the server: it always refuses (no account, no code,
// no licence).
using System.Net;
using System.Text.Json;

namespace Valdemex.Stubs;

/// <summary>
/// The stand-in licence server: every route LicenseService calls answers with a refusal in the
/// shape it parses, { "code": ..., "message": ... }.
/// </summary>
public static class LicenseStandIn
{
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Ends when the listener is stopped and GetContextAsync throws.
            while (true) Refuse(await listener.GetContextAsync());
        });
        return listener;
    }

    private static void Refuse(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var (status, code, message) = path switch
        {
            "/v1/auth/request-code" => (404, "no_account", "No account uses this email."),
            "/v1/auth/verify" or "/v1/auth/link" => (400, "no_code", "That code is not valid."),
            "/v1/license" => (401, "no_license", "This device has no licence."),
            _ when path == "/v1/auth/sign-out" || path.StartsWith("/v1/devices") =>
                (401, "no_account", "This device is not signed in."),
            _ => (404, "not_found", "No such route."),
        };
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new { code, message }));
        context.Response.Close();
    }
}
