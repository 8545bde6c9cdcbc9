/*
 * Estimates how heavy a parameter search will be before it starts. `Compute` turns the grid size,
 * trial budget and current bar index into an estimated bar-pass count, a minute estimate and a
 * level. The level drives `AllowsStartWithoutPrompt` and the display strings. For example, 1000
 * trials over 10,000 bars with two stages gives 10,000,000 + 300·3,500 = 11,050,000 passes. That
 * is below 15M, so the level is Ok, or Warn if the grid is larger than 1000, and the estimate is
 * 5.525 minutes, shown as "6".
 */
using System;
using System.Collections.Generic;

namespace ATAS.Indicators;

/// <summary>
/// 扫参启动前的工作量估算（非硬性 grid 枚举上限）。
/// bar-pass = MaxTrials × K线数；两阶段约 MaxTrials + 0.3×MaxTrials（以当前 bar 数估算）。
/// </summary>
public sealed class SearchWorkloadEstimate
{
    public SearchWorkloadLevel Level { get; init; }
    public long BarPasses { get; init; }
    public long GridSize { get; init; }
    public int MaxTrials { get; init; }
    /// <summary>
    /// Holds the clamped bar index, not the bar count used for passes.
    /// </summary>
    public int CurrentBar { get; init; }
    public double EstimatedMinutes { get; init; }
    public string Summary { get; init; } = "";
    public string TimeEstimateLine { get; init; } = "";
    public string StatusLine { get; init; } = "";
    public string DetailLine { get; init; } = "";
    public string BlockReason { get; init; } = "";

    /// <summary>低/中工作量可直接开始；阻断级显示确认弹框。</summary>
    public bool AllowsStartWithoutPrompt => Level is SearchWorkloadLevel.Ok or SearchWorkloadLevel.Warn;

    public static SearchWorkloadEstimate Compute(
        long gridSize,
        int maxTrials,
        int currentBar,
        bool useTwoStage = true,
        int trialBarCount = -1)
    {
        // Exceeding any one of the first three thresholds makes the level `ConfirmRequired`. The
        // minutes estimate assumes 2M passes per minute.
        const double ConfirmBarPasses = 15_000_000;
        const int ConfirmBarCount = 30000;
        const int ConfirmMaxTrials = 3000;
        const double PassesPerMinute = 2_000_000;

        var barIndex = Math.Max(0, currentBar);
        // A positive `trialBarCount` overrides the count. Otherwise the index is converted to a
        // count, so index 0 means 1 bar.
        var bars = trialBarCount > 0 ? trialBarCount : barIndex + 1;
        // The second stage is estimated at 35% of the bars, with a floor of 20 bars.
        var stage2Bars = Math.Max(20, (int)(bars * 0.35));
        // The cast to `long` happens before the multiply, so large budgets times many bars do not
        // overflow int. The trial count is floored at 10 for this figure only.
        var barPasses = (long)Math.Max(10, maxTrials) * bars;
        // The second-stage cost is added only when two-stage search is on, there are more than 80
        // trials and more than 40 bars. It is charged as 30% of the trials.
        if (useTwoStage && maxTrials > 80 && bars > 40)
            barPasses += (long)(maxTrials * 0.3) * stage2Bars;

        var level = SearchWorkloadLevel.Ok;
        var blockParts = new List<string>();

        // The bar check uses the clamped index even when `trialBarCount` set a different count.
        // Grid size is only consulted when no confirm threshold is crossed.
        if (barPasses > ConfirmBarPasses || barIndex > ConfirmBarCount || maxTrials > ConfirmMaxTrials)
        {
            level = SearchWorkloadLevel.ConfirmRequired;
            if (barPasses > ConfirmBarPasses)
                blockParts.Add($"bar-pass≈{barPasses:N0}");
            if (maxTrials > ConfirmMaxTrials)
                blockParts.Add($"MaxTrials={maxTrials}（上限 {ConfirmMaxTrials}）");
            if (barIndex > ConfirmBarCount)
                blockParts.Add($"K线≈{barIndex + 1:N0}");
        }
        else if (gridSize > maxTrials)
        {
            level = SearchWorkloadLevel.Warn;
        }

        // The estimate is floored at half a minute, so small searches never display 0.
        var minutes = Math.Max(0.5, barPasses / PassesPerMinute);
        var summary = $"工作量≈{barPasses:N0} bar-pass | Grid≈{gridSize:N0} | MaxTrials={maxTrials} | K线={bars:N0} | 预估≥{minutes:F0} 分钟";
        var timeLine = $"\n预估耗时 ≥ {minutes:F0} 分钟 | bar-pass≈{barPasses:N0} | Grid≈{gridSize:N0}（无上限，仅供参考）";
        var statusPart = level == SearchWorkloadLevel.ConfirmRequired
            ? "\n工作量较大，点击「确认并开始扫参」后将弹出确认框。"
            : "\n可直接开始扫参。";
        var detail = level == SearchWorkloadLevel.ConfirmRequired
            ? "工作量较大，继续前请确认： " + string.Join(" ", blockParts)
            : (level == SearchWorkloadLevel.Warn
                ? "提示：搜索空间大于 trial 预算，OptiSharp 将采样而非穷举。"
                : "");
        return new SearchWorkloadEstimate
        {
            Level = level,
            BarPasses = barPasses,
            GridSize = gridSize,
            MaxTrials = maxTrials,
            CurrentBar = barIndex,
            EstimatedMinutes = minutes,
            Summary = summary,
            TimeEstimateLine = timeLine,
            StatusLine = statusPart,
            DetailLine = detail.Trim(),
            BlockReason = string.Join(Environment.NewLine, blockParts)
        };
    }
}
