// Stand-in for Syncfusion's SfSkinManager and Theme (the package is not served here): a theme
// name restyles a window with a dark or a light palette.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.Themes.FluentDark.WPF;

namespace Syncfusion.SfSkinManager;

public sealed class Theme(string themeName)
{
    public string ThemeName { get; } = themeName;
}

public static class SfSkinManager
{
    private static readonly Dictionary<string, FluentDarkThemeSettings> Settings = new();

    public static bool ApplyStylesOnApplication { get; set; }

    public static void RegisterThemeSettings(string themeName, FluentDarkThemeSettings settings) =>
        Settings[themeName] = settings;

    /// <summary>
    /// Dark themes get light text on a dark background, any other name the reverse. A registered
    /// PrimaryBackground is offered to the window's content as the "PrimaryBackground" resource.
    /// </summary>
    public static void SetTheme(DependencyObject obj, Theme theme)
    {
        if (obj is not Control control) return;
        bool dark = theme.ThemeName.Contains("Dark", StringComparison.OrdinalIgnoreCase);
        control.Background = new SolidColorBrush(dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Color.FromRgb(0xF5, 0xF5, 0xF5));
        control.Foreground = new SolidColorBrush(dark ? Color.FromRgb(0xE6, 0xE6, 0xE6) : Color.FromRgb(0x1E, 0x1E, 0x1E));
        if (Settings.TryGetValue(theme.ThemeName, out var settings) && settings.PrimaryBackground is { } primary)
            control.Resources["PrimaryBackground"] = primary;
        else
            control.Resources.Remove("PrimaryBackground");
    }
}
