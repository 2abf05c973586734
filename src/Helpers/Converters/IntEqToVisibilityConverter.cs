/*
 * Shows an element only when the bound integer equals the integer written in the converter
 * parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Screener.Client.Helpers.Converters;

[ValueConversion(typeof(int), typeof(Visibility))]
public sealed class IntEqToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-int value counts as 0, so the parameter "0" also shows it.
        int current = value is int i ? i : 0;
        // A missing or unparseable parameter becomes -1, so only a bound -1 is shown.
        int target  = parameter is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) ? t : -1;
        return current == target ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
