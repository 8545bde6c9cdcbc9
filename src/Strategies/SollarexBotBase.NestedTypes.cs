/*
 * Holds the nested data types that SollarexBotBase uses for chart profiling, parameter grid
 * search, live trading and chart annotation. ParamSearchDimensions keeps one list of candidate
 * values per searchable parameter. An index vector with one position per list picks a value from
 * each list, and BuildConfig or TryBuildConfig turns that vector into a ParamSearchTrialConfig.
 * ParamSearchTrialResult pairs such a config with its metrics, a SignalFunnelCounters copy and a
 * StabilityBreakdown. RecalculateSuppressToken lowers the owner's suppression depth when disposed.
 * The remaining classes are mutable records for live trades, annotations, pending entries, and
 * footprint, VWAP and order-book data.
 */
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Indicators.Filters;
using ATAS.Strategies.Chart;
using Microsoft.Extensions.DependencyInjection;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfRect = System.Windows.Rect;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace ATAS.Strategies;

public abstract partial class SollarexBotBase : Indicator
{
    /// <summary>
    /// One profiled raw signal: the bar positions of the signal and its pattern, its direction, and
    /// the volume, delta and footprint measurements gathered for it. ChartProfileResult.Signals
    /// holds a list of these. Every field is public and mutable with no validation, so bar indexes
    /// and ratios hold whatever the filling code writes.
    /// </summary>
    private sealed class RawSignalFeature
    {
        public int SignalBar;
        public int PatternStartBar;
        public int PatternEndBar;
        public RawSignalDirection Direction;
        public decimal SumVolume5;
        public decimal SumDelta5;
        public bool HasFootprintData;
        public decimal MaxImbalanceRatioPct;
        public decimal MinImbalanceVolAtSignal;
        public decimal VolAtAnchorRatio;
        public decimal AbsorptionZoneVolume;
        public decimal CloseRejectPct;
        public int StopLossTicks;
    }
    /// <summary>
    /// Summary statistics for one profiled dimension, stored under its name in
    /// ParamSearchDimensions.Stats. When FootprintSkipped is set, both formatters print an FP_SKIP
    /// marker in place of the numbers.
    /// </summary>
    private sealed class DimensionStats
    {
        public string Name = "";
        public decimal Min;
        public decimal Mean;
        public decimal StdDev;
        public decimal Max;
        public decimal P25;
        public decimal P50;
        public decimal P75;
        public int Count;
        /// <summary>
        /// Defaults to true, and no member of this class reads it.
        /// </summary>
        public bool StrictHigher = true;
        public bool FootprintSkipped;
        public string PassRateNotes = "";
        public List<decimal> Candidates = new();

        /// <summary>
        /// Prints only min, median and max with the count. The F0 format drops decimals, so a P50
        /// of 12.4 shows as 12, and the interpolation uses the current culture.
        /// </summary>
        public string FormatCompact()
        {
            if (!FootprintSkipped)
                return $"{Name} min={Min:F0} P50={P50:F0} max={Max:F0} n={Count}";
            return $"{Name}=FP_SKIP";
        }

        /// <summary>
        /// Unlike FormatCompact, the normal line leaves out Name and adds P25 and P75, while the
        /// skipped form does include Name. Example: Min 3, P25 8, P50 15, P75 30, Max 120, Count 40
        /// gives "min=3 P25=8 P50=15 P75=30 max=120 n=40".
        /// </summary>
        public string FormatStatsLine()
        {
            if (!FootprintSkipped)
                return $"min={Min:F0} P25={P25:F0} P50={P50:F0} P75={P75:F0} max={Max:F0} n={Count}";
            return $"{Name} FP_SKIP";
        }
    }

