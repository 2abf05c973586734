using System.Reflection;

namespace Screener.Client.Helpers;

/// <summary>
/// Reads the assembly version for display.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// "vX.Y.Z" or "—" if the assembly version is missing.
    /// </summary>
    public static string Display
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "—" : $"v{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
