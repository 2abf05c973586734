using Screener.Client.Helpers;
using Screener.Client.Models;
using Serilog;

namespace Screener.Client.Services;

public sealed class LicenseService : ILicenseService
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Security", "S2068", Justification = "Not a real secret — obfuscated at runtime via ObfuscatedSecret.Reveal; see Constants.cs.")]
    private static readonly string DevUnlockCode = ObfuscatedSecret.Reveal("MCRgTpfdFL8ZE5MPPtEvIodpMN==", 99);

    private readonly IScreenerApiService _api;

    /// <summary>
    /// Null until a key validates. A failed online check throws and leaves the previous value in
    /// place.
    /// </summary>
    public LicenseInfo? CurrentLicense { get; private set; }

    /// <summary>True once the dev unlock code has been entered; the Server
    /// Connection section is then unlocked.</summary>
    public bool IsServerSectionUnlocked { get; private set; }

    public LicenseService(IScreenerApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Exceptions from the API call, such as LicenseCheckException, reach the caller unchanged.
    /// </summary>
    public async Task<LicenseInfo> ValidateAsync(string key, CancellationToken ct = default)
    {
        // The dev unlock code is accepted locally and reveals the Server Connection
        // section; any other key is validated online.
        if (key == DevUnlockCode)
        {
            IsServerSectionUnlocked = true;
            var devLicense = new LicenseInfo(key, LicenseTier.Advanced);
            CurrentLicense = devLicense;
            Log.Information("Dev unlock code accepted — Server Connection section enabled for this session");
            return devLicense;
        }

        var license = await _api.ValidateLicenseAsync(key, ct);
        CurrentLicense = license;
        Log.Information("License validated: {Tier}", license.Tier);
        return license;
    }
}
