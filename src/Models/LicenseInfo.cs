namespace Screener.Client.Models;

/// <summary>
/// License payload: the license key and its tier.
/// </summary>
public sealed record LicenseInfo(string Key, LicenseTier Tier);
