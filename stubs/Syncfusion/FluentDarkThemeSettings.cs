// Stand-in for Syncfusion.Themes.FluentDark.WPF (the package is not served here).
using System.Windows.Media;

namespace Syncfusion.Themes.FluentDark.WPF;

public sealed class FluentDarkThemeSettings
{
    public Brush? PrimaryBackground { get; set; }
}
