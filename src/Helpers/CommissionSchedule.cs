/*
 * Supplies the round-trip commission rates that TradeCalculator charges: a percentage for crypto,
 * a flat per-lot amount for forex that depends on account type, and a rate for each CFD group.
 */
using Screener.Client.Models;

namespace Screener.Client.Helpers
{
    public static class CommissionSchedule
    {
        public const double CryptoRoundTripPct = 0.3;

        /// <summary>
        /// Zero accounts pay nothing; every other account type pays 2 × 4.0 = 8.0 per lot.
        /// </summary>
        public static double ForexRoundTripPerLot(AccountType accountType)
            => accountType != AccountType.Zero ? 2 * 4.0 : 0.0;

        public readonly record struct Spec(double RoundTripRate, bool IsPercent);

        /// <summary>
        /// Keys must match ScreenerResult.InstrumentType exactly, or the CFD commission is zero.
        /// When IsPercent is false, the rate is a flat amount per unit of quantity.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Spec> ByCfdGroup =
            new Dictionary<string, Spec>
            {
                ["US Stocks"]      = new Spec(0.06, false),
                ["LSE"]            = new Spec(0.15, true),
                ["Paris Euronext"] = new Spec(0.15, true),
                ["ETF"]            = new Spec(0.06, false),
                ["Gold"]           = new Spec(0.10, false),
                ["Silver"]         = new Spec(0.01, false),
                ["Metals"]         = new Spec(0.10, false),
                ["Energies"]       = new Spec(0.01, false),
                ["Futures"]        = new Spec(1.00, false),
                ["Indices"]        = new Spec(0.10, false),
            };
    }
}
