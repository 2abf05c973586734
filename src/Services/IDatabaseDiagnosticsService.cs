namespace Screener.Client.Services;

/// <summary>
/// Tests whether a SQL Server host and database are reachable.
/// </summary>
public interface IDatabaseDiagnosticsService
{
    /// <summary>
    /// Opens a test connection using the supplied credentials.
    /// </summary>
    Task<bool> TestConnectionAsync(
        string server, string database, string userId, string password, string tableName,
        IProgress<string> log, CancellationToken ct = default);

    /// <summary>
    /// Round-trip latency (ms) of the last successful <see cref="TestConnectionAsync"/> call.
    /// </summary>
    long? LastResponseMs { get; }
}
