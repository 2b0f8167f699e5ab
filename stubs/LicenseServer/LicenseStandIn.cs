// A stand-in for the licence and update server, not the server: its licence routes always refuse
// (no account, no code, no licence), and /v1/update publishes the version it was started with, if
// any.
using System.Net;
using System.Text.Json;

namespace Valdemex.Stubs;

/// <summary>
/// The stand-in licence server: every route LicenseService calls answers with a refusal in the
/// shape it parses, { "code": ..., "message": ... }. GET /v1/update, which UpdateService asks,
/// answers { "version": ..., "url": ... } when a version is published, else a 404 refusal.
/// </summary>
public static class LicenseStandIn
{
    public static HttpListener Start(int port, string? version = null, string? url = null)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Ends when the listener is stopped and GetContextAsync throws.
            while (true) Answer(await listener.GetContextAsync(), version, url);
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string? version, string? url)
    {
        var path = context.Request.Url!.AbsolutePath;
        object body;
        if (path == "/v1/update" && version != null)
        {
            context.Response.StatusCode = 200;
            body = new { version, url };
        }
        else
        {
            var (status, code, message) = path switch
            {
                "/v1/auth/request-code" => (404, "no_account", "No account uses this email."),
                "/v1/auth/verify" or "/v1/auth/link" => (400, "no_code", "That code is not valid."),
                "/v1/license" => (401, "no_license", "This device has no licence."),
                "/v1/update" => (404, "no_update", "No update is published."),
                _ when path == "/v1/auth/sign-out" || path.StartsWith("/v1/devices") =>
                    (401, "no_account", "This device is not signed in."),
                _ => (404, "not_found", "No such route."),
            };
            context.Response.StatusCode = status;
            body = new { code, message };
        }
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
        context.Response.Close();
    }
}
