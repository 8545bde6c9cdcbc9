/*
 * Finds the stage of a staged filter funnel where the most trades are lost and packages it for
 * display. Detect compares each stage with the one before it. The first stage that takes trades
 * from a positive count to zero wins outright; otherwise the steepest drop is reported only if it
 * removes at least half. FactorHintForStage attaches text naming the settings tied to that stage.
 */
using System;

namespace ATAS.Indicators;

public sealed class FunnelBottleneckInfo
{
    public string StageName { get; set; } = "";
    public FunnelStageLevel Stage { get; set; }
    public int TradesBefore { get; set; }
    public int TradesAfter { get; set; }
    public string FactorHint { get; set; } = "";
    public bool ZeroedAllTrades { get; set; }

    public string FormatMessage()
    {
        if (ZeroedAllTrades)
            return $"Blocked at: {StageName} ({FactorHint}) — prior layer {TradesBefore} → 0 trades";
        return $"Largest drop: {StageName} ({FactorHint}) — {TradesBefore} → {TradesAfter} trades";
    }
}

/// <summary>Finds the staged filter with the largest trade-count drop.</summary>
public static class FunnelBottleneckAnalyzer
{
    public static FunnelBottleneckInfo? Detect(StagedFunnelResult? funnel)
    {
        // Fewer than two stages leaves no pair to compare.
        if (funnel == null || funnel.Stages.Count < 2) return null;

        FunnelBottleneckInfo? zeroed = null;
        FunnelBottleneckInfo? steepest = null;
        var maxAttrition = 0.0;

        for (var i = 1; i < funnel.Stages.Count; i++)
        {
            var prev = funnel.Stages[i - 1];
            var curr = funnel.Stages[i];
            // The drop ratio uses the larger of Trades and SignalCount, so a stage with signals
            // but no trades still has a base. The reported counts use Trades alone.
            var tradesBefore = Math.Max(prev.Trades, prev.SignalCount);
            var tradesAfter = Math.Max(curr.Trades, curr.SignalCount);
            // A zero base is skipped, which avoids dividing by zero.
            if (tradesBefore <= 0) continue;

            // Only the first stage that zeroes trades is kept; later ones are ignored.
            if (curr.Trades == 0 && prev.Trades > 0 && zeroed == null)
            {
                zeroed = new FunnelBottleneckInfo
                {
                    Stage = curr.Stage,
                    StageName = curr.StageName,
                    FactorHint = FactorHintForStage(curr.Stage),
                    TradesBefore = prev.Trades,
                    TradesAfter = 0,
                    ZeroedAllTrades = true
                };
            }

            // For example, 200 before and 50 after give 1 - 0.25 = 0.75. Because the comparison is
            // strictly greater, a tie keeps the earlier stage.
            var attrition = 1.0 - (double)tradesAfter / tradesBefore;
            if (attrition > maxAttrition && prev.Trades > 0)
            {
                maxAttrition = attrition;
                steepest = new FunnelBottleneckInfo
                {
                    Stage = curr.Stage,
                    StageName = curr.StageName,
                    FactorHint = FactorHintForStage(curr.Stage),
                    TradesBefore = prev.Trades,
                    TradesAfter = curr.Trades,
                    ZeroedAllTrades = false
                };
            }
        }

        // A zeroing stage beats any drop. If the largest drop is, say, 0.45, the result is null.
        return zeroed ?? (maxAttrition >= 0.5 ? steepest : null);
    }

    /// <summary>
    /// Stages not listed, including Raw, map to the raw-signal hint.
    /// </summary>
    private static string FactorHintForStage(FunnelStageLevel stage) => stage switch
    {
        FunnelStageLevel.AfterVolume => "MinTotalVolume / EnableVolumeFilter",
        FunnelStageLevel.AfterDelta => "DeltaLongMin / DeltaShortMax",
        FunnelStageLevel.AfterVwap => "VwapMode (Trend/MeanRev/AllAllowed)",
        FunnelStageLevel.AfterFootprint => "FootprintMode + ImbalanceRatio + MinImbalanceVolume / Absorption",
        FunnelStageLevel.AfterStop => "MinStopTicks / MaxStopTicks / position sizing",
        FunnelStageLevel.Trades => "Same-bar / daily loss / entry model",
        _ => "Raw signals"
    };
}