    /// <summary>
    /// Candidate values for the grid search, one list per searchable parameter. One trial is
    /// selected by an integer vector with one index per list, in the fixed order of
    /// DimensionCounts. Every list starts empty, so the grid is empty until each list has at least
    /// one value.
    /// </summary>
    private sealed class ParamSearchDimensions
    {
        public List<decimal> RiskRewardRatio = new();
        public List<int> MaxLookaheadBars = new();
        public List<string> SideModes = new();
        public List<string> VwapModes = new();
        public List<FootprintFilterMode> FootprintModes = new();
        public List<decimal> ImbalanceRatioPct = new();
        public List<decimal> MinImbalanceVolume = new();
        public List<int> StackedImbalanceLevels = new();
        public List<decimal> AbsorptionEdgePct = new();
        public List<decimal> MinAbsorptionVolume = new();
        public List<decimal> AbsorptionCloseRejectPct = new();
        public List<bool> UseDeltaConfirm = new();
        /// <summary>
        /// None of the three nullable Search flags is read by any member of this class. BuildConfig
        /// enables the volume filter and both delta filters regardless of their values.
        /// </summary>
        public bool? SearchEnableVolumeFilter;
        public List<decimal> MinTotalVolume = new();
        public bool? SearchEnableDeltaLongFilter;
        public List<decimal> DeltaLongMin = new();
        public bool? SearchEnableDeltaShortFilter;
        public List<decimal> DeltaShortMax = new();
        /// <summary>
        /// Keys are compared case-insensitively, so "minTotalVolume" and "MinTotalVolume" reach the
        /// same entry.
        /// </summary>
        public Dictionary<string, DimensionStats> Stats = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Number of trials in the full Cartesian product of all 15 lists. Any empty list makes the
        /// grid empty, so 0 is returned at once. A product beyond the long range returns
        /// long.MaxValue instead of throwing. Example: 3 risk-reward values, 2 lookaheads and one
        /// value in each other list give 3 × 2 = 6.
        /// </summary>
        public long GridSize
        {
            get
            {
                long n = 1;
                foreach (int c in DimensionCounts())
                {
                    if (c <= 0)
                        return 0L;
                    try
                    {
                        // The checked context makes the multiply throw OverflowException rather
                        // than silently wrap to a wrong or negative count.
                        n = checked(n * c);
                    }
                    catch (OverflowException)
                    {
                        return long.MaxValue;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// This order is the index contract: position k of an index vector selects from the k-th
        /// list here. It matches idx[0] to idx[14] in BuildConfig and the field order of ConfigKey,
        /// so adding or reordering a dimension means changing all three together. A new array is
        /// allocated on every call.
        /// </summary>
        public IEnumerable<int> DimensionCounts() =>
            new[]
            {
                RiskRewardRatio.Count,
                MaxLookaheadBars.Count,
                SideModes.Count,
                VwapModes.Count,
                FootprintModes.Count,
                ImbalanceRatioPct.Count,
                MinImbalanceVolume.Count,
                StackedImbalanceLevels.Count,
                AbsorptionEdgePct.Count,
                MinAbsorptionVolume.Count,
                AbsorptionCloseRejectPct.Count,
                UseDeltaConfirm.Count,
                MinTotalVolume.Count,
                DeltaLongMin.Count,
                DeltaShortMax.Count
            };

        /// <summary>
        /// Performs no bounds checks. A wrong-length vector or an out-of-range index throws from
        /// the list indexer, so a caller that cannot guarantee the vector should use
        /// TryBuildConfig. The three filter switches are always set to true, and MinStopTicks and
        /// MaxStopTicks are left at 0.
        /// </summary>
        public ParamSearchTrialConfig BuildConfig(int[] idx) =>
            new()
            {
                RiskRewardRatio = RiskRewardRatio[idx[0]],
                MaxLookaheadBars = MaxLookaheadBars[idx[1]],
                SideMode = SideModes[idx[2]],
                VwapMode = VwapModes[idx[3]],
                FootprintFilterMode = FootprintModes[idx[4]],
                ImbalanceRatioPct = ImbalanceRatioPct[idx[5]],
                MinImbalanceVolume = MinImbalanceVolume[idx[6]],
                StackedImbalanceLevels = StackedImbalanceLevels[idx[7]],
                AbsorptionEdgePct = AbsorptionEdgePct[idx[8]],
                MinAbsorptionVolume = MinAbsorptionVolume[idx[9]],
                AbsorptionCloseRejectPct = AbsorptionCloseRejectPct[idx[10]],
                UseDeltaConfirmForAbsorption = UseDeltaConfirm[idx[11]],
                EnableVolumeFilter = true,
                MinTotalVolume = MinTotalVolume[idx[12]],
                EnableDeltaLongFilter = true,
                DeltaLongMinThreshold = DeltaLongMin[idx[13]],
                EnableDeltaShortFilter = true,
                DeltaShortMaxThreshold = DeltaShortMax[idx[14]]
            };

        /// <summary>
        /// Builds a string identity for a grid point by joining the 15 chosen values with "|", for
        /// example 2|20|LongShort|VwapOff|... . Values pass through ToString with the current
        /// culture, and decimals keep their scale, so 2m and 2.0m produce different keys. Like
        /// BuildConfig, it does no index checks.
        /// </summary>
        public string ConfigKey(int[] idx)
        {
            var c = BuildConfig(idx);
            return string.Join(
                "|",
                c.RiskRewardRatio,
                c.MaxLookaheadBars,
                c.SideMode,
                c.VwapMode,
                c.FootprintFilterMode,
                c.ImbalanceRatioPct,
                c.MinImbalanceVolume,
                c.StackedImbalanceLevels,
                c.AbsorptionEdgePct,
                c.MinAbsorptionVolume,
                c.AbsorptionCloseRejectPct,
                c.UseDeltaConfirmForAbsorption,
                c.MinTotalVolume,
                c.DeltaLongMinThreshold,
                c.DeltaShortMaxThreshold);
        }

        /// <summary>
        /// Evaluates to 15 for the lists above. It is computed by building and counting the counts
        /// array on each read.
        /// </summary>
        public int DimensionCount => DimensionCounts().Count();

        /// <summary>
        /// Validated form of BuildConfig. It returns false, with config left null, when idx is
        /// null, its length differs from DimensionCount, any list is empty, or any index falls
        /// outside 0 to count - 1. Example: with 3 risk-reward values, idx[0] = 3 fails while
        /// idx[0] = 2 passes.
        /// </summary>
        public bool TryBuildConfig(int[] idx, out ParamSearchTrialConfig config)
        {
            config = null!;
            if (idx == null || idx.Length != DimensionCount)
                return false;

            // di advances in step with DimensionCounts, so each index is checked against the
            // length of its own list.
            int di = 0;
            foreach (int c in DimensionCounts())
            {
                if (c <= 0 || idx[di] < 0 || idx[di] >= c)
                    return false;
                di++;
            }

            config = BuildConfig(idx);
            return true;
        }
    }

    /// <summary>
    /// Bundles the output of chart profiling: the measured signals, the candidate dimensions, the
    /// display rows, a text summary and two status flags. All collections start empty, never null.
    /// </summary>
    private sealed class ChartProfileResult
    {
        public List<RawSignalFeature> Signals = new();
        public ParamSearchDimensions Dimensions = new();
        public List<ProfileDimensionRowModel> Rows = new();
        public string Summary = "";
        public bool FootprintProfileSkipped;
        public bool UsedManualFallback;
    }

    /// <summary>
    /// Carries the choice made after profiling, expressed as flags plus the chosen dimensions,
    /// weights and starting capital. Dimensions and Weights are declared non-null but start as
    /// null, so they must be assigned before they are read. InitialCapital defaults to 10000.
    /// </summary>
    private sealed class ProfileConfirmOutcome
    {
        public bool Accepted;
        public bool StartSearch;
        public bool Reprofile;
        public bool WorkloadAcknowledged;
        public ParamSearchDimensions Dimensions = null!;
        public ScoreWeights Weights = null!;
        public decimal InitialCapital = 10000m;
    }

    /// <summary>
    /// Counts how many signals reach each named stage, from TotalRawSignals through TradesTaken.
    /// </summary>
    private sealed class SignalFunnelCounters
    {
        public int TotalRawSignals;
        public int AfterVolume;
        public int AfterDelta;
        public int AfterVwap;
        public int AfterFootprint;
        public int AfterStop;
        public int TradesTaken;

        /// <summary>
        /// The chained assignment zeroes all seven counters, so one instance can be reused for a
        /// new run.
        /// </summary>
        public void Reset()
        {
            TotalRawSignals = AfterVolume = AfterDelta = AfterVwap = AfterFootprint = AfterStop = TradesTaken = 0;
        }

        /// <summary>
        /// Every field is an int, so the copy shares no state with the source. Later changes to
        /// either instance do not affect the other, which makes it usable as a frozen snapshot in
        /// ParamSearchTrialResult.Funnel.
        /// </summary>
        public SignalFunnelCounters Clone() =>
            new()
            {
                TotalRawSignals = TotalRawSignals,
                AfterVolume = AfterVolume,
                AfterDelta = AfterDelta,
                AfterVwap = AfterVwap,
                AfterFootprint = AfterFootprint,
                AfterStop = AfterStop,
                TradesTaken = TradesTaken
            };
    }

    /// <summary>
    /// The full parameter set for one trial. The defaults are LongShort side mode and VwapOff.
    /// Numeric fields start at 0 and the filter switches start at false, although BuildConfig turns
    /// all three switches on.
    /// </summary>
    private sealed class ParamSearchTrialConfig
    {
        public decimal RiskRewardRatio;
        public int MaxLookaheadBars;
        public string SideMode = "LongShort";
        public string VwapMode = "VwapOff";
        public FootprintFilterMode FootprintFilterMode;
        public decimal ImbalanceRatioPct;
        public decimal MinImbalanceVolume;
        public int StackedImbalanceLevels;
        public decimal AbsorptionEdgePct;
        public decimal MinAbsorptionVolume;
        public decimal AbsorptionCloseRejectPct;
        public bool UseDeltaConfirmForAbsorption;
        public bool EnableVolumeFilter;
        public decimal MinTotalVolume;
        public bool EnableDeltaLongFilter;
        public decimal DeltaLongMinThreshold;
        public bool EnableDeltaShortFilter;
        public decimal DeltaShortMaxThreshold;
        public int MinStopTicks;
        public int MaxStopTicks;

        /// <summary>
        /// Covers only five headline fields. Two configs that differ only in footprint, volume or
        /// delta thresholds print the same summary.
        /// </summary>
        public string Summary() =>
            $"RR={RiskRewardRatio} LA={MaxLookaheadBars} Side={SideMode} VWAP={VwapMode} FP={FootprintFilterMode}";

        /// <summary>
        /// Writes all 20 fields as strings under case-insensitive keys. Numbers use the invariant
        /// culture, so 1.5 is never written as 1,5. Bools become True or False, and the enum
        /// becomes its member name.
        /// </summary>
        public Dictionary<string, string> ToConfigDictionary() =>
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["RiskRewardRatio"] = RiskRewardRatio.ToString(CultureInfo.InvariantCulture),
                ["MaxLookaheadBars"] = MaxLookaheadBars.ToString(CultureInfo.InvariantCulture),
                ["SideMode"] = SideMode,
                ["VwapMode"] = VwapMode,
                ["FootprintFilterMode"] = FootprintFilterMode.ToString(),
                ["ImbalanceRatioPct"] = ImbalanceRatioPct.ToString(CultureInfo.InvariantCulture),
                ["MinImbalanceVolume"] = MinImbalanceVolume.ToString(CultureInfo.InvariantCulture),
                ["StackedImbalanceLevels"] = StackedImbalanceLevels.ToString(CultureInfo.InvariantCulture),
                ["AbsorptionEdgePct"] = AbsorptionEdgePct.ToString(CultureInfo.InvariantCulture),
                ["MinAbsorptionVolume"] = MinAbsorptionVolume.ToString(CultureInfo.InvariantCulture),
                ["AbsorptionCloseRejectPct"] = AbsorptionCloseRejectPct.ToString(CultureInfo.InvariantCulture),
                ["UseDeltaConfirmForAbsorption"] = UseDeltaConfirmForAbsorption.ToString(),
                ["EnableVolumeFilter"] = EnableVolumeFilter.ToString(),
                ["MinTotalVolume"] = MinTotalVolume.ToString(CultureInfo.InvariantCulture),
                ["EnableDeltaLongFilter"] = EnableDeltaLongFilter.ToString(),
                ["DeltaLongMinThreshold"] = DeltaLongMinThreshold.ToString(CultureInfo.InvariantCulture),
                ["EnableDeltaShortFilter"] = EnableDeltaShortFilter.ToString(),
                ["DeltaShortMaxThreshold"] = DeltaShortMaxThreshold.ToString(CultureInfo.InvariantCulture),
                ["MinStopTicks"] = MinStopTicks.ToString(CultureInfo.InvariantCulture),
                ["MaxStopTicks"] = MaxStopTicks.ToString(CultureInfo.InvariantCulture)
            };
    }

    /// <summary>
    /// Minimal per-trade record holding the entry bar, the dollar result and a win flag.
    /// </summary>
    private sealed class SilentTrialTrade
    {
        public int EntryBar;
        public decimal DollarPnL;
        public bool IsWin;
    }

    /// <summary>
    /// An alternative trial kept beside the top-ranked one, together with its overlap value against
    /// that top trial, a reason text and radar axis scores. Trial is declared non-null but starts
    /// as null, so it must be assigned. Radar starts as an empty array.
    /// </summary>
    private sealed class DiverseAlternativePick
    {
        public ParamSearchTrialResult Trial = null!;
        public double OverlapWithTop1;
        public string SelectionReason = "";
        public RadarAxisScore[] Radar = Array.Empty<RadarAxisScore>();
    }

    /// <summary>
    /// A stability score with optional per-segment net and win-rate series. Both arrays start empty
    /// rather than null, so formatting never meets a null array.
    /// </summary>
    private sealed class StabilityBreakdown
    {
        public double Score;

        /// <summary>
        /// With no segments, only the score is printed. Otherwise each array is rounded to whole
        /// numbers with the invariant culture. Example: Score 0.8765, net [120.4, -35.6] and win
        /// rate [55.2, 40] give "Stab=0.88 SegNet=[120,-36] SegWR=[55,40%]". Only SegmentNetUsd's
        /// length chooses the branch, and the percent sign follows only the last win-rate value.
        /// </summary>
        public string FormatCompact()
        {
            if (SegmentNetUsd.Length == 0)
                return $"Stab={Score:F2}";
            string netParts = string.Join(
                ",",
                SegmentNetUsd.Select(v => v.ToString("F0", CultureInfo.InvariantCulture)));
            string wrParts = string.Join(
                ",",
                SegmentWinRatePct.Select(v => v.ToString("F0", CultureInfo.InvariantCulture)));
            return $"Stab={Score:F2} SegNet=[{netParts}] SegWR=[{wrParts}%]";
        }

        public double[] SegmentNetUsd = Array.Empty<double>();
        public double[] SegmentWinRatePct = Array.Empty<double>();
    }

    /// <summary>
    /// The outcome of one trial: its config, trade counts, money and ratio metrics, scores, funnel
    /// counts, margin usage, confidence values and stability breakdown. Config, Funnel and
    /// Stability start as fresh instances, so none of them is null after construction.
    /// </summary>
    private sealed class ParamSearchTrialResult
    {
        public ParamSearchTrialConfig Config = new();
        public int TotalTrades;
        public int Wins;
        public int Losses;
        public decimal NetUsd;
        public decimal WinRatePct;
        public decimal ProfitFactor;
        public decimal MaxDrawdownUsd;
        public decimal EvAllTicks;
        public double StabilityScore;
        public double CompositeScore;
        public SignalFunnelCounters Funnel = new();
        public bool IsStage1Only;
        public int PeakLots;
        public int MarginBlockedEntries;
        public decimal PeakMarginUsd;
        public int ConfidenceLevel;
        public string ConfidenceLabel = "";
        public string ConfidenceText = "";
        public double WinRateLowerBound;
        public double WinRateUpperBound;
        public double ExpectedDrawdownRange;
        public double ScoreReliability;
        public StabilityBreakdown Stability = new();
    }

    /// <summary>
    /// Bundles a trial config and its trade totals with the display and position-sizing settings in
    /// one object.
    /// </summary>
    private sealed class ParamSearchRuntimeSnapshot
    {
        public ParamSearchTrialConfig Config = new();
        public int TotalTrades;
        public int Wins;
        public int Losses;
        public decimal NetUsd;
        public bool ShowTradeLabels;
        public bool ShowFootprintMarkers;
        public decimal InitialCapital;
        public SizingMode SizingMode;
        public int MaxMartingaleLots;
        public decimal MaxMartingaleDebtUsd;
        public decimal KellyMaxRiskPct;
        public int KellyLookbackTrades;
        public bool KellyCanSkipTrade;
    }

    /// <summary>
    /// Integer weights for the six parts of the composite score. The defaults 20 + 15 + 25 + 20 +
    /// 10 + 10 add up to 100. The setters enforce no total, so Sum can differ from 100 after edits.
    /// </summary>
    private sealed class ScoreWeights
    {
        public int WinRate { get; set; } = 20;
        public int TradeCount { get; set; } = 15;
        public int NetProfit { get; set; } = 25;
        public int Drawdown { get; set; } = 20;
        public int Ev { get; set; } = 10;
        public int Stability { get; set; } = 10;

        public int Sum => WinRate + TradeCount + NetProfit + Drawdown + Ev + Stability;

        /// <summary>
        /// With the defaults this prints "W:20 T:15 N:25 D:20 EV:10 S:10".
        /// </summary>
        public string FormatCompact() =>
            $"W:{WinRate} T:{TradeCount} N:{NetProfit} D:{Drawdown} EV:{Ev} S:{Stability}";
    }

    /// <summary>
    /// A disposable that lowers the owner's _suppressRecalculateDepth by one when disposed, suited
    /// to a using block. Construction itself leaves the depth unchanged. Because the depth is a
    /// counter, nested scopes stack.
    /// </summary>
    private sealed class RecalculateSuppressToken : IDisposable
    {
        private SollarexBotBase? _owner;

        public RecalculateSuppressToken(SollarexBotBase owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// _owner is cleared after the first call, so disposing twice decrements only once.
        /// Math.Max keeps the depth from going below zero: a depth of 2 becomes 1, and a depth of 0
        /// stays 0.
        /// </summary>
        public void Dispose()
        {
            if (_owner == null)
                return;
            _owner._suppressRecalculateDepth = Math.Max(0, _owner._suppressRecalculateDepth - 1);
            _owner = null;
        }
    }

    /// <summary>
    /// State of one trade in progress. Direction, EntryBar, EntryPrice and Lots are init-only and
    /// fixed at creation. Prices, orders, fill quantities, trailing and break-even flags, recorded
    /// exit values and the excursion tick counts are updated as the trade runs.
    /// </summary>
    private sealed class LiveTrade
    {
        public TradeDirection Direction { get; init; }
        public int EntryBar { get; init; }
        public decimal EntryPrice { get; init; }
        public decimal ActualEntryPrice { get; set; }
        public decimal ActualExitPrice { get; set; }
        public decimal ActualEntryAvgPrice { get; set; }
        public decimal ActualExitAvgPrice { get; set; }
        public int EntryFilledQty { get; set; }
        public int ExitFilledQty { get; set; }
        public int ActualFilledLots { get; set; }
        public decimal StopLoss { get; set; }
        public decimal TakeProfit { get; set; }
        public decimal PredictedTakeProfit { get; set; }
        public decimal ActualTakeProfit { get; set; }
        public int Lots { get; init; }
        public bool BreakEvenApplied { get; set; }
        public Order? EntryOrder { get; set; }
        public Order? SlOrder { get; set; }
        public Order? TpOrder { get; set; }
        public decimal TrailingStopPrice { get; set; }
        public bool TrailingActivated { get; set; }
        public int ReversalCount { get; set; }
        public int LastProcessedBar { get; set; }
        public bool SameBarExit { get; set; }
        public bool ExitStatsRecorded { get; set; }
        public bool ExitOrderSubmitted { get; set; }
        public TradeExit? RecordedExit { get; set; }
        public int RecordedExitBar { get; set; }
        public decimal RecordedExitPrice { get; set; }
        public int RecordedPlTicksPerLot { get; set; }
        public int RecordedPlTicksTotal { get; set; }
        public decimal RecordedDollarPl { get; set; }
        public int MfeTicks { get; set; }
        public int MaeTicks { get; set; }
        public int GivebackTicks { get; set; }
    }

    /// <summary>
    /// A time-of-day window from Start to End. It is enabled by default.
    /// </summary>
    private sealed class TradingSession
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Record of one signal and its trade, used for display and statistics. The required members
    /// must be supplied in the object initializer. Direction, StopLoss, Lots, StopLossTicks and the
    /// two entry tick totals are also init-only, while EntryPrice, TakeProfit and TakeProfitTicks
    /// stay settable. The nullable exit, profit and loss, and fill fields stay null until they are
    /// set.
    /// </summary>
    private sealed class SignalAnnotation
    {
        public int TradeNo { get; set; }
        public AnnotationSource Source { get; set; }
        public required int EntryBar { get; set; }
        public DateTime EntryTime { get; set; }
        public DateTime? ExitTime { get; set; }
        public AnnotationStatus Status { get; set; }
        public string TradeId { get; set; } = "";
        public required TradeDirection Direction { get; init; }
        public required decimal EntryPrice { get; set; }
        public required decimal StopLoss { get; init; }
        public required decimal TakeProfit { get; set; }
        public required int Lots { get; init; }
        public required int StopLossTicks { get; init; }
        public required int TakeProfitTicks { get; set; }
        public required long SumWinTicksAtEntry { get; init; }
        public required long SumLossTicksAtEntry { get; init; }
        public int? ExitBar { get; set; }
        public TradeExit? ExitType { get; set; }
        public int? ProfitLossTicksPerLot { get; set; }
        public int? ProfitLossTicksTotal { get; set; }
        public decimal? DollarProfit { get; set; }
        public decimal? ModelPnLUsd { get; set; }
        public decimal? FillPnLUsd { get; set; }
        public decimal? SlippageUsd { get; set; }
        public decimal? CommissionUsd { get; set; }
        public decimal? PredictedTakeProfit { get; set; }
        public decimal? ActualTakeProfit { get; set; }
        public int? PreTakeProfitTicks { get; set; }
        public int? ActTakeProfitTicks { get; set; }
        public int? ModelPnLTicks { get; set; }
        public int? ActPnLTicks { get; set; }
        public decimal? ActNetPnLUsd { get; set; }
        public string ErrorText { get; set; } = "";

        public int MfeTicks { get; set; }
        public int MaeTicks { get; set; }
        public int GivebackTicks { get; set; }
        public decimal MfeCapturePct { get; set; }

        public long? SumWinTicksAfter { get; set; }
        public long? SumLossTicksAfter { get; set; }
        public decimal? WinRateAfter { get; set; }
        public bool IsClosed { get; set; }
        public bool IsAmbiguousFill { get; set; }
        public string CardLabel { get; set; } = "";

        public StrategyRunMode RunModeUsed { get; set; }
        public decimal? PredictedEntryPrice { get; set; }
        public decimal? ActualFillPrice { get; set; }
        public decimal? C4ReferencePrice { get; set; }
        public int? SlippageTicks { get; set; }
        public string EntryOrderType { get; set; } = "";
        public int? ExpiryBar { get; set; }
        public PredictiveCancelReason CancelReason { get; set; }
        public string CancelReasonText { get; set; } = "";
        public DateTime? FillTimeUtc { get; set; }
        public bool IsPredictivePending { get; set; }
        public bool? PostFillC5FootprintOk { get; set; }
    }

    /// <summary>
    /// An entry that is predicted but not yet filled, with its setup bar, expiry, C4 reference
    /// prices, planned prices and lots. Status starts as Pending. Annotation is declared non-null
    /// but starts as null, so it must be assigned before use.
    /// </summary>
    private sealed class PendingPredictiveEntry
    {
        public string Id { get; set; } = "";
        public string TradeId { get; set; } = "";
        public TradeDirection Direction { get; set; }
        public int SetupBarIndex { get; set; }
        public int ExpectedTriggerBarIndex { get; set; }
        public int ExpiryBar { get; set; }
        public int ExpiryBars { get; set; }
        public decimal C4High { get; set; }
        public decimal C4Low { get; set; }
        public decimal C4Close { get; set; }
        public decimal PredictedEntryPrice { get; set; }
        public decimal StopLossPrice { get; set; }
        public decimal TakeProfitPrice { get; set; }
        public decimal ArrowOffset { get; set; }
        public int PlannedLots { get; set; }
        public PredictivePendingStatus Status { get; set; } = PredictivePendingStatus.Pending;
        public Order? EntryOrder { get; set; }
        public string? EntryOrderId { get; set; }
        public SignalAnnotation Annotation { get; set; } = null!;
        public bool LiveOrderSubmitted { get; set; }
        public PredictiveCancelReason CancelReason { get; set; }
        public string CancelReasonText { get; set; } = "";
        public bool? PostFillC5FootprintOk { get; set; }

        // Back-compat for existing readers
        public int SetupBar { get => SetupBarIndex; set => SetupBarIndex = value; }
        /// <summary>
        /// Each alias reads and writes its ...Price or ...Index property, so every pair shares one
        /// stored value. For example, setting PredictedEntry changes PredictedEntryPrice.
        /// </summary>
        public decimal PredictedEntry { get => PredictedEntryPrice; set => PredictedEntryPrice = value; }
        public decimal StopLoss { get => StopLossPrice; set => StopLossPrice = value; }
        public decimal TakeProfit { get => TakeProfitPrice; set => TakeProfitPrice = value; }
    }

    /// <summary>
    /// Per-bar VWAP inputs: a typical price and a volume, tagged with the segment they belong to.
    /// </summary>
    private sealed class VwapBarData
    {
        public int SegmentId { get; set; }
        public decimal TypicalPrice { get; set; }
        public decimal Volume { get; set; }
    }

    /// <summary>
    /// One price level of a footprint. Volume is computed as Bid + Ask on every read, so bid 120
    /// and ask 80 give 200.
    /// </summary>
    private sealed class FootprintLevel
    {
        public decimal Price { get; init; }
        public decimal Bid { get; init; }
        public decimal Ask { get; init; }
        public decimal Volume => Bid + Ask;
    }

    /// <summary>
    /// A text marker tied to a bar. Color is System.Drawing.Color, not the WPF color alias imported
    /// above.
    /// </summary>
    private sealed class FootprintMarker
    {
        public int Bar { get; init; }
        public string Text { get; init; } = "";
        public System.Drawing.Color Color { get; init; }
        public bool Top { get; init; }
    }

    private sealed class FootprintCheckResult
    {
        public FootprintCheckStatus Status { get; set; }
        public string Reason { get; set; } = "";
        public bool HasAbsorption { get; set; }
        public bool HasImbalance { get; set; }
        public bool HasBullishImbalance { get; set; }
        public bool HasBearishImbalance { get; set; }
        public bool HasLowAbsorption { get; set; }
        public bool HasHighAbsorption { get; set; }
        public int BarIndex { get; set; }
        public TradeDirection Direction { get; set; }
    }

    /// <summary>
    /// A signal waiting for footprint confirmation. PatternConfirmed starts true and
    /// FootprintConfirmed starts false. RetryCount and LastRetryTime record the retry attempts.
    /// </summary>
    private sealed class PendingFootprintSignal
    {
        public string Id { get; set; } = "";
        public int SignalBar { get; set; }
        public int CreatedAtBar { get; set; }
        public DateTime CreatedAtTime { get; set; }
        public TradeDirection Direction { get; set; }
        public decimal PlannedEntryPrice { get; set; }
        public decimal StopLossPrice { get; set; }
        public decimal TakeProfitPrice { get; set; }
        public bool PatternConfirmed { get; set; } = true;
        public bool FootprintConfirmed { get; set; }
        public bool MarkerDrawn { get; set; }
        public decimal ArrowOffset { get; set; }
        public int RetryCount { get; set; }
        public DateTime LastRetryTime { get; set; }
        public string Reason { get; set; } = "";
    }

    private sealed class EquityPoint
    {
        public double Equity { get; set; }
        public int TradeNumber { get; set; }
    }

    /// <summary>
    /// Contains only the Adaptive member.
    /// </summary>
    public enum AiSearchOptimizerMode { Adaptive }

    public enum AiSearchCandidateMode { Percentile, Sigma }

    public enum AiSearchParameterSourceMode { AutoFromChart, ManualCartesian }

    private sealed class DomPriceLevel
    {
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        public int OrderCount { get; set; }
    }

    private sealed class DomStrengthPoint
    {
        public int BarIndex { get; set; }
        public decimal BidStrength { get; set; }
        public decimal AskStrength { get; set; }
        public decimal NetStrength { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>One row of the reconciliation bars CSV.</summary>
    private sealed class ReconciliationExportBarRow
    {
        public int BarIndex { get; set; }
        public DateTime DateTimeUtc { get; set; }
        public DateTime DateTimeGMT8 { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
        public decimal Delta { get; set; }
        public string OhlcSource { get; set; } = "";
        public int FootprintLevelCount { get; set; }
        /// <summary>
        /// Export and VWAP sessions each keep their own segment id and membership flag, so a bar
        /// can belong to one session without belonging to the other.
        /// </summary>
        public int ExportSessionSegmentId { get; set; }
        public int VwapSessionSegmentId { get; set; }
        public bool IsInExportSession { get; set; }
        public bool IsInVwapSession { get; set; }
        public decimal VWAP { get; set; }
        public decimal VWAP_SD { get; set; }
        public decimal VWAP_Z { get; set; }
        public string VWAP_Zone { get; set; } = "";
    }

    /// <summary>
    /// One order-book snapshot. IsValid requires at least one bid level and one ask level, so a
    /// one-sided or empty book counts as invalid. Both lists start empty.
    /// </summary>
    private sealed class DomSnapshot
    {
        public DateTime Timestamp { get; set; }
        public decimal MidPrice { get; set; }
        public List<DomPriceLevel> Bids { get; set; } = new();
        public List<DomPriceLevel> Asks { get; set; } = new();
        public bool IsValid => Bids.Count > 0 && Asks.Count > 0;
    }
}
