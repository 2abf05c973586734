using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Serilog;
using Screener.Client.Models;

namespace Screener.Client.Services;

/// <summary>
/// Thin wrapper around the screener stored procedures.
/// Connects to SQL via Microsoft.Data.SqlClient and returns the rows as
/// ScreenerResult records.
///
/// Connection credentials and target server/database are loaded from
/// SettingsPersistence.Load() on every call, so changes saved from the
/// Settings window take effect on the next scan without restart. Empty
/// per-user credentials fall back to the built-in account.
/// </summary>
public sealed class ScreenerDataService : IScreenerDataService
{
    private readonly IQueryDebugLogService _debugLog;
    public ScreenerDataService(IQueryDebugLogService debugLog) { _debugLog = debugLog; }

    public async Task<IReadOnlyList<ScreenerResult>> RunScanAsync(
        ScreenerFilter filter,
        int? verboseOverride = null,
        CancellationToken ct = default)
    {
        // Settings are read once per call, so every parameter in one scan comes from the same
        // snapshot.
        var settings = SettingsPersistence.Load();
        var (userId, password) = SettingsPersistence.ResolveSqlCredentials(settings);

        var cs = new SqlConnectionStringBuilder(
            "Encrypt=True;TrustServerCertificate=False;Connection Timeout=25;" +
            "ConnectRetryCount=2;ConnectRetryInterval=10;")
        {
            DataSource = settings.SqlServer,
            InitialCatalog = settings.SqlDatabase,
            UserID = userId,
            Password = password,
        }.ConnectionString;

        // Route by market: FOREX, CFD and CRYPTO each use their own V2
        // procedure; stocks keep their original procedure.
        var isForex  = filter.Market == "FOREX";
        var isCfd    = filter.Market == "CFD";
        var isCrypto = filter.Market == "CRYPTO";
        // Comparison is case-sensitive. Any other value, including "forex" or null, is routed to
        // the stock procedure with stock parameters.
        var proc = isForex  ? "dbo.usp_Screener25_Forex_V2"
                 : isCfd    ? "dbo.usp_Screener25_CFD_V2"
                 : isCrypto ? "dbo.usp_Screener25_Crypto_V2"
                 :            "dbo.usp_Screener_Polygon";

        Log.Debug("RunScan (SQL): {Tf} {Model} {Date}",
            filter.Timeframe, filter.Model, filter.ScanDate);

        await using var con = new SqlConnection(cs);
        await con.OpenAsync(ct);
        await using var cmd = new SqlCommand(proc, con)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 120
        };

        // Capture SQL Server PRINT / RAISERROR messages (our FK DEBUG rows)
        // through the Information event and forward to the log. These are
        // not query rows and must not feed the grid.
        con.InfoMessage += (_, e) => Log.Debug("{Proc}: {Message}",
            cmd.CommandText, e.Message);

        // Common parameters — names/types match the existing SP exactly
        cmd.Parameters.Add("@Timeframe", SqlDbType.VarChar, 10).Value = filter.Timeframe;
        cmd.Parameters.Add("@ModelName", SqlDbType.VarChar, 20).Value = filter.Model;
        cmd.Parameters.Add("@Direction", SqlDbType.VarChar, 5).Value = filter.Direction;
        // Forex/CFD/crypto: @TargetDateTime (DATETIME); stocks: @TargetDate
        cmd.Parameters.Add(isForex || isCfd || isCrypto ? "@TargetDateTime" : "@TargetDate",
            isForex || isCfd || isCrypto ? SqlDbType.DateTime : SqlDbType.Date).Value =
            (object?)filter.ScanDate ?? DBNull.Value;

        // Only bind parameters the target SP declares. Binding an undeclared
        // parameter fails the whole call, so:
        //   - Forex/CFD/Crypto SPs have no @Days / @VolumeThreshold.
        //   - Forex SP has no @MinPriceRange / @MaxPriceRange.
        if (!isForex && !isCfd && !isCrypto)
        {
            cmd.Parameters.Add("@Days", SqlDbType.Int).Value = filter.MinDaysVolume;
            // VolumeMinK is in thousands, so 700 sends 700000. The 1000L keeps the product in
            // long, so large K values cannot overflow int.
            cmd.Parameters.Add("@VolumeThreshold", SqlDbType.BigInt).Value = filter.VolumeMinK * 1000L;
        }

        if (!isForex)
        {
            // A double-to-decimal cast throws OverflowException for NaN, infinity or values beyond
            // decimal range, and that aborts the scan after the connection is open.
            cmd.Parameters.Add("@MinPriceRange", SqlDbType.Decimal).Value = (decimal)filter.PriceMin;
            cmd.Parameters.Add("@MaxPriceRange", SqlDbType.Decimal).Value = (decimal)filter.PriceMax;
        }

