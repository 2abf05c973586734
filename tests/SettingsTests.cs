/*
 * Tests run the settings window's commands through a SettingsViewModel wired as the app wires it,
 * and check what ends up in the saved settings file. The constructor resets the settings before
 * each test. NewSettings builds the view model with new services and an optional diagnostics
 * service; it is internal so that SqlServerTests can reuse it. The tests cover saving database
 * fields without losing other stored values, resetting to defaults, and switching the interface
 * language back and forth.
 */
using System.Text.Json;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using Xunit;

namespace Screener.Client.Tests;

/// <summary>The settings window's jobs, through SettingsViewModel with the services App registers.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from reset settings.
    /// </summary>
    public SettingsTests() => TestSetup.ResetSettings();

    internal static SettingsViewModel NewSettings(IDatabaseDiagnosticsService? diagnostics = null)
    {
        var log = new QueryDebugLogService();
        return new SettingsViewModel(new ThemeService(), new LicenseService(new ScreenerApiService(new HttpClient(), log)),
            new LanguageService(), diagnostics ?? new DatabaseDiagnosticsService(), log);
    }

    [Fact]
    public void Save_database_settings_writes_the_connection_and_keeps_the_stored_password()
    {
        // The password and Verbose value are saved before the view model exists and are never set
        // on it. Their presence afterwards shows that saving merges the new fields into what was
        // already stored.
        SettingsPersistence.Save(new AppSettings { SqlPasswordProtected = "c3RvcmVk", Verbose = 7 });
        var vm = NewSettings();
        vm.SqlServer = "db.example,1433";
        vm.SqlDatabase = "Bars";
        vm.SqlUserId = "analyst";

        // The file is read right after Execute returns, so the command has to write its changes
        // synchronously.
        vm.SaveDatabaseSettingsCommand.Execute(null);

        // The raw JSON is parsed instead of going through SettingsPersistence.Load, so the
        // property names stored in the file are checked as well.
        var saved = JsonDocument.Parse(File.ReadAllText(TestSetup.SettingsFile)).RootElement;
        Assert.Equal(("db.example,1433", "Bars", "analyst", "c3RvcmVk", 7),
            (saved.GetProperty("SqlServer").GetString(), saved.GetProperty("SqlDatabase").GetString(),
             saved.GetProperty("SqlUserId").GetString(), saved.GetProperty("SqlPasswordProtected").GetString(),
             saved.GetProperty("Verbose").GetInt32()));
    }

    [Fact]
    public void Reset_to_defaults_restores_the_screening_and_risk_values()
    {
        SettingsPersistence.Save(new AppSettings { DefaultPriceMax = 50, DefaultRiskDollars = 75, ScreenerAtrDevMax = 300 });
        var vm = NewSettings();
        // The stored 50, 75 and 300 are read back first, to show the view model loaded them before
        // the reset.
        Assert.Equal((50.0, 75.0, 300), (vm.DefaultPriceMax, vm.DefaultRiskDollars, vm.ScreenerAtrDevMax));
        // An account type other than 0 is selected so that the reset can be seen to bring it back
        // to 0.
        vm.AccountTypeIndex = 1;

        vm.ResetToDefaultsCommand.Execute(null);

        // The expected values come from a new AppSettings, so the test keeps up with whatever
        // defaults that class declares.
        var defaults = new AppSettings();
        Assert.Equal((defaults.DefaultPriceMax, defaults.DefaultRiskDollars, defaults.ScreenerAtrDevMax, 0),
            (vm.DefaultPriceMax, vm.DefaultRiskDollars, vm.ScreenerAtrDevMax, vm.AccountTypeIndex));
    }

    [Fact]
    public void Toggle_language_switches_the_texts_to_russian_saves_it_and_back()
    {
        var vm = NewSettings();
        try
        {
            // After the reset the language is English, so the first toggle switches to Russian.
            // The second toggle switches back, and both the visible texts and the saved language
            // are checked each time.
            vm.ToggleLanguageCommand.Execute(null);
            Assert.Equal("Лицензионный ключ не найден.", Loc.Get("License_ErrorNotFound"));
            Assert.Equal("ru", SettingsPersistence.Load().Language);

            vm.ToggleLanguageCommand.Execute(null);
            Assert.Equal("Licence key not found.", Loc.Get("License_ErrorNotFound"));
            Assert.Equal("en", SettingsPersistence.Load().Language);
        }
        finally
        {
            // Loc.Get is static, so the language outlives this view model. English is restored
            // even if an assertion fails, so other tests that compare English messages still pass.
            new LanguageService().ApplyLanguage("en");
        }
    }
}
