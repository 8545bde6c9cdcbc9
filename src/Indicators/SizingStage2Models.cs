/*
 * Defines the data that moves through the second-stage sizing sweep: the candidate dimensions
 * confirmed in the dialog, per-trial results, the bundle of best and top trials, and a preview of
 * a mode's equity and risk figures.
 */
namespace ATAS.Indicators;

using System;
using System.Collections.Generic;
using ATAS.Strategies;

public sealed class SizingModePreview
{
    public SizingMode Mode { get; set; }
    public decimal NetUsd { get; set; }
    public decimal MaxDrawdownUsd { get; set; }
    public decimal WinRatePct { get; set; }
    public int TotalTrades { get; set; }
    public decimal InitialCapital { get; set; }
    public bool IsOptimized { get; set; }
    public IReadOnlyList<EquityCurvePoint> Equity { get; set; } = [];
    /// <summary>
    /// Uses the last equity point's value, or falls back to InitialCapital when the curve is empty.
    /// </summary>
    public decimal FinalEquity => Equity.Count > 0 ? Equity[^1].Equity : InitialCapital;
    public int PeakLots { get; set; }
    public decimal PeakMarginUsd { get; set; }
    public int MarginBlockedEntries { get; set; }
}

public sealed class SizingStage2Dimensions
{
    public SizingMode Mode { get; set; }

    /// <summary>马丁·负债上限候选（第一维）。</summary>
    public List<decimal> MaxMartingaleDebtUsd { get; set; } = [];

    public List<int> MaxMartingaleLots { get; set; } = [];
    public List<decimal> KellyMaxRiskPct { get; set; } = [];

    /// <summary>Kelly 回看笔数候选。</summary>
    public List<int> KellyLookbackTrades { get; set; } = [];

    public List<bool> KellyCanSkipTrade { get; set; } = [];

    /// <summary>
    /// The confirm window overwrites these only in Martingale mode, and only for boxes that parse
    /// as integers.
    /// </summary>
    public int WeightNet { get; set; } = 60;
    public int WeightDrawdown { get; set; } = 40;

    /// <summary>
    /// Multiplies the candidate counts, flooring each at 1 so an empty list means one run rather
    /// than zero. For example, Kelly with 7 risk values, no lookbacks and 2 skip flags gives 7 × 1
    /// × 2 = 14. Any other mode returns 0, which TryBuildDims treats as invalid.
    /// </summary>
    public int GridSize
    {
        get
        {
            if (Mode == SizingMode.Martingale)
            {
                var debtCount = Math.Max(1, MaxMartingaleDebtUsd.Count);
                var lotCount = Math.Max(1, MaxMartingaleLots.Count);
                return debtCount * lotCount;
            }

            if (Mode == SizingMode.Kelly)
            {
                var pctCount = Math.Max(1, KellyMaxRiskPct.Count);
                var lookbackCount = Math.Max(1, KellyLookbackTrades.Count);
                var skipCount = Math.Max(1, KellyCanSkipTrade.Count);
                return pctCount * lookbackCount * skipCount;
            }

            return 0;
        }
    }
}

public sealed class SizingStage2TrialResult
{
    public decimal NetUsd { get; set; }
    public decimal MaxDrawdownUsd { get; set; }
    public decimal WinRatePct { get; set; }
    public int TotalTrades { get; set; }
    public double Score { get; set; }
    public bool Halted { get; set; }
    public Dictionary<string, string> SizingConfig { get; set; } = new();
    public IReadOnlyList<EquityCurvePoint> Equity { get; set; } = [];
}

public sealed class SizingStage2ResultBundle
{
    public ParamSearchStage Stage { get; set; }
    public SizingMode Mode { get; set; }
    /// <summary>
    /// Declared non-null but holds null until assigned.
    /// </summary>
    public SizingStage2TrialResult Best { get; set; } = null!;
    public IReadOnlyList<SizingStage2TrialResult> TopTrials { get; set; } = [];
    public Dictionary<string, string> BestConfig { get; set; } = new();
    public SizingModePreview OptimizedPreview { get; set; } = new();
    public string Summary { get; set; } = "";
    public DateTime CompletedAtLocal { get; set; }
}
