/*
 * Contract for validating a license key, exposing the current license, which can be null, and
 * whether the server section is unlocked.
 */
using Screener.Client.Models;

namespace Screener.Client.Services;

public interface ILicenseService
{
    LicenseInfo? CurrentLicense { get; }

    bool IsServerSectionUnlocked { get; }

    Task<LicenseInfo> ValidateAsync(string key, CancellationToken ct = default);
}
