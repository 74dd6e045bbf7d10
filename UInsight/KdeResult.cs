/*
 * Plain init-only result holder whose arrays start empty until set.
 */
namespace UInsight;

public class KdeResult
{
    public double[] X { get; init; } = [];
    public double[] Density { get; init; } = [];
    public double Bandwidth { get; init; }
}
