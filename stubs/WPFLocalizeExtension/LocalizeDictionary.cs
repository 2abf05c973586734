// Stand-in for WPFLocalizeExtension's LocalizeDictionary (the package is not served here).
// A plain class, not a DependencyObject, so code that looks strings up also runs without WPF.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Engine;

public sealed class LocalizeDictionary : INotifyPropertyChanged
{
    public static LocalizeDictionary Instance { get; } = new();

    private readonly Dictionary<string, ResourceManager> _managers = new();
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool SetCurrentThreadCulture { get; set; } = true;

    public ResxLocalizationProvider? DefaultProvider { get; set; }

    /// <summary>
    /// Setting it raises a change of every indexed text, so bound views follow the new culture.
    /// </summary>
    public CultureInfo Culture
    {
        get => _culture;
        set
        {
            _culture = value;
            if (SetCurrentThreadCulture)
            {
                CultureInfo.CurrentCulture = value;
                CultureInfo.CurrentUICulture = value;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>The text of a key in the default provider's dictionary, for bindings.</summary>
    public object? this[string key] =>
        GetLocalizedObject(DefaultProvider?.FallbackAssembly ?? "", DefaultProvider?.FallbackDictionary ?? "", key, Culture) ?? key;

    /// <summary>
    /// Looks the key up in the resources named "{assembly}.{dictionary}" of that assembly; null
    /// when the assembly, the resources or the key is missing.
    /// </summary>
    public object? GetLocalizedObject(string assembly, string dictionary, string key, CultureInfo culture)
    {
        var baseName = $"{assembly}.{dictionary}";
        ResourceManager? manager;
        lock (_managers)
        {
            if (!_managers.TryGetValue(baseName, out manager))
            {
                try { manager = new ResourceManager(baseName, Assembly.Load(assembly)); }
                catch (IOException) { return null; }
                _managers[baseName] = manager;
            }
        }
        try { return manager.GetObject(key, culture); }
        catch (MissingManifestResourceException) { return null; }
    }
}
