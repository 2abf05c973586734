/*
 * Contract for running a scan with a filter; a null verboseOverride means no per-call override.
 */
namespace Screener.Client.Services;

public interface IScreenerDataService
{
    Task<IReadOnlyList<Models.ScreenerResult>> RunScanAsync(
        Models.ScreenerFilter filter,
        int? verboseOverride = null,
        CancellationToken ct = default);
}
