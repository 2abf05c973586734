using WPFLocalizeExtension.Engine;

namespace Screener.Client.Services;

/// <summary>
/// Provides localized strings for use in C# code.
/// Wraps WPF Localize Extension's LocalizeDictionary to avoid repeating the full API call everywhere.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Missing or non-string resources fall back to the key itself. An untranslated entry then
    /// shows its key instead of throwing.
    /// </summary>
    public static string Get(string key) =>
        LocalizeDictionary.Instance
            .GetLocalizedObject("Screener.Client", "Resources.Strings", key,
                LocalizeDictionary.Instance.Culture) as string ?? key;
}