        cmd.Parameters.Add("@MinGapDays", SqlDbType.Int).Value = filter.MinGapDays;
        cmd.Parameters.Add("@YearsBack", SqlDbType.Int).Value = settings.ScreenerYearsBack;
        // CFD sends @LuftPercent (Luft vs LOFT — two distinct concepts kept
        // distinct). Crypto likewise. Other markets keep @LoftPercent.
        cmd.Parameters.Add(isCfd || isCrypto ? "@LuftPercent" : "@LoftPercent", SqlDbType.Decimal).Value = (decimal)filter.SpreadAtrPct;
        // Null TargetSymbol is sent as SQL NULL, which the debug line renders as NULL.
        cmd.Parameters.Add("@TargetSymbol", SqlDbType.VarChar, isForex || isCfd || isCrypto ? 32 : 16).Value = (object?)filter.TargetSymbol ?? DBNull.Value;
        // A non-null override always beats the saved setting, including an override of 0.
        cmd.Parameters.Add("@Verbose", SqlDbType.Int).Value = verboseOverride ?? settings.Verbose;
        cmd.Parameters.Add("@Debug", SqlDbType.Bit).Value = false;
        // The stock procedure never receives @Quiet.
        if (isForex || isCfd || isCrypto) cmd.Parameters.Add("@Quiet", SqlDbType.Bit).Value = true;
        cmd.Parameters.Add("@ATR_CoverageDays", SqlDbType.Int).Value = settings.ScreenerAtrRangeDays;
        cmd.Parameters.Add("@ATR_CalcDays", SqlDbType.Int).Value = settings.ScreenerAtrCalcDays;
        cmd.Parameters.Add("@ATR_MinDeviationPct", SqlDbType.Decimal).Value = (decimal)settings.ScreenerAtrDevMin;
        cmd.Parameters.Add("@ATR_MaxDeviationPct", SqlDbType.Decimal).Value = (decimal)settings.ScreenerAtrDevMax;

        // Record the exact executed statement before running it.
        _debugLog.Append(BuildDebugExecText(cmd));

        var results = new List<ScreenerResult>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Column names differ between procs (e.g. Bar1Extremum vs
        // Bar1_Extremum_price), so look columns up by name.
        var columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Lookup ignores case. If two columns share a name, the later ordinal overwrites the
        // earlier one.
        for (int c = 0; c < reader.FieldCount; c++)
            columnIndex[reader.GetName(c)] = c;
        // Returns the ordinal of the first candidate present in the result set. A missing column
        // gives null, and the matching ScreenerResult field is then null instead of the read
        // throwing.
        int? Resolve(params string[] candidates)
        {
            foreach (var name in candidates)
                if (columnIndex.TryGetValue(name, out var idx)) return idx;
            return null;
        }

        var iSymbol       = Resolve("Symbol");
        var iModel        = Resolve("ModelName");
        var iDir          = Resolve("Direction");
        var iInstrumentType = Resolve("InstrumentType");
        var iPricePrecision = Resolve("PricePrecision");
        var iVolumeMin    = Resolve("VolumeMin");
        var iVolumeMax    = Resolve("VolumeMax");
        var iVolumeStep   = Resolve("VolumeStep");
        var iContractSize = Resolve("ContractSize");
        var iCurrencyBase = Resolve("CurrencyBase");
        var iCurrencyProfit = Resolve("CurrencyProfit");
        var iQuoteToUsdRate = Resolve("QuoteToUsdRate");
        var iLevelDate  = Resolve("LevelDate");
        var iLevel      = Resolve("LevelPrice");
        var iB1Date     = Resolve("Bar1Date");
        var iB1Open     = Resolve("Bar1Open");
        var iB1Close    = Resolve("Bar1Close");
        var iB1High     = Resolve("Bar1High");
        var iB1Low      = Resolve("Bar1Low");
        // When a proc returns both spellings, the first name listed wins.
        var iB1Ext      = Resolve("Bar1_Extremum_price", "Bar1Extremum");
        var iB2Date     = Resolve("Bar2Date");
        var iB2Open     = Resolve("Bar2Open");
        var iB2Close    = Resolve("Bar2Close");
        var iB2High     = Resolve("Bar2High");
        var iB2Low      = Resolve("Bar2Low");
        var iB2Ext      = Resolve("Bar2_Extremum_price", "Bar2Extremum");
        // LoftLevel is preferred over LuftLevel, and Loft_Value over Luft_Value below.
        var iLoftLevel  = Resolve("LoftLevel", "LuftLevel");
        var iMinBreakout = Resolve("MinBreakoutLevel");
        var iBreakDepth = Resolve("ActualBreakoutDepth");
        var iDays       = Resolve("TradingDaysBetween");
        var iAtr        = Resolve("ATR_Value");
        var iLoftValue  = Resolve("Loft_Value", "Luft_Value");

        while (await reader.ReadAsync(ct))
        {
            // Symbol, ModelName and Direction become "" when the column is absent or NULL, while
            // all other fields stay null. Market always comes from the filter, never from the row.
            results.Add(new ScreenerResult(
                Ticker: GetString(reader, iSymbol) ?? "",
                Market: filter.Market,
                Model: GetString(reader, iModel) ?? "",
                Direction: GetString(reader, iDir) ?? "",
                InstrumentType: GetString(reader, iInstrumentType),
                PricePrecision: GetInt(reader, iPricePrecision),
                VolumeMin: GetDouble(reader, iVolumeMin),
                VolumeMax: GetDouble(reader, iVolumeMax),
                VolumeStep: GetDouble(reader, iVolumeStep),
                ContractSize: GetDouble(reader, iContractSize),
                CurrencyBase: GetString(reader, iCurrencyBase),
                CurrencyProfit: GetString(reader, iCurrencyProfit),
                QuoteToUsdRate: GetDouble(reader, iQuoteToUsdRate),
                LevelDate: GetDate(reader, iLevelDate),
                Level: GetDouble(reader, iLevel),
                Bar1Date: GetDate(reader, iB1Date),
                Bar1Open: GetDouble(reader, iB1Open),
                Bar1Close: GetDouble(reader, iB1Close),
                Bar1High: GetDouble(reader, iB1High),
                Bar1Low: GetDouble(reader, iB1Low),
                Bar1ExtremumPrice: GetDouble(reader, iB1Ext),
                Bar2Date: GetDate(reader, iB2Date),
                Bar2Open: GetDouble(reader, iB2Open),
                Bar2Close: GetDouble(reader, iB2Close),
                Bar2High: GetDouble(reader, iB2High),
                Bar2Low: GetDouble(reader, iB2Low),
                Bar2ExtremumPrice: GetDouble(reader, iB2Ext),
                LoftLevel: GetDouble(reader, iLoftLevel),
                MinBreakoutLevel: GetDouble(reader, iMinBreakout),
                ActualBreakoutDepth: GetDouble(reader, iBreakDepth),
                DaysAtLevel: GetDouble(reader, iDays),
                Atr: GetDouble(reader, iAtr),
                LoftValue: GetDouble(reader, iLoftValue)));
        }
        // A procedure that returns no rows yields an empty list, not null.
        return results;
    }

