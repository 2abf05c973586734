// Stand-in for WPFLocalizeExtension's ResxLocalizationProvider (the package is not served here):
// it names the assembly and dictionary that keys without their own are looked up in.
namespace WPFLocalizeExtension.Providers;

public sealed class ResxLocalizationProvider
{
    public static ResxLocalizationProvider Instance { get; } = new();

    public string? FallbackAssembly { get; set; }

    public string? FallbackDictionary { get; set; }
}
