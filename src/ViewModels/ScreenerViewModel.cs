using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Screener.Client.Models;
using Screener.Client.Services;
using Serilog;

namespace Screener.Client.ViewModels;

/// <summary>
/// Main window: the scan filter, the results with their per-model counts, the trade calculator
/// for a picked result and the status bar. Only opening the settings window touches WPF types.
/// </summary>
public sealed partial class ScreenerViewModel : ObservableObject
{
    private readonly IScreenerDataService _data;
    private readonly ILicenseService _license;
    private readonly IDatabaseDiagnosticsService _diagnostics;
    private ScreenerFilter? _lastFilter;

    public ScreenerViewModel(
        IScreenerDataService data,
        ILicenseService license,
        IDatabaseDiagnosticsService diagnostics,
        TradeCalcViewModel tradeCalc)
    {
        _data = data;
        _license = license;
        _diagnostics = diagnostics;
        TradeCalc = tradeCalc;
        TradeCalc.CloseRequested += () => { IsTradeCalcOpen = false; SelectedResult = null; };
        RefreshServerStatusDisplay();
        RefreshLicenseTierDisplay();
    }

    public TradeCalcViewModel TradeCalc { get; }

    public IReadOnlyList<string> Markets { get; } = ["CRYPTO", "FOREX", "CFD", "STOCKS"];
    public IReadOnlyList<string> Directions { get; } = ["ALL", "LONG", "SHORT"];

    /// <summary>The sidebar's models, each with its count in the last scan; ALL counts every row.</summary>
    public IReadOnlyList<ModelCount> ModelCounts { get; } =
        [new("ALL"), new("PRB1"), new("PRB2"), new("LP1B"), new("LP2B")];

    [ObservableProperty] private string _selectedMarket = "CRYPTO";
    [ObservableProperty] private string _selectedTimeframe = "D1";
    [ObservableProperty] private string _selectedModel = "ALL";
    [ObservableProperty] private string _selectedDirection = "ALL";
    /// <summary>Null scans the latest data.</summary>
    [ObservableProperty] private DateTime? _scanDate;

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private IReadOnlyList<ScreenerResult> _results = [];
    [ObservableProperty] private int _resultCount;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private ScreenerResult? _selectedResult;
    [ObservableProperty] private bool _isTradeCalcOpen;

    [ObservableProperty] private string _nyTime = string.Empty;
    [ObservableProperty] private string _serverStatus = string.Empty;
    [ObservableProperty] private string _licenseTier = string.Empty;

    public string AppVersionDisplay => Helpers.AppVersion.Display;

    [RelayCommand]
    private void SelectTimeframe(string timeframe) => SelectedTimeframe = timeframe;

    /// <summary>
    /// The numeric filter values are the defaults saved in Settings. A failure is logged and shown
    /// in the status text; IsScanning ends false whatever happens.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ScanAsync(CancellationToken ct)
    {
        IsScanning = true;
        StatusText = Loc.Get("Main_StatusScanning");
        try
        {
            var s = SettingsPersistence.Load();
            var filter = new ScreenerFilter(
                SelectedMarket, SelectedTimeframe, SelectedModel, SelectedDirection,
                s.DefaultPriceMin, s.DefaultPriceMax, s.DefaultVolumeMinK, s.DefaultMinDaysVolume,
                (int)Math.Round(s.DefaultSpreadAtrPct), s.DefaultMinGapDays, MaxDollarSpread: 0, ScanDate);
            var results = await _data.RunScanAsync(filter, ct: ct);
            _lastFilter = filter;
            Results = results;
            ResultCount = results.Count;
            foreach (var m in ModelCounts)
                m.Count = m.Model == "ALL" ? results.Count : results.Count(r => r.Model == m.Model);
            StatusText = string.Format(Loc.Get("Main_StatusScanDone"), results.Count);
        }
        catch (OperationCanceledException)
        {
            StatusText = Loc.Get("Main_StatusScanCancelled");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Scan failed for {Market} {Timeframe}", SelectedMarket, SelectedTimeframe);
            StatusText = string.Format(Loc.Get("Main_StatusScanFailed"), ex.Message);
        }
        finally
        {
            IsScanning = false;
        }
    }

    partial void OnSelectedResultChanged(ScreenerResult? value) => _ = PickResultCommand.ExecuteAsync(value);

    /// <summary>
    /// Loads the row into the calculator and opens it, then refreshes it with the row's full
    /// details from the same procedure.
    /// </summary>
    [RelayCommand]
    private async Task PickResultAsync(ScreenerResult? result)
    {
        if (result is null || _lastFilter is null) return;
        TradeCalc.LoadInstrument(result);
        IsTradeCalcOpen = true;
        try
        {
            var details = await _data.RunScanAsync(
                _lastFilter with { TargetSymbol = result.Ticker, Model = result.Model, Direction = result.Direction },
                verboseOverride: 17);
            if (details.Count > 0) TradeCalc.RefreshFromFullDetails(details[0]);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Full details for {Ticker} failed", result.Ticker);
            StatusText = string.Format(Loc.Get("Main_StatusDetailsFailed"), result.Ticker);
        }
    }

    public void RefreshServerStatusDisplay() =>
        ServerStatus = _diagnostics.LastResponseMs is long ms
            ? string.Format(Loc.Get("Main_ServerResponseMs"), ms)
            : "—";

    public void RefreshLicenseTierDisplay() =>
        LicenseTier = _license.CurrentLicense?.Tier.ToString() ?? "—";

    [RelayCommand]
    private void OpenSettings()
    {
        var window = new Views.SettingsWindow(App.GetService<SettingsViewModel>())
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        Syncfusion.SfSkinManager.SfSkinManager.SetTheme(window, new Syncfusion.SfSkinManager.Theme(ThemeService.CurrentThemeName));
        window.ShowDialog();
    }
}

public sealed partial class ModelCount(string model) : ObservableObject
{
    public string Model { get; } = model;

    [ObservableProperty] private int _count;
}