    /// <summary>
    /// Renders the exact statement executed on the SQL connection as one
    /// readable line, e.g.
    /// EXEC dbo.usp_Screener25_Forex_V2 @Timeframe=N'1h', ..., @TargetDateTime='2026-05-07 00:00:00'.
    /// Strings are single-quoted with embedded quotes doubled so a line can be
    /// copied straight back into SSMS.
    /// </summary>
    private static string BuildDebugExecText(SqlCommand cmd)
    {
        var sb = new StringBuilder("EXEC ").Append(cmd.CommandText);
        for (int i = 0; i < cmd.Parameters.Count; i++)
        {
            var p = cmd.Parameters[i];
            // Parameters appear in the order they were added. Only the first is preceded by a
            // space instead of a comma.
            sb.Append(i == 0 ? " " : ", ")
              .Append(p.ParameterName).Append('=')
              .Append(FormatSqlLiteral(p.Value));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so (decimal)0.10 prints as 0.1.
    /// DateTime drops milliseconds. bool prints as BIT 1/0.
    /// </summary>
    private static string FormatSqlLiteral(object? value) => value switch
    {
        null or DBNull => "NULL",
        string s       => "N'" + s.Replace("'", "''") + "'",
        DateTime dt    => $"'{dt:yyyy-MM-dd HH:mm:ss}'",
        bool b         => b ? "1" : "0",
        var v          => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "NULL",
    };

    /// <summary>
    /// TrimEnd strips the trailing padding of fixed-width CHAR columns.
    /// </summary>
    private static string? GetString(SqlDataReader reader, int? ordinal)
        => ordinal is { } i && !reader.IsDBNull(i) ? reader.GetString(i).TrimEnd() : null;

    private static double? GetDouble(SqlDataReader reader, int? ordinal)
        => ordinal is { } i && !reader.IsDBNull(i) ? Convert.ToDouble(reader.GetValue(i)) : null;

    /// <summary>
    /// Convert.ToInt32 rounds a fractional value to the nearest even integer, so 2.5 gives 2. It
    /// throws when the value is outside the int range.
    /// </summary>
    private static int? GetInt(SqlDataReader reader, int? ordinal)
        => ordinal is { } i && !reader.IsDBNull(i) ? Convert.ToInt32(reader.GetValue(i)) : null;

    private static DateTime? GetDate(SqlDataReader reader, int? ordinal)
        => ordinal is { } i && !reader.IsDBNull(i) ? reader.GetDateTime(i) : null;
}
