/*
 * Tests run scans, result picking and database diagnostics against a TdsServer that serves rows
 * from market-data.csv. Through IClassFixture, xUnit builds that server once for this class and
 * disposes it when the class has run. Each test that scans first resets the settings and then
 * points them at the server. NewScreener then builds a ScreenerViewModel with a fixed scan day, so
 * the expected tickers, counts and calculator values do not change with the day the tests run.
 */
using Screener.Client.Models;
using Screener.Client.Services;
using Screener.Client.ViewModels;
using SqlServerStandIn;
using Xunit;

namespace Screener.Client.Tests;

/// <summary>
/// The SQL Server stand-in, started with the login a scan uses here: DPAPI is absent, so the
/// saved password reads back as "" and the stand-in's password is "".
/// </summary>
public sealed class SqlServerFixture : IDisposable
{
    public const string User = "screener", Database = "PolygonMarketData";

    public SqlServerFixture()
    {
        // The login has an empty password. The first table list includes dbo.bars_d1_cfd, which
        // the diagnostics find. The second list holds dbo.accounts, which the test expecting "No
        // SELECT permission" queries.
        Server = new TdsServer(new ServerOptions(User, "", Database, ["dbo.bars_d1_cfd", "dbo.accounts"], ["dbo.accounts"],
            ServerOptions.LoadCertificate(),
            MarketData.Load(Path.Combine(AppContext.BaseDirectory, "market-data.csv"))));
        // The server is started here, before any test reads Port through DataSource.
        Server.Start();
    }

    public TdsServer Server { get; }

    /// <summary>
    /// Uses SQL Server's "host,port" form of data source.
    /// </summary>
    public string DataSource => $"localhost,{Server.Port}";

    /// <summary>Points the saved settings at the stand-in, as the README's settings.json does.</summary>
    public void SaveSettings(string user = User) =>
        SettingsPersistence.Save(new AppSettings { SqlServer = DataSource, SqlDatabase = Database, SqlUserId = user });

    public void Dispose() => Server.Dispose();
}

public sealed class SqlServerTests(SqlServerFixture sql) : IClassFixture<SqlServerFixture>
{
    /// <summary>
    /// A fixed day keeps the scan results tied to the CSV rows instead of the day the tests run.
    /// </summary>
    private static readonly DateTime ScanDay = new(2026, 5, 7);

    /// <summary>Built as App.BuildServiceProvider joins them.</summary>
    private static (ScreenerViewModel Vm, QueryDebugLogService Log) NewScreener(IDatabaseDiagnosticsService? diagnostics = null)
    {
        var log = new QueryDebugLogService();
        var vm = new ScreenerViewModel(new ScreenerDataService(log),
            new LicenseService(new ScreenerApiService(new HttpClient(), log)),
            diagnostics ?? new DatabaseDiagnosticsService(), new TradeCalcViewModel(log)) { ScanDate = ScanDay };
        return (vm, log);
    }

    [Fact]
    public async Task A_scan_returns_the_markets_matching_rows()
    {
        // The reset comes first; SaveSettings then writes the server's address over the fresh
        // defaults.
        TestSetup.ResetSettings();
        sql.SaveSettings();
        var (vm, log) = NewScreener();

        await vm.ScanCommand.ExecuteAsync(null);

        // BTCUSD is above the default price range (0.10-999) and SOLUSD's LP2B is on H1.
        Assert.Equal(["SOLUSD", "LINKUSD"], vm.Results.Select(r => r.Ticker));
        // ModelCounts includes models with no results: PRB2 must be present with a count of 0.
        Assert.Equal((2, 1, 1, 0), (vm.ResultCount, vm.ModelCounts.Single(m => m.Model == "PRB1").Count,
            vm.ModelCounts.Single(m => m.Model == "LP1B").Count, vm.ModelCounts.Single(m => m.Model == "PRB2").Count));
        var sol = vm.Results[0];
        Assert.Equal(("CRYPTO", "PRB1", "LONG", "Crypto", 2, 0.01, 145.2, new DateTime(2026, 4, 20)),
            (sol.Market, sol.Model, sol.Direction, sol.InstrumentType, sol.PricePrecision, sol.VolumeStep, sol.Level, sol.LevelDate));
        Assert.Null(sol.Bar1Low); // Verbose 3 answers no bar columns
        Assert.False(vm.IsScanning);
        // Log entries begin with a bracketed tag. Splitting once on "] " drops the tag, so the
        // check reads the text of the first entry.
        Assert.StartsWith("EXEC dbo.usp_Screener25_Crypto_V2 @Timeframe=N'D1'", log.Log.Split("] ", 2)[1]);
    }

