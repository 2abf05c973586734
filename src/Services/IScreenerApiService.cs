/*
 * Contract for validating a license key and fetching the instrument names for a market.
 */
using Screener.Client.Models;

namespace Screener.Client.Services;

public interface IScreenerApiService
{
    Task<LicenseInfo> ValidateLicenseAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// Returns a read-only list, so callers cannot change it through this interface.
    /// </summary>
    Task<IReadOnlyList<string>> GetInstrumentListAsync(
        string market, CancellationToken ct = default);
}
