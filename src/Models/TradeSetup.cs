namespace Screener.Client.Models;

/// <summary>
/// One trade setup found by a scan.
/// </summary>
/// <param name="Ticker">Symbol (e.g. "AAPL").</param>
/// <param name="Direction">Long / Short.</param>
/// <param name="Level">Pivot reference price.</param>
/// <param name="Entry">Entry price.</param>
/// <param name="StopLoss1">First stop-loss price.</param>
/// <param name="StopLoss2">Second stop-loss price.</param>
/// <param name="TakeProfit">Profit target.</param>
/// <param name="TbxUpper">Upper TBX boundary.</param>
/// <param name="Atr">ATR value.</param>
/// <param name="PricePrecision">Decimal place count for display formatting.</param>
/// <param name="Quantity">Position size in shares.</param>
/// <param name="ActualRiskDollars">Risk of the position in dollars.</param>
/// <param name="PositionSize">Value of the position.</param>
/// <param name="Commission">Commission of the trade.</param>
/// <param name="RiskRewardRatio">Reward divided by risk.</param>
/// <param name="RequiredMargin">Initial margin requirement.</param>
/// <param name="StopLocationError">Non-null if the price ordering of stop, entry and target is invalid.</param>
public sealed record TradeSetup(
    string Ticker,
    string Direction,
    double Level,
    double Entry,
    double StopLoss1,
    double StopLoss2,
    double TakeProfit,
    double TbxUpper,
    double Atr,
    int PricePrecision,
    double Quantity,
    double ActualRiskDollars,
    double PositionSize,
    double Commission,
    double RiskRewardRatio,
    double RequiredMargin,
    string? StopLocationError = null
);
