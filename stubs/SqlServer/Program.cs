// Stand-in for SQL Server (not to be had here): the console program that starts it.
// dotnet run --project stubs/SqlServer -- --port 14330 --user screener --password "" --database PolygonMarketData
using SqlServerStandIn;

var args_ = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--")).ToDictionary(p => p.a[2..], p => p.i + 1 < args.Length ? args[p.i + 1] : "");
string Arg(string name, string fallback) => args_.TryGetValue(name, out var v) ? v : fallback;
string[] List(string name, string fallback) => Arg(name, fallback).Split(',', StringSplitOptions.RemoveEmptyEntries);

var server = new TdsServer(new ServerOptions(
    Arg("user", "screener"),
    Arg("password", ""),
    Arg("database", "PolygonMarketData"),
    List("tables", "dbo.bars_d1_cfd"),
    List("unreadable", ""),
    ServerOptions.LoadCertificate(),
    MarketData.Load(Arg("data", Path.Combine(AppContext.BaseDirectory, "market-data.csv")))));
server.Start(int.Parse(Arg("port", "14330")));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
