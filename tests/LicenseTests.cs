/*
 * Tests drive licence checks from AuthViewModel through LicenseService and ScreenerApiService over
 * HTTP, against three kinds of server: a LicenseServer on loopback, a loopback listener that never
 * answers, and an in-memory handler that returns one fixed answer. The gate tests check what the
 * user sees after a refusal, a retry and a cancel. The last test maps each kind of refused answer
 * to its LicenseCheckReason and message. LicenceClient builds its handler with UTF-8 request
 * headers, as the summary says the app does.
 */
using System.Net;
using LicenseServerStandIn;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using Xunit;

namespace Screener.Client.Tests;

public sealed class LicenseTests
{
    /// <summary>The licence client's handler as App.BuildServiceProvider configures it, on the given base address.</summary>
    private static HttpClient LicenceClient(Uri baseAddress) =>
        new(new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => System.Text.Encoding.UTF8 }) { BaseAddress = baseAddress };

    [Fact]
    public async Task The_licence_gate_shows_the_servers_refusal_and_lets_the_user_retry()
    {
        // The test never names a port; every address it checks is read back from
        // server.BaseAddress.
        using var server = new LicenseServer(0);
        var log = new QueryDebugLogService();
        var license = new LicenseService(new ScreenerApiService(LicenceClient(server.BaseAddress), log));
        // The key holds a space so that its encoding in the request can be checked: "SCR-1234
        // 5678" must be sent as lc=SCR-1234%205678.
        var vm = new AuthViewModel(license) { LicenseKey = "SCR-1234 5678" };

        await vm.ConnectCommand.ExecuteAsync(null);

        Assert.True(vm.IsError);
        // The server answers HTTP 200 with an error body, so a refusal is recognised from the body
        // and not from the status code.
        Assert.Equal("Licence key not found.", vm.ErrorMessage);
        // DiagnosticInfo is the request line, a newline, then an arrow with the status and the raw
        // body, for example "GET …/scr?lc=SCR-1234%205678\n→ HTTP 200: {"error":"not found"}".
        Assert.Equal($"GET {server.BaseAddress}scr?lc=SCR-1234%205678\n→ HTTP 200: {{\"error\":\"not found\"}}", vm.DiagnosticInfo);
        Assert.Contains("[LICENSE] " + vm.DiagnosticInfo, log.Log);
        // A refused key must leave no current licence behind.
        Assert.Null(license.CurrentLicense);

        vm.RetryFromErrorCommand.Execute(null);
        // Retry returns the gate to step 0 and idle. It keeps the typed key and clears the error
        // text, so the user can correct the key and send it again.
        Assert.Equal((true, "SCR-1234 5678", "", 0), (vm.IsIdle, vm.LicenseKey, vm.ErrorMessage, vm.CurrentStep));
    }

    [Fact]
    public async Task Cancel_returns_the_licence_gate_to_the_key_input()
    {
        // A listener of the test's own that takes the connection and never answers.
        var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // LocalEndpoint formats as address:port. The /api/ path matches the base address used
            // in the other tests.
            var api = new ScreenerApiService(LicenceClient(new Uri($"http://{silent.LocalEndpoint}/api/")), new QueryDebugLogService());
            var vm = new AuthViewModel(new LicenseService(api)) { LicenseKey = "SCR-1234 5678" };

            // The command is started but not awaited, so it is still in flight when IsConnecting
            // is checked and when the cancel is sent. The listener never answers, so only the
            // cancel can end it.
            var connect = vm.ConnectCommand.ExecuteAsync(null);
            Assert.True(vm.IsConnecting);
            vm.ConnectCancelCommand.Execute(null);
            // Awaiting the command after a cancel must not throw; if it did, the test would fail
            // here.
            await connect;

            // The cancel keeps the key and puts the gate back at step 0.
            Assert.Equal((true, "SCR-1234 5678", 0), (vm.IsIdle, vm.LicenseKey, vm.CurrentStep));
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task The_instrument_list_names_the_markets_symbols()
    {
        using var server = new LicenseServer(0);
        // A plain HttpClient is used here because no licence key header is sent.
        var api = new ScreenerApiService(new HttpClient { BaseAddress = server.BaseAddress }, new QueryDebugLogService());

        Assert.Equal(["EURUSD", "EURGBP"], await api.GetInstrumentListAsync("FOREX"));
        // An unknown market such as BONDS must give an empty list rather than an exception.
        Assert.Empty(await api.GetInstrumentListAsync("BONDS"));
    }

    /// <summary>
    /// Returns the same status and body for every request and never opens a connection, so the host
    /// in Refusal is never contacted.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private static async Task<LicenseCheckException> Refusal(HttpStatusCode status, string body)
    {
        var api = new ScreenerApiService(
            new HttpClient(new Answer(status, body)) { BaseAddress = new Uri("http://licence.test/api/") },
            new QueryDebugLogService());
        // ThrowsAsync fails the test if no exception is thrown, or if the exception is of another
        // type. Otherwise it returns the exception so its Reason and Message can be checked.
        return await Assert.ThrowsAsync<LicenseCheckException>(() => api.ValidateLicenseAsync("KEY"));
    }

    [Fact]
    public async Task Each_refusal_has_its_reason_and_message()
    {
        // Only a 502 is decided by its status, and its message carries the code. Every other case
        // is an HTTP 200 whose body decides: "null" means empty, "expired" and "not allowed" each
        // have their own reason, any other error text is quoted as a server error, and an unknown
        // status number is quoted.
        var cases = new (HttpStatusCode, string, LicenseCheckReason, string)[]
        {
            (HttpStatusCode.BadGateway, "", LicenseCheckReason.ServerUnavailable, "The licence server is unavailable (HTTP 502)."),
            (HttpStatusCode.OK, "null", LicenseCheckReason.EmptyResponse, "The licence server sent an empty answer."),
            (HttpStatusCode.OK, "{\"error\":\"expired\"}", LicenseCheckReason.Expired, "This licence has expired."),
            (HttpStatusCode.OK, "{\"error\":\"not allowed\"}", LicenseCheckReason.NotAllowed, "This licence is not allowed on this computer."),
            (HttpStatusCode.OK, "{\"error\":\"db down\"}", LicenseCheckReason.ServerError, "The licence server answered: db down"),
            (HttpStatusCode.OK, "{\"status\":7}", LicenseCheckReason.UnknownStatus, "Unknown licence status: 7"),
        };
        // The first case that does not match stops the loop, so the cases after it are not checked
        // in that run.
        foreach (var (status, body, reason, message) in cases)
        {
            var ex = await Refusal(status, body);
            Assert.Equal((reason, message), (ex.Reason, ex.Message));
        }
    }
}
