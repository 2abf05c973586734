/*
 * Backs a settings screen whose values are copied from SettingsPersistence into observable
 * properties when the view model is built and written back by two separate save commands, one for
 * screener and grid values and one for the database connection. Each save first loads the stored
 * settings and changes only its own fields, so the other command's values are kept. The connection
 * test works out credentials from the typed user id and either a newly typed password or the
 * stored protected one, then streams diagnostic lines into ConnectionDiagnostics. Theme and
 * language toggles take effect at once through their services, and neither save command writes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Screener.Client.Helpers;
using Screener.Client.Models;
using Screener.Client.Services;
using Serilog;
using System.Windows.Input;

namespace Screener.Client.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IThemeService _theme;
    private readonly ILicenseService _license;
    private readonly ILanguageService _language;
    private readonly IDatabaseDiagnosticsService _diagnostics;
    private readonly IQueryDebugLogService _queryDebugLog;

    public SettingsViewModel(
        IThemeService theme,
        ILicenseService license,
        ILanguageService language,
        IDatabaseDiagnosticsService diagnostics,
        IQueryDebugLogService queryDebugLog)
    {
        _theme = theme;
        _license = license;
        _language = language;
        _diagnostics = diagnostics;
        _queryDebugLog = queryDebugLog;
        // Reads the theme name from the static ThemeService member, not from the injected _theme
        // instance.
        CurrentTheme = ThemeService.CurrentThemeName;
        LastSqlQuery = _queryDebugLog.Log;
        ConnectionStatus = Loc.Get("Settings_ConnStatusUnknown");
        // IsServerSectionUnlocked reads _license, so this line must stay after _license is
        // assigned. The start section is 1 only when the license unlocks the server section;
        // otherwise it is 2.
        SelectedSection = IsServerSectionUnlocked ? 1 : 2;

        // Values loaded here replace the field initializers below. SqlPassword is never loaded, so
        // it starts empty and means "no new password typed".
        var settings = SettingsPersistence.Load();
        SqlServer = settings.SqlServer;
        SqlDatabase = settings.SqlDatabase;
        SqlUserId = settings.SqlUserId;
        BaseFontSize = settings.GridFontSize;
        TableRowHeight = settings.GridRowHeight;
        Verbose = settings.Verbose;
        ScreenerAtrRangeDays = settings.ScreenerAtrRangeDays;
        ScreenerAtrDevMin = settings.ScreenerAtrDevMin;
        ScreenerAtrDevMax = settings.ScreenerAtrDevMax;
        ScreenerAtrCalcDays = settings.ScreenerAtrCalcDays;
        DefaultPriceMin = settings.DefaultPriceMin;
        DefaultPriceMax = settings.DefaultPriceMax;
        DefaultVolumeMinK = settings.DefaultVolumeMinK;
        DefaultMinDaysVolume = settings.DefaultMinDaysVolume;
        DefaultSpreadAtrPct = settings.DefaultSpreadAtrPct;
        DefaultMinGapDays = settings.DefaultMinGapDays;
        ScreenerYearsBack = settings.ScreenerYearsBack;
        DefaultLuf1Pct = settings.DefaultLuf1Pct;
        DefaultLuf2Pct = settings.DefaultLuf2Pct;
        DefaultTbxPct = settings.DefaultTbxPct;
        DefaultRrRatio = settings.DefaultRrRatio;
        DefaultRiskDollars = settings.DefaultRiskDollars;
        DefaultLeverage = settings.DefaultLeverage;
        // The enum value is used directly as a list index, so AccountType's numeric values must
        // match the order of the account type options in the view.
        AccountTypeIndex = (int)settings.AccountType;
    }

    /// <summary>
    /// Fixed option lists for the view's pickers; they never change after construction.
    /// </summary>
    public IReadOnlyList<string> Markets { get; } = ["CRYPTO", "FOREX", "CFD"];
    public IReadOnlyList<string> Timeframes { get; } = ["M5", "M15", "M30", "H1", "D1"];
    public IReadOnlyList<string> Models { get; } = ["ALL", "PRB1", "PRB2", "LP1B", "LP2B"];
    public IReadOnlyList<int> RrOptions { get; } = [2, 3, 4, 5];
    public IReadOnlyList<int> RowOptions { get; } = [50, 100, 200];

    [ObservableProperty] private int _timeoutSec = 30;
    [ObservableProperty] private bool _autoReconnect = true;
    [ObservableProperty] private int _reconnectIntervalSec = 15;
    [ObservableProperty] private string _connectionStatus = string.Empty;
    [ObservableProperty] private bool _connectionSucceeded = false;

    [ObservableProperty] private string _sqlServer = "";
    [ObservableProperty] private string _sqlDatabase = "";
    [ObservableProperty] private string _sqlUserId = "";
    /// <summary>
    /// Holds only a password typed in this session. An empty value tells the save and test commands
    /// to keep the stored protected password.
    /// </summary>
    [ObservableProperty] private string _sqlPassword = "";
    /// <summary>
    /// Table name passed to the diagnostics service during the connection test.
    /// </summary>
    [ObservableProperty] private string _testTableName = "dbo.bars_d1_cfd";
    [ObservableProperty] private bool _isTestingConnection = false;
    [ObservableProperty] private string _connectionDiagnostics = "";
    [ObservableProperty] private string _lastSqlQuery = "";
    [ObservableProperty] private string _defaultMarket = "CRYPTO";
    [ObservableProperty] private string _defaultTimeframe = "D1";
    [ObservableProperty] private string _defaultModel = "ALL";
    [ObservableProperty] private double _defaultPriceMin = 0.1;
    [ObservableProperty] private double _defaultPriceMax = 999.0;
    [ObservableProperty] private int _defaultVolumeMinK = 700;
    [ObservableProperty] private int _defaultMinDaysVolume = 4;
    [ObservableProperty] private double _defaultSpreadAtrPct = 5.0;
    [ObservableProperty] private int _defaultMinGapDays = 4;
    [ObservableProperty] private int _screenerYearsBack = 1;
    [ObservableProperty] private int _defaultRowsPerPage = 100;
    [ObservableProperty] private int _verbose = 3;

    [ObservableProperty] private int _screenerAtrRangeDays = 20;
    [ObservableProperty] private int _screenerAtrDevMin = 5;
    [ObservableProperty] private int _screenerAtrDevMax = 150;
    [ObservableProperty] private int _screenerAtrCalcDays = 5;
    [ObservableProperty] private double _defaultLuf1Pct = 5.0;
    [ObservableProperty] private double _defaultLuf2Pct = 10.0;
    [ObservableProperty] private double _defaultTbxPct = 50.0;
    [ObservableProperty] private int _defaultRrRatio = 3;
    [ObservableProperty] private double _defaultRiskDollars = 20.0;
    [ObservableProperty] private double _defaultLeverage = 100.0;
    [ObservableProperty] private int _accountTypeIndex = 0;

    [ObservableProperty] private int _defaultAtrLookback = 30;
    [ObservableProperty] private double _defaultAtrDevMin = 5.0;
    [ObservableProperty] private double _defaultAtrDevMax = 150.0;

    [ObservableProperty] private string _currentTheme = "FluentDark";
    /// <summary>
    /// The initial value comes from the static LanguageService when the view model is created, not
    /// from the injected _language instance.
    /// </summary>
    [ObservableProperty] private string _currentLanguage = LanguageService.CurrentLanguageCode;
    [ObservableProperty] private int _baseFontSize = 11;
    [ObservableProperty] private int _tableRowHeight = 28;
    [ObservableProperty] private bool _animatePanelSlide = true;

    [ObservableProperty]
    private int _selectedSection = 1;

    [RelayCommand]
    private void SelectSection(string section)
    {
        // The view passes the section as a string. For example, "3" selects section 3, while a
        // non-numeric value such as "abc" leaves the current section unchanged.
        if (int.TryParse(section, out int parsed)) SelectedSection = parsed;
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Any theme name other than "FluentDark", including an unknown one, switches to
        // "FluentDark". The new theme is applied to the main window.
        CurrentTheme = CurrentTheme == "FluentDark" ? "FluentLight" : "FluentDark";
        _theme.ApplyTheme(CurrentTheme, System.Windows.Application.Current.MainWindow);
    }

    [RelayCommand]
    private void ToggleLanguage()
    {
        // Any code other than "en" switches to "en", so "ru" becomes "en" and "en" becomes "ru".
        CurrentLanguage = CurrentLanguage == "en" ? "ru" : "en";
        _language.ApplyLanguage(CurrentLanguage);
    }

    [RelayCommand]
    private void SaveChanges()
    {
        // Reads the stored settings before writing, so the SQL connection fields and the protected
        // password are kept when this command saves.
        var settings = SettingsPersistence.Load();
        settings.GridFontSize = BaseFontSize;
        settings.GridRowHeight = TableRowHeight;
        settings.Verbose = Verbose;
        settings.ScreenerAtrRangeDays = ScreenerAtrRangeDays;
        settings.ScreenerAtrDevMin = ScreenerAtrDevMin;
        settings.ScreenerAtrDevMax = ScreenerAtrDevMax;
        settings.ScreenerAtrCalcDays = ScreenerAtrCalcDays;
        settings.DefaultPriceMin = DefaultPriceMin;
        settings.DefaultPriceMax = DefaultPriceMax;
        settings.DefaultVolumeMinK = DefaultVolumeMinK;
        settings.DefaultMinDaysVolume = DefaultMinDaysVolume;
        settings.DefaultSpreadAtrPct = DefaultSpreadAtrPct;
        settings.DefaultMinGapDays = DefaultMinGapDays;
        settings.ScreenerYearsBack = ScreenerYearsBack;
        settings.DefaultLuf1Pct = DefaultLuf1Pct;
        settings.DefaultLuf2Pct = DefaultLuf2Pct;
        settings.DefaultTbxPct = DefaultTbxPct;
        settings.DefaultRrRatio = DefaultRrRatio;
        settings.DefaultRiskDollars = DefaultRiskDollars;
        settings.DefaultLeverage = DefaultLeverage;
        settings.AccountType = (AccountType)AccountTypeIndex;
        SettingsPersistence.Save(settings);
        // Updating the application resources lets grids that use these keys pick up the new size
        // without a restart. The values are stored as double because WPF font size and height
        // properties are double.
        System.Windows.Application.Current.Resources["GridDataFontSize"] = (double)BaseFontSize;
        System.Windows.Application.Current.Resources["GridRowHeight"] = (double)TableRowHeight;
        Log.Information("Settings saved: GridFontSize={FontSize} GridRowHeight={RowHeight} Verbose={Verbose}",
            BaseFontSize, TableRowHeight, Verbose);
    }

    [RelayCommand]
    private void SaveDatabaseSettings()
    {
        // Reads the stored settings before writing, so the screener and grid values saved by
        // SaveChanges are kept.
        var settings = SettingsPersistence.Load();
        settings.SqlServer = SqlServer;
        settings.SqlDatabase = SqlDatabase;
        settings.SqlUserId = SqlUserId;
        // An empty password field keeps the previously stored protected password. Only a non-empty
        // entry replaces it.
        if (!string.IsNullOrEmpty(SqlPassword))
        {
            settings.SqlPasswordProtected = SettingsPersistence.Protect(SqlPassword);
        }
        SettingsPersistence.Save(settings);
        // Clears the plain-text password once its protected form has been saved.
        SqlPassword = "";
        Log.Information("Database settings saved for {Server}/{Database}", SqlServer, SqlDatabase);
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that signals ct while the test is
    /// running.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task TestConnectionAsync(CancellationToken ct)
    {
        // Resets the status and the previous diagnostics before a new run, so output from earlier
        // runs is not mixed in.
        IsTestingConnection = true;
        ConnectionDiagnostics = "";
        ConnectionStatus = Loc.Get("Settings_ConnStatusTesting");
        ConnectionSucceeded = false;
        // Progress<T> captures the synchronization context when it is created. When created on the
        // UI thread, each reported line is appended on that thread, and each line ends with a
        // newline.
        var progress = new Progress<string>(line => ConnectionDiagnostics += line + Environment.NewLine);
        try
        {
            // A temporary AppSettings combines the user id from the form, which may be unsaved,
            // with the stored protected password. This lets the test run with edits that have not
            // been saved yet.
            var current = SettingsPersistence.Load();
            var (resolvedUser, resolvedPass) = SettingsPersistence.ResolveSqlCredentials(new AppSettings
            {
                SqlUserId = SqlUserId,
                SqlPasswordProtected = current.SqlPasswordProtected,
            });
            // A password typed in this session takes priority over the stored one.
            if (!string.IsNullOrEmpty(SqlPassword)) resolvedPass = SqlPassword;

            var success = await _diagnostics.TestConnectionAsync(
                SqlServer, SqlDatabase, resolvedUser, resolvedPass, TestTableName, progress, ct);

            ConnectionSucceeded = success;
            ConnectionStatus = success ? Loc.Get("Settings_ConnStatusConnected") : Loc.Get("Settings_ConnStatusFailed");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here. Any other exception leaves the method after the
            // finally block and keeps the "testing" status text.
            ConnectionDiagnostics += Loc.Get("Settings_ConnDiagCancelled") + Environment.NewLine;
            ConnectionStatus = Loc.Get("Settings_ConnStatusCancelled");
        }
        finally
        {
            // Runs on success, failure and cancellation, so the testing flag never stays set.
            IsTestingConnection = false;
        }
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        // Restores the same values as the field initializers for the screener and trading defaults
        // only. Nothing is persisted until SaveChanges runs, and the appearance and database
        // fields are left as they are.
        DefaultPriceMin = 0.1;
        DefaultPriceMax = 999.0;
        DefaultVolumeMinK = 700;
        DefaultMinDaysVolume = 4;
        DefaultSpreadAtrPct = 5.0;
        DefaultMinGapDays = 4;
        ScreenerYearsBack = 1;
        ScreenerAtrRangeDays = 20;
        ScreenerAtrDevMin = 5;
        ScreenerAtrDevMax = 150;
        ScreenerAtrCalcDays = 5;
        DefaultLuf1Pct = 5.0;
        DefaultLuf2Pct = 10.0;
        DefaultTbxPct = 50.0;
        DefaultRrRatio = 3;
        DefaultRiskDollars = 20.0;
        DefaultLeverage = 100.0;
        AccountTypeIndex = 0;
    }

    /// <summary>
    /// These read-only properties forward to services when bound and raise no change notifications
    /// of their own.
    /// </summary>
    public bool IsServerSectionUnlocked => _license.IsServerSectionUnlocked;
    /// <summary>
    /// Shows "—" when no license is loaded.
    /// </summary>
    public string LicenseKey => _license.CurrentLicense?.Key ?? "—";
    public string LicenseType => _license.CurrentLicense?.Tier.ToString() ?? "—";
    public string AppVersionDisplay => Helpers.AppVersion.Display;
}
