using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;
using ATAS.Indicators;
using ATAS.Indicators.Filters;
using ATAS.Indicators.Technical;
using OFT.Rendering.Settings;
using ATAS.Strategies.Chart;
using ATAS.Strategies.Trading;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using ATAS.DataFeedsCore;
using Iterator = ATAS.Indicators.Iterator;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Returns the expected ticks per closed trade: the win share times the average win plus
        /// the loss share times the average loss. Loss ticks are added, not subtracted, so the loss
        /// sum is expected to be held as a negative number. Example: 3 wins, 2 losses, sumWin 30
        /// and sumLoss -20 give an average win of 10, an average loss of -10 and p = 0.6, so 0.6*10
        /// + 0.4*(-10) = 2 ticks, the same as the net of 10 over 5 trades.
        /// </summary>
        private static decimal CalcEv(int wins, int losses, long sumWinTicks, long sumLossTicks)
        {
            int total = wins + losses;
            // With no closed trades the result is 0, which also keeps the divisions below from
            // dividing by zero.
            if (total <= 0)
                return 0m;
            // Each average is guarded on its own, so all wins or all losses still give a finite
            // result where the empty side counts as 0.
            decimal avgWin = wins > 0 ? (decimal)sumWinTicks / wins : 0m;
            decimal avgLoss = losses > 0 ? (decimal)sumLossTicks / losses : 0m;
            decimal p = (decimal)wins / total;
            return p * avgWin + (1m - p) * avgLoss;
        }

        /// <summary>
        /// Records the trial config together with the trade counters, dollar P&amp;L, drawing flags
        /// and sizing settings that a silent trial overwrites. RestoreRuntimeSnapshot puts back
        /// exactly this set of fields.
        /// </summary>
        private ParamSearchRuntimeSnapshot CaptureRuntimeSnapshot()
        {
            return new ParamSearchRuntimeSnapshot
            {
                Config = CaptureCurrentTrialConfig(),
                TotalTrades = _totalTrades,
                Wins = _wins,
                Losses = _losses,
                NetUsd = _netDollarPnL,
                ShowTradeLabels = _showTradeLabels,
                ShowFootprintMarkers = _showFootprintMarkers,
                InitialCapital = _initialCapital,
                SizingMode = _sizingMode,
                MaxMartingaleLots = _maxMartingaleLots,
                MaxMartingaleDebtUsd = _maxMartingaleDebtUsd,
                KellyMaxRiskPct = _kellyMaxRiskPct,
                KellyLookbackTrades = _kellyLookback,
                KellyCanSkipTrade = _kellyCanSkipTrade
            };
        }

        /// <summary>
        /// Reads the chart's live filter and exit fields into a config object, so that applying it
        /// later reproduces the current setup.
        /// </summary>
        private ParamSearchTrialConfig CaptureCurrentTrialConfig()
        {
            // SideMode is LongShort when both sides are on and LongOnly when only long is on.
            // Every other case gives ShortOnly, including the case where both sides are off.
            return new ParamSearchTrialConfig
            {
                RiskRewardRatio = _riskRewardRatio,
                MaxLookaheadBars = _maxLookaheadBars,
                SideMode = _enableLong && _enableShort ? "LongShort" : (_enableLong ? "LongOnly" : "ShortOnly"),
                VwapMode = GetCurrentVwapModeName(),
                FootprintFilterMode = _footprintFilterMode,
                ImbalanceRatioPct = _imbalanceRatioPct,
                MinImbalanceVolume = _minImbalanceVolume,
                StackedImbalanceLevels = _stackedImbalanceLevels,
                AbsorptionEdgePct = _absorptionEdgePct,
                MinAbsorptionVolume = _minAbsorptionVolume,
                AbsorptionCloseRejectPct = _absorptionCloseRejectPct,
                UseDeltaConfirmForAbsorption = _useDeltaConfirmForAbsorption,
                EnableVolumeFilter = _enableVolumeFilter,
                MinTotalVolume = _minTotalVolume,
                EnableDeltaLongFilter = _enableDeltaLongFilter,
                DeltaLongMinThreshold = _deltaLongMinThreshold,
                EnableDeltaShortFilter = _enableDeltaShortFilter,
                DeltaShortMaxThreshold = _deltaShortMaxThreshold,
                MinStopTicks = _minStopTicks,
                MaxStopTicks = _maxStopTicks
            };
        }

        /// <summary>
        /// Applies the saved config first and then assigns the counters and settings directly.
        /// Because the direct assignments come last, they win over anything the config step sets on
        /// the same fields.
        /// </summary>
        private void RestoreRuntimeSnapshot(ParamSearchRuntimeSnapshot snap)
        {
            ApplyTrialConfigSilent(snap.Config);
            _totalTrades = snap.TotalTrades;
            _wins = snap.Wins;
            _losses = snap.Losses;
            _netDollarPnL = snap.NetUsd;
            _showTradeLabels = snap.ShowTradeLabels;
            _showFootprintMarkers = snap.ShowFootprintMarkers;
            _initialCapital = snap.InitialCapital;
            _sizingMode = snap.SizingMode;
            _maxMartingaleLots = snap.MaxMartingaleLots;
            _maxMartingaleDebtUsd = snap.MaxMartingaleDebtUsd;
            _kellyMaxRiskPct = snap.KellyMaxRiskPct;
            _kellyLookback = snap.KellyLookbackTrades;
            _kellyCanSkipTrade = snap.KellyCanSkipTrade;
        }

        /// <summary>
        /// Works by comparing enum values, so it depends on FunnelStageLevel being declared in
        /// funnel order. With the cap at AfterDelta, this is true for Raw, AfterVolume and
        /// AfterDelta and false for the later stages.
        /// </summary>
        private bool FunnelStageAtLeast(FunnelStageLevel stage) => _funnelStageCap >= stage;

        /// <summary>
        /// Picks the counter that matches the stage. Any stage not listed, including the final one,
        /// reports TradesTaken.
        /// </summary>
        private static int FunnelSignalCountForStage(SignalFunnelCounters f, FunnelStageLevel stage)
        {
            return stage switch
            {
                FunnelStageLevel.Raw => f.TotalRawSignals,
                FunnelStageLevel.AfterVolume => f.AfterVolume,
                FunnelStageLevel.AfterDelta => f.AfterDelta,
                FunnelStageLevel.AfterVwap => f.AfterVwap,
                FunnelStageLevel.AfterFootprint => f.AfterFootprint,
                FunnelStageLevel.AfterStop => f.AfterStop,
                _ => f.TradesTaken,
            };
        }

        /// <summary>
        /// Builds one row of a staged funnel: a short stage label, the signal count that reached
        /// that stage, and the trial's overall trade results run with that stage as the cap.
        /// </summary>
        private static FunnelStageMetrics BuildStageMetrics(FunnelStageLevel stage, ParamSearchTrialResult trial)
        {
            return new FunnelStageMetrics
            {
                Stage = stage,
                StageName = stage switch
                {
                    FunnelStageLevel.Raw => "Raw",
                    FunnelStageLevel.AfterVolume => "Volume",
                    FunnelStageLevel.AfterDelta => "Delta",
                    FunnelStageLevel.AfterVwap => "VWAP",
                    FunnelStageLevel.AfterFootprint => "Footprint",
                    FunnelStageLevel.AfterStop => "Stop",
                    _ => "Trades",
                },
                SignalCount = FunnelSignalCountForStage(trial.Funnel, stage),
                Trades = trial.TotalTrades,
                Wins = trial.Wins,
                Losses = trial.Losses,
                WinRatePct = trial.WinRatePct,
                EvAllTicks = trial.EvAllTicks,
                NetUsd = trial.NetUsd
            };
        }

        /// <summary>
        /// Runs one complete silent trial per funnel stage, with the cap raised one stage at a
        /// time. Each row shows how results change as one more filter layer turns on. This costs as
        /// many full backtests as there are enum members.
        /// </summary>
        private StagedFunnelResult RunStagedFunnelPreview(ParamSearchTrialConfig cfg, int maxBarInclusive)
        {
            var result = new StagedFunnelResult();
            // The caller's cap is saved and put back in finally, so a throwing trial can't leave
            // the live strategy filtering at a preview stage.
            var saved = _funnelStageCap;
            try
            {
                // Enum.GetValues returns members in order of their underlying value, so the rows
                // come out in funnel order from Raw upward.
                foreach (FunnelStageLevel stage in Enum.GetValues(typeof(FunnelStageLevel)))
                {
                    _funnelStageCap = stage;
                    var trial = RunSilentBacktestTrial(cfg, maxBarInclusive);
                    result.Stages.Add(BuildStageMetrics(stage, trial));
                }
            }
            finally
            {
                _funnelStageCap = saved;
            }

            // The result is cached only when every stage completed. A throw skips this line and
            // leaves the previous cache in place.
            _lastStagedFunnel = result;
            return result;
        }

        /// <summary>
        /// Replays bars up to maxBarInclusive with cfg applied, without drawing anything, and
        /// returns the trial statistics. All live state is snapshotted first and restored in
        /// finally, so the chart's own counters and settings survive a trial, even one that fails.
        /// </summary>
        private ParamSearchTrialResult RunSilentBacktestTrial(ParamSearchTrialConfig cfg, int maxBarInclusive)
        {
            var snap = CaptureRuntimeSnapshot();
            // The nesting depth rises here and falls in finally, clamped at zero. A trial run
            // inside another snapshotting caller, such as RunTop1EquityPreview, is counted too.
            _paramSearchTrialDepth++;
            var trialSw = Stopwatch.StartNew();
            try
            {
                // During an AI search with a positive search capital, that capital replaces the
                // chart's capital for this trial only. The snapshot restores the chart's value
                // afterwards.
                if (_paramSearchActive && _aiSearchInitialCapital > 0m)
                    _initialCapital = _aiSearchInitialCapital;
                _silentBacktestMode = true;
                // Trade recording is cleared and drawing is turned off before the config is
                // applied. Core state and funnel counters are reset after the config is applied,
                // so each trial starts from empty counters.
                _silentTrialTrades.Clear();
                _showTradeLabels = false;
                _showFootprintMarkers = false;
                ApplyTrialConfigSilent(cfg);
                ResetSilentBacktestCoreState();
                _funnelCounters.Reset();
                if (!_chartTypeDetected)
                    DetectChartType();

                // Peak starts at the initial capital, so drawdown counts from starting equity.
                // Example: equity of 10000, then 10300, then 9900 gives a peak of 10300 and a
                // maximum drawdown of 400.
                decimal peak = _initialCapital;
                decimal maxDd = 0m;
                // The UI is pumped only during a search, every 5000 bars counted from the start
                // bar. With a start bar of 100, the pumps happen at bars 5100, 10100 and so on,
                // never on the start bar itself.
                const int uiPumpInterval = 5000;
                // This flag is cleared in the inner finally, so it is off even when a bar throws
                // partway through the loop.
                _silentBacktestBarLoopActive = true;
                try
                {
                    // Only a search resolves a later start bar. Other callers replay from bar 0,
                    // which also triggers the bar-0 cache clearing in ProcessSilentBacktestBar.
                    int startBar = _paramSearchActive
                        ? ResolveAiSearchStartBar(maxBarInclusive)
                        : 0;
                    // VWAP is primed for the start bar before the loop, so a search that starts
                    // past bar 0 still has VWAP state for its first bar.
                    PrimeVwapForSilentTrial(startBar);
                    for (int bar = startBar; bar <= maxBarInclusive; bar++)
                    {
                        ProcessSilentBacktestBar(bar);
                        // Equity is taken after each bar, so drawdown tracks realized P&L bar by
                        // bar, not the open trade's swings within a bar.
                        decimal equity = _initialCapital + _netDollarPnL;
                        if (equity > peak)
                            peak = equity;
                        decimal dd = peak - equity;
                        if (dd > maxDd)
                            maxDd = dd;
                        if (_paramSearchActive && bar > startBar && (bar - startBar) % uiPumpInterval == 0)
                            PumpUi();
                    }
                }
                finally
                {
                    _silentBacktestBarLoopActive = false;
                }

                // The win rate is a percentage of closed trades. Example: 7 wins and 3 losses give
                // 70.
                int closed = _wins + _losses;
                decimal wr = closed > 0 ? 100m * _wins / closed : 0m;
                decimal sumW = _sumWinTicks;
                // The loss ticks are negated to get a positive loss magnitude. Example: a win sum
                // of 120 and a loss sum of -40 give a profit factor of 3. With no losses, the
                // result is 999999 if there were wins and 0 if there were none.
                decimal sumL = -_sumLossTicks;
                decimal pf = sumL > 0m ? sumW / sumL : (sumW > 0 ? 999999m : 0m);
                // The breakdown is computed from the trades this trial recorded. Its Score is also
                // copied into StabilityScore, which the radar and ranking code read.
                var stability = CalcStabilityBreakdown(_silentTrialTrades, 5);
                // The result is built while the trial's counters are still live. The finally block
                // runs only after this object exists and then restores the chart's values.
                // PeakMarginUsd is 0 when margin per contract is not positive.
                return new ParamSearchTrialResult
                {
                    Config = cfg,
                    Funnel = _funnelCounters.Clone(),
                    TotalTrades = _totalTrades,
                    Wins = _wins,
                    Losses = _losses,
                    NetUsd = _netDollarPnL,
                    WinRatePct = wr,
                    ProfitFactor = pf,
                    MaxDrawdownUsd = maxDd,
                    EvAllTicks = CalcEv(_wins, _losses, _sumWinTicks, _sumLossTicks),
                    StabilityScore = stability.Score,
                    Stability = stability,
                    PeakLots = _peakLotsUsed,
                    MarginBlockedEntries = _sizingMarginBlockedEntries,
                    PeakMarginUsd = _marginPerContract > 0m ? _peakLotsUsed * _marginPerContract : 0m
                };
            }
            finally
            {
                // Timing and flags are cleared before the snapshot is restored. Restoring comes
                // last, so it overrides anything the trial left behind.
                trialSw.Stop();
                _lastSilentTrialMs = trialSw.ElapsedMilliseconds;
                _silentBacktestMode = false;
                _paramSearchTrialDepth = Math.Max(0, _paramSearchTrialDepth - 1);
                RestoreRuntimeSnapshot(snap);
            }
        }

        /// <summary>
        /// One step of the silent replay. The order matters: at bar 0 the caches are cleared, VWAP
        /// and the daily-loss limit update on every bar, and only then do the gates decide between
        /// managing an open trade and looking for an entry.
        /// </summary>
        private void ProcessSilentBacktestBar(int bar)
        {
            // On bar 0 the processed signal ids are always cleared, so a replay from 0 can re-fire
            // signals. The footprint level cache is cleared only when there is no session snapshot
            // to keep.
            if (bar == 0)
            {
                if (_footprintSessionSnapshot == null)
                    _footprintLevelsCache.Clear();
                _processedSignalIds.Clear();
            }

            UpdateVwapForBar(bar);

            ResetDailyLossIfNewDay(bar);
            EnforceDailyLossLimit(bar);

            // Bars 0 to 3 only update VWAP and daily-loss state and never reach trade management
            // or entry logic.
            if (bar < 4)
                return;

            if (TryEnforceSessionFlat(bar))
                return;

            // An open trade being monitored gets MFE/MAE, an optional break-even move and a
            // simulated close check. The method then returns, so a trade never closes and reopens
            // on the same bar. Break-even is skipped in the TrailingStop and CandleAndTrail exit
            // modes.
            if (_liveTrade != null && ShouldMonitorTrade(bar))
            {
                UpdateMfeMae(bar);
                bool enableBreakeven = !(_exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail);
                if (enableBreakeven)
                    TryUpdateBreakEven(bar);
                TrySimCloseOnBar(bar);
                return;
            }

            // An open trade that is not monitored on this bar still blocks a new entry.
            if (_liveTrade != null)
                return;

            if (_dailyLimitHit)
                return;

            // A missing candle or a time outside the trading session ends the bar with no entry
            // attempt.
            var entryCandle = GetCandleSafe(bar);
            if (entryCandle == null || !IsWithinTradingSession(entryCandle.Time))
                return;

            // Entries are attempted only when UsesC5CloseEntry is true. Otherwise this step does
            // nothing for the bar.
            if (UsesC5CloseEntry())
                TryProcessC6OpenEntry(bar);
        }

        /// <summary>
        /// Runs the filters in a fixed order: volume, delta, VWAP, footprint, then DOM. Each of the
        /// first four is active only when the funnel cap has reached its stage. In silent mode a
        /// stage's counter rises whenever the signal gets past that point, even if the cap left the
        /// stage unchecked. The out flags only ever narrow from true, and the method returns false
        /// once both sides are blocked.
        /// </summary>
        private bool FiltersAllowWithFunnel(int bar, IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4, IndicatorCandle c5,
            out bool allowLong, out bool allowShort)
        {
            allowLong = allowShort = true;
            bool count = _silentBacktestMode;

            // At the Raw cap both sides are allowed, no counters move, and the DOM filter is
            // skipped too.
            if (_funnelStageCap == FunnelStageLevel.Raw)
                return true;

            if (FunnelStageAtLeast(FunnelStageLevel.AfterVolume))
            {
                if (_enableVolumeFilter && _minTotalVolume > 0)
                {
                    // The five-candle volume must be strictly above the minimum. With a minimum of
                    // 1000, a total of exactly 1000 rejects the signal.
                    decimal vol = c1.Volume + c2.Volume + c3.Volume + c4.Volume + c5.Volume;
                    if (vol <= _minTotalVolume)
                        return false;
                }
            }
            if (count)
                _funnelCounters.AfterVolume++;

            if (FunnelStageAtLeast(FunnelStageLevel.AfterDelta))
            {
                // Both delta checks use the same five-candle sum. Example: with a long minimum of
                // 500 and a short maximum of -500, a sum of 200 blocks both sides and the method
                // returns false before AfterDelta is counted.
                if (_enableDeltaLongFilter)
                {
                    decimal sum = c1.Delta + c2.Delta + c3.Delta + c4.Delta + c5.Delta;
                    if (sum < _deltaLongMinThreshold)
                        allowLong = false;
                }
                if (_enableDeltaShortFilter)
                {
                    decimal sum = c1.Delta + c2.Delta + c3.Delta + c4.Delta + c5.Delta;
                    if (sum > _deltaShortMaxThreshold)
                        allowShort = false;
                }
                if (!allowLong && !allowShort)
                    return false;
            }
            if (count)
                _funnelCounters.AfterDelta++;

            if (FunnelStageAtLeast(FunnelStageLevel.AfterVwap))
            {
                // The VWAP zone filter may clear either direction through the ref flags.
                ApplyVwapZoneFilter(bar, ref allowLong, ref allowShort);
                if (!allowLong && !allowShort)
                    return false;
            }
            if (count)
                _funnelCounters.AfterVwap++;

            if (FunnelStageAtLeast(FunnelStageLevel.AfterFootprint))
            {
                // The footprint gate is bypassed while fast footprint retry is in effect and the
                // strategy is running, so in that case this stage lets the signal through
                // unchanged.
                bool skipAlignedFootprintGate = EffectiveEnableFastFootprintRetry && IsStrategyRunning();
                if (!skipAlignedFootprintGate)
                {
                    ApplyFootprintFiltersForPattern(bar, c1, c2, c3, c4, c5, ref allowLong, ref allowShort);
                    if (!allowLong && !allowShort)
                        return false;
                }
            }
            // Unlike the other stages, this counter stays at zero when the footprint filter mode
            // is Off, even though the signal goes on.
            if (count && _footprintFilterMode != FootprintFilterMode.Off)
                _funnelCounters.AfterFootprint++;

            // The DOM check is not tied to the funnel cap and has no counter. It applies at every
            // cap except Raw, and it asks about each direction in turn, keeping only the first out
            // value.
            if (_domFilterMode != DomFilterMode.Off)
            {
                ApplyDomFilter(TradeDirection.Long, out var domAllowLong, out _);
                if (!domAllowLong)
                    allowLong = false;
                ApplyDomFilter(TradeDirection.Short, out var domAllowShort, out _);
                if (!domAllowShort)
                    allowShort = false;
                if (!allowLong && !allowShort)
                    return false;
            }

            return allowLong || allowShort;
        }

        /// <summary>HQ 完整扫参：须已加载，不可依赖 Show 后立即同步的 IsVisible（ATAS 侧会误判 Hidden）。</summary>
        private bool ParamSearchWindowIsUsable =>
            _paramSearchWindow is { IsLoaded: true };

        private static void AgentDebugLog(string hypothesisId, string message, object? data = null, string runId = "pre-fix")
        {
        }

        /// <summary>
        /// Returns the number of candidate values in each search dimension: 15 entries in a fixed
        /// order, from risk-reward through delta-short maximum.
        /// </summary>
        private static int[] GetDimensionSizesForLog(ParamSearchDimensions dims)
        {
            return new[]
            {
                dims.RiskRewardRatio.Count, dims.MaxLookaheadBars.Count, dims.SideModes.Count, dims.VwapModes.Count,
                dims.FootprintModes.Count, dims.ImbalanceRatioPct.Count, dims.MinImbalanceVolume.Count,
                dims.StackedImbalanceLevels.Count, dims.AbsorptionEdgePct.Count, dims.MinAbsorptionVolume.Count,
                dims.AbsorptionCloseRejectPct.Count, dims.UseDeltaConfirm.Count, dims.MinTotalVolume.Count,
                dims.DeltaLongMin.Count, dims.DeltaShortMax.Count
            };
        }

        /// <summary>
        /// Runs synchronously on the WPF dispatcher. It closes any open window, ignoring errors,
        /// then creates and shows a new one wired to the search callbacks. If creation fails, the
        /// field is cleared and the exception is rethrown to the caller through Invoke.
        /// </summary>
        private void ShowParamSearchWindow()
        {
            var app = System.Windows.Application.Current;
            // Without a WPF application there is no window and the call does nothing.
            if (app?.Dispatcher == null)
                return;
            app.Dispatcher.Invoke(() =>
            {
                try
                {
                    try
                    {
                        _paramSearchWindow?.Close();
                    }
                    catch
                    {
                        /* ignore */
                    }

                    // The first callback only sets the cancel flag that a running search reads.
                    // The others pass a candidate index, and a mode where needed, to the apply,
                    // save, stage-2 and export handlers. The last one reports whether margin per
                    // contract is positive.
                    _paramSearchWindow = new ParamSearchFloatWindow(
                        "sollarexBot — AI 扫参",
                        () => { _paramSearchCancelRequested = true; },
                        idx => ApplyParamSearchCandidate(idx),
                        idx => SaveParamVaultFromCandidateWithDialog(idx),
                        (idx, mode) => StartStage2SearchFromUi(idx, mode),
                        (idx, mode) => ApplyStage2Result(idx, mode),
                        (idx, mode) => SaveStage2ToVault(idx, mode),
                        idx => ExportBacktestBundleFromUi(idx),
                        () => MarginPerContract > 0m);
                    _paramSearchWindow.Show();
                    _paramSearchWindow.Activate();
                    // The closing window is captured so its Closed handler clears the field only
                    // if the field still points at it. A late close of a replaced window then
                    // can't null the new one. Closing the window during an active search requests
                    // cancellation.
                    var windowRef = _paramSearchWindow;
                    windowRef.Closed += (_, _) =>
                    {
                        AgentDebugLog("H1", "window-closed", new { paramSearchActive = _paramSearchActive }, "pre-fix");
                        if (ReferenceEquals(_paramSearchWindow, windowRef))
                            _paramSearchWindow = null;
                        if (_paramSearchActive)
                            _paramSearchCancelRequested = true;
                    };
                    _paramSearchWindow.Loaded += (_, _) =>
                    {
                    };
                }
                catch (Exception)
                {
                    _paramSearchWindow = null;
                    throw;
                }
            });
        }

        /// <summary>
        /// Formats a duration as h:mm:ss from one hour up (26 hours, 5 minutes and 3 seconds gives
        /// "26:05:03"), as m:ss from one minute up, and otherwise as whole seconds rounded up with
        /// a floor of 1, so 0.2 seconds shows as "1s".
        /// </summary>
        private static string FormatSearchDuration(TimeSpan ts)
        {
            if (ts.TotalHours >= 1)
            {
                return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }

            if (ts.TotalMinutes >= 1)
            {
                return $"{ts.Minutes}:{ts.Seconds:D2}";
            }

            return $"{Math.Max(1, (int)Math.Ceiling(ts.TotalSeconds))}s";
        }

        /// <summary>
        /// Returns an empty line until a start time is set. The remaining time is the average
        /// seconds per finished item times the items left. Example: 120 seconds for 30 of 100 items
        /// gives 4 seconds each, times 70 items, which shows as "4:40". At zero done a placeholder
        /// is shown, and once done reaches total only the elapsed time appears.
        /// </summary>
        private string BuildParamSearchTimingLine(int done, int total)
        {
            if (_paramSearchStartUtc == default)
                return "";
            var elapsed = DateTime.UtcNow - _paramSearchStartUtc;
            var parts = new List<string> { $"已用 {FormatSearchDuration(elapsed)}" };
            if (done > 0 && total > done)
            {
                var remain = TimeSpan.FromSeconds(elapsed.TotalSeconds / done * (total - done));
                parts.Add($"预计剩余 ~{FormatSearchDuration(remain)}");
            }
            else if (done == 0 && total > 0)
            {
                parts.Add("正在估算剩余时间…");
            }

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// A total of zero or less falls back to the search's global total. The timing line is
        /// built on the calling thread. While a search is active, BeginInvoke queues the update so
        /// the search thread doesn't wait on the UI; otherwise Invoke blocks until the window has
        /// been updated.
        /// </summary>
        private void UpdateParamSearchProgress(int done, int total, string detail)
        {
            if (total <= 0 && _paramSearchGlobalTotal > 0)
                total = _paramSearchGlobalTotal;
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;
            var timing = BuildParamSearchTimingLine(done, total);
            if (_paramSearchActive)
                app.Dispatcher.BeginInvoke(() =>
                {
                    // The window can close between queuing and running, so usability is checked
                    // again on the UI thread.
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetProgress(done, total, detail, timingLine: timing);
                }, DispatcherPriority.Background);
            else
                app.Dispatcher.Invoke(() =>
                {
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetProgress(done, total, detail, timingLine: timing);
                }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Pushes diagnostic text to the window. It follows the same pattern as progress: queued
        /// during a search, blocking otherwise, and always checked for a usable window on the UI
        /// thread.
        /// </summary>
        private void UpdateParamSearchDiagnostics(string text)
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;
            if (_paramSearchActive)
                app.Dispatcher.BeginInvoke(() =>
                {
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetDiagnostics(text);
                }, DispatcherPriority.Background);
            else
                app.Dispatcher.Invoke(() =>
                {
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetDiagnostics(text);
                }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows the top candidate's staged funnel in the window, with the same queue-or-block
        /// choice and window check as the other updates.
        /// </summary>
        private void UpdateParamSearchFunnel(
            StagedFunnelResult funnel,
            string? configHint = null,
            int endBar = 0)
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;
            if (_paramSearchActive)
                app.Dispatcher.BeginInvoke(() =>
                {
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetTop1Funnel(funnel, configHint, endBar);
                }, DispatcherPriority.Background);
            else
                app.Dispatcher.Invoke(() =>
                {
                    if (!ParamSearchWindowIsUsable)
                        return;
                    _paramSearchWindow!.SetTop1Funnel(funnel, configHint, endBar);
                }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Only records the best config as pending. A null best leaves any earlier pending config
        /// untouched.
        /// </summary>
        private void MaybeRefreshBestFunnel(ParamSearchTrialResult? best, int trialIndex)
        {
            if (best == null)
                return;
            _pendingBestFunnelConfig = best.Config;
        }

        /// <summary>
        /// The curve starts at point 0 with the initial capital and adds one cumulative point per
        /// recorded trade. Example: capital 10000 and trades of +50 and -20 give the points 10000,
        /// 10050 and 10030.
        /// </summary>
        private List<EquityCurvePoint> BuildEquityCurveFromSilentTrades(decimal initialCapital, decimal trialNetUsd)
        {
            var points = new List<EquityCurvePoint>
            {
                new() { TradeIndex = 0, Equity = initialCapital }
            };
            decimal running = initialCapital;
            int idx = 0;
            foreach (var t in _silentTrialTrades)
            {
                idx++;
                running += t.DollarPnL;
                points.Add(new EquityCurvePoint { TradeIndex = idx, Equity = running });
            }

            // When no trade list was recorded but the trial's P&L moved, one synthetic point keeps
            // the curve from being a single flat point. The trial's net is passed in, because the
            // trial has already restored the chart's own P&L.
            if (points.Count == 1 && trialNetUsd != 0m)
            {
                points.Add(new EquityCurvePoint
                {
                    TradeIndex = 1,
                    Equity = initialCapital + trialNetUsd
                });
            }

            return points;
        }

        /// <summary>
        /// Forces the given capital and fixed sizing for one trial, then restores the caller's
        /// state. During an active search with a positive search capital, the trial replaces the
        /// capital again with the search value. The trade list read afterwards still holds this
        /// trial's trades, because the trial's restore doesn't touch that list.
        /// </summary>
        private List<EquityCurvePoint> RunTop1EquityPreview(ParamSearchTrialConfig cfg, int endBar, decimal capital)
        {
            var snap = CaptureRuntimeSnapshot();
            try
            {
                _initialCapital = capital;
                _sizingMode = SizingMode.Fixed;
                var result = RunSilentBacktestTrial(cfg, endBar);
                return BuildEquityCurveFromSilentTrades(capital, result.NetUsd);
            }
            finally
            {
                RestoreRuntimeSnapshot(snap);
            }
        }

        /// <summary>
        /// Scores how even the radar axes are as the mean minus the population standard deviation.
        /// Example: values 0.8 and 0.4 have a mean of 0.6 and a deviation of 0.2, which gives 0.4.
        /// An empty radar scores 0.
        /// </summary>
        private static double RadarBalanceScore(RadarAxisScore[] radar)
        {
            if (radar.Length == 0)
                return 0;
            var vals = radar.Select(r => r.Value).ToList();
            double mean = vals.Average();
            double variance = vals.Select(v => (v - mean) * (v - mean)).Average();
            return mean - Math.Sqrt(variance);
        }

        /// <summary>
        /// Compares identity only, so two result objects with equal contents count as different
        /// trials.
        /// </summary>
        private static bool IsSameTrial(ParamSearchTrialResult? a, ParamSearchTrialResult? b)
            => ReferenceEquals(a, b);

        /// <summary>Min-max position of value within the population; 0.5 when it has no spread.</summary>
        private static double NormalizeScore(double value, List<double> population, bool higherIsBetter)
            => population.Count == 0 ? 0.5 : NormalizeMetric(value, population.Min(), population.Max(), higherIsBetter);

        /// <summary>
        /// Each axis places the trial by min-max across all trials, and lower drawdown counts as
        /// better. The Trades axis first turns every count into a sweet-spot score around the
        /// median, with a spread of at least 10 or 35% of the median. A median of 40 gives 14, and
        /// a median of 20 gives 10.
        /// </summary>
        private RadarAxisScore[] BuildTrialRadarScores(
            ParamSearchTrialResult trial,
            IReadOnlyList<ParamSearchTrialResult> allTrials,
            ScoreWeights weights)
        {
            if (allTrials.Count == 0)
                return Array.Empty<RadarAxisScore>();
            var netVals = allTrials.Select(t => (double)t.NetUsd).ToList();
            var wrVals = allTrials.Select(t => (double)t.WinRatePct).ToList();
            var ddVals = allTrials.Select(t => (double)t.MaxDrawdownUsd).ToList();
            var evVals = allTrials.Select(t => (double)t.EvAllTicks).ToList();
            var stabVals = allTrials.Select(t => t.StabilityScore).ToList();
            var tradeVals = allTrials.Select(t => (double)t.TotalTrades).ToList();
            double tradeTarget = Median(tradeVals);
            double tradeSigma = Math.Max(10.0, tradeTarget * 0.35);
            var tradeSweetVals = tradeVals.Select(v => CalcTradeCountSweetSpotScore((int)Math.Round(v), tradeTarget, tradeSigma)).ToList();
            double tradeSweetScore = CalcTradeCountSweetSpotScore(trial.TotalTrades, tradeTarget, tradeSigma);
            // The axis order is fixed: WinRate, Trades, Net$, DD, EV, Stab.
            return new[]
            {
                new RadarAxisScore { Label = "WinRate", Value = NormalizeScore((double)trial.WinRatePct, wrVals, higherIsBetter: true) },
                new RadarAxisScore { Label = "Trades", Value = NormalizeScore(tradeSweetScore, tradeSweetVals, higherIsBetter: true) },
                new RadarAxisScore { Label = "Net$", Value = NormalizeScore((double)trial.NetUsd, netVals, higherIsBetter: true) },
                new RadarAxisScore { Label = "DD", Value = NormalizeScore((double)trial.MaxDrawdownUsd, ddVals, higherIsBetter: false) },
                new RadarAxisScore { Label = "EV", Value = NormalizeScore((double)trial.EvAllTicks, evVals, higherIsBetter: true) },
                new RadarAxisScore { Label = "Stab", Value = NormalizeScore(trial.StabilityScore, stabVals, higherIsBetter: true) },
            };
        }

        /// <summary>
        /// Copies the trial's headline and confidence fields into a display summary, together with
        /// the capital, end bar, success flag and detail line supplied by the caller.
        /// </summary>
        private static ParamSearchResultSummary BuildCandidateSummary(
            ParamSearchTrialResult trial,
            int endBar,
            decimal initialCapital,
            bool success,
            string detailLine)
        {
            return new ParamSearchResultSummary
            {
                ConfigSummary = trial.Config.Summary(),
                DetailLine = detailLine,
                CompositeScore = trial.CompositeScore,
                NetUsd = trial.NetUsd,
                WinRatePct = trial.WinRatePct,
                TotalTrades = trial.TotalTrades,
                InitialCapital = initialCapital,
                EndBar = endBar,
                Success = success,
                ConfidenceLevel = trial.ConfidenceLevel,
                ConfidenceLabel = trial.ConfidenceLabel,
                WinRateLowerBound = trial.WinRateLowerBound,
                WinRateUpperBound = trial.WinRateUpperBound,
                ExpectedDrawdownRange = trial.ExpectedDrawdownRange,
                ScoreReliability = trial.ScoreReliability,
                ConfidenceText = trial.ConfidenceText
            };
        }

        /// <summary>
        /// Builds a candidate for the window. The staged funnel preview runs one full silent trial
        /// per funnel stage, and if it fails the candidate simply has no funnel. A precomputed
        /// radar is used when given; otherwise one is built against all results.
        /// </summary>
        private ParamSearchCandidateResult BuildCandidateResult(
            ParamSearchTrialResult trial,
            ParamSearchPickRole role,
            string title,
            string selectionReason,
            double overlapWithTop1,
            List<ParamSearchTrialResult> allResults,
            int endBar,
            ScoreWeights weights,
            bool success,
            string detailLine,
            RadarAxisScore[]? precomputedRadar = null)
        {
            StagedFunnelResult? funnel = null;
            try
            {
                funnel = RunStagedFunnelPreview(trial.Config, endBar);
            }
            catch
            {
                /* funnel preview is best-effort; ignore failures in candidate build */
            }

            // The copy ignores key case, so these two entries replace any InitialCapital or
            // SizingMode key in the config whatever its case. Capital is written with the
            // invariant culture, so its decimal point does not depend on the machine's culture.
            var configDict = new Dictionary<string, string>(trial.Config.ToConfigDictionary(), StringComparer.OrdinalIgnoreCase)
            {
                ["InitialCapital"] = _aiSearchInitialCapital.ToString(CultureInfo.InvariantCulture),
                ["SizingMode"] = SizingMode.Fixed.ToString(),
            };
            var candidate = new ParamSearchCandidateResult
            {
                Role = role,
                Title = title,
                SelectionReason = selectionReason,
                OverlapWithTop1 = overlapWithTop1,
                IsAvailable = true,
                Config = configDict,
                Summary = BuildCandidateSummary(trial, endBar, _aiSearchInitialCapital, success, detailLine),
                Radar = precomputedRadar ?? BuildTrialRadarScores(trial, allResults, weights),
                Funnel = funnel
            };
            // Sizing previews are added after the candidate is built, using the search capital and
            // not the chart's own.
            PopulateCandidateSizingPreviews(candidate, trial.Config, endBar, _aiSearchInitialCapital);
            return candidate;
        }
    }
}
