/*
 * Names three instrument categories; Stocks is the default value 0.
 */
namespace Screener.Client.Models;

public enum CfdInstrumentType
{
    Stocks,
    Commodities,
    Other
}
