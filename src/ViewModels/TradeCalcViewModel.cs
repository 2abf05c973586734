/*
 * Holds a trade calculator panel's state. A loaded screener result supplies the header fields, the
 * constructor seeds the user inputs from saved settings, and every output comes from one
 * TradeCalculator.Calculate call. LoadInstrument replaces the instrument and all header fields,
 * while RefreshFromFullDetails swaps only the instrument, market and ATR and keeps the rest. Both
 * then call Recalculate, as does any change to an input. The instrument, market, CFD instrument
 * type and price precision are plain fields shared by these paths, so the properties derived from
 * them are raised by hand.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Screener.Client.Helpers;
using Screener.Client.Models;
using Screener.Client.Services;

namespace Screener.Client.ViewModels;

/// <summary>
/// Trade calculator panel. Computes all outputs in real-time from ScreenerResult inputs.
/// </summary>
public sealed partial class TradeCalcViewModel : ObservableObject
{
    /// <summary>
    /// Stays null until LoadInstrument or RefreshFromFullDetails runs. Until then Recalculate
    /// returns at once, so input edits leave the outputs at zero.
    /// </summary>
    private ScreenerResult? _instrument;
    private readonly IQueryDebugLogService _queryDebugLog;
    /// <summary>
    /// A plain field rather than an observable property, so whoever changes it must raise IsCfd and
    /// SectorDisplay themselves.
    /// </summary>
    private string _market = "CRYPTO";
    /// <summary>
    /// Decimal places used by Fmt. It starts at 2 and is replaced by the calculator's
    /// PricePrecision on each Recalculate.
    /// </summary>
    private int _pricePrecision = 2;

    /// <summary>
    /// Formats with the invariant culture, so the decimal point is a dot whatever the locale. With
    /// precision 4, a value of 1.23456 gives "1.2346".
    /// </summary>
    private string Fmt(double v) => v.ToString($"F{_pricePrecision}", CultureInfo.InvariantCulture);

    // ── Editable header fields ────────────────────────────────────────────────

    [ObservableProperty]
    private string _ticker = "-";

    [ObservableProperty]
    private string _direction = "LONG";

    [ObservableProperty]
    private string _model = "-";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LevelDisplay))]
    private double _level;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AtrDisplay))]
    private double _atr;

    [ObservableProperty]
    private string _levelDate = "-";

    // ── User input fields ─────────────────────────────────────────────────────

    [ObservableProperty]
    private double _luf1Pct;

    [ObservableProperty]
    private double _luf2Pct;

    [ObservableProperty]
    private double _tbxPct;

    [ObservableProperty]
    private int _rrRatio;

    // R:R dropdown source (1–10)
    public IReadOnlyList<int> RrOptions { get; } =
        [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];

    [ObservableProperty]
    private double _riskDollars;

    [ObservableProperty]
    private double _leverage;

    private readonly AccountType _accountType;

    /// <summary>
    /// Writes the backing fields directly, so the generated change hooks do not fire here and no
    /// recalculation or notification runs during construction.
    /// </summary>
    public TradeCalcViewModel(IQueryDebugLogService queryDebugLog)
    {
        _queryDebugLog = queryDebugLog;
        var s = SettingsPersistence.Load();
        _luf1Pct = s.DefaultLuf1Pct;
        _luf2Pct = s.DefaultLuf2Pct;
        _tbxPct = s.DefaultTbxPct;
        _rrRatio = s.DefaultRrRatio;
        _riskDollars = s.DefaultRiskDollars;
        _leverage = s.DefaultLeverage;
        _accountType = s.AccountType;
    }

    [ObservableProperty]
    private int _stopLocationIndex;

    /// <summary>
    /// Set only by LoadInstrument from the instrument type text, and kept unchanged by
    /// RefreshFromFullDetails.
    /// </summary>
    private CfdInstrumentType _cfdInstrumentType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SectorDisplay))]
    private string _instrumentTypeDisplay = string.Empty;

    /// <summary>
    /// An exact, case-sensitive match against the market string.
    /// </summary>
    public bool IsCfd => _market == "CFD";

    /// <summary>Value shown in the read-only sector/instruments type box.</summary>
    public string SectorDisplay => IsCfd ? InstrumentTypeDisplay : _market;

    /// <summary>
    /// Depends on two plain fields, so LoadInstrument raises it explicitly after mapping the CFD
    /// type.
    /// </summary>
    public bool IsStockLike => TradeCalculator.IsStockLike(_market, _cfdInstrumentType);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStopLocationError))]
    private string _stopLocationError = string.Empty;

    /// <summary>
    /// True for any non-empty message. Recalculate turns a null error from the calculator into an
    /// empty string, which clears this flag.
    /// </summary>
    public bool HasStopLocationError => !string.IsNullOrEmpty(StopLocationError);

    // ── Output fields ─────────────────────────────────────────────────────────

    public string LevelDisplay => Fmt(Level);
    public string AtrDisplay => Fmt(Atr);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryDisplay))]
    private double _entry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StopLoss1Display))]
    private double _stopLoss1;

    [ObservableProperty]
    private double _stopLoss2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TakeProfitDisplay))]
    private double _takeProfit;

    [ObservableProperty]
    private double _tbxUpper;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuantityDisplay))]
    private double _quantity;

    [ObservableProperty]
    private double _actualRisk;

    [ObservableProperty]
    private double _positionSize;

    [ObservableProperty]
    private double _commission;

    [ObservableProperty]
    private double _rrDisplay;

    [ObservableProperty]
    private double _requiredMargin;

    public string EntryDisplay    => Fmt(Entry);
    public string StopLoss1Display => Fmt(StopLoss1);
    public string TakeProfitDisplay => Fmt(TakeProfit);

    /// <summary>
    /// Drops trailing zeros and keeps at most 4 decimals for FOREX and 6 for other markets. For
    /// example, 0.12345678 shows "0.1235" on FOREX and "0.123457" elsewhere, and 2.5 shows "2.5".
    /// </summary>
    public string QuantityDisplay
    {
        get
        {
            var q = Quantity;
            return q.ToString(_market == "FOREX" ? "0.####" : "0.######", CultureInfo.InvariantCulture);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────

    public void LoadInstrument(ScreenerResult result)
    {
        _instrument = result;
        // The market is assigned before the notifications so that bindings reading IsCfd and
        // SectorDisplay see the new value.
        _market     = result.Market;
        OnPropertyChanged(nameof(IsCfd));
        OnPropertyChanged(nameof(SectorDisplay));

        Ticker      = result.Ticker;
        Direction   = result.Direction;
        Model       = result.Model;
        // Setting Level raises LevelDisplay with the previous precision. Recalculate raises it
        // again once the new precision is known.
        Level       = result.Level ?? 0;
        Atr         = result.Atr ?? 0;
        LevelDate     = result.LevelDate?.ToString("dd-MM-yyyy") ?? "-";
        // Map instrument type to CfdInstrumentType
        _cfdInstrumentType = result.InstrumentType switch
        {
            "US Stocks" or "LSE" or "ETF" or "Paris Euronext" => CfdInstrumentType.Stocks,
            "Metals" or "Silver" or "Gold" or "Energies" or "Futures" => CfdInstrumentType.Commodities,
            _ => CfdInstrumentType.Other
        };
        // Instrument types that match none of the listed names, including null, map to Other. The
        // display keeps the raw text, or an empty string when it is null.
        InstrumentTypeDisplay = result.InstrumentType ?? string.Empty;
        OnPropertyChanged(nameof(IsStockLike));

        // Runs last, so the calculator sees the new instrument, the CFD type and the current
        // inputs together.
        Recalculate();
    }

    /// <summary>
    /// Re-applies full details while keeping user-entered inputs.
    /// </summary>
    public void RefreshFromFullDetails(ScreenerResult fullDetails)
    {
        // Unlike LoadInstrument, this leaves the ticker, direction, model, level, date, CFD type
        // and all user inputs as they were.
        _instrument = fullDetails;
        _market = fullDetails.Market;
        OnPropertyChanged(nameof(IsCfd));
        OnPropertyChanged(nameof(SectorDisplay));
        Atr = fullDetails.Atr ?? 0;
        // The bar prices use "F2" without a culture argument, so this log line follows the current
        // culture.
        _queryDebugLog.Append(
            $"[TradeCalc] {fullDetails.Ticker} Model={fullDetails.Model} Dir={fullDetails.Direction} | " +
            $"Bar1 {fullDetails.Bar1Date?.ToString("dd-MM-yyyy") ?? "-"}: Low={fullDetails.Bar1Low?.ToString("F2") ?? "-"} High={fullDetails.Bar1High?.ToString("F2") ?? "-"} | " +
            $"Bar2 {fullDetails.Bar2Date?.ToString("dd-MM-yyyy") ?? "-"}: Low={fullDetails.Bar2Low?.ToString("F2") ?? "-"} High={fullDetails.Bar2High?.ToString("F2") ?? "-"}");
        Recalculate();
    }

    private void Recalculate()
    {
        if (_instrument is null) return;

        // The stop location index is cast straight to the enum, so dropdown positions must match
        // the enum's order.
        var setup = TradeCalculator.Calculate(
            _instrument,
            luf1Pct: Luf1Pct,
            luf2Pct: Luf2Pct,
            tbxPct: TbxPct,
            rrRatio: RrRatio,
            riskDollars: RiskDollars,
            accountType: _accountType,
            stopLocation: (StopLocation)StopLocationIndex,
            cfdInstrumentType: _cfdInstrumentType,
            leverage: Leverage);

        // Set before the outputs so the error and the values it describes update in the same pass.
        StopLocationError = setup.StopLocationError ?? string.Empty;
        // Precision is set before the outputs, so the display strings raised by Entry, StopLoss1
        // and TakeProfit format with the new precision. Level and ATR were raised before it.
        _pricePrecision   = setup.PricePrecision;
        OnPropertyChanged(nameof(LevelDisplay));
        OnPropertyChanged(nameof(AtrDisplay));
        Entry             = setup.Entry;
        StopLoss1         = setup.StopLoss1;
        StopLoss2         = setup.StopLoss2;
        TakeProfit        = setup.TakeProfit;
        TbxUpper          = setup.TbxUpper;
        Quantity          = setup.Quantity;
        ActualRisk        = setup.ActualRiskDollars;
        PositionSize      = setup.PositionSize;
        Commission        = setup.Commission;
        RrDisplay         = setup.RiskRewardRatio;
        RequiredMargin    = setup.RequiredMargin;
    }

    // Recalculate whenever any input changes
    partial void OnLuf1PctChanged(double value)                    => Recalculate();
    partial void OnLuf2PctChanged(double value)                    => Recalculate();
    partial void OnTbxPctChanged(double value)                     => Recalculate();
    partial void OnRrRatioChanged(int value)                       => Recalculate();
    partial void OnRiskDollarsChanged(double value)                => Recalculate();
    partial void OnLeverageChanged(double value)                   => Recalculate();
    /// <summary>
    /// The generated hooks fire only when a value actually changes, so setting an input to its
    /// current value does not recalculate.
    /// </summary>
    partial void OnStopLocationIndexChanged(int value)             => Recalculate();

    // ── Close action ─────────────────────────────────────────────────────────

    public event System.Action? CloseRequested;

    /// <summary>
    /// Raises CloseRequested for whatever owns the panel, and does nothing when no handler is
    /// attached.
    /// </summary>
    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();
}
