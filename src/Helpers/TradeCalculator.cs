/*
 * Turns one screener result and the user's risk settings into a TradeSetup. Calculate picks a
 * commission by market and collects market-specific sizing limits. It then offsets entry from the
 * level by a percent of ATR and chooses a stop by model and stop location. Finally it sizes the
 * quantity so the loss at the stop plus commission roughly equals riskDollars. Stock-like markets
 * use whole units and two-decimal prices; the others use volume steps or six-decimal fractions. If
 * a stop cannot be placed, the setup returns with zero stop, take-profit and size, plus a message.
 */
using Screener.Client.Models;

namespace Screener.Client.Helpers;

public static class TradeCalculator
{
    private const string Long      = "LONG";
    private const string Short     = "SHORT";
    private const string Stocks    = "STOCKS";
    private const string Cfd       = "CFD";
    private const string Crypto    = "CRYPTO";
    private const string Forex     = "FOREX";

    // CFD Stocks (US/GB/FR/ETF) get stock integer rules.
    // CFD Metals/Silver/Indices/etc. + CRYPTO get fractional rules.
    public static bool IsStockLike(string market, CfdInstrumentType cfdInstrumentType) =>
        market == Stocks ||
        (market == Cfd && cfdInstrumentType == CfdInstrumentType.Stocks);

