// A stand-in for the licence and update server, not the server: it answers every request
// LicenseService makes on a loopback port and always refuses (no account, no code, no licence),
// and answers UpdateService's /v1/update with the version and download address it was given.
// Start: dotnet run --project stubs/LicenseServer -- 5080 [VERSION URL]
using Valdemex.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var (version, url) = args.Length > 2 ? (args[1], args[2]) : (null, null);
using var listener = LicenseStandIn.Start(port, version, url);
Console.WriteLine($"Licence stand-in on http://127.0.0.1:{port}/, refusing every licence request, "
    + (version is null ? "publishing no update" : $"publishing {version} at {url}"));
await Task.Delay(Timeout.Infinite);
