using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Screener.Client.Models;
using Screener.Client.Helpers;

namespace Screener.Client.Services;

/// <summary>
/// Serialized whole by System.Text.Json. Properties absent from the file keep these initializer
/// defaults, and renaming a property drops its saved value.
/// </summary>
public sealed class AppSettings
{
    public AccountType AccountType { get; set; }
    public string Language { get; set; } = "en";

    // SQL connection. The connection string is built at runtime by
    // ScreenerDataService from these values.
    public string SqlServer   { get; set; } = "sql.marketdata.example";
    public string SqlDatabase { get; set; } = "PolygonMarketData";
    public string SqlUserId   { get; set; } = "";
    /// <summary>
    /// Written by Protect with CurrentUser scope. A settings.json copied to another Windows user or
    /// machine decrypts to "".
    /// </summary>
    public string SqlPasswordProtected { get; set; } = ""; // DPAPI-protected, base64
    public int    GridFontSize { get; set; } = 11;
    public int    GridRowHeight { get; set; } = 28;

    /// Procedure verbosity (usp_Screener_Polygon @Verbose, 0-17). 0 = silent
    /// (no PRINT, no grid rows). 3 = concise debug (statuses only in grid).
    /// 17 = all columns (diagnosis + EA). Default 3.
    public int    Verbose { get; set; } = 3;

    /// ATR parameters passed through to the proc on every scan.
    /// 20 = ATR coverage days. 5 = ATR calculation days. 5..150% = allowed
    /// deviation range.
    public int    ScreenerAtrRangeDays   { get; set; } = 20;
    public int    ScreenerAtrDevMin      { get; set; } = 5;
    public int    ScreenerAtrDevMax      { get; set; } = 150;
    public int    ScreenerAtrCalcDays    { get; set; } = 5;

    // ===================================================================
    // Defaults persisted across launches, so user edits to the filter
    // survive a login → logout → login cycle.
    // ===================================================================
    public double DefaultPriceMin       { get; set; } = 0.10;
    public double DefaultPriceMax       { get; set; } = 999.0;
    public int    DefaultVolumeMinK     { get; set; } = 700;
    public int    DefaultMinDaysVolume  { get; set; } = 4;
    public double DefaultSpreadAtrPct   { get; set; } = 5.0;
    public int    DefaultMinGapDays     { get; set; } = 4;
    public int    ScreenerYearsBack     { get; set; } = 1;
    /// <summary>Scenario G — Luft 1 barrier distance, % of |Entry→SL|. Range 0-999, default 5.</summary>
    public double DefaultLuf1Pct        { get; set; } = 5.0;
    /// <summary>Scenario G — Luft 2 barrier distance, % of |Entry→SL|. Range 0-999, default 10.</summary>
    public double DefaultLuf2Pct        { get; set; } = 10.0;
    /// <summary>Scenario G — TBX position %, |Entry→LOFT|/|SL→LOFT| × 100. Range 0-9999, default 50.</summary>
    public double DefaultTbxPct         { get; set; } = 50.0;
    /// <summary>Scenario G — RR ratio, default 3.</summary>
    public int    DefaultRrRatio        { get; set; } = 3;
    /// <summary>Scenario G — Risk $ value. Range 0.01-9999, default 20.</summary>
    public double DefaultRiskDollars    { get; set; } = 20.0;
    /// <summary>Scenario G — Leverage x value. Range 1-999, default 100.</summary>
    public double DefaultLeverage       { get; set; } = 100.0;
}

public static class SettingsPersistence
{
    /// <summary>
    /// Under the per-user ApplicationData folder, so each Windows user has a separate settings
    /// file.
    /// </summary>
    internal static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenerPro");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    // Fallback credentials used when a user has not filled dedicated
    // per-account values in Settings. Obfuscated rather than DPAPI-bound
    // so the same login keeps working across machines.
    private static string FallbackSqlUserId =>
        ObfuscatedSecret.Reveal("<OBFUSCATED_FALLBACK_SQL_USER_ID>", 75);
    private static string FallbackSqlPassword =>
        ObfuscatedSecret.Reveal(
            "<OBFUSCATED_FALLBACK_SQL_PASSWORD>", 75);

    /// <summary>Returns the credentials the SQL connection should use:
    /// the user's dedicated account if a user id is set, otherwise
    /// the built-in fallback so freshly-changed databases still work
    /// without manual configuration.</summary>
    public static (string UserId, string Password) ResolveSqlCredentials(AppSettings settings)
    {
        // The fallback applies only when the user id is empty. A set user id with a blank or
        // unreadable protected password connects with an empty password, not the fallback.
        if (string.IsNullOrEmpty(settings.SqlUserId))
            return (FallbackSqlUserId, FallbackSqlPassword);
        return (settings.SqlUserId, Unprotect(settings.SqlPasswordProtected));
    }

    /// <summary>
    /// Any read or parse failure silently returns defaults. The bad file stays on disk until the
    /// next Save overwrites it.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { /* corrupt file — start with defaults */ }
        return new AppSettings();
    }

    /// <summary>
    /// Errors are swallowed, so the caller cannot tell a save failed. The old values reappear on
    /// the next Load.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Encrypts a string with DPAPI for storage in settings.json.</summary>
    public static string Protect(string plainText)
    {
        // Empty input is stored as "", which Unprotect maps back to "".
        if (string.IsNullOrEmpty(plainText)) return "";
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedBase64)
    {
        // Bad base64 or data protected for another user returns "" rather than throwing.
        if (string.IsNullOrEmpty(protectedBase64)) return "";
        try
        {
            var bytes = Convert.FromBase64String(protectedBase64);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }
}
