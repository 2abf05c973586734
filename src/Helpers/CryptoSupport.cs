/*
 * Lists the six timeframe codes the market converter enables when the market is CRYPTO.
 */
namespace Screener.Client.Helpers
{
    public static class CryptoSupport
    {
        public static readonly HashSet<string> EnabledTimeframes =
            new() { "D1", "H4", "H1", "M30", "M15", "M5" };
    }
}
