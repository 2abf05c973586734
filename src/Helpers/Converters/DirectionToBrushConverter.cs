/*
 * Colours a trade direction for one-way bindings: exactly "LONG" or "SHORT" picks its own brush,
 * and anything else, including null or lowercase text, picks the neutral one.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Screener.Client.Helpers.Converters;

[ValueConversion(typeof(string), typeof(Brush))]
public sealed class DirectionToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so every bound element shares the same three instances.
    /// </summary>
    private static readonly SolidColorBrush LongBrush    = new(Color.FromRgb(0x00, 0xC8, 0x70));
    private static readonly SolidColorBrush ShortBrush   = new(Color.FromRgb(0xFF, 0x45, 0x45));
    private static readonly SolidColorBrush NeutralBrush = new(Color.FromRgb(0x88, 0x88, 0x88));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is "LONG" ? LongBrush
         : value is "SHORT" ? ShortBrush
         : NeutralBrush;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
