/*
 * Names three places a stop can be set; Level is the default value 0.
 */
namespace Screener.Client.Models;

public enum StopLocation
{
    Level,
    Breakout,
    Bar2Extremum
}
