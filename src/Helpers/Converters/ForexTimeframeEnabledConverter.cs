/*
 * Decides whether a timeframe option is enabled. The bound market chooses a set of allowed
 * timeframes, and the converter parameter names the timeframe to check.
 */
using System.Globalization;
using System.Windows.Data;
using Screener.Client.Helpers;

namespace Screener.Client.Helpers.Converters;

/// <summary>
/// Enables only the timeframes supported by the selected market (FOREX, CFD, CRYPTO); other markets allow all.
/// </summary>
[ValueConversion(typeof(string), typeof(bool))]
public sealed class ForexTimeframeEnabledConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null market becomes empty, which reaches the default arm and enables every timeframe.
        string market   = value?.ToString() ?? string.Empty;
        string timeframe = parameter?.ToString() ?? string.Empty;

        // Matching is exact and case-sensitive. For example, "FOREX" with parameter "H4" gives
        // true, and "FOREX" with "W1" gives false.
        return market switch
        {
            "FOREX"  => ForexSupport.EnabledTimeframes.Contains(timeframe),
            "CFD"    => CfdSupport.EnabledTimeframes.Contains(timeframe),
            "CRYPTO" => CryptoSupport.EnabledTimeframes.Contains(timeframe),
            _        => true,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
