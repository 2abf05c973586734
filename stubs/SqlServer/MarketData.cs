// Stand-in for SQL Server (not to be had here): the four screener procedures, answering rows of
// the data file filtered as the procedures' parameters say.
using System.Globalization;

namespace SqlServerStandIn;

public sealed class MarketData
{
    private static readonly string[] CommonParameters =
    [
        "@Timeframe", "@ModelName", "@Direction", "@MinGapDays", "@YearsBack", "@TargetSymbol", "@Verbose", "@Debug",
        "@ATR_CoverageDays", "@ATR_CalcDays", "@ATR_MinDeviationPct", "@ATR_MaxDeviationPct",
    ];

    private static readonly string[] V2Parameters =
        [.. CommonParameters, "@TargetDateTime", "@MinPriceRange", "@MaxPriceRange", "@LuftPercent", "@Quiet"];

    /// <summary>The CFD and crypto procedures spell these columns their own way.</summary>
    private static readonly Dictionary<string, string> LuftNames = new()
    {
        ["Bar1_Extremum_price"] = "Bar1Extremum", ["Bar2_Extremum_price"] = "Bar2Extremum",
        ["LoftLevel"] = "LuftLevel", ["Loft_Value"] = "Luft_Value",
    };

    private sealed record Procedure(string Market, bool LuftSpelling, string[] Parameters);

    private static readonly Dictionary<string, Procedure> Procedures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["usp_Screener_Polygon"] = new("STOCKS", false,
            [.. CommonParameters, "@TargetDate", "@Days", "@VolumeThreshold", "@MinPriceRange", "@MaxPriceRange", "@LoftPercent"]),
        ["usp_Screener25_Forex_V2"] = new("FOREX", false, [.. CommonParameters, "@TargetDateTime", "@LoftPercent", "@Quiet"]),
        ["usp_Screener25_CFD_V2"] = new("CFD", true, V2Parameters),
        ["usp_Screener25_Crypto_V2"] = new("CRYPTO", true, V2Parameters),
    };

    /// <summary>Below @Verbose 4 only the first columns (ticker, model, direction, instrument, level) are answered.</summary>
    private const int ShortColumnCount = 14;

    private readonly string[] _header;
    private readonly List<string[]> _rows;

    private MarketData(string[] header, List<string[]> rows) { _header = header; _rows = rows; }

    /// <summary>A CSV file: Market, Timeframe, ScanDate, then the procedures' columns; empty is NULL.</summary>
    public static MarketData Load(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split(',')).ToList();
        return new MarketData(lines[0], lines.Skip(1).ToList());
    }

    private string Cell(string[] row, string column) => row[Array.IndexOf(_header, column)];

    internal void Execute(string procName, List<(string Name, object? Value)> parameters, TokenWriter w)
    {
        var name = procName.Replace("[", "").Replace("]", "");
        if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name[4..];
        if (!Procedures.TryGetValue(name, out var proc))
            throw new SqlError(0xFE, 2812, 16, $"Could not find stored procedure '{procName}'.");
        foreach (var (parameter, _) in parameters)
            if (!proc.Parameters.Contains(parameter, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(0xFE, 8145, 16, $"{parameter} is not a parameter for procedure {name}.");

        object? Arg(string n) => parameters.FirstOrDefault(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)).Value;
        int verbose = Convert.ToInt32(Arg("@Verbose") ?? 0);
        if (verbose == 0)
        {
            w.Done(0xFE, 0x10);
            return;
        }

        var timeframe = Arg("@Timeframe") as string;
        var model = Arg("@ModelName") as string ?? "ALL";
        var direction = Arg("@Direction") as string ?? "ALL";
        var symbol = Arg("@TargetSymbol") as string;
        var min = Arg("@MinPriceRange") is { } lo ? Convert.ToDouble(lo) : double.MinValue;
        var max = Arg("@MaxPriceRange") is { } hi ? Convert.ToDouble(hi) : double.MaxValue;
        var minGap = Convert.ToDouble(Arg("@MinGapDays") ?? 0);

        DateTime Date(string[] r, string column) => DateTime.Parse(Cell(r, column), CultureInfo.InvariantCulture);
        var ofTimeframe = _rows.Where(r => Cell(r, "Market") == proc.Market && Cell(r, "Timeframe") == timeframe).ToList();
        // A NULL date is the latest data the file holds for the market and timeframe.
        var date = ((Arg("@TargetDateTime") ?? Arg("@TargetDate")) as DateTime?)?.Date
            ?? ofTimeframe.Select(r => Date(r, "ScanDate")).DefaultIfEmpty().Max();
        var oldestLevel = Arg("@YearsBack") is { } years ? date.AddYears(-Convert.ToInt32(years)) : DateTime.MinValue;

        var rows = ofTimeframe.Where(r =>
            (model == "ALL" || Cell(r, "ModelName") == model)
            && (direction == "ALL" || Cell(r, "Direction") == direction)
            && (symbol is null || Cell(r, "Symbol") == symbol)
            && double.Parse(Cell(r, "LevelPrice"), CultureInfo.InvariantCulture) is var level && level >= min && level <= max
            && Date(r, "ScanDate") == date
            && double.Parse(Cell(r, "TradingDaysBetween"), CultureInfo.InvariantCulture) >= minGap
            && Date(r, "LevelDate") >= oldestLevel);

        var names = _header.Skip(3).Take(verbose < 4 ? ShortColumnCount : int.MaxValue).ToList();
        var columns = names.Select(n => new Column(proc.LuftSpelling && LuftNames.TryGetValue(n, out var l) ? l : n, TypeOf(n))).ToList();
        w.ResultSet(columns, rows.Select(r => names.Select((n, i) => Parse(Cell(r, n), columns[i].Type)).ToArray()), 0xFE);
    }

    private static SqlType TypeOf(string column) => column switch
    {
        "Symbol" or "ModelName" or "Direction" or "InstrumentType" or "CurrencyBase" or "CurrencyProfit" => SqlType.NVarChar,
        "PricePrecision" => SqlType.Int,
        _ when column.EndsWith("Date") => SqlType.DateTime,
        _ => SqlType.Float,
    };

    private static object? Parse(string text, SqlType type) => text.Length == 0 ? null : type switch
    {
        SqlType.NVarChar => text,
        SqlType.Int => int.Parse(text, CultureInfo.InvariantCulture),
        SqlType.DateTime => DateTime.Parse(text, CultureInfo.InvariantCulture),
        _ => double.Parse(text, CultureInfo.InvariantCulture),
    };
}
