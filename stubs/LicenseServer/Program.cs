// A stand-in for the licence server, not the server: it answers every request LicenseService makes
// on a loopback port and always refuses (no account, no code, no licence).
// Start: dotnet run --project stubs/LicenseServer -- 5080
using Valdemex.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var listener = LicenseStandIn.Start(port);
Console.WriteLine($"Licence stand-in on http://127.0.0.1:{port}/, refusing every request");
await Task.Delay(Timeout.Infinite);
