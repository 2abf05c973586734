// Stand-in for the licence server (not to be had here): the console program that starts it.
// dotnet run --project stubs/LicenseServer -- 18080
using LicenseServerStandIn;

using var server = new LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 18080);
Console.WriteLine($"Licence server stand-in at {server.BaseAddress} (refuses every key)");
await Task.Delay(Timeout.Infinite);