    [Fact]
    public async Task Each_market_runs_its_own_procedure_with_the_parameters_it_declares()
    {
        TestSetup.ResetSettings();
        sql.SaveSettings();
        var (vm, _) = NewScreener();
        var found = new Dictionary<string, string>();
        // One view model scans all three markets, so each scan must replace the previous results
        // rather than add to them.
        foreach (var market in new[] { "FOREX", "CFD", "STOCKS" })
        {
            vm.SelectedMarket = market;
            await vm.ScanCommand.ExecuteAsync(null);
            // Tickers and status are joined with no separator, which gives expected strings such
            // as "EURUSD,EURGBP" followed directly by "Scan complete: 2 results.".
            found[market] = string.Join(",", vm.Results.Select(r => r.Ticker)) + vm.StatusText;
        }
        Assert.Equal("EURUSD,EURGBPScan complete: 2 results.", found["FOREX"]);
        Assert.Equal("AAPL,XAGUSDScan complete: 2 results.", found["CFD"]);
        Assert.Equal("MSFTScan complete: 1 results.", found["STOCKS"]);
    }

    [Fact]
    public async Task A_failed_scan_is_shown_in_the_status_and_ends_scanning()
    {
        TestSetup.ResetSettings();
        // The server only accepts its own user, so this login fails.
        sql.SaveSettings(user: "intruder");
        var (vm, _) = NewScreener();

        await vm.ScanCommand.ExecuteAsync(null);

        // The status shows the server's login error after "Scan failed: ", scanning has ended, and
        // there are no results.
        Assert.Equal("Scan failed: Login failed for user 'intruder'.", vm.StatusText);
        Assert.False(vm.IsScanning);
        Assert.Empty(vm.Results);

        // A semicolon in a saved setting stays part of its value.
        sql.SaveSettings(user: "intruder;2");
        // The same view model uses the user saved just before it, so the scan reads the saved
        // settings again rather than keeping those from the first scan.
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal("Scan failed: Login failed for user 'intruder;2'.", vm.StatusText);
    }

    [Fact]
    public async Task Picking_a_result_refreshes_the_calculator_with_its_full_details()
    {
        TestSetup.ResetSettings();
        sql.SaveSettings();
        var (vm, log) = NewScreener();
        await vm.ScanCommand.ExecuteAsync(null);
        var link = vm.Results.Single(r => r.Ticker == "LINKUSD");
        var levelShown = "";
        // Only the value announced through a LevelDisplay change is kept, so the check sees what a
        // binding on the calculator would have shown.
        vm.TradeCalc.PropertyChanged += (_, e) => { if (e.PropertyName == "LevelDisplay") levelShown = vm.TradeCalc.LevelDisplay; };

        vm.SelectedResult = link; // as the grid's selection does
        // Setting SelectedResult starts PickResultCommand. Its ExecutionTask is awaited so the
        // detail query has finished before the calculator is read.
        await vm.PickResultCommand.ExecutionTask!;

        // The scan row has no ATR or bars; the full details (Verbose 17) bring ATR 0.620 and
        // Bar1 high 14.610: entry 14.520 − 0.620 × 50 % = 14.210, stop 14.610 + 0.620 × 5 % = 14.641.
        Assert.True(vm.IsTradeCalcOpen);
        Assert.Equal(("LINKUSD", "14.520", "0.620", "14.210", "14.641"),
            (vm.TradeCalc.Ticker, levelShown, vm.TradeCalc.AtrDisplay, vm.TradeCalc.EntryDisplay, vm.TradeCalc.StopLoss1Display));
        // The detail query names the symbol and asks for Verbose 17, the level that brings the ATR
        // and bar values used in the figures above.
        Assert.Contains("@TargetSymbol=N'LINKUSD', @Verbose=17", log.Log);

        vm.TradeCalc.CloseCommand.Execute(null);
        // Closing the calculator clears the selection, so selecting the same row again counts as a
        // change.
        Assert.Equal((false, null), (vm.IsTradeCalcOpen, vm.SelectedResult)); // so the same row can be picked again
    }

