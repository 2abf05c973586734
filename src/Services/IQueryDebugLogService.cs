/*
 * Contract for a debug log of query entries that callers can only append to and read back as one
 * string.
 */
namespace Screener.Client.Services;

public interface IQueryDebugLogService
{
    string Log { get; }
    void Append(string entry);
}
