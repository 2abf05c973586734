/*
 * Colours a result count: any int above zero gets the found brush, while zero, negatives, null or
 * non-int values get the empty brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Screener.Client.Helpers.Converters;

[ValueConversion(typeof(int), typeof(Brush))]
public sealed class ResultCountToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush FoundBrush = new(Color.FromRgb(0x00, 0xC8, 0x70));
    private static readonly SolidColorBrush EmptyBrush = new(Color.FromRgb(0x88, 0x88, 0x88));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int n && n > 0 ? FoundBrush : EmptyBrush;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