    [Fact]
    public async Task The_database_check_passes_and_measures_the_response()
    {
        var diagnostics = new DatabaseDiagnosticsService();
        var lines = new Lines();

        // The empty password matches the server's login.
        var ok = await diagnostics.TestConnectionAsync(sql.DataSource, SqlServerFixture.Database, SqlServerFixture.User, "",
            "dbo.bars_d1_cfd", lines);

        // If the check fails, the collected lines become the assertion message.
        Assert.True(ok, lines.Text);
        Assert.NotNull(diagnostics.LastResponseMs);
        Assert.Contains("Table dbo.bars_d1_cfd exists.", lines.Text);
        // The final line confirms that every step ran.
        Assert.EndsWith("Diagnostics complete.", lines.Text);
    }

    [Fact]
    public async Task The_status_bar_shows_the_last_server_response_time()
    {
        var diagnostics = new DatabaseDiagnosticsService();
        var (vm, _) = NewScreener(diagnostics);
        // Before any check, both the server status and the licence tier show "—".
        Assert.Equal(("—", "—"), (vm.ServerStatus, vm.LicenseTier));

        // An empty table name is passed. The diagnostics service is the one the view model holds,
        // and the view model reads its LastResponseMs when RefreshServerStatusDisplay runs.
        await diagnostics.TestConnectionAsync(sql.DataSource, SqlServerFixture.Database, SqlServerFixture.User, "", "", new Lines());
        vm.RefreshServerStatusDisplay();

        Assert.Equal($"{diagnostics.LastResponseMs} ms", vm.ServerStatus);
    }

    [Fact]
    public async Task The_database_check_names_what_failed()
    {
        var diagnostics = new DatabaseDiagnosticsService();
        async Task<string> Check(string user, string password, string database, string table)
        {
            var lines = new Lines();
            // Each call must report failure; the collected lines are returned so the test can look
            // for the reason.
            Assert.False(await diagnostics.TestConnectionAsync(sql.DataSource, database, user, password, table, lines));
            return lines.Text;
        }

        Assert.Contains("Connection failed: login failed: check the user name and password",
            await Check(SqlServerFixture.User, "wrong", SqlServerFixture.Database, ""));
        // A failed login leaves no response time measured.
        Assert.Null(diagnostics.LastResponseMs);
        Assert.Contains("Table dbo.bars_h1_cfd not found.",
            await Check(SqlServerFixture.User, "", SqlServerFixture.Database, "dbo.bars_h1_cfd"));
        // The table is given without the dbo. prefix, yet the check must still reach the
        // permission step and report it.
        Assert.Contains("No SELECT permission on the table.",
            await Check(SqlServerFixture.User, "", SqlServerFixture.Database, "accounts"));
    }

    [Fact]
    public async Task Settings_test_connection_reports_the_result()
    {
        // The fixture's password is empty, so only the server, database and user are set on the
        // view model.
        TestSetup.ResetSettings();
        var vm = SettingsTests.NewSettings();
        vm.SqlServer = sql.DataSource;
        vm.SqlDatabase = SqlServerFixture.Database;
        vm.SqlUserId = SqlServerFixture.User;

        await vm.TestConnectionCommand.ExecuteAsync(null);

        // After the command finishes, the view model reports success, the status text reads
        // "Connected" and the testing flag is cleared.
        Assert.Equal((true, "Connected", false), (vm.ConnectionSucceeded, vm.ConnectionStatus, vm.IsTestingConnection));
    }
}