    /// <summary>
    /// tbxPct, luf1Pct and luf2Pct are percents of ATR, except in the default model branch, where
    /// luf1Pct is a percent of the level.
    /// </summary>
    public static TradeSetup Calculate(
        ScreenerResult result,
        double luf1Pct,
        double luf2Pct,
        double tbxPct,
        int rrRatio,
        double riskDollars,
        AccountType accountType = AccountType.Premium,
        StopLocation stopLocation = StopLocation.Level,
        CfdInstrumentType cfdInstrumentType = CfdInstrumentType.Stocks,
        double leverage = 100)
    {
        bool stockMode = IsStockLike(result.Market, cfdInstrumentType);

        (double Rate, bool IsPct) Comm = result.Market switch
        {
            Forex  => (CommissionSchedule.ForexRoundTripPerLot(accountType), false),
            Crypto => (CommissionSchedule.CryptoRoundTripPct, true),
            Cfd    => result.InstrumentType is { } it
                      && CommissionSchedule.ByCfdGroup.TryGetValue(it, out var spec)
                        ? (spec.RoundTripRate, spec.IsPercent)
                        : (0.0, false),
            _      => (0.0, false)
        };

        // These fields stay null unless the market's full set of fields is present. A null
        // precision later falls back to 6 decimals, and a null volume step sends sizing to the
        // fractional branch.
        int?    precision    = null;
        double? volumeStep   = null;
        double? volumeMin    = null;
        double? volumeMax    = null;
        double? contractSize = null;
        // Forex-only: USD-per-unit profit sensitivity and quote→USD rate.
        bool    forexRiskSizable = false;
        double? profitPerUnitUsd = null;
        double? quoteToUsdRate   = null;

        // All four fields must be present, or none are taken. ContractSize may still be null,
        // which leaves profitPerUnit at 1.
        if ((result.Market == Cfd && !stockMode) || result.Market == Crypto)
        {
            if (result.PricePrecision is int pp &&
                result.VolumeStep   is double vs &&
                result.VolumeMax    is double vmax &&
                result.VolumeMin    is double vmin)
            {
                precision  = pp; volumeStep = vs; volumeMin = vmin; volumeMax = vmax;
                contractSize = result.ContractSize;
            }
        }
        else if (result.Market == Forex &&
                 result.PricePrecision is int fpp)
        {
            precision = fpp;
            bool usdBase = result.CurrencyProfit == "USD" || result.CurrencyBase == "USD";
            // A rate counts only for pairs with no USD side, and only if it is above zero.
            bool hasRate = !usdBase && result.QuoteToUsdRate is double r && r > 0;
            if (result.VolumeStep is double fvs &&
                result.VolumeMax  is double fvmax &&
                result.VolumeMin  is double fvmin &&
                result.ContractSize is double fcs &&
                (usdBase || hasRate))
            {
                volumeStep   = fvs;
                volumeMin    = fvmin;
                volumeMax    = fvmax;
                // The contract size is stored raw here and converted after entry is known.
                profitPerUnitUsd = fcs;
                forexRiskSizable = true;
                if (hasRate) quoteToUsdRate = result.QuoteToUsdRate;
            }
        }

        // A pair with both currencies known and neither one USD gets quantity 0. If either
        // currency is null, sizing falls through to six-decimal flooring.
        bool noSizablePath = result.Market == Forex &&
            !forexRiskSizable &&
            result.CurrencyBase is not null && result.CurrencyProfit is not null &&
            result.CurrencyBase != "USD" && result.CurrencyProfit != "USD";

        double level = result.Level ?? 0;
        double atr   = result.Atr   ?? 0;

        bool isLong = result.Direction == Long;
        // Stock-like prices use 2 decimals; others use the instrument's precision or 6.
        int pricePrec = stockMode ? 2 : (precision ?? 6);
        // For example, with level 100, ATR 2 and tbxPct 10, a long entry is 100.2 and a short
        // entry is 99.8.
        double entry = Math.Round(
            isLong
                ? level + atr * (tbxPct / 100)
                : level - atr * (tbxPct / 100),
            pricePrec);

        double profitPerUnit = 1.0;
        if (forexRiskSizable && profitPerUnitUsd is double prof)
        {
            // With a rate, the value is contract × rate. With profit in USD, it is the contract
            // size. Otherwise the base is USD, so it is contract ÷ entry: 100000 at 150 gives
            // about 666.67.
            profitPerUnit = quoteToUsdRate is double r ? prof * r :
                result.CurrencyProfit == "USD" ? prof : prof / entry;
        }
        else if (contractSize is double cs)
        {
            profitPerUnit = cs;
        }

        // Missing bar prices count as 0.
        double bar1High = result.Bar1High ?? 0;
        double bar1Low  = result.Bar1Low  ?? 0;
        double bar2High = result.Bar2High ?? 0;
        double bar2Low  = result.Bar2Low  ?? 0;

        string? sUnavailable = null;
        double stopRaw;
        switch (result.Model)
        {
            case "LP1B":
                // For example, a long with bar1Low 98, ATR 2 and luf1Pct 10 gets a raw stop of
                // 97.8.
                stopRaw = isLong ? bar1Low  - atr * (luf1Pct / 100) : bar1High + atr * (luf1Pct / 100);
                break;
            case "LP2B":
                // Uses the lower of the two lows or the higher of the two highs.
                stopRaw = isLong ? Math.Min(bar1Low, bar2Low) - atr * (luf1Pct / 100) : Math.Max(bar1High, bar2High) + atr * (luf1Pct / 100);
                break;
            case "PRB1":
            case "PRB2":
                switch (stopLocation)
                {
                    case StopLocation.Level:
                        stopRaw = isLong ? level - atr * (luf2Pct / 100) : level + atr * (luf2Pct / 100);
                        break;
                    case StopLocation.Breakout:
                        stopRaw = isLong ? bar1Low - atr * (luf1Pct / 100) : bar1High + atr * (luf1Pct / 100);
                        break;
                    case StopLocation.Bar2Extremum:
                        // Bar2Extremum needs PRB2, and bar 2 must have crossed the level: for a
                        // long, bar2Low must be below the level.
                        if (result.Model != "PRB2")
                        {
                            stopRaw = 0;
                            sUnavailable = "\"1st day Hi/Low\" недоступен для " + result.Model + ".";
                        }
                        else if (isLong)
                        {
                            if (bar2Low >= level) { stopRaw = 0; sUnavailable = "Bar2 не пробил Level."; }
                            else stopRaw = bar2Low - atr * (luf1Pct / 100);
                        }
                        else
                        {
                            if (bar2High <= level) { stopRaw = 0; sUnavailable = "Bar2 не пробил Level."; }
                            else stopRaw = bar2High + atr * (luf1Pct / 100);
                        }
                        break;
                    default:
                        stopRaw = 0;
                        sUnavailable = "\"1st day Hi/Low\" недоступен для " + result.Model + ".";
                        break;
                }
                break;
            default:
                // For a long with level 100 and luf1Pct 1, the stop is 99.
                stopRaw = isLong ? level * (1 - luf1Pct / 100) : level * (1 + luf1Pct / 100);
                break;
        }
        double stop       = Math.Round(stopRaw, pricePrec);
        // The hidden stop always uses luf2Pct of ATR from the level, whatever the model.
        double hiddenStop = Math.Round(isLong ? level - atr * (luf2Pct / 100) : level + atr * (luf2Pct / 100), pricePrec);

        if (sUnavailable is not null)
        {
            // The hidden stop and entry are still reported.
            return new TradeSetup(
                result.Ticker, result.Direction,
                level, entry, 0, hiddenStop, 0, entry, atr, pricePrec,
                0, 0, 0, 0, 0, 0,
                sUnavailable);
        }

        // A zero distance leaves qty at 0 and all money figures at 0.
        double stopDist = Math.Round(Math.Abs(entry - stop), pricePrec);

        double qty = 0;
        if (stopDist > 0)
        {
            // For example, with a percent rate of 0.3, entry 100, stopDist 2 and profitPerUnit 1,
            // the loss per unit is 2.3. A riskDollars of 100 then gives raw ≈ 43.48.
            double lossPerUnit = Comm.IsPct
                ? profitPerUnit * (stopDist + Comm.Rate / 100 * entry)
                : stopDist * profitPerUnit + Comm.Rate;

            double raw = riskDollars / lossPerUnit;

            if (stockMode)
            {
                // Whole units only, so 43.48 becomes 43.
                qty = Math.Floor(raw);
            }
            else if (volumeStep is double step && volumeMin is double minVol && volumeMax is double maxVol)
            {
                // Floors to the step and caps at the maximum. A result below the minimum becomes 0
                // rather than being rounded up.
                qty = Math.Min(Math.Floor(raw / step) * step, maxVol);
                if (qty < minVol) qty = 0;
            }
            else
            {
                // Forex pair without a USD conversion stays unsized.
                qty = noSizablePath
                    ? 0
                    : Math.Floor(raw * 1e6) / 1e6;
            }
        }

        // For example, stopDist 2 with rrRatio 3 gives 6, so a long from 100.2 targets 106.2.
        double tpDist = stopDist * rrRatio;
        double tp     = Math.Round(isLong ? entry + tpDist : entry - tpDist, pricePrec);

        // For actual qty
        double grossActual = qty * stopDist * profitPerUnit;
        double notional    = qty * entry * profitPerUnit;
        // Same commission formula as in lossPerUnit, applied to the final qty.
        double commission  = Comm.IsPct
            ? Comm.Rate / 100 * qty * entry * profitPerUnit
            : Comm.Rate * qty;

        // Equals rrRatio whenever there is a stop distance.
        double rrActual    = stopDist > 0 ? tpDist / stopDist : 0;
        // For example, notional 10000 at leverage 100 gives a margin of 100; leverage of zero or
        // less gives 0.
        double marginUsd   = leverage > 0 ? notional / leverage : 0;

        // Money figures are rounded to cents; qty is passed as computed.
        return new TradeSetup(
            result.Ticker, result.Direction,
            level, entry, stop, hiddenStop, tp, entry, atr, pricePrec,
            qty,
            Math.Round(grossActual, 2),
            Math.Round(notional, 2),
            Math.Round(commission, 2),
            Math.Round(rrActual, 2),
            Math.Round(marginUsd, 2));
    }
}
