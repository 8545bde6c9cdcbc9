/*
 * Keeps part of an abstract ATAS indicator: hidden AI parameter-search settings (several clamped),
 * footprint helpers that test diagonal bid/ask imbalances over a five-bar window, and the fields
 * and constructor that set up plots and defaults. Each helper that measures imbalances reads
 * GetFootprintLevels for a bar, sorts it by ascending price and pairs every level with the one
 * above it, so the ratio, volume and stacking checks agree on which pairs count. The measuring
 * helpers return a ratio or a volume floor taken from the same pairs ProfileStackedImbalanceAtBar
 * tests. The constructor registers plots, sets floor defaults and applies a fresh
 * AiSearchSetupState. It then sets trading defaults, so those win over anything that setup state
 * sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using ATAS.Strategies;
using ATAS.DataFeedsCore;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        // ======================= AI ПАРАМЕТР-СЕРЧ (профиль AI SEARCH) ======================= 

        private bool _profileConfirmWorkloadAcknowledged;

        /// <summary>
        /// Field initializers like this one run before the constructor body, so the
        /// ApplyAiSearchSetupState call there may still replace this starting value.
        /// </summary>
        private AiSearchParameterSourceMode _aiSearchParameterSource = AiSearchParameterSourceMode.ManualCartesian;

        /// <summary>
        /// Hidden from the property grid and from code completion by Browsable(false) and
        /// EditorBrowsable(Never), yet still marked [Parameter]; this accessor stores any enum
        /// value unchecked, unlike the clamped properties below.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public AiSearchOptimizerMode AiSearchOptimizer
        {
            get => _aiSearchOptimizer;
            set => _aiSearchOptimizer = value;
        }

        private AiSearchOptimizerMode _aiSearchOptimizer = AiSearchOptimizerMode.Adaptive;
        /// <summary>
        /// Backing fields for the hidden AI search properties below; the clamps and null defaults
        /// live only in the property setters, so assigning one of these fields directly bypasses
        /// them.
        /// </summary>
        private AiSearchCandidateMode _aiSearchCandidateMode;
        private string _aiSearchSigmaSteps;
        private string _aiSearchPercentileSteps;
        private int _aiSearchTrimPercent;
        private string _aiSearchImbalanceRatioGrid;
        private int _aiSearchImbalanceVolumeAnchorRatio;
        private string _aiSearchCloseRejectFallbackGrid;
        private double _aiSearchExplorationRatio;

        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        [Parameter]
        public AiSearchParameterSourceMode AiSearchParameterSource
        {
            get => _aiSearchParameterSource;
            set => _aiSearchParameterSource = value;
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public AiSearchCandidateMode AiSearchCandidate
        {
            get => _aiSearchCandidateMode;
            set => _aiSearchCandidateMode = value;
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public int AiSearchTrimPercent
        {
            get => _aiSearchTrimPercent;
            // Out-of-range values are clamped to 0..40 rather than rejected: 55 is stored as 40
            // and -5 as 0.
            set => _aiSearchTrimPercent = Math.Max(0, Math.Min(40, value));
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchPercentileSteps
        {
            get => _aiSearchPercentileSteps;
            // Only null is replaced by the ten-step default list; an empty or malformed string is
            // stored exactly as given.
            set => _aiSearchPercentileSteps = value ?? "0,10,20,30,40,50,60,70,80,90";
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchSigmaSteps
        {
            get => _aiSearchSigmaSteps;
            // As with the percentile steps, only null falls back to the default list of seven
            // sigma steps.
            set => _aiSearchSigmaSteps = value ?? "0,0.5,1,1.5,2,2.5,3";
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchImbalanceRatioGrid
        {
            get => _aiSearchImbalanceRatioGrid;
            // Null becomes the default grid; text that parses to no numbers is stored as is, and
            // BuildImbalanceRatioGridCandidates falls back to the same five values when parsing
            // yields nothing.
            set => _aiSearchImbalanceRatioGrid = value ?? "100,200,300,400,500";
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public int AiSearchImbalanceVolumeAnchorRatio
        {
            get => _aiSearchImbalanceVolumeAnchorRatio;
            // Clamped to 100..500, the same span as the default ratio grid: 50 becomes 100 and 800
            // becomes 500.
            set => _aiSearchImbalanceVolumeAnchorRatio = Math.Max(100, Math.Min(500, value));
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchCloseRejectFallbackGrid
        {
            get => _aiSearchCloseRejectFallbackGrid;
            // Only null is replaced by the default list running from 0 to 100 in steps of 20.
            set => _aiSearchCloseRejectFallbackGrid = value ?? "0,20,40,60,80,100";
        }

        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public double AiSearchExplorationRatio
        {
            get => _aiSearchExplorationRatio;
            // Clamped to 0.1..0.5: 0 is stored as 0.1 and 0.75 as 0.5.
            set => _aiSearchExplorationRatio = Math.Max(0.1, Math.Min(0.5, value));
        }

        /// <summary>
        /// Scans c1Bar through c5Bar inclusive and stops at the first bar whose footprint has any
        /// level at all; if c1Bar is after c5Bar the loop never runs and the result is false.
        /// </summary>
        private bool PatternHasFootprintData(int c1Bar, int c5Bar)
        {
            for (int bar = c1Bar; bar <= c5Bar; bar++)
            {
                if (GetFootprintLevels(bar).Count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the smallest diagonal ratio in the bar, in percent: the buy side divides each
        /// level's ask by the bid one level below, the sell side divides that bid by the ask above.
        /// Pairs with a zero side are skipped. The result is the lowest ratio under 1000, raised to
        /// at least 100; fewer than two levels return 1000, and no usable ratio returns 100.
        /// </summary>
        private decimal ProfileMeasureMaxImbalanceRatioPct(int bar, bool buySide)
        {
            // Sorting by price makes index i the level directly below i+1, which every diagonal
            // pair in these helpers depends on.
            var levels = GetFootprintLevels(bar).OrderBy(x => x.Price).ToList();
            // A single level has no neighbour to compare with, so the starting sentinel of 1000 is
            // returned unchanged.
            if (levels.Count < 2)
                return 1000m;

            decimal best = 1000m;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                if (buySide)
                {
                    if (lower.Bid > 0m && upper.Ask > 0m)
                    {
                        // Example: a bid of 50 under an ask of 150 gives 300. Both sides must be
                        // non-zero, which also keeps the divisor from being zero.
                        decimal ratio = upper.Ask / lower.Bid * 100m;
                        if (ratio < best)
                            best = ratio;
                    }
                }
                else if (upper.Ask > 0m && lower.Bid > 0m)
                {
                    decimal ratio = lower.Bid / upper.Ask * 100m;
                    if (ratio < best)
                        best = ratio;
                }
            }

            // Example, buy side: pairs giving 300 and 150 leave best at 150, which is returned as
            // is; a pair giving 80 leaves best at 80, which is returned as 100. If nothing lowered
            // best below 1000, the result is 100, not 1000.
            return best < 1000m ? Math.Max(100m, best) : 100m;
        }

        /// <summary>
        /// Returns the smallest volume on the imbalance side of any pair, with no ratio test: for
        /// buyers the asks of every level but the lowest, for sellers the bids of every level but
        /// the highest. Zero volumes are ignored, and 0 is returned when there are fewer than two
        /// levels or no non-zero side.
        /// </summary>
        private decimal ProfileMeasureMinImbalanceVolume(int bar, bool buySide)
        {
            var levels = GetFootprintLevels(bar).OrderBy(x => x.Price).ToList();
            if (levels.Count < 2)
                return 0m;

            // decimal.MaxValue together with the found flag tells an empty search apart from a
            // real minimum.
            decimal minVolume = decimal.MaxValue;
            bool found = false;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                if (buySide)
                {
                    // Example, buy side with asks 5, 12 and 8 from low to high: only 12 and 8 are
                    // upper asks, so the result is 8 and the lowest level's 5 is never considered.
                    if (upper.Ask > 0m)
                    {
                        minVolume = Math.Min(minVolume, upper.Ask);
                        found = true;
                    }
                }
                else if (lower.Bid > 0m)
                {
                    minVolume = Math.Min(minVolume, lower.Bid);
                    found = true;
                }
            }

            return found ? minVolume : 0m;
        }

        /// <summary>
        /// Walks the adjacent price pairs from low to high and counts how many imbalanced pairs
        /// occur in a row; a failing pair resets the run. maxStack reports the longest run (0 when
        /// the bar has fewer than two levels), and the method passes when that run reaches
        /// stackedLevels.
        /// </summary>
        private bool ProfileStackedImbalanceAtBar(int bar, bool buySide, decimal ratioPct, decimal minImbalanceVol, int stackedLevels, out int maxStack)
        {
            maxStack = 0;
            var levels = GetFootprintLevels(bar).OrderBy(x => x.Price).ToList();
            if (levels.Count < 2)
                return false;

            // ratioPct is a percentage, so 300 becomes a multiplier of 3.
            decimal ratio = ratioPct / 100m;
            int run = 0;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                // A buy imbalance needs the upper ask to be at least minImbalanceVol and strictly
                // above the lower bid times the ratio; the sell test mirrors this with the lower
                // bid. Example with ratio 3 and a floor of 20: a bid of 10 under an ask of 35
                // passes (35 > 30), an ask of 30 fails, and an ask of 15 fails the floor.
                bool imbalance = buySide
                    ? upper.Ask >= minImbalanceVol && lower.Bid > 0m && upper.Ask > lower.Bid * ratio
                    : lower.Bid >= minImbalanceVol && upper.Ask > 0m && lower.Bid > upper.Ask * ratio;
                if (imbalance)
                {
                    run++;
                    maxStack = Math.Max(maxStack, run);
                }
                else
                {
                    run = 0;
                }
            }

            // A stackedLevels of zero or less passes any bar that has at least two levels, because
            // maxStack never drops below 0.
            return maxStack >= stackedLevels;
        }

        /// <summary>
        /// Treats c5Bar as the last of five bars and passes if any single bar from c5Bar-4 to c5Bar
        /// holds a long enough stack on its own; runs do not join across bars. Both window ends
        /// must be valid indexes, otherwise the result is false. The default floor of 0 lets any
        /// non-negative volume through the volume test.
        /// </summary>
        private bool ProfilePatternPassesImbalanceRatio(int c5Bar, bool buySide, decimal ratioPct, int stackedLevels, decimal minImbalanceVol = 0m)
        {
            // Example: c5Bar 10 gives a window covering bars 6 to 10.
            int c1Bar = c5Bar - 4;
            if (!IsValidBarIndex(c1Bar) || !IsValidBarIndex(c5Bar))
                return false;

            for (int bar = c1Bar; bar <= c5Bar; bar++)
            {
                // The run length is discarded; only each bar's pass or fail matters, and the loop
                // stops at the first bar that passes.
                if (ProfileStackedImbalanceAtBar(bar, buySide, ratioPct, minImbalanceVol, stackedLevels, out _))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Among the pairs that beat the ratio (the same strict test as
        /// ProfileStackedImbalanceAtBar, minus the volume floor), returns the smallest
        /// imbalance-side volume, or 0 when no pair qualifies.
        /// </summary>
        private decimal ProfileMinVolumeAtRatioBar(int bar, bool buySide, decimal ratioPct)
        {
            decimal ratio = ratioPct / 100m;
            var levels = GetFootprintLevels(bar).OrderBy(x => x.Price).ToList();
            if (levels.Count < 2)
                return 0m;

            decimal minVolume = decimal.MaxValue;
            for (int i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];
                if (buySide)
                {
                    if (lower.Bid > 0m && upper.Ask > 0m && upper.Ask > lower.Bid * ratio)
                        minVolume = Math.Min(minVolume, upper.Ask);
                }
                else if (upper.Ask > 0m && lower.Bid > 0m && lower.Bid > upper.Ask * ratio)
                {
                    minVolume = Math.Min(minVolume, lower.Bid);
                }
            }

            // If decimal.MaxValue is still in place, no pair qualified.
            return minVolume != decimal.MaxValue ? minVolume : 0m;
        }

        /// <summary>
        /// Combines the per-bar minimums over the five-bar window and skips bars that return 0,
        /// giving the smallest qualifying volume in the window, or 0 if there is none. Example:
        /// bars giving 0, 40, 25, 0 and 60 yield 25. For a ratioPct of zero or more, every pair
        /// that qualifies in the window has at least this volume, so passing it as minImbalanceVol
        /// to ProfilePatternPassesImbalanceRatio with the same ratio changes no pair's result.
        /// </summary>
        private decimal ProfilePatternMinVolumeAtRatio(int c5Bar, bool buySide, decimal ratioPct)
        {
            int c1Bar = c5Bar - 4;
            if (!IsValidBarIndex(c1Bar))
                return 0m;

            decimal result = 0m;
            for (int bar = c1Bar; bar <= c5Bar; bar++)
            {
                decimal volume = ProfileMinVolumeAtRatioBar(bar, buySide, ratioPct);
                // The first positive value seeds result; later values can only lower it.
                if (volume > 0m)
                    result = result <= 0m ? volume : Math.Min(result, volume);
            }
            return result;
        }

        /// <summary>
        /// Parses the grid text and falls back to 100 through 500 in steps of 100 when nothing
        /// parses. It then drops duplicates and sorts ascending, so text that ParseDecimalList
        /// reads as 300, 100, 300 gives [100, 300].
        /// </summary>
        private static List<decimal> BuildImbalanceRatioGridCandidates(string gridText)
        {
            var values = ParseDecimalList(gridText);
            if (values.Count == 0)
                values = new List<decimal> { 100m, 200m, 300m, 400m, 500m };
            return values.Distinct().OrderBy(x => x).ToList();
        }

        private ChartProfileResult _lastChartProfile;
        private ParamSearchDimensions _confirmedDimensions;
        private ScoreWeights _confirmedScoreWeights;
        private int _confirmedAtBar;
        private string _paramSearchPhaseTitle;
        private int _suppressRecalculateDepth;
        private bool _deferredFootprintVisualReset;

        private bool _paramSearchActive;
        private bool _silentBacktestMode;
        private bool _silentBacktestBarLoopActive;
        private int _paramSearchTrialDepth;
        private ParamSearchTrialConfig _pendingBestFunnelConfig;
        /// <summary>
        /// Readonly: the list object is created once in the constructor and can be cleared or
        /// refilled but never replaced.
        /// </summary>
        private readonly List<SilentTrialTrade> _silentTrialTrades;

        /// <summary>
        /// Volatile, so every read fetches the current value rather than a cached one, and a cancel
        /// set on one thread becomes visible to a loop polling it on another.
        /// </summary>
        private volatile bool _paramSearchCancelRequested;

        private ParamSearchFloatWindow _paramSearchWindow;
        private DateTime _paramSearchStartUtc;
        private int _paramSearchGlobalTotal;

        /// <summary>
        /// Initialized here, so the counters object exists from construction on, unlike most
        /// reference fields in this block, which start as null.
        /// </summary>
        private SignalFunnelCounters _funnelCounters = new();
        private FunnelStageLevel _funnelStageCap = FunnelStageLevel.Trades;
        private ParamSearchTrialResult _lastBestTrialResult;
        private ParamSearchResultBundle _lastParamSearchResultBundle;
        private List<DiverseAlternativePick> _lastReportAlternatives;
        private StagedFunnelResult _lastStagedFunnel;
        private string _aiParamSearchLastResult;
        private bool _startAiParamSearchNow;
        private int _aiSearchMaxTrials;
        private int _pumpUiCounter;
        private long _lastSilentTrialMs;
        private long _paramSearchTotalMs;

        /// <summary>
        /// A const, so every instance shares the same fixed ceiling of 20000.
        /// </summary>
        private const int MaxAiSearchMinTotalTrades = 20000;

        private int _aiSearchMaxBars;
        private int _aiSearchMinTotalTrades;
        private string _aiSearchRrList;
        private string _aiSearchLookaheadList;
        private string _aiSearchSideModes;
        private string _aiSearchVwapModes;
        private string _aiSearchFpModes;
        private string _aiSearchImbalanceRatioList;
        private string _aiSearchMinImbalanceVolumeList;
        private string _aiSearchStackedLevelsList;
        private string _aiSearchAbsorptionEdgePctList;
        private string _aiSearchMinAbsorptionVolumeList;
        private string _aiSearchAbsorptionCloseRejectPctList;
        private string _aiSearchUseDeltaConfirmList;
        private string _aiSearchMinVolumeList;
        private string _aiSearchDeltaLongList;
        private string _aiSearchDeltaShortList;
        private string _aiSearchScoreWeightsJson;
        private bool _aiParamSearchExportTopCsv;
        private bool _enableVolumeFilterForSearch;
        private bool _enableDeltaLongFilterForSearch;
        private bool _enableDeltaShortFilterForSearch;
        private decimal _aiSearchInitialCapital;
        /// <summary>
        /// Static, so this counter and the hook flag below are shared by every instance of every
        /// bot derived from this base, and are not reset for each chart.
        /// </summary>
        private static int _agentDebugSearchSeq;
        private static bool _dispatcherExceptionHookRegistered;

        private LicenseResult _license;
        private bool _enableLong;
        private bool _enableShort;
        private decimal _riskRewardRatio;
        private int _maxLookaheadBars;
        private int _minStopTicks;
        private int _maxStopTicks;
        private StrategyRunMode _strategyRunMode;
        private BacktestExecutionModel _backtestExecutionModel;
        private bool _usePredictiveRangeEntry;
        private int _trendCandleTicks;
        private int _reversalCandleTicks;
        private int _predictiveEntryOffsetTicks;
        private int _predictiveOrderExpiryBars;
        private bool _cancelPredictiveOnOppositeBreak;
        private bool _cancelPredictiveOnSessionEnd;
        private bool _cancelPredictiveOnFilterInvalid;
        private int _maxPredictiveEntrySlippageTicks;
        private PredictiveEntryOrderType _predictiveEntryOrderType;
        private int _predictiveStopLimitOffsetTicks;
        private PredictiveVolumeDeltaScope _predictiveVolumeDeltaScope;
        private int _oppositeBreakBufferTicks;
        private bool _postFillValidationExit;
        private PredictiveFootprintMode _predictiveFootprintMode;
        private bool _showPredictivePendingCards;
        private bool _showCancelledPredictiveCards;
        private PendingPredictiveEntry _pendingPredictiveEntry;
        private int _lastActualFillBar;
        private bool _runModeLogged;
        private ExitMode _exitMode;
        private int _reversalCandlesRequired;
        private int _trailingStopTicks;
        private int _entryBarBuffer;
        private int _lotSize;
        private int _maxPositionLots;
        private int _breakEvenTicks;
        private int _breakEvenTicksAddition;
        private int _breakEvenMinStopDistanceTicks;
        private decimal _pricePerTick;
        private bool _autoDetectTickValue;
        private bool _tickValueAutoApplied;
        private ProtectiveStopOrderType _slOrderType;
        private ProtectiveTargetOrderType _tpOrderType;
        private int _minBarsBetweenEntries;
        private bool _liveStatsUseBrokerFillsOnly;
        private SameBarFillPolicy _sameBarFillPolicy;
        private OcoMode _ocoMode;
        private bool _enableHealthCheck;
        private int _healthCheckIntervalSeconds;
        private int _waitingFlatTimeoutSeconds;
        private int _exitSubmittedTimeoutSeconds;
        private int _maxFlattenRetries;
        private bool _flattenUnknownPositionOnStartup;
        private decimal _dailyMaxLoss;
        private decimal _initialCapital;
        private decimal _marginPerContract;
        private SessionUtcOffsetHours _sessionWallUtcOffset;
        private TimeZoneInfo _sessionDisplayTz;
        private bool _esSessionsPresetsApplied;
        private bool _session1Enabled;
        private string _session1Start;
        private string _session1End;
        private bool _session2Enabled;
        private string _session2Start;
        private string _session2End;
        private bool _session3Enabled;
        private string _session3Start;
        private string _session3End;
        /// <summary>
        /// Readonly and created in the constructor, separate from the session1..3 start and end
        /// strings above, which the constructor fills with defaults.
        /// </summary>
        private readonly List<TradingSession> _sessions;
        private SizingMode _sizingMode;
        private int _kellyLookback;
        private decimal _kellyMaxRiskPct;
        private int _maxMartingaleLots;
        private decimal _maxMartingaleDebtUsd;
        private bool _kellyCanSkipTrade;
        private string _lastSizingSkipReason;
        private FootprintFilterMode _footprintFilterMode;
        private decimal _imbalanceRatioPct;
        private decimal _minImbalanceVolume;
        private int _stackedImbalanceLevels;
        private int _imbalanceLookbackBars;
        private int _absorptionLookbackBars;
        private decimal _absorptionEdgePct;
        private decimal _minAbsorptionVolume;
        private decimal _absorptionCloseRejectPct;
        private bool _useDeltaConfirmForAbsorption;
        private bool _showFootprintMarkers;
        private bool _footprintFailOpen;
        private int _footprintMarkerLookbackBars;
        private bool _footprintDataAvailable;
        private int _footprintReadErrors;
        private int _footprintLastOkBar;
        private int _footprintLastErrorBar;
        private string _lastFootprintStatus;
        private readonly Dictionary<int, List<FootprintLevel>> _footprintLevelsCache;
        private readonly List<FootprintMarker> _footprintMarkers;
        private bool _enableFastFootprintRetry;
        private int _footprintRetryIntervalMs;
        private int _maxFootprintRetryCount;
        private int _maxDelayedEntryBars;
        private int _footprintRetryRecentBars;
        private bool _treatEmptyClusterAsDataNotReady;
        private bool _drawDelayedFootprintMarkers;
        private bool _allowDelayedFootprintEntry;
        private int _maxDelayedEntryDeviationTicks;
        private readonly List<PendingFootprintSignal> _pendingFootprintSignals;
        /// <summary>
        /// For these string id sets, adding an id already present leaves the set unchanged and Add
        /// returns false, so a duplicate can be detected in the same call that records it.
        /// </summary>
        private readonly HashSet<string> _processedSignalIds;
        private readonly HashSet<string> _drawnFootprintMarkerIds;
        private int _lastFootprintLiveBar;
        /// <summary>
        /// Not readonly, unlike the level cache above, so this snapshot dictionary can be replaced
        /// as a whole or left null.
        /// </summary>
        private Dictionary<int, List<FootprintLevel>> _footprintSessionSnapshot;
        private int _footprintSessionSnapshotEndBar;
        private bool _enableVwapFilter;
        private bool _showVwap;
        private string _vwapSessionStart;
        private string _vwapSessionEnd;
        private decimal _vwapStd1;
        private decimal _vwapStd2;
        private decimal _vwapStd3;
        private decimal _vwapZoneTolerance;
        private bool _vwapPlusInnerLong;
        private bool _vwapPlusInnerShort;
        private bool _vwapMinusInnerLong;
        private bool _vwapMinusInnerShort;
        private bool _vwapPlus12Long;
        private bool _vwapPlus12Short;
        private bool _vwapMinus12Long;
        private bool _vwapMinus12Short;
        private bool _vwapPlus23Long;
        private bool _vwapPlus23Short;
        private bool _vwapMinus23Long;
        private bool _vwapMinus23Short;
        private bool _vwapPlusBeyondLong;
        private bool _vwapPlusBeyondShort;
        private bool _vwapMinusBeyondLong;
        private bool _vwapMinusBeyondShort;
        private bool _enableVolumeFilter;
        private decimal _minTotalVolume;
        private bool _enableDeltaLongFilter;
        private decimal _deltaLongMinThreshold;
        private bool _enableDeltaShortFilter;
        private decimal _deltaShortMaxThreshold;
        private StatsDisplayMode _statsDisplayMode;
        private StatsWindowMode _statsWindowMode;
        private EquityCurveDisplayMode _equityCurveDisplay;
        private int _lineLength;
        private int _tradeLineWidth;
        private bool _showTradeLines;
        private bool _showTradeLabels;
        private bool _showHistoricalTradeCards;
        private bool _showLiveTradeCards;
        private bool _showOpenTradeCards;
        private bool _showClosedTradeCards;
        private int _maxVisibleTradeCards;
        private AnnotationDetailMode _tradeCardDetail;
        private bool _showModelVsFillOnCards;
        private bool _showAmbiguousMarker;
        private bool _autoCompactWhenCrowded;
        private int _autoCompactThreshold;
        private decimal _commissionPerContractPerSideUsd;
        private decimal _exchangeFeesPerContractPerSideUsd;
        private bool _exportCompareTradesCsv;
        private bool _exportReconciliationDataBundle;
        private string _compareTradesExportFolder;
        private string _reconciliationBatchId;
        private string _reconciliationSymbol;
        private string _reconciliationChartType;
        private int _reconciliationPeriodDays;
        private bool _reconciliationExportDone;
        private bool _exportReconciliationNow;
        private string _reconciliationExportLastResult;
        private string _parameterDocumentCsvPath;
        private bool _applyParameterDocumentCsvNow;
        private string _parameterDocumentCsvLastResult;
        private string _paramVaultFolder;
        private bool _openParamVaultNow;
        private bool _openParamVaultFolder;
        private string _paramVaultLastResult;
        private string _backtestReportExportFolder;
        private string _backtestReportLastExport;
        private LiveTrade _liveTrade;
        private Order _activeSlOrder;
        private Order _activeTpOrder;
        private bool _liveOrderPending;
        private int _lastEntryBar;
        private readonly TradeStateMachine _tradeState;
        private string _currentTradeId;
        private DateTime _entryLockUntilUtc;
        private DateTime _lastHealthCheckUtc;
        private string _healthStatus;
        private string _healthAction;
        private string _licenseKey;
        private bool _legacyProtectionCleanupDone;
        private bool _ignoreStartupPositionUntilFlat;
        private int _flattenRetryCount;
        private string _currentOcoGroupId;
        private DateTime _protectionSubmittedUtc;
        /// <summary>
        /// A const of 15 seconds shared by all instances; it cannot be changed at run time.
        /// </summary>
        private const int ProtectionAckGraceSeconds = 15;
        private int _lastSubmittedEntryBar;
        /// <summary>
        /// Created together in the constructor: the HashSet answers membership in constant time,
        /// while the Queue keeps the bars in first-in order.
        /// </summary>
        private readonly HashSet<int> _submittedEntryBars;
        private readonly Queue<int> _submittedEntryBarQueue;
        private bool _isRangeChart;
        private int _rangeSize;
        private bool _chartTypeDetected;
        private int _totalTrades;
        private int _wins;
        private int _losses;
        private int _breakEvens;
        private int _timeouts;
        private int _sessionEndExits;
        private long _netTicks;
        private long _sumWinTicks;
        private long _sumLossTicks;
        private decimal _netDollarPnL;
        private decimal _fillDollarPnL;
        private decimal _slippageDollarPnL;
        private decimal _commissionDollarPnL;
        private long _allModelTicks;
        private int _allModelTrades;
        private decimal _fillEvDollarSum;
        private int _fillEvTrades;
        private long _exAmbiguousTicks;
        private int _exAmbiguousTrades;
        private long _ambiguousOnlyTicks;
        private int _ambiguousOnlyTrades;
        private long _sumMfeTicks;
        private long _sumMaeTicks;
        private long _sumGivebackTicks;
        private int _mfeMaeTrades;
        private int _maxConsecWins;
        private int _maxConsecLosses;
        private int _curConsecWins;
        private int _curConsecLosses;
        private long _totalLotsTraded;
        private int _peakLotsUsed;
        private int _sizingMarginBlockedEntries;
        private bool _marginRequiredAlertShown;
        private int _ambiguousFillCount;
        private decimal _martingaleDebtUsd;
        private decimal _maxLossStreakDrawdownPct;
        private decimal _curLossStreakStartEquity;
        private decimal _curLossStreakLossUsd;
        private int _lastClosedLossStreakLength;
        private readonly Dictionary<int, int> _lossStreakLenCounts;
        private int _totalLossStreaks;
        private int _doublingCount;
        private readonly List<DateTime> _doublingDates;
        private readonly List<int> _doublingBars;
        private int _longWins;
        private int _longLosses;
        private int _shortWins;
        private int _shortLosses;
        private long _longSumWinTicks;
        private long _longSumLossTicks;
        private long _shortSumWinTicks;
        private long _shortSumLossTicks;
        private readonly Queue<bool> _kellyWindow;
        private int _kellyWindowWins;
        private decimal _kellyFractionForNextTrade;
        private int _lastKellyLots;
        private int _dailyLossResetBar;
        private decimal _dailyLossAccum;
        private bool _dailyLimitHit;
        private bool _dailyFlattenSubmitted;
        private readonly Dictionary<int, VwapBarData> _vwapBarsByIndex;
        private readonly VwapAccumulator _vwapAccumulator;
        private int _vwapCustomSegId;
        private bool _vwapWarmedFromHistory;
        private bool _startupStateSynced;
        private readonly List<SignalAnnotation> _historicalAnnotations;
        private readonly List<SignalAnnotation> _liveAnnotations;
        private StatsFloatWindow _floatWindow;
        private DateTime _lastFloatPushUtc;
        private int _nextTradeNo;
        /// <summary>
        /// Each plot is readonly and assigned once in the constructor through AddSeries, so the
        /// field always refers to the same object the host holds in DataSeries.
        /// </summary>
        private readonly ValueDataSeries _vwapPlot;
        private readonly ValueDataSeries _vwapUpper1;
        private readonly ValueDataSeries _vwapUpper2;
        private readonly ValueDataSeries _vwapUpper3;
        private readonly ValueDataSeries _vwapLower1;
        private readonly ValueDataSeries _vwapLower2;
        private readonly ValueDataSeries _vwapLower3;
        private readonly ValueDataSeries _vwapSdPlot;
        private readonly ValueDataSeries _equityPlot;
        private readonly ValueDataSeries _arrowsUp;
        private readonly ValueDataSeries _arrowsDown;
        private readonly ValueDataSeries _longEntry;
        private readonly ValueDataSeries _shortEntry;
        private readonly ValueDataSeries _slLong;
        private readonly ValueDataSeries _tpLong;
        private readonly ValueDataSeries _slShort;
        private readonly ValueDataSeries _tpShort;
        private readonly ValueDataSeries _actTpLong;
        private readonly ValueDataSeries _actTpShort;

        /// <summary>
        /// Protected, so only derived bots can construct this base. Readonly fields can be assigned
        /// only here or in their initializers, which is why every collection is created at the
        /// start of the body.
        /// </summary>
        protected SollarexBotBase()
        {
            _silentTrialTrades = new List<SilentTrialTrade>();
            _sessions = new List<TradingSession>();
            _footprintLevelsCache = new Dictionary<int, List<FootprintLevel>>();
            _footprintMarkers = new List<FootprintMarker>();
            _pendingFootprintSignals = new List<PendingFootprintSignal>();
            _processedSignalIds = new HashSet<string>();
            _drawnFootprintMarkerIds = new HashSet<string>();
            _tradeState = new TradeStateMachine();
            _submittedEntryBars = new HashSet<int>();
            _submittedEntryBarQueue = new Queue<int>();
            _lossStreakLenCounts = new Dictionary<int, int>();
            _doublingDates = new List<DateTime>();
            _doublingBars = new List<int>();
            _kellyWindow = new Queue<bool>();
            _vwapBarsByIndex = new Dictionary<int, VwapBarData>();
            _vwapAccumulator = new VwapAccumulator();
            _historicalAnnotations = new List<SignalAnnotation>();
            _liveAnnotations = new List<SignalAnnotation>();
            // _domStrengthHistory is declared further down in the class, but since it is readonly
            // it must also be created here.
            _domStrengthHistory = new Queue<DomStrengthPoint>();

            // Every plot is handed to the host, which draws the indicator's DataSeries.
            _vwapPlot = AddSeries("VWAP");
            // Each AddSeries call appends, so the plots take their places in DataSeries in exactly
            // this order, after any series already there.
            _vwapUpper1 = AddSeries("VWAP +1σ");
            _vwapUpper2 = AddSeries("VWAP +2σ");
            _vwapUpper3 = AddSeries("VWAP +3σ");
            _vwapLower1 = AddSeries("VWAP -1σ");
            _vwapLower2 = AddSeries("VWAP -2σ");
            _vwapLower3 = AddSeries("VWAP -3σ");
            _vwapSdPlot = AddSeries("VWAP σ");
            _equityPlot = AddSeries("Equity");
            _arrowsUp = AddSeries("Long signal");
            _arrowsDown = AddSeries("Short signal");
            _longEntry = AddSeries("Long entry");
            _shortEntry = AddSeries("Short entry");
            _slLong = AddSeries("Long SL");
            _tpLong = AddSeries("Long TP");
            _slShort = AddSeries("Short SL");
            _tpShort = AddSeries("Short TP");
            _actTpLong = AddSeries("Long actual TP");
            _actTpShort = AddSeries("Short actual TP");

            // Defaults the setters name for a null or out-of-range value.
            _session1Start = "21:30";
            // Both the 21:30 to 04:00 session and the 06:00 to 05:00 VWAP window below span
            // midnight as written.
            _session1End = "04:00";
            _session2Start = "09:30";
            _session2End = "16:00";
            _session3Start = "00:00";
            _session3End = "08:00";
            _vwapSessionStart = "06:00";
            _vwapSessionEnd = "05:00";
            _absorptionEdgePct = 25m;
            // The lowest values the setters accept, so settings the host never sets stay valid.
            _trendCandleTicks = 1;
            _reversalCandleTicks = 1;
            _predictiveOrderExpiryBars = 1;
            _reversalCandlesRequired = 1;
            _trailingStopTicks = 1;
            _lotSize = 1;
            _pricePerTick = 0.01m;
            _healthCheckIntervalSeconds = 1;
            _waitingFlatTimeoutSeconds = 1;
            _exitSubmittedTimeoutSeconds = 1;
            _kellyLookback = 2;
            _kellyMaxRiskPct = 0.1m;
            _maxMartingaleLots = 1;
            _imbalanceLookbackBars = 1;
            _absorptionLookbackBars = 1;
            _footprintRetryIntervalMs = 50;
            _maxFootprintRetryCount = 1;
            _footprintRetryRecentBars = 1;
            // The DOM settings declared after the constructor get their starting values in this
            // same block; declaration order does not matter for assignment.
            _domDepthLevels = 3;
            _domLargeOrderThreshold = 50m;
            _domImbalanceRatio = 2.0m;
            _tradeLineWidth = 1;
            _lineLength = 1;
            _autoCompactThreshold = 1;
            _sessionWallUtcOffset = BotLocale.DefaultSessionUtcOffset;
            // A fresh AiSearchSetupState is applied after the floor defaults and before the
            // trading defaults below, so for any field set in both places the later assignment is
            // the one that stays.
            ApplyAiSearchSetupState(new AiSearchSetupState());

            // A new chart trades and draws at once: the AI search setup's defaults (both sides of
            // SideModes "LongShort", the first Lookahead/RR/imbalance/stacked values), the bands
            // ±1σ/2σ/3σ their names give, tick-value detection, closed historical trades shown,
            // and a readable label in visible colours.
            _enableLong = _enableShort = true;
            _maxLookaheadBars = 20;
            _riskRewardRatio = 1.0m;
            _imbalanceRatioPct = 200m;
            _stackedImbalanceLevels = 2;
            (_vwapStd1, _vwapStd2, _vwapStd3) = (1m, 2m, 3m);
            _autoDetectTickValue = true;
            _showHistoricalTradeCards = _showClosedTradeCards = true;
            // LabelSize and the colour properties are assigned through their setters, not through
            // backing fields, so any logic in those setters already runs during construction.
            LabelSize = 10;
            LabelColor = Color.White;
            (VwapLineColor, VwapBandColor) = (Color.Orange, Color.Gray);
            (LongArrowColor, ShortArrowColor) = (Color.LimeGreen, Color.Red);
            (EntryLineColor, SlLineColor, TpLineColor) = (Color.DodgerBlue, Color.Red, Color.LimeGreen);
        }

        /// <summary>
        /// Creates a named series, appends it to the indicator's DataSeries and returns that same
        /// object, so values written through the returned field change the plotted series itself.
        /// </summary>
        private ValueDataSeries AddSeries(string name)
        {
            var series = new ValueDataSeries(name);
            DataSeries.Add(series);
            return series;
        }
        /// <summary>
        /// DOM filter state; the depth, threshold and ratio fields here get their starting values
        /// in the constructor above.
        /// </summary>
        private DomFilterMode _domFilterMode;
        private int _domDepthLevels;
        private decimal _domLargeOrderThreshold;
        private decimal _domImbalanceRatio;
        private DomSnapshot _lastDomSnapshot;
        private bool _domDataAvailable;
        private int _domBonusScore;
        private bool _showDomFloatWindow;
        private readonly Queue<DomStrengthPoint> _domStrengthHistory;
        /// <summary>
        /// Named maximums kept as consts shared by all instances: 500 DOM history points here and
        /// 500 stage-2 trials below.
        /// </summary>
        private const int MaxDomHistoryPoints = 500;
        private DomStrengthFloatWindow _domFloatWindow;
        private DateTime _lastDomWindowUpdate;
        private ParamVaultFloatWindow _paramVaultWindow;
        private int _sessionFlattenBar;
        private const int MaxStage2Trials = 500;
        /// <summary>
        /// Volatile like _paramSearchCancelRequested, which gives the separate stage-2 cancel flag
        /// the same visibility across threads.
        /// </summary>
        private volatile bool _stage2CancelRequested;
    }
}
