/*
 * Keeps one theme name in a static property shared by every instance, and applies that theme to a
 * given window through SfSkinManager.
 */
using System.Windows;
using Syncfusion.SfSkinManager;
namespace Screener.Client.Services;

public sealed class ThemeService : IThemeService
{
    public static string CurrentThemeName { get; private set; } = "FluentDark";
    public string CurrentTheme => CurrentThemeName;

    public void ApplyTheme(string themeName, Window window)
    {
        CurrentThemeName = themeName;
        SfSkinManager.SetTheme(window, new Theme(themeName));
    }

    public void ToggleTheme(Window window)
    {
        // Any theme name other than FluentDark, FluentLight included, switches to FluentDark.
        string newTheme = CurrentThemeName == "FluentDark" ? "FluentLight" : "FluentDark";
        ApplyTheme(newTheme, window);
    }
}
