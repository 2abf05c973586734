using System.Net.Http.Json;
using System.Text.Json;
using Screener.Client.Helpers;
using Screener.Client.Models;
using Serilog;

namespace Screener.Client.Services;

/// <summary>
/// Keeps at most MaxEntries entries, newest first. Every read and write goes through _lock.
/// </summary>
public sealed class QueryDebugLogService : IQueryDebugLogService
{
    private const int MaxEntries = 20;

    private readonly object _lock = new();
    private readonly LinkedList<string> _entries = new();

    public string Log
    {
        get
        {
            // Entries are separated by one blank line. The result is an empty string before the
            // first Append.
            lock (_lock) return string.Join(Environment.NewLine + Environment.NewLine, _entries);
        }
    }

    public void Append(string entry)
    {
        lock (_lock)
        {
            // Newest entries go to the front and the oldest are trimmed from the back. For
            // example, the 21st Append drops the first one.
            _entries.AddFirst($"[{DateTime.Now:HH:mm:ss}] {entry}");
            while (_entries.Count > MaxEntries)
                _entries.RemoveLast();
        }
    }
}

/// <summary>
/// <see cref="IScreenerApiService"/> backed by the injected <see cref="HttpClient"/>.
/// License checks send <c>Proxy-Authorization: <see cref="ProxySecret"/></c>.
///
/// A <c>null</c> success body is reported as an empty response, not as a network
/// failure. Every license response's raw status+body is written to
/// <see cref="QueryDebugLogService"/>; <see cref="ValidateLicenseAsync"/> also logs
/// it via Serilog and throws <see cref="LicenseCheckException"/> with that raw
/// body so the caller can show the actual server answer.
/// </summary>
public sealed class ScreenerApiService : IScreenerApiService
{
    public const string DefaultBaseUrl = "https://po-api.screener-vendor.example/api/";

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "S2068", Justification = "Not a real secret — obfuscated at runtime via ObfuscatedSecret.Reveal; see Constants.cs.")]
    private static readonly string ProxySecret = ObfuscatedSecret.Reveal("KxEzGR4CXOymNpjAZDx1PUPLBkSATErlmvWbJ1wAAJ4wQZegDVdCMgQ4dPWfXK00QD9qzV2/GfnnVYM+yRteAgQMgZtzLtqdDtLyFmIxNx0RiKzgVDYQXS7BTZ5CAi1zJjicNQlsBJR3FHNoUOjVxWIgVa==", 90);

    private readonly HttpClient _http;
    private readonly IQueryDebugLogService _debugLog;

    public ScreenerApiService(HttpClient http, IQueryDebugLogService debugLog)
    {
        _http = http;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Case-insensitive binding lets both "status" and "Status" fill LicenseCheckDto.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Both fields are nullable, so a body lacking either field deserializes with nulls instead of
    /// failing.
    /// </summary>
    private sealed record LicenseCheckDto(int? Status, string? Error);

    public async Task<LicenseInfo> ValidateLicenseAsync(string key, CancellationToken ct = default)
    {
        // /scr?lc=KEY — status 1..3 maps to the license tier.
        var relativeUrl = $"scr?lc={Uri.EscapeDataString(key)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
        // The value is sent as given, without the format checks that Headers.Add would apply.
        req.Headers.TryAddWithoutValidation("Proxy-Authorization", ProxySecret);
        using var resp = await _http.SendAsync(req, ct);

        // The body is read before the status check, so the diagnostic includes it even for error
        // responses.
        var body = await resp.Content.ReadAsStringAsync(ct);
        var diagnostic = $"GET {_http.BaseAddress}{relativeUrl}\n→ HTTP {(int)resp.StatusCode}: {body}";
        _debugLog.Append($"[LICENSE] {diagnostic}");
        Log.Debug("License check: HTTP {Status}: {Body}", (int)resp.StatusCode, body);

        // An unreachable proxy/server should report ServerUnavailable, not a
        // misleading "Unknown license" from the EmptyResponse fallback below.
        if (!resp.IsSuccessStatusCode)
            throw new LicenseCheckException(
                string.Format(Loc.Get("License_ErrorServerUnavailable"), (int)resp.StatusCode),
                diagnostic, LicenseCheckReason.ServerUnavailable);

        // A `null` body deserializes to null and is reported as an empty response.
        var dto = JsonSerializer.Deserialize<LicenseCheckDto>(body, JsonOpts)
            ?? throw new LicenseCheckException(Loc.Get("License_ErrorEmptyResponse"), diagnostic,
                LicenseCheckReason.EmptyResponse);

        // Error takes precedence over Status, so a body carrying both is a failure. Unrecognized
        // error strings keep the server's text in the message.
        if (dto.Error is not null)
        {
            var message = dto.Error switch
            {
                "not found"   => Loc.Get("License_ErrorNotFound"),
                "expired"     => Loc.Get("License_ErrorExpired"),
                "not allowed" => Loc.Get("License_ErrorNotAllowed"),
                _             => string.Format(Loc.Get("License_ErrorServerGeneric"), dto.Error),
            };
            var reason = dto.Error switch
            {
                "not found"   => LicenseCheckReason.NotFound,
                "expired"     => LicenseCheckReason.Expired,
                "not allowed" => LicenseCheckReason.NotAllowed,
                _             => LicenseCheckReason.ServerError,
            };
            throw new LicenseCheckException(message, diagnostic, reason);
        }

        // A missing Status also fails here, for example null, 0 or 4. That guarantees Value below
        // never throws.
        if (dto.Status is not (1 or 2 or 3))
            throw new LicenseCheckException(
                string.Format(Loc.Get("License_ErrorUnknownStatus"), dto.Status), diagnostic,
                LicenseCheckReason.UnknownStatus);

        // The cast uses the number directly, so LicenseTier members 1 to 3 must line up with the
        // server's status codes.
        return new LicenseInfo(key, (LicenseTier)dto.Status.Value);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException. A JSON null body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInstrumentListAsync(string market, CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync($"instruments?market={market}", ct);
        resp.EnsureSuccessStatusCode();

        var result = await resp.Content.ReadFromJsonAsync<List<string>>(JsonOpts, ct);
        return result ?? [];
    }
}
