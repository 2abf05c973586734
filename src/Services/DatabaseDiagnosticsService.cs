/*
 * Checks a SQL Server login step by step and reports each step as a timestamped, localized line
 * through the caller's progress sink. TestConnectionAsync opens one connection, times the open and
 * a trivial query, then, if a table name is given, resolves it and tries to read one row. It
 * returns true only when every attempted step succeeds. Ts stamps each line and Classify turns
 * connect-time error numbers into messages.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace Screener.Client.Services;

/// <summary>
/// Runs the database connection diagnostic (open connection, server response
/// time, table existence, read permission). Wall clock timing uses
/// <see cref="Stopwatch"/>.
/// </summary>
public sealed class DatabaseDiagnosticsService : IDatabaseDiagnosticsService
{
    /// <summary>
    /// Set from the ping time once SELECT 1 succeeds; a failed open or ping resets it to null,
    /// while later table-check failures leave it set.
    /// </summary>
    public long? LastResponseMs { get; private set; }

    public async Task<bool> TestConnectionAsync(
        string server,
        string database,
        string userId,
        string password,
        string tableName,
        IProgress<string> log,
        CancellationToken ct = default)
    {
        log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_Connecting"), server, database)}");

        // The base string fixes encryption, a 25 s connect timeout and two reconnect retries 10 s
        // apart; the setters add server, database and credentials (nulls become empty strings) so
        // the builder escapes them.
        var csb = new SqlConnectionStringBuilder(
            "Encrypt=True;Connection Timeout=25;ConnectRetryCount=2;ConnectRetryInterval=10;")
        {
            DataSource = server ?? string.Empty,
            InitialCatalog = database ?? string.Empty,
            UserID = userId ?? string.Empty,
            Password = password ?? string.Empty,
        };
        string connStr = csb.ConnectionString;

        await using var conn = new SqlConnection(connStr);
        // Covers only the open; restarted below so the ping time excludes connecting.
        var sw = Stopwatch.StartNew();
        try
        {
            // Only SqlException is caught here and below, so cancellation and other exceptions
            // reach the caller.
            await conn.OpenAsync(ct);
        }
        catch (SqlException ex)
        {
            log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_ConnectError"), Classify(ex))}");
            LastResponseMs = null;
            return false;
        }
        log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_Connected"), sw.ElapsedMilliseconds)}");

        sw.Restart();
        try
        {
            // The SELECT 1 round trip supplies the response time; each probe command is capped at
            // 8 s.
            await using var cmd = new SqlCommand("SELECT 1", conn) { CommandTimeout = 8 };
            await cmd.ExecuteScalarAsync(ct);
        }
        catch (SqlException ex)
        {
            log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_ConnectError"), Classify(ex))}");
            LastResponseMs = null;
            return false;
        }
        LastResponseMs = sw.ElapsedMilliseconds;
        log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_PingResponse"), sw.ElapsedMilliseconds)}");

        // A null or blank table name ends the run as a success right after the ping.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return true;
        }

        object? tableId = null;
        try
        {
            // OBJECT_ID with type 'U' yields a user table's id or NULL; the name travels as a
            // parameter, so a value like "sales.Orders" is resolved by the server, not spliced
            // into SQL.
            await using var cmd = new SqlCommand("SELECT OBJECT_ID(@table, 'U')", conn) { CommandTimeout = 8 };
            cmd.Parameters.Add("@table", System.Data.SqlDbType.NVarChar, 300).Value = tableName;
            tableId = await cmd.ExecuteScalarAsync(ct);
        }
        catch (SqlException ex)
        {
            log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_TableReadError"), ex.Message)}");
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return false;
        }
        // SQL NULL arrives as DBNull; plain null covers an empty result.
        if (tableId is null or DBNull)
        {
            log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_TableNotFound"), tableName)}");
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return false;
        }

        log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_TableExists"), tableName)}");

        try
        {
            // PARSENAME splits the name, defaulting the schema to dbo, and QUOTENAME brackets both
            // parts, e.g. "Orders" becomes SELECT TOP (1) 1 FROM [dbo].[Orders]; an empty table
            // still counts as readable.
            await using var cmd = new SqlCommand(
                "DECLARE @schema sysname = ISNULL(PARSENAME(@p_table, 2), N'dbo');\n" +
                "DECLARE @name   sysname = PARSENAME(@p_table, 1);\n" +
                "DECLARE @sql nvarchar(400) = N'SELECT TOP (1) 1 FROM ' + QUOTENAME(@schema) + N'.' + QUOTENAME(@name);\n" +
                "EXEC sp_executesql @sql;",
                conn)
            { CommandTimeout = 8 };
            cmd.Parameters.Add("@p_table", System.Data.SqlDbType.NVarChar, 300).Value = tableName;
            await cmd.ExecuteScalarAsync(ct);
            log.Report($"[{Ts()}] {Loc.Get("Diag_TableReadable")}");
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return true;
        }
        catch (SqlException ex) when (ex.Number == 229)
        {
            // Error 229 gets the no-select-rights message; any other SqlException falls to the
            // next handler with the server's text.
            log.Report($"[{Ts()}] {Loc.Get("Diag_TableNoSelectRights")}");
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return false;
        }
        catch (SqlException ex)
        {
            log.Report($"[{Ts()}] {string.Format(Loc.Get("Diag_TableReadError"), ex.Message)}");
            log.Report($"[{Ts()}] {Loc.Get("Diag_Complete")}");
            return false;
        }
    }

    /// <summary>
    /// Local wall-clock time in 24-hour form, prefixing every log line.
    /// </summary>
    private static string Ts() => DateTime.Now.ToString("HH:mm:ss");

    /// <summary>
    /// Listed error numbers map to localized category messages; any other number falls back to the
    /// server's own message.
    /// </summary>
    private static string Classify(SqlException ex) => ex.Number switch
    {
        -2                          => Loc.Get("Diag_ClassifyTimeout"),
        40 or 53 or 11001           => Loc.Get("Diag_ClassifyServerNotFound"),
        18456                       => Loc.Get("Diag_ClassifyLoginFailed"),
        4060                        => Loc.Get("Diag_ClassifyDbNotFound"),
        18452                       => Loc.Get("Diag_ClassifyLoginNotMapped"),
        _                           => ex.Message,
    };
}
