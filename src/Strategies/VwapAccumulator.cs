using System;

namespace ATAS.Strategies;

/// <summary>
/// 累加 VWAP 及 P²·V 求和，可撤销回溯（滚动 lookback 窗口）。
/// </summary>
public sealed class VwapAccumulator
{
    public decimal SumV { get; private set; }
    public decimal SumPV { get; private set; }
    public decimal SumP2V { get; private set; }

    public void Reset()
    {
        SumV = decimal.Zero;
        SumPV = decimal.Zero;
        SumP2V = decimal.Zero;
    }

    public void Add(decimal typicalPrice, decimal volume)
    {
        if (volume <= decimal.Zero)
            return;

        SumV += volume;
        SumPV += typicalPrice * volume;
        SumP2V += typicalPrice * typicalPrice * volume;
    }

    /// <summary>
    /// Only undoes a prior Add when called with the same price and volume.
    /// </summary>
    public void Remove(decimal typicalPrice, decimal volume)
    {
        if (volume <= decimal.Zero)
            return;

        SumV -= volume;
        SumPV -= typicalPrice * volume;
        SumP2V -= typicalPrice * typicalPrice * volume;
    }

    public bool TryGetVwapAndSd(out decimal vwap, out decimal sd)
    {
        vwap = default;
        sd = default;

        // With no positive volume there is no average, so this returns false and both outputs stay
        // 0.
        if (SumV <= decimal.Zero)
            return false;

        vwap = SumPV / SumV;
        // Sum(P²V) minus (Sum PV)²/Sum V. Decimal rounding leaves a remainder of either sign in
        // the last digits of the sums (a single bar gave σ 3.8e-11), and uneven Add/Remove can
        // leave a tiny negative, so anything within that is clamped to zero.
        var variance = SumP2V - SumPV * SumPV / SumV;
        if (variance <= SumP2V * 1e-20m)
            variance = default;

        // Example: volumes 1 and 1 at prices 10 and 12 give vwap 11, variance 244 - 242 = 2,
        // divided by 2 gives 1, so sd = 1.
        var sdDouble = Math.Sqrt((double)(variance / SumV));
        if (double.IsNaN(sdDouble) || double.IsInfinity(sdDouble))
            sdDouble = 0;

        sd = (decimal)sdDouble;
        return true;
    }
}
