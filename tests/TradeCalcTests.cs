/*
 * Checks the trade calculator both directly and through its view model. Each test builds rows from
 * the shared empty row with `with` expressions, so only the fields it sets are filled. It then
 * compares entry, stops, take profit, quantity, commission and risk against figures worked out by
 * hand. View model tests load a row and change one input to show that the displays are
 * recalculated.
 */
using Screener.Client.Helpers;
using Screener.Client.Models;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using Xunit;

namespace Screener.Client.Tests;

/// <summary>
/// The trade calculator job and the rules it rests on. Defaults from settings: Luft 1 5 %,
/// Luft 2 10 %, TBX 50 %, R:R 3, risk $20, leverage 100, Premium account.
/// </summary>
public sealed class TradeCalcTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. It deletes any
    /// settings file, so the view model starts from the defaults.
    /// </summary>
    public TradeCalcTests() => TestSetup.ResetSettings();

    /// <summary>
    /// The percentages, R:R and risk match the defaults in the class summary. This is why direct
    /// results and view model results follow the same arithmetic.
    /// </summary>
    private static TradeSetup Calc(ScreenerResult r, double risk = 20, AccountType account = AccountType.Premium,
        StopLocation stop = StopLocation.Level, CfdInstrumentType cfd = CfdInstrumentType.Other) =>
        TradeCalculator.Calculate(r, luf1Pct: 5, luf2Pct: 10, tbxPct: 50, rrRatio: 3, riskDollars: risk,
            accountType: account, stopLocation: stop, cfdInstrumentType: cfd);

    [Fact]
    public void Loading_a_result_and_changing_an_input_recalculates_the_trade()
    {
        var vm = new TradeCalcViewModel(new QueryDebugLogService());
        vm.LoadInstrument(TestSetup.EmptyRow with { InstrumentType = "US Stocks", Level = 100, Atr = 2 });

        // Entry 100 + 2 × 50 % = 101; stop 100 − 2 × 10 % = 99.80; distance 1.20;
        // loss per share 1.20 + 0.06 commission → 20 / 1.26 = 15 shares; TP 101 + 3 × 1.20.
        Assert.Equal(("101.00", "99.80", "104.60", "15"),
            (vm.EntryDisplay, vm.StopLoss1Display, vm.TakeProfitDisplay, vm.QuantityDisplay));

        // Only TBX changes. Entry, distance, quantity and take profit are recomputed, but the stop
        // stays at 99.80 because it rests on Luft 2.
        vm.TbxPct = 25;

        // Entry 100.50; distance 0.70; 20 / 0.76 = 26 shares; TP 100.50 + 2.10.
        Assert.Equal(("100.50", "99.80", "102.60", "26"),
            (vm.EntryDisplay, vm.StopLoss1Display, vm.TakeProfitDisplay, vm.QuantityDisplay));
    }

    [Fact]
    public void Each_stop_location_places_the_stop_or_says_why_it_cannot()
    {
        var vm = new TradeCalcViewModel(new QueryDebugLogService());
        var prb2 = TestSetup.EmptyRow with { Market = "STOCKS", Model = "PRB2", Level = 100, Atr = 2, Bar1Low = 98, Bar2Low = 99 };
        vm.LoadInstrument(prb2);
        Assert.Equal(99.8, vm.StopLoss1);                 // Level: 100 − 2 × 10 %
        // The index is the enum value cast to int, so the choices follow the order of
        // StopLocation.
        vm.StopLocationIndex = (int)StopLocation.Breakout;
        Assert.Equal(97.9, vm.StopLoss1);                 // Bar1 low 98 − 2 × 5 %
        vm.StopLocationIndex = (int)StopLocation.Bar2Extremum;
        Assert.Equal(98.9, vm.StopLoss1);                 // Bar2 low 99 − 2 × 5 %
        Assert.False(vm.HasStopLocationError);

        // Bar2's low of 100.5 stays above Level 100. Instead of failing, the result carries an
        // error message with a zero stop and a zero quantity.
        var notPassed = Calc(prb2 with { Bar2Low = 100.5 }, stop: StopLocation.Bar2Extremum);
        Assert.Equal(("Bar2 не пробил Level.", 0.0, 0.0), (notPassed.StopLocationError, notPassed.StopLoss1, notPassed.Quantity));

        // The Bar2Extremum choice set above survives LoadInstrument. For a PRB1 row it becomes an
        // error, and the quantity drops to 0.
        vm.LoadInstrument(prb2 with { Model = "PRB1" });
        Assert.True(vm.HasStopLocationError);
        Assert.Equal("\"1st day Hi/Low\" недоступен для PRB1.", vm.StopLocationError);
        Assert.Equal(0, vm.Quantity);
    }

    [Fact]
    public void Stock_like_instruments_round_prices_to_cents_and_quantity_to_whole_shares()
    {
        var setup = Calc(TestSetup.EmptyRow with { Market = "STOCKS", PricePrecision = 5, Level = 50.123, Atr = 1 });
        // Entry 50.623 → 50.62; stop 50.023 → 50.02; 20 / 0.60 = 33.3 → 33.
        Assert.Equal((2, 50.62, 50.02, 33.0), (setup.PricePrecision, setup.Entry, setup.StopLoss1, setup.Quantity));

        // The market is not STOCKS here. The CFD Stocks group alone is enough to force two
        // decimals.
        var cfdStock = Calc(TestSetup.EmptyRow with { PricePrecision = 5, Level = 50.123, Atr = 1 }, cfd: CfdInstrumentType.Stocks);
        Assert.Equal(2, cfdStock.PricePrecision);
    }

    [Fact]
    public void Fractional_volume_is_floored_to_the_step_capped_at_the_maximum_and_dropped_below_the_minimum()
    {
        var coin = TestSetup.EmptyRow with
        {
            Market = "CRYPTO", PricePrecision = 2, VolumeStep = 0.01, VolumeMin = 0.05, VolumeMax = 500, ContractSize = 1,
            Level = 145.2, Atr = 6.4,
        };
        // Entry 148.40, stop 144.56, distance 3.84; loss per unit 3.84 + 0.3 % of 148.40 = 4.2852;
        // 20 / 4.2852 = 4.667 → 4.66.
        var setup = Calc(coin);
        // The comparison runs to 9 decimals because flooring 4.667 to a 0.01 step leaves binary
        // rounding noise.
        Assert.Equal(4.66, setup.Quantity, 9);
        Assert.Equal(2.07, setup.Commission);            // 0.3 % × 4.66 × 148.40
        // The maximum of 1 caps the 4.66 computed above.
        Assert.Equal(1.0, Calc(coin with { VolumeMax = 1 }).Quantity);
        Assert.Equal(0.0, Calc(coin, risk: 0.1).Quantity); // 0.02 < minimum 0.05
    }

    [Fact]
    public void Forex_risk_is_converted_to_usd_through_the_quote_the_base_or_the_rate()
    {
        var pair = TestSetup.EmptyRow with
        {
            Market = "FOREX", PricePrecision = 5, VolumeStep = 0.01, VolumeMin = 0.01, VolumeMax = 50, ContractSize = 100000,
            CurrencyBase = "EUR", CurrencyProfit = "USD", Level = 1.0845, Atr = 0.0062,
        };
        // USD quote: 100000 per unit. Distance 0.00372 → 372 + 8 commission; 20 / 380 → 0.05 lots.
        var eurusd = Calc(pair);
        // The entry is 1.0845 + 0.0031 = 1.0876. Actual risk is 0.05 × 372 and leaves out the
        // commission. The position is 0.05 × 100000 × 1.0876, and the commission is 0.05 × 8.
        Assert.Equal((0.05, 18.6, 5438.0, 0.4), (eurusd.Quantity, eurusd.ActualRiskDollars, eurusd.PositionSize, eurusd.Commission));
        // A Zero account charges no commission.
        Assert.Equal(0.0, Calc(pair, account: AccountType.Zero).Commission);

        // USD base: 100000 / entry 155.5 per unit, so the position is worth 0.05 × 100000 USD.
        var usdjpy = Calc(pair with { PricePrecision = 3, CurrencyBase = "USD", CurrencyProfit = "JPY", Level = 155, Atr = 1 });
        // The entry is 155 + 1 × 50 % = 155.5. The USD value is lots times contract size, whatever
        // the price.
        Assert.Equal((0.05, 5000.0), (usdjpy.Quantity, usdjpy.PositionSize));

        // Neither side USD: 100000 × 1.265 per unit; distance 0.00246 → 319.19 per lot → 0.06 lots.
        var eurgbp = pair with { CurrencyProfit = "GBP", QuoteToUsdRate = 1.265, Level = 0.858, Atr = 0.0041 };
        var converted = Calc(eurgbp);
        // Per lot, 0.00246 × 126500 = 311.19, plus 8 commission gives 319.19. Actual risk is 0.06
        // × 311.19.
        Assert.Equal((0.06, 18.67), (converted.Quantity, converted.ActualRiskDollars));
        // Without a quote-to-USD rate the risk cannot be converted, so the quantity is zero rather
        // than an error.
        Assert.Equal(0.0, Calc(eurgbp with { QuoteToUsdRate = null }).Quantity);
    }

    [Fact]
    public void Cfd_commission_follows_the_instrument_group()
    {
        var row = TestSetup.EmptyRow with { Level = 100, Atr = 2 };
        // This uses the same 15 shares as the first test, at 0.06 each.
        Assert.Equal(0.9, Calc(row with { InstrumentType = "US Stocks" }, cfd: CfdInstrumentType.Stocks).Commission);  // 15 × 0.06
        var lse = Calc(row with { InstrumentType = "LSE" }, cfd: CfdInstrumentType.Stocks);
        // 0.15 % of the notional: loss 1.20 + 0.1515 per share → 14 shares × 101 × 0.15 %.
        Assert.Equal((14.0, 2.12), (lse.Quantity, lse.Commission));
        // The Other CFD group with a Crypto CFD row charges no commission.
        Assert.Equal(0.0, Calc(row with { InstrumentType = "Crypto CFD" }).Commission);
    }
}
