/*
 * Starts the WPF client: registers the component license and dark theme, loads saved settings to
 * set the language and grid sizes, opens a log file and builds the dependency container. It then
 * runs a startup gate that shows the sign-in dialog, requires a license and a working database
 * connection, and only then opens the main window. A silent updater launch is scheduled without
 * blocking startup. GetService and EnsureDatabaseConnectionAsync let windows use the container and
 * repeat the database check later, so both depend on OnStartup having built the container first.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using Screener.Client.Views;
using WPFLocalizeExtension.Engine;
using Serilog;
using Syncfusion.Licensing;
using Syncfusion.SfSkinManager;
using Syncfusion.Themes.FluentDark.WPF;
using WPFLocalizeExtension.Providers;

namespace Screener.Client;

public partial class App : System.Windows.Application
{
    private static readonly string SyncfusionLicenseKey = "SYNCFUSION_LICENSE_KEY";
    private IServiceProvider? _services;
    private static readonly string UpdaterModulePath =
        Path.Combine(AppContext.BaseDirectory, "updater_for_Screener25.exe");

    protected override void OnStartup(StartupEventArgs e)
    {
        SyncfusionLicenseProvider.RegisterLicense(SyncfusionLicenseKey);
        SfSkinManager.ApplyStylesOnApplication = true;
        ConfigureTheme("FluentDark");

        var startupSettings = SettingsPersistence.Load();

        // The library then switches only the culture used for resource lookups; the thread
        // culture, and with it number and date formatting, is left unchanged.
        LocalizeDictionary.Instance.SetCurrentThreadCulture = false;
        LocalizeDictionary.Instance.DefaultProvider = ResxLocalizationProvider.Instance;
        ResxLocalizationProvider.Instance.FallbackAssembly = "Screener.Client";
        ResxLocalizationProvider.Instance.FallbackDictionary = "Resources.Strings";
        LocalizeDictionary.Instance.Culture = new CultureInfo(startupSettings.Language);
        LanguageService.Initialize(startupSettings.Language);

        // Stored as double because the font size and row height properties that consume these
        // resources are of type double, and a boxed integer would not be accepted.
        Resources["GridDataFontSize"] = (double)startupSettings.GridFontSize;
        Resources["GridRowHeight"] = (double)startupSettings.GridRowHeight;
        // Logging is configured only here, so any Log call made earlier in startup goes to
        // Serilog's default logger, which writes nothing.
        Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(SettingsPersistence.Dir, "client.log")).CreateLogger();
        Log.Information("Screener.Client starting");
        _services = BuildServiceProvider();
        // The task is discarded, so the update check never delays startup and its outcome is
        // ignored.
        _ = CheckForUpdatesAsync();
        // This must precede the gate call, which runs ShowDialog synchronously before returning;
        // under the default mode, closing the sign-in dialog would end the application because it
        // is the only open window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _ = RunStartupGateAsync();
        base.OnStartup(e);
    }

    private static async Task CheckForUpdatesAsync()
    {
        // Resumes on the UI thread after a fixed 10 second delay and starts the updater with
        // /silent, without checking whether it launched.
        await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(true);
        LaunchUpdater("/silent");
    }

    /// <summary>
    /// Returns false when the updater executable is absent or starting it throws (logged as a
    /// warning), and true once the process has started; it does not wait for the updater to finish.
    /// </summary>
    internal static bool LaunchUpdater(string arguments)
    {
        if (!File.Exists(UpdaterModulePath))
            return false;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = UpdaterModulePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Updater launch failed");
            return false;
        }
    }

    /// <summary>
    /// Runs sign-in, the license check and the database check in that order. Every failure path
    /// calls Shutdown, because the explicit shutdown mode would otherwise leave the process running
    /// with no window.
    /// </summary>
    private async Task RunStartupGateAsync()
    {
        try
        {
            var auth = new AuthWindow(_services!.GetRequiredService<AuthViewModel>());
            SfSkinManager.SetTheme(auth, new Theme(ThemeService.CurrentThemeName));
            auth.ShowDialog();
            var license = _services!.GetRequiredService<ILicenseService>();
            if (license.CurrentLicense is null) { Shutdown(); return; }
            if (!await EnsureDatabaseConnectionAsync().ConfigureAwait(true)) { Shutdown(); return; }
            var main = new MainWindow(_services!.GetRequiredService<ScreenerViewModel>());
            SfSkinManager.SetTheme(main, new Theme(ThemeService.CurrentThemeName));
            main.Show();
            // Switched only once the main window is visible, so closing that window ends the
            // application normally.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Startup gate failed unexpectedly");
            MessageBox.Show(
                Loc.Get("Startup_UnexpectedErrorMessage"),
                Loc.Get("Startup_UnexpectedErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Loops until a test connection succeeds (returns true) or the user answers No to the retry
    /// prompt (returns false). Settings and SQL credentials are reloaded on each attempt, so values
    /// saved between attempts are used. Any exception, including cancellation through ct, counts as
    /// a failed attempt and its message joins the logged diagnostics.
    /// </summary>
    internal static async Task<bool> EnsureDatabaseConnectionAsync(CancellationToken ct = default)
    {
        var diagnostics = GetService<IDatabaseDiagnosticsService>();
        while (true)
        {
            var s = SettingsPersistence.Load();
            var (sqlUser, sqlPassword) = SettingsPersistence.ResolveSqlCredentials(s);
            var log = new StringBuilder();
            var progress = new Progress<string>(line => log.AppendLine(line));
            bool ok;
            try
            {
                ok = await diagnostics.TestConnectionAsync(
                    s.SqlServer, s.SqlDatabase, sqlUser, sqlPassword, null, progress, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ok = false;
                log.AppendLine(ex.Message);
            }
            if (ok) return true;
            Serilog.Log.Warning("Database connection check failed: {Log}", log.ToString().TrimEnd());
            if (System.Windows.MessageBox.Show(
                    Loc.Get("Startup_DbCheckFailedMessage"),
                    Loc.Get("Startup_DbCheckFailedTitle"),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Error) == System.Windows.MessageBoxResult.No) return false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Screener.Client shutting down");
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private static IServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        services.AddHttpClient<IScreenerApiService, ScreenerApiService>(client =>
        {
            client.BaseAddress = new Uri("https://po-api.screener.example/api/");
            client.Timeout = TimeSpan.FromSeconds(30);
        })
            // The proxy secret is not plain ASCII, which the handler refuses to send unless given an encoding.
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => Encoding.UTF8 });

        // Services are singletons shared by everything that resolves them; view models are
        // transient and built anew on each request.
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILanguageService, LanguageService>();
        services.AddSingleton<IQueryDebugLogService, QueryDebugLogService>();

        services.AddSingleton<IScreenerDataService, ScreenerDataService>();
        services.AddSingleton<IDatabaseDiagnosticsService, DatabaseDiagnosticsService>();

        services.AddTransient<AuthViewModel>();
        services.AddTransient<TradeCalcViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ScreenerViewModel>(provider => new ScreenerViewModel(
            provider.GetRequiredService<IScreenerDataService>(),
            provider.GetRequiredService<ILicenseService>(),
            provider.GetRequiredService<IDatabaseDiagnosticsService>(),
            provider.GetRequiredService<TradeCalcViewModel>()));

        return services.BuildServiceProvider();
    }

    internal static void ConfigureTheme(string themeName)
    {
        // Only FluentDark gets custom settings, a transparent primary background; any other name
        // keeps the library defaults.
        if (themeName == "FluentDark")
        {
            var fluentDarkSettings = new FluentDarkThemeSettings
            {
                PrimaryBackground = System.Windows.Media.Brushes.Transparent
            };
            SfSkinManager.RegisterThemeSettings(themeName, fluentDarkSettings);
        }
    }

    /// <summary>
    /// Reads the container from the running App instance, so it fails if called before OnStartup
    /// has built the container and _services is still null.
    /// </summary>
    public static T GetService<T>() where T : notnull => ((App)System.Windows.Application.Current)._services!.GetRequiredService<T>();
}
