namespace Screener.Client.Helpers
{
    /// <summary>
    /// Supported Forex chart timeframes.
    /// </summary>
    public static class ForexSupport
    {
        /// <summary>
        /// Timeframes the timeframe converter enables when the market is FOREX.
        /// </summary>
        public static readonly HashSet<string> EnabledTimeframes =
            new() { "D1", "H4", "H1", "M30", "M15", "M5" };
    }
}
