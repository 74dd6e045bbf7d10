/*
 * Sealed record of decomposition series and spans; record equality compares these array members by
 * reference, not contents.
 */
namespace UInsight;

public sealed record StlResult
{
    public double[] Trend { get; init; } = [];
    public double[] Seasonal { get; init; } = [];
    public double[] Residual { get; init; } = [];
    public double[] Weights { get; init; } = [];
    public double TrendStrength { get; init; }
    public double SeasonalStrength { get; init; }
    /// <summary>
    /// Period and spans are unsigned, so they cannot hold negative values.
    /// </summary>
    public uint Period { get; init; }
    public uint SeasonalSpan { get; init; }
    public uint TrendSpan { get; init; }
    public uint LowPassSpan { get; init; }
}
