namespace Screener.Client.Models;

/// <summary>
/// Immutable snapshot of every filter input. All fields are
/// primitives/strings so the record compares by value.
/// </summary>
/// <param name="Market">Market whose universe the scan runs against.</param>
/// <param name="Timeframe">Bar size of the scan (e.g. D1 / H4 / H1 / M30 / M15 / M5).</param>
public sealed record ScreenerFilter(
    string Market,
    string Timeframe,
    string Model,
    string Direction,
    double PriceMin,
    double PriceMax,
    int VolumeMinK,
    int MinDaysVolume,
    int SpreadAtrPct,
    int MinGapDays,
    double MaxDollarSpread,
    DateTime? ScanDate,
    string? TargetSymbol = null
);
