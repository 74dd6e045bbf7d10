/*
 * Plain init-only result holder for Mann-Kendall trend statistics.
 */
namespace UInsight;

public class MannKendallResult
{
    /// <summary>
    /// Only this statistic is integral (long); the rest are doubles.
    /// </summary>
    public long SStatistic { get; init; }
    public double Variance { get; init; }
    public double ZStatistic { get; init; }
    public double PValue { get; init; }
    public double KendallTau { get; init; }
    public double SenSlope { get; init; }
}
