using System.Globalization;
using System.Runtime.CompilerServices;
using Screener.Client.Models;
using WPFLocalizeExtension.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Screener.Client.Tests;

internal static class TestSetup
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "screener-tests-" + Environment.ProcessId);

    /// <summary>
    /// Settings go to a temporary folder (SettingsPersistence reads ApplicationData, which is
    /// XDG_CONFIG_HOME here), and the UI language is set up as App.OnStartup does.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
        LocalizeDictionary.Instance.SetCurrentThreadCulture = false;
        LocalizeDictionary.Instance.Culture = new CultureInfo("en");
    }

    public static string SettingsFile => Path.Combine(ConfigDir, "ScreenerPro", "settings.json");

    /// <summary>Starts a test from the default settings.</summary>
    public static void ResetSettings()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
    }

    public static readonly ScreenerResult EmptyRow = new(
        "TEST", "CFD", "PRB1", "LONG", null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null);
}

/// <summary>Collects progress lines as they are reported, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class Lines : IProgress<string>
{
    public List<string> All { get; } = [];
    public void Report(string value) { lock (All) All.Add(value); }
    public string Text => string.Join("\n", All);
}
