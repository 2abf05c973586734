using System.Globalization;
using WPFLocalizeExtension.Engine;

namespace Screener.Client.Services;

/// <summary>
/// Applies the interface language and persists the choice in the user settings.
/// </summary>
public sealed class LanguageService : ILanguageService
{
    /// <summary>
    /// Static, so every instance shares it. It stays "en" until Initialize or ApplyLanguage sets
    /// it.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = "en";

    /// <summary>Sets the current language code for bootstrap code without applying it.</summary>
    public static void Initialize(string cultureCode) => CurrentLanguageCode = cultureCode;

    public string CurrentLanguage => CurrentLanguageCode;

    /// <summary>
    /// The code is stored before the culture is built. A culture name CultureInfo rejects throws
    /// after that, and before the settings are saved.
    /// </summary>
    public void ApplyLanguage(string cultureCode)
    {
        CurrentLanguageCode = cultureCode;
        LocalizeDictionary.Instance.Culture = new CultureInfo(cultureCode);

        var settings = SettingsPersistence.Load();
        settings.Language = cultureCode;
        SettingsPersistence.Save(settings);
    }
}
