namespace Screener.Client.Helpers;

/// <summary>
/// Sets of options supported by this build.
/// </summary>
public static class CfdSupport
{
    /// <summary>
    /// Timeframes this client build supports.
    /// </summary>
    public static readonly HashSet<string> EnabledTimeframes = ["D1", "H4", "H1", "M30", "M15", "M5"];
}
