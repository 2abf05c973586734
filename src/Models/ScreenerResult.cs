/*
 * Holds one screener hit as an immutable positional record: instrument metadata, a level, two bars
 * and derived values such as breakout depth and ATR. Each Display property formats one nullable
 * price-like value through Fmt, so they all share one precision rule.
 */
using System.Globalization;

namespace Screener.Client.Models;

public sealed record ScreenerResult(
    string  Ticker,
    string  Market,
    string  Model,
    string  Direction,
    string? InstrumentType,
    int?    PricePrecision,
    double? VolumeMin,
    double? VolumeMax,
    double? VolumeStep,
    double? ContractSize,
    string? CurrencyBase,
    string? CurrencyProfit,
    double? QuoteToUsdRate,
    DateTime? LevelDate,
    double? Level,
    DateTime? Bar1Date,
    double? Bar1Open,
    double? Bar1Close,
    double? Bar1High,
    double? Bar1Low,
    double? Bar1ExtremumPrice,
    DateTime? Bar2Date,
    double? Bar2Open,
    double? Bar2Close,
    double? Bar2High,
    double? Bar2Low,
    double? Bar2ExtremumPrice,
    double? LoftLevel,
    double? MinBreakoutLevel,
    double? ActualBreakoutDepth,
    double? DaysAtLevel,
    double? Atr,
    double? LoftValue)
{
    /// <summary>
    /// Null becomes "-". Otherwise the value gets fixed-point digits equal to PricePrecision, or 6
    /// for FOREX and 2 for any other market when PricePrecision is null. For example, 1.23456789
    /// with no precision gives "1.234568" for FOREX and "1.23" otherwise.
    /// </summary>
    private string Fmt(double? v)
    {
        if (v is null) return "-";
        // The invariant culture keeps the decimal separator a dot whatever the user's locale. The
        // Market check is an exact, case-sensitive match.
        return v.Value.ToString("F" + (PricePrecision ?? (Market == "FOREX" ? 6 : 2)), CultureInfo.InvariantCulture);
    }

    public string LevelDisplay                => Fmt(Level);
    public string Bar1OpenDisplay             => Fmt(Bar1Open);
    public string Bar1CloseDisplay            => Fmt(Bar1Close);
    public string Bar1HighDisplay             => Fmt(Bar1High);
    public string Bar1LowDisplay              => Fmt(Bar1Low);
    public string Bar1ExtremumPriceDisplay    => Fmt(Bar1ExtremumPrice);
    public string Bar2OpenDisplay             => Fmt(Bar2Open);
    public string Bar2CloseDisplay            => Fmt(Bar2Close);
    public string Bar2HighDisplay             => Fmt(Bar2High);
    public string Bar2LowDisplay              => Fmt(Bar2Low);
    public string Bar2ExtremumPriceDisplay    => Fmt(Bar2ExtremumPrice);
    public string LoftLevelDisplay            => Fmt(LoftLevel);
    public string MinBreakoutLevelDisplay     => Fmt(MinBreakoutLevel);
    public string ActualBreakoutDepthDisplay  => Fmt(ActualBreakoutDepth);
    /// <summary>
    /// Atr and the other derived distances share the instrument's price precision rather than
    /// having their own.
    /// </summary>
    public string AtrDisplay                  => Fmt(Atr);
    public string LoftValueDisplay            => Fmt(LoftValue);
}
