/*
 * Contract for applying or toggling a named theme on a given WPF window.
 */
using System.Windows;

namespace Screener.Client.Services;

public interface IThemeService
{
    string CurrentTheme { get; }
    void ApplyTheme(string themeName, Window window);
    void ToggleTheme(Window window);
}
