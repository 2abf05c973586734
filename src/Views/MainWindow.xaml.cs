/*
 * Main screener window: binds to the screener view model and runs three UI-thread timers, a
 * one-second New York clock, an hourly database check that can shut the app down, and a daily
 * license recheck. Results-grid columns are shown or hidden from the saved Verbose level and the
 * selected market, and this is reapplied whenever a scan finishes. F2 opens settings, and the
 * timers are stopped when the window closes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using Syncfusion.UI.Xaml.Grid;
using System.Collections.Generic;
using Syncfusion.Windows.Shared;

namespace Screener.Client.Views;

public partial class MainWindow : ChromelessWindow
{
    private readonly DispatcherTimer _nyTimer;
    private readonly DispatcherTimer _dbCheckTimer;
    private readonly DispatcherTimer _licenseCheckTimer;
    private readonly ScreenerViewModel _vm;
    private readonly ILicenseService _license;

    // Minimum Verbose setting at which each results column is shown.
    private static readonly Dictionary<string, int> ColumnMinVerbose = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Model"] = 1, ["Direction"] = 2, ["LevelDate"] = 3, ["Level"] = 3,
        ["Bar1Date"] = 4, ["Bar1Open"] = 4, ["Bar1Close"] = 4, ["Bar1High"] = 5, ["Bar1Low"] = 5, ["Bar1ExtremumPrice"] = 4,
        ["Bar2Date"] = 4, ["Bar2Open"] = 4, ["Bar2Close"] = 4, ["Bar2High"] = 5, ["Bar2Low"] = 5, ["Bar2ExtremumPrice"] = 4,
        ["LoftLevel"] = 4, ["MinBreakoutLevel"] = 4, ["ActualBreakoutDepth"] = 4, ["DaysAtLevel"] = 4,
        ["Atr"] = 4, ["LoftValue"] = 4
    };

    public MainWindow(ScreenerViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;
        _license = App.GetService<ILicenseService>();
        // Needs ResultsGrid, so it must run after InitializeComponent.
        ApplyVerboseColumnVisibility();
        _vm.PropertyChanged += (_, e) =>
        {
            // Reapplied when a scan ends, picking up Verbose and market changes made since the
            // last application.
            if (e.PropertyName == nameof(ScreenerViewModel.IsScanning) && !_vm.IsScanning)
                ApplyVerboseColumnVisibility();
        };
        _nyTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _nyTimer.Tick += (_, _) => UpdateNyClock();
        _nyTimer.Start();
        UpdateNyClock();

        _dbCheckTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromHours(1)
        };
        // The check may wait on the retry prompt; declining it returns false, which shuts down the
        // whole application.
        _dbCheckTimer.Tick += async (_, _) =>
        {
            var ok = await App.EnsureDatabaseConnectionAsync().ConfigureAwait(true);
            _vm.RefreshServerStatusDisplay();
            if (!ok) System.Windows.Application.Current.Shutdown();
        };
        _dbCheckTimer.Start();

        // License recheck — surfaces an in-session expiry without waiting for the next launch.
        // A definitive Expired result shuts the app down; other errors are only logged.
        _licenseCheckTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromDays(1)
        };
        _licenseCheckTimer.Tick += async (_, _) => await RecheckLicenseAsync().ConfigureAwait(true);
        _licenseCheckTimer.Start();
    }

    private async Task RecheckLicenseAsync()
    {
        // Without a license key there is nothing to validate, and the timer simply fires again the
        // next day.
        var key = _license.CurrentLicense?.Key;
        if (key is null)
            return;

        try
        {
            await _license.ValidateAsync(key).ConfigureAwait(true);
            _vm.RefreshLicenseTierDisplay();
        }
        catch (LicenseCheckException ex) when (ex.Reason == LicenseCheckReason.Expired)
        {
            MessageBox.Show(
                Loc.Get("Startup_LicenseExpiredMessage"),
                Loc.Get("Startup_LicenseExpiredTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Daily license recheck failed (non-fatal — will retry in 24h)");
        }
    }

    /// <summary>
    /// Settings are reloaded from disk on every call. Columns listed in ColumnMinVerbose are hidden
    /// below their level: with Verbose 4, Bar1Open (4) shows and Bar1High (5) is hidden.
    /// InstrumentType is shown only for the CFD market, and all other columns keep their current
    /// visibility.
    /// </summary>
    private void ApplyVerboseColumnVisibility()
    {
        var verbose = SettingsPersistence.Load().Verbose;
        var isCfd = _vm.SelectedMarket == "CFD";
        foreach (var column in ResultsGrid.Columns)
        {
            if (ColumnMinVerbose.TryGetValue(column.MappingName, out var minVerbose))
                column.IsHidden = verbose < minVerbose;

            if (column.MappingName == "InstrumentType")
                column.IsHidden = !isCfd;
        }
    }

    private void UpdateNyClock()
    {
        // This Windows zone ID carries daylight saving rules, so the clock follows EST or EDT as
        // appropriate; the zone is looked up again on every tick.
        var eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eastern);
        // Produces text such as "NY  14:05:09" in 24-hour time.
        _vm.NyTime = $"NY  {now:HH:mm:ss}";
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The key is marked handled only when the command can run, so otherwise F2 passes on to
        // the focused control.
        if (e.Key == Key.F2 && _vm.OpenSettingsCommand.CanExecute(null))
        {
            e.Handled = true;
            _vm.OpenSettingsCommand.Execute(null);
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Running DispatcherTimers stay referenced by the dispatcher, so without stopping them
        // their ticks, including the shutdown paths, would continue after the window closes.
        _nyTimer.Stop();
        _dbCheckTimer.Stop();
        _licenseCheckTimer.Stop();
        base.OnClosed(e);
    }
}
