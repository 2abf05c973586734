/*
 * Maps a model code to one of three colours, chosen by the converter parameter: background, border
 * or foreground.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Screener.Client.Helpers.Converters;

[ValueConversion(typeof(string), typeof(Brush))]
public sealed class ModelToBrushConverter : IValueConverter
{
    /// <summary>
    /// The keys are the same model codes that TradeCalculator switches on. Matching is
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, (Color Bg, Color Border, Color Fg)> Map = new()
    {
        ["PRB1"] = (Color.FromRgb(0x1A, 0x0D, 0x00), Color.FromRgb(0x4A, 0x28, 0x00), Color.FromRgb(0xF5, 0x82, 0x1F)),
        ["PRB2"] = (Color.FromRgb(0x0A, 0x0A, 0x1A), Color.FromRgb(0x1A, 0x20, 0x50), Color.FromRgb(0x6A, 0x9A, 0xFF)),
        ["LP1B"] = (Color.FromRgb(0x0A, 0x1A, 0x1A), Color.FromRgb(0x00, 0x4A, 0x4A), Color.FromRgb(0x00, 0xBF, 0xBF)),
        ["LP2B"] = (Color.FromRgb(0x15, 0x0A, 0x1A), Color.FromRgb(0x40, 0x20, 0x50), Color.FromRgb(0xB4, 0x7E, 0xDE)),
    };

    /// <summary>
    /// Used for a null value, a non-string value or any code not found in Map.
    /// </summary>
    private static readonly (Color Bg, Color Border, Color Fg) Default = (
        Color.FromRgb(0x14, 0x14, 0x14),
        Color.FromRgb(0x2A, 0x2A, 0x2A),
        Color.FromRgb(0x88, 0x88, 0x88));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string model = value as string ?? string.Empty;
        // Any parameter other than "Bg" or "Border", including none, selects the foreground
        // colour.
        string kind  = parameter as string ?? "Fg";
        var triple   = Map.TryGetValue(model, out var m) ? m : Default;
        Color c = kind switch
        {
            "Bg"     => triple.Bg,
            "Border" => triple.Border,
            _        => triple.Fg,
        };
        // A new brush is made on every call, unlike the converters that share static brushes.
        return new SolidColorBrush(c);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
