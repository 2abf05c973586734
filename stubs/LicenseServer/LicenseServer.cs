// Stand-in for the licence server (not to be had here). It always refuses: GET /api/scr?lc=KEY
// answers every key with {"error":"not found"}; no key, setting or date makes it accept.
// GET /api/instruments?market=M answers the symbols of market M in the SQL stand-in's market-data.csv.
// Plain HTTP/1.1 on a socket, since the client's Proxy-Authorization value is not ASCII, which
// HttpListener turns away.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace LicenseServerStandIn;

public sealed class LicenseServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string[][] _data = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "market-data.csv"))
        .Where(l => l.Length > 0).Select(l => l.Split(',')).ToArray();

    /// <summary>Listens on 127.0.0.1:port (0 picks a free one); the client's base address is BaseAddress.</summary>
    public LicenseServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/api/");
        _ = ServeAsync();
    }

    public Uri BaseAddress { get; }

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    var one = new byte[1];
                    while (!head.TakeLast(4).SequenceEqual("\r\n\r\n"u8.ToArray()) && await stream.ReadAsync(one) == 1)
                        head.Add(one[0]);
                    var target = Encoding.Latin1.GetString(head.ToArray()).Split(' ') is [_, var path, ..] ? path : "";
                    var body = target.Split('?')[0] switch
                    {
                        "/api/scr" => "{\"error\":\"not found\"}",
                        "/api/instruments" => JsonSerializer.Serialize(Symbols(HttpUtility.ParseQueryString(new Uri(BaseAddress, target).Query)["market"])),
                        _ => null,
                    };
                    var response = $"HTTP/1.1 {(body is not null ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\n" +
                                   $"Content-Length: {Encoding.UTF8.GetByteCount(body ?? "")}\r\nConnection: close\r\n\r\n{body}";
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(response));
                }
            });
        }
    }

    private IEnumerable<string> Symbols(string? market)
    {
        int marketColumn = Array.IndexOf(_data[0], "Market"), symbolColumn = Array.IndexOf(_data[0], "Symbol");
        return _data.Skip(1).Where(r => r[marketColumn] == market).Select(r => r[symbolColumn]).Distinct();
    }

    public void Dispose() => _listener.Stop();
}
