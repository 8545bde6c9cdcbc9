/*
 * Runs the per-bar strategy pipeline and the helpers it relies on: a five-candle reversal entry at
 * the next bar's open, session-time checks with a daily loss reset, a session-anchored VWAP with
 * standard-deviation bands plus a zone filter built on it, and position sizing by fixed, Kelly or
 * Martingale rules. OnCalculate is the driver for each bar. It updates VWAP and the daily loss
 * state first, then any monitored trade, timeout and entry gates, and finally pattern entry
 * through TryProcessC6OpenEntry and TryEnterAfterPatternC6Open. Signal ids, the VWAP accumulator
 * and the Kelly window are shared state that persists across calls and is reset by bar 0 or a
 * session change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;

using ATAS.Strategies;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Looks back over five candles, C1 to C5, that end one bar before `bar`. Long needs three
        /// red candles and then two green ones, with C5 closing above C1's open. Short is the
        /// mirror image. Entry is the open of `bar`, the stop is C4's extreme, and the target is
        /// entry plus stop distance times `_riskRewardRatio`. Because C1 must be red for long and
        /// green for short, both directions can never match on the same bar.
        /// </summary>
        private void TryProcessC6OpenEntry(int bar)
        {
            if (!UsesC5CloseEntry())
                return;
            // The pattern reads back to bar - 5, so earlier bars have no C1.
            if (bar < 5)
                return;

            // entryBar is the bar whose open is the entry price, and signalBar is the last candle
            // of the pattern (C5).
            var entryBar = bar;
            var signalBar = bar - 1;

            var c1 = GetCandleSafe(bar - 5);
            var c2 = GetCandleSafe(bar - 4);
            var c3 = GetCandleSafe(bar - 3);
            var c4 = GetCandleSafe(bar - 2);
            var c5 = GetCandleSafe(signalBar);

            // A missing candle in the window drops the bar without any counting or auditing.
            if (c1 == null || c2 == null || c3 == null || c4 == null || c5 == null)
                return;

            var c1Red = c1.Close < c1.Open;
            var c2Red = c2.Close < c2.Open;
            var c3Red = c3.Close < c3.Open;
            var c4Green = c4.Close > c4.Open;
            var c5Green = c5.Close > c5.Open;

            var bullRaw = c1Red && c2Red && c3Red && c4Green && c5Green && c5.Close > c1.Open;
            var bearRaw = c1.Close > c1.Open
                && c2.Close > c2.Open
                && c3.Close > c3.Open
                && c4.Close < c4.Open
                && c5.Close < c5.Open
                && c5.Close < c1.Open;

            // Match Pine: strategy bull/bear require EnableLong / EnableShort inside macd_red_red_gray_green_green_candel.
            var bullRawStrategy = EnableLong && bullRaw;
            var bearRawStrategy = EnableShort && bearRaw;

            // Neither direction matched, or its side is disabled, so the bar does not reach the
            // raw-signal funnel counter.
            if (!(bullRawStrategy || bearRawStrategy))
                return;

            // The funnel counter is only kept during silent backtests.
            if (_silentBacktestMode)
                _funnelCounters.TotalRawSignals++;

            // The filters are evaluated on the signal bar, not on the entry bar, so they see only
            // completed candles.
            if (!FiltersAllow(
                    signalBar,
                    c1,
                    c2,
                    c3,
                    c4,
                    c5,
                    out var allowLong,
                    out var allowShort))
                return;

            if (bullRawStrategy && allowLong)
            {
                // While live, a blocked entry is audited and the method returns, so the short
                // branch is never reached on this call.
                if (IsStrategyRunning() && IsLiveEntryBlocked(out var blockLong))
                {
                    AuditLiveEntryBlocked("C6Open", blockLong);
                    return;
                }

                // Entry is the open of the bar after the pattern. While the strategy runs, that
                // open is known on the first tick of entryBar.
                var c6L = GetCandleSafe(entryBar);
                if (c6L == null)
                    return;

                var entry = c6L.Open;
                var sl = c4.Low;
                // Example: entry 100, C4 low 98, ratio 2 gives risk 2 and target 100 + 2 × 2 =
                // 104.
                var tp = entry + (entry - sl) * _riskRewardRatio;
                // The arrow sits 40% of C5's range away from the candle. A range of 5 gives an
                // offset of 2.
                var arrowOffset = (c5.High - c5.Low) * 0.4m;

                TryEnterAfterPatternC6Open(signalBar, entryBar, TradeDirection.Long, entry, sl, tp, c5, arrowOffset);
                return;
            }

            // Short mirrors long, with the stop at C4's high.
            if (bearRawStrategy && allowShort)
            {
                if (IsStrategyRunning() && IsLiveEntryBlocked(out var blockShort))
                {
                    AuditLiveEntryBlocked("C6Open", blockShort);
                    return;
                }

                var c6S = GetCandleSafe(entryBar);
                if (c6S == null)
                    return;

                var entry = c6S.Open;
                var sl = c4.High;
                // Example: entry 100, C4 high 102, ratio 1.5 gives target 100 - 2 × 1.5 = 97.
                var tp = entry - (sl - entry) * _riskRewardRatio;
                var arrowOffset = (c5.High - c5.Low) * 0.4m;

                TryEnterAfterPatternC6Open(signalBar, entryBar, TradeDirection.Short, entry, sl, tp, c5, arrowOffset);
            }
        }

        /// <summary>
        /// Returns true when TryEnterAfterPatternC6Open should skip its own CheckFootprint call.
        /// That is never the case when the footprint mode is Off. It is always the case in silent
        /// backtests or parameter searches. Otherwise it holds only when the fast footprint retry
        /// is enabled and the strategy is running.
        /// </summary>
        private bool FootprintValidatedByEntryFilters()
        {
            if (_footprintFilterMode == FootprintFilterMode.Off)
                return false;

            if (_silentBacktestMode || _paramSearchActive)
                return true;

            return EffectiveEnableFastFootprintRetry && IsStrategyRunning();
        }

        /// <summary>
        /// Gates one detected pattern into a trade. It drops signal ids it has seen before, applies
        /// the footprint check when the funnel stage requires it, then asks CanCreateNewEntryOrder.
        /// Only after that does it record `_lastEntryBar` and call EnterTrade.
        /// </summary>
        private void TryEnterAfterPatternC6Open(
            int signalBar,
            int entryBar,
            TradeDirection direction,
            decimal entry,
            decimal sl,
            decimal tp,
            IndicatorCandle c5,
            decimal arrowOffset)
        {
            // The id is built from the signal bar and direction, so repeated calls for the same
            // bar, such as live ticks, map to one id.
            var signalId = BuildSignalId(signalBar, direction);
            if (_processedSignalIds.Contains(signalId))
                return;

            // The footprint is checked here only when the funnel cap reaches the AfterFootprint
            // stage and the entry filters have not already covered it.
            if (_funnelStageCap >= FunnelStageLevel.AfterFootprint
                && !FootprintValidatedByEntryFilters()
                && CheckFootprint(signalBar, direction, c5).Status != FootprintCheckStatus.Pass)
            {
                // A failed footprint still marks the id as processed, so later ticks of the same
                // bar do not re-run the check and enter.
                _processedSignalIds.Add(signalId);
                return;
            }

            // The id is marked before the order gate, so a signal rejected by
            // CanCreateNewEntryOrder is not retried on later calls either.
            _processedSignalIds.Add(signalId);

            if (!CanCreateNewEntryOrder(entryBar, out var blockReason))
            {
                // Only a live run audits a block, and a null reason or the "MinBars" reason is not
                // audited.
                if (blockReason != null && blockReason != "MinBars" && IsStrategyRunning())
                    AuditLiveEntryBlocked("C6Open", blockReason);
                return;
            }

            _lastEntryBar = entryBar;
            EnterTrade(
                entryBar,
                direction,
                entry,
                sl,
                tp,
                arrowOffset: arrowOffset);

            // Footprint markers are drawn for real entries outside silent backtests.
            if (!_silentBacktestMode)
                DrawFootprintMarkersForSignal(signalBar, direction, delayed: false);
        }

        /// <summary>
        /// Has an empty body, so calls to it have no effect.
        /// </summary>
        private void LogStrategy(string msg)
        {
            // Intentionally no file I/O on the hot path; keep hook for debugging.
        }

        // ── OnCalculate ───────────────────────────────────────────────────────
        protected override void OnCalculate(int bar, decimal value)
        {
            // Both early returns come before the try block. With an inactive license or in silent
            // backtest mode, the finally work (equity plot, exports, DOM capture) is also skipped
            // for that bar.
            if (!IsLicenseActive)
                return;

            if (_silentBacktestMode)
                return;

            try
            {
            // The flag is set before detection runs, so detection is attempted at most once, even
            // if it fails.
            if (!_tickValueAutoApplied && InstrumentInfo != null)
            {
                _tickValueAutoApplied = true;
                TryAutoDetectTickValue();
            }

            // Bar 0 starts a full recalculation. Clearing the processed signal ids and footprint
            // caches here lets the same historical patterns be detected again instead of being
            // suppressed by ids from the previous pass.
            if (bar == 0)
            {
                _footprintLevelsCache.Clear();
                _footprintMarkers.Clear();
                _pendingFootprintSignals.Clear();
                _processedSignalIds.Clear();
                _drawnFootprintMarkerIds.Clear();
                _footprintReadErrors = 0;
                _footprintLastOkBar = -1;
                _footprintLastErrorBar = -1;
                _footprintDataAvailable = true;
                _lastFootprintStatus = "Not checked";
                _lastFootprintLiveBar = -1;
            }

            // The live bar refreshes markers on every tick and trims them. Historical bars update
            // markers only inside the lookback window.
            if (_showFootprintMarkers)
            {
                if (bar == CurrentBar)
                {
                    RefreshFootprintMarkersOnLiveTick(bar);
                    TrimFootprintMarkers();
                }
                else if (IsValidBarIndex(bar) && IsWithinFootprintMarkerLookback(bar))
                {
                    UpdateFootprintMarkersForBar(bar);
                }
            }

            if (AllowsDelayedFootprintMarketEntry && EffectiveEnableFastFootprintRetry)
            {
                // Pending footprint signals are processed while any are queued, and on every call
                // while the strategy runs.
                if (_pendingFootprintSignals.Count > 0 || IsStrategyRunning())
                    ProcessPendingFootprintSignals();
            }

            if (GetEffectiveRunMode() == StrategyRunMode.LivePredictive)
                TryDrawDelayedFootprintMarkersForPredictiveC5(bar);

                // These startup steps run on every call while the state is Regular. In other
                // states, chart-type detection runs until `_chartTypeDetected` is set.
                if (State == StrategyStates.Regular)
                {
                    SyncStartupState();
                    WarmVwapFromHistory();
                    LogRunModeSelected();
                    MaybeAlertMarginRequiredForSizing();
                }
                else if (!_chartTypeDetected)
                    DetectChartType();

                // VWAP and daily loss tracking run before the bar < 4 guard, so every bar gets
                // VWAP values and day-change checks.
                UpdateVwapForBar(bar);
                ResetDailyLossIfNewDay(bar);
                EnforceDailyLossLimit(bar);

                if (bar < 4) return;

                // When the session-flat rule acts, the bar ends there, but the health check still
                // runs.
                if (TryEnforceSessionFlat(bar))
                {
                    MaybeHealthCheck(bar);
                    return;
                }

                MaybeHealthCheck(bar);

                // A position found at startup blocks new entries, by marking an order as pending,
                // until the account is flat. The Recovering state then moves to Flat.
                if (_ignoreStartupPositionUntilFlat)
                {
                    if (HasAnyOpenPosition())
                    {
                        _liveOrderPending = true;
                        return;
                    }

                    _ignoreStartupPositionUntilFlat = false;
                    _liveOrderPending = false;
                    if (_runtimeState == TradeRuntimeState.Recovering)
                        SetRuntimeState(TradeRuntimeState.Flat, "startup legacy position now flat");
                }

                // ── 交易监控 ────────────────────────────────────────────────────
                if (_liveTrade != null && ShouldMonitorTrade(bar))
                {
                    UpdateMfeMae(bar);
                    // Break-even is managed here only for exit modes without trailing.
                    if (_exitMode != ExitMode.TrailingStop && _exitMode != ExitMode.CandleAndTrail)
                        TryUpdateBreakEven(bar);

                    if (IsStrategyRunning())
                    {
                        UpdateLiveTradeLines(bar);
                        TrySimCloseStatsOnly(bar);
                    }
                    else
                    {
                        TrySimCloseOnBar(bar);
                    }
                    return;
                }

                // ── 超时检查 ────────────────────────────────────────────────────
                if (_liveTrade != null && _maxLookaheadBars > 0 && bar - _liveTrade.EntryBar > _maxLookaheadBars)
                {
                    var exp = GetCandleSafe(bar)?.Close ?? _liveTrade.EntryPrice;
                    if (IsStrategyRunning())
                        RequestLiveExit(bar, exp, TradeExit.Timeout, "Timeout");
                    else
                        SimClose(bar, exp, TradeExit.Timeout);
                    return;
                }

                // AutoTrading: pattern C4 is an entry setup, not C5 confirmation. A refill
                // before C5 means the C4 prediction is stale; do not let it submit later.
                if (!UsesPredictiveC4Entry())
                    _pendingPredictiveEntry = null;

                // A daily limit hit blocks all new entries. Martingale sizing also sets this flag
                // when it halts trading.
                if (_dailyLimitHit)
                    return;

                // Live-only gates: processing allowed, no entry block, the wall-clock entry lock
                // has expired, and no entry already submitted on this bar.
                if (IsStrategyRunning())
                {
                    if (!CanProcess(bar))
                        return;
                    if (IsLiveEntryBlocked(out _))
                        return;
                    if (DateTime.UtcNow < _entryLockUntilUtc)
                        return;
                    if (_submittedEntryBars.Contains(bar))
                        return;
                }

                // While the strategy runs, bars beyond the current bar are not processed.
                if (IsStrategyRunning() && bar > CurrentBar)
                    return;

                // The session filter is judged on the time of the bar being processed.
                var candleAtBar = GetCandle(bar);
                if (!IsWithinTradingSession(candleAtBar.Time))
                    return;

                // In a live run, no new entry is made once the actual position already reaches the
                // lot cap.
                if (_maxPositionLots > 0 && IsStrategyRunning() && GetActualLots() >= _maxPositionLots)
                    return;

                // AutoTrading blocks partial C5 prediction. A complete open-close pattern also
                // exposes a C4 setup-wait window before the next C5 shrink.
                if (UsesPredictiveC4Entry() && _pendingPredictiveEntry == null && !IsCompleteC5PatternBar(bar))
                {
                    // While live, only the bar just before CurrentBar is used as the C4 setup.
                    // Example: CurrentBar 500 processes setup bar 499, and only on the call for
                    // bar 499. Historical runs use each bar from 3 upward.
                    if (IsStrategyRunning())
                    {
                        var liveSetupBar = CurrentBar - 1;
                        if (liveSetupBar >= 3 && bar == liveSetupBar)
                            TryProcessC4PredictiveSetup(liveSetupBar);
                    }
                    else if (bar >= 3)
                        TryProcessC4PredictiveSetup(bar);
                }

                // ── 策略逻辑 ───────────────────────────────────────────────────
                // EntryMode.PatternC5 = use the close of the completed C5 bar for entry while
                // SL/TP/filters are still evaluated from the original C1-C5 pattern.
                if (UsesC5CloseEntry())
                    TryProcessC6OpenEntry(bar);
            }
            finally
            {
                // The finally block runs even after the early returns inside try, so every
                // processed bar gets an equity value. That value is 0 when the equity curve is
                // off, and capital plus net PnL otherwise.
                _equityPlot[bar] = _equityCurveDisplay == EquityCurveDisplayMode.Off
                    ? 0
                    : _initialCapital + _netDollarPnL;
                // The floating stats window is pushed only on the last bar, and never during
                // parameter searches or silent backtests.
                if (_statsWindowMode == StatsWindowMode.Floating && bar == CurrentBar
                    && !_paramSearchActive && !_silentBacktestMode)
                    PushToFloatWindow();

                // The last bar closes the history pass; the automatic export runs once per run.
                if (bar == CurrentBar)
                    RunReconciliationExport();

                // DOM strength is captured for every bar that reaches the finally block.
                if (ShowDomStrengthChart)
                    CaptureAndRecordDomStrength(bar);

                if (_domFloatWindow != null && _domFloatWindow.IsVisible)
                    PushDomStrengthToWindow();

            }

            // This sits after the finally block, so it is skipped whenever the try block returns
            // early. Arrows are rebuilt only on the last bar when the strategy is not running.
            if (bar == CurrentBar && !IsStrategyRunning() && !_silentBacktestMode && !_paramSearchActive)
                RebuildSignalArrowsFromAnnotations();
        }

        /// <summary>
        /// Fills the three trading sessions and the VWAP window from presets shifted by
        /// `_sessionWallUtcOffset`, and enables all three sessions. It then rebuilds the session
        /// list and forces a full recalculation so filters and VWAP use the new times.
        /// </summary>
        private void ApplyEsSessionPresetsFromEastern()
        {
            var (s1Start, s1End, s2Start, s2End, s3Start, s3End) =
                TradingSessionPresets.ApplyEsPresets(_sessionWallUtcOffset);
            _session1Start = s1Start;
            _session1End = s1End;
            _session2Start = s2Start;
            _session2End = s2End;
            _session3Start = s3Start;
            _session3End = s3End;
            _session1Enabled = _session2Enabled = _session3Enabled = true;

            var (vwS, vwE) = TradingSessionPresets.ApplyFullDayVwapWindow(_sessionWallUtcOffset);
            _vwapSessionStart = vwS;
            _vwapSessionEnd = vwE;

            RebuildSessions();
            RecalculateValues();
        }

        /// <summary>
        /// Rebuilds the list from the three slots. Disabled slots and slots whose start or end
        /// fails to parse are dropped without notice.
        /// </summary>
        private void RebuildSessions()
        {
            _sessions.Clear();
            TryAddSession(_session1Enabled, _session1Start, _session1End);
            TryAddSession(_session2Enabled, _session2Start, _session2End);
            TryAddSession(_session3Enabled, _session3Start, _session3End);
        }

        private void TryAddSession(bool enabled, string start, string end)
        {
            if (!enabled)
                return;
            if (!TryParseHHmm(start, out var s) || !TryParseHHmm(end, out var e))
                return;
            // An empty list makes IsWithinTradingSession accept every time.
            _sessions.Add(new TradingSession { Start = s, End = e, Enabled = true });
        }

        /// <summary>
        /// Builds a new array on each call, copying each session's start and end.
        /// </summary>
        private SessionWindow[] BuildActiveSessionWindows()
        {
            var result = new SessionWindow[_sessions.Count];
            for (var i = 0; i < _sessions.Count; i++)
            {
                result[i] = new SessionWindow
                {
                    Start = _sessions[i].Start,
                    End = _sessions[i].End,
                };
            }

            return result;
        }

        /// <summary>
        /// With no sessions configured, every candle counts as in session. Otherwise the check uses
        /// wall time after the configured UTC offset.
        /// </summary>
        private bool IsWithinTradingSession(DateTime candleTime)
        {
            if (_sessions.Count == 0)
                return true;

            var wall = ToSessionWallTime(candleTime);
            return SessionBoundaryHelper.IsWithinSession(wall, BuildActiveSessionWindows());
        }

        /// <summary>
        /// Returns text for logging. A negative match index is reported as all hours, no match as
        /// "hit=none", and each case includes the wall time as HH:mm:ss.
        /// </summary>
        private string DescribeSessionContext(DateTime candleTime)
        {
            var wall = ToSessionWallTime(candleTime);
            var windows = BuildActiveSessionWindows();
            if (SessionBoundaryHelper.TryGetActiveSessionIndex(wall, windows, out var sessionIndex))
            {
                if (sessionIndex < 0)
                    return $"allHours wall={wall:HH:mm:ss}";

                return $"hit={SessionBoundaryHelper.DescribeSessionMatch(sessionIndex, windows[sessionIndex])} wall={wall:HH:mm:ss}";
            }

            return $"hit=none wall={wall:HH:mm:ss}";
        }

        /// <summary>
        /// Resets daily loss tracking when the current bar's wall-clock date is later than that of
        /// the bar at the last reset. Example: reset bar at 23:50 and current bar at 00:05 the next
        /// day triggers a reset. Bar 0 only re-anchors the reset bar, without clearing the
        /// accumulated loss.
        /// </summary>
        private void ResetDailyLossIfNewDay(int bar)
        {
            if (bar == 0)
            {
                _dailyLossResetBar = 0;
                return;
            }

            var prev = GetCandleSafe(_dailyLossResetBar);
            var cur = GetCandleSafe(bar);
            if (prev == null || cur == null)
                return;

            var prevWall = ToSessionWallTime(prev.Time);
            var curWall = ToSessionWallTime(cur.Time);
            if (curWall.Date > prevWall.Date)
            {
                _dailyLossAccum = 0;
                _dailyLimitHit = false;
                _dailyFlattenSubmitted = false;
                _dailyLossResetBar = bar;
            }
        }

        /// <summary>
        /// Forwards to the funnel-aware filter chain, which sets both direction flags.
        /// </summary>
        private bool FiltersAllow(
            int bar,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            IndicatorCandle c5,
            out bool allowLong,
            out bool allowShort)
        {
            return FiltersAllowWithFunnel(bar, c1, c2, c3, c4, c5, out allowLong, out allowShort);
        }

        /// <summary>
        /// Classifies the signal close by its z-score against VWAP and clears the long or short
        /// flag when that zone is disabled for the side. It never sets a flag back to true.
        /// Example: VWAP 100, SD 2, close 103 gives z = 1.5. With levels 1/2/3 and tolerance 0.1,
        /// 1.5 is above 1.1 but within 2.1, so the zone is Plus12.
        /// </summary>
        private void ApplyVwapZoneFilter(int bar, ref bool allowLong, ref bool allowShort)
        {
            if (!_enableVwapFilter)
                return;

            var sd = _vwapSdPlot[bar];
            var mid = _vwapPlot[bar];
            // ZeroVwap writes zeros for bars with no VWAP, so a zero SD or midline skips the
            // filter entirely.
            if (sd <= 0 || mid <= 0)
                return;

            var sigCandle = GetCandleSafe(bar);
            if (sigCandle == null)
                return;

            var clPrice = sigCandle.Close;
            var zValue = (clPrice - mid) / sd;
            var zAbs = Math.Abs(zValue);

            GetOrderedVwapLevels(out var l1, out var l2, out var l3);

            var tol = _vwapZoneTolerance;
            VwapZone zone;

            // Tolerance widens each band outward. A z of exactly 0 falls into PlusInner because of
            // the >= test.
            if (zValue >= 0 && zAbs <= l1 + tol) zone = VwapZone.PlusInner;
            else if (zValue < 0 && zAbs <= l1 + tol) zone = VwapZone.MinusInner;
            else if (zValue > 0 && zAbs <= l2 + tol) zone = VwapZone.Plus12;
            else if (zValue < 0 && zAbs <= l2 + tol) zone = VwapZone.Minus12;
            else if (zValue > 0 && zAbs <= l3 + tol) zone = VwapZone.Plus23;
            else if (zValue < 0 && zAbs <= l3 + tol) zone = VwapZone.Minus23;
            else if (zValue > 0) zone = VwapZone.PlusBeyond;
            else zone = VwapZone.MinusBeyond;

            switch (zone)
            {
                case VwapZone.PlusInner:
                    if (!_vwapPlusInnerLong)
                        allowLong = false;
                    if (!_vwapPlusInnerShort)
                        allowShort = false;
                    break;
                case VwapZone.MinusInner:
                    if (!_vwapMinusInnerLong)
                        allowLong = false;
                    if (!_vwapMinusInnerShort)
                        allowShort = false;
                    break;
                case VwapZone.Plus12:
                    if (!_vwapPlus12Long)
                        allowLong = false;
                    if (!_vwapPlus12Short)
                        allowShort = false;
                    break;
                case VwapZone.Minus12:
                    if (!_vwapMinus12Long)
                        allowLong = false;
                    if (!_vwapMinus12Short)
                        allowShort = false;
                    break;
                case VwapZone.Plus23:
                    if (!_vwapPlus23Long)
                        allowLong = false;
                    if (!_vwapPlus23Short)
                        allowShort = false;
                    break;
                case VwapZone.Minus23:
                    if (!_vwapMinus23Long)
                        allowLong = false;
                    if (!_vwapMinus23Short)
                        allowShort = false;
                    break;
                case VwapZone.PlusBeyond:
                    if (!_vwapPlusBeyondLong)
                        allowLong = false;
                    if (!_vwapPlusBeyondShort)
                        allowShort = false;
                    break;
                default:
                    if (!_vwapMinusBeyondLong)
                        allowLong = false;
                    if (!_vwapMinusBeyondShort)
                        allowShort = false;
                    break;
            }
        }

        /// <summary>Equity used for Kelly / margin sizing when <see cref="InitialCapital"/> is set.</summary>
        private decimal GetSizingEquity()
        {
            // Without initial capital the equity is 0, which makes the margin cap block entries.
            if (_initialCapital <= 0)
                return 0;
            return _initialCapital + _netDollarPnL;
        }

        /// <summary>Max contracts allowed by live equity vs margin + SL risk for one lot.</summary>
        private static int ComputeMaxLotsByMarginAndRisk(decimal equity, decimal margin, decimal riskPerLot)
        {
            if (equity <= 0 || margin <= 0 || riskPerLot <= 0)
                return 0;

            var dollarsPerLot = margin + riskPerLot;
            if (dollarsPerLot <= 0)
                return 0;

            return (int)Math.Floor(equity / dollarsPerLot);
        }

        private void RecordMarginSizingBlock(string reason)
        {
            _sizingMarginBlockedEntries++;
            _lastSizingSkipReason = reason;
        }

        /// <summary>
        /// The alert is raised once per instance, and only for Kelly or Martingale sizing without a
        /// margin per contract.
        /// </summary>
        private void MaybeAlertMarginRequiredForSizing()
        {
            if (_marginRequiredAlertShown)
                return;
            if (_sizingMode != SizingMode.Kelly && _sizingMode != SizingMode.Martingale)
                return;
            if (_marginPerContract > 0)
                return;

            _marginRequiredAlertShown = true;
            AddAlert("Kelly/Martingale 需要设置 Margin per contract ($)，否则无法开仓。");
        }

        /// <summary>
        /// Without a margin per contract, Kelly and Martingale sizing always yield 0 lots. If the
        /// stop ticks or tick value are not positive, the mode's lots pass through uncapped.
        /// Otherwise the lots are limited by ComputeMaxLotsByMarginAndRisk, using a risk of slTicks
        /// × `_pricePerTick`.
        /// </summary>
        private int ApplyKellyMartingaleMarginCap(int modeLots, int slTicks)
        {
            if (_marginPerContract <= 0)
            {
                RecordMarginSizingBlock("Margin per contract not set (required for Kelly/Martingale)");
                return 0;
            }

            if (slTicks <= 0 || _pricePerTick <= 0)
                return modeLots;

            var slPoints = slTicks * _pricePerTick;
            var maxByMarginRisk = ComputeMaxLotsByMarginAndRisk(GetSizingEquity(), _marginPerContract, slPoints);
            if (maxByMarginRisk <= 0)
            {
                RecordMarginSizingBlock("Insufficient equity for margin+risk");
                return 0;
            }

            if (modeLots > maxByMarginRisk)
            {
                // A capped entry still increments the blocked-entries counter, even though it
                // proceeds with fewer lots.
                _sizingMarginBlockedEntries++;
                _lastSizingSkipReason = "Capped by margin+risk";
                return maxByMarginRisk;
            }

            return modeLots;
        }

        /// <summary>
        /// The base lot size is at least 1. Martingale or Kelly can replace it, the margin cap then
        /// applies to those two modes, and `_maxPositionLots` caps the result if it is positive. A
        /// return of 0 means skip the trade.
        /// </summary>
        private int CalculatePositionLots(int slTicks, int tpTicks)
        {
            var fromSize = Math.Max(1, _lotSize);
            var modeLots = _sizingMode switch
            {
                SizingMode.Martingale => CalculateMartingaleLots(tpTicks, fromSize),
                SizingMode.Kelly => CalculateKellyLots(slTicks),
                _ => fromSize,
            };

            if (_sizingMode == SizingMode.Kelly || _sizingMode == SizingMode.Martingale)
                modeLots = ApplyKellyMartingaleMarginCap(modeLots, slTicks);

            if (modeLots <= 0)
                return 0;

            if (_maxPositionLots > 0 && modeLots > _maxPositionLots)
                modeLots = _maxPositionLots;

            return modeLots;
        }

        /// <summary>
        /// Risks a Kelly fraction of equity, limited to `_kellyMaxRiskPct`. Example: equity 20000
        /// and fraction 0.1 give 2000, while 2% gives 400, so the target is 400. An 8-tick stop at
        /// 12.5 per tick gives 100 per lot, so the result is 4 lots.
        /// </summary>
        private int CalculateKellyLots(int slTicks)
        {
            var equityForRisk = _initialCapital > 0 ? _initialCapital + _netDollarPnL : 0m;
            if (equityForRisk <= 0 || slTicks <= 0 || _pricePerTick <= 0)
            {
                // Without equity or valid tick data, it returns the base size, or 0 when skipping
                // is allowed.
                _lastKellyLots = Math.Max(1, _lotSize);
                return _kellyCanSkipTrade ? 0 : _lastKellyLots;
            }

            // A full window with a non-positive fraction means no edge. Depending on
            // `_kellyCanSkipTrade`, the trade is skipped or the base size is used.
            if (_kellyWindow.Count >= _kellyLookback && _kellyFractionForNextTrade <= 0)
            {
                _lastKellyLots = 0;
                if (!_kellyCanSkipTrade)
                    return Math.Max(1, _lotSize);
                return 0;
            }

            var slPoints = slTicks * _pricePerTick;
            var kellyRiskPerTrade = equityForRisk * Math.Max(0m, _kellyFractionForNextTrade);
            var maxRiskPerTrade = equityForRisk * (_kellyMaxRiskPct / 100m);
            // Until the window fills, the fraction is 0, so the target falls back to the
            // maximum-risk amount.
            var targetRiskPerTrade = _kellyFractionForNextTrade > 0
                ? Math.Min(kellyRiskPerTrade, maxRiskPerTrade)
                : maxRiskPerTrade;
            if (slPoints <= 0)
            {
                _lastKellyLots = 0;
                return _kellyCanSkipTrade ? 0 : Math.Max(1, _lotSize);
            }

            // If one lot already exceeds the maximum risk, the trade is skipped even when
            // `_kellyCanSkipTrade` is false.
            if (maxRiskPerTrade < slPoints)
            {
                _lastKellyLots = 0;
                return 0;
            }

            var rawLots = (int)Math.Floor(targetRiskPerTrade / slPoints);
            if (rawLots <= 0)
            {
                _lastKellyLots = 0;
                return 0;
            }

            _lastKellyLots = rawLots;
            return rawLots;
        }

        /// <summary>
        /// Sizes the next trade so its target recovers the accumulated debt: ceil(debt / (tpTicks ×
        /// tick value)), kept between the base lots and `_maxMartingaleLots`. Example: debt 300 and
        /// a 10-tick target at 12.5 give ceil(2.4) = 3 lots.
        /// </summary>
        private int CalculateMartingaleLots(int tpTicks, int baseLots)
        {
            if (_martingaleDebtUsd <= 0 || tpTicks <= 0)
                return baseLots;

            // Debt above the cap halts trading. Setting `_dailyLimitHit` also stops entries in
            // OnCalculate until a new day clears it.
            if (_maxMartingaleDebtUsd > 0 && _martingaleDebtUsd > _maxMartingaleDebtUsd)
            {
                _dailyLimitHit = true;
                SetRuntimeState(TradeRuntimeState.Halted, "martingale debt cap");
                AddAudit("HALTED_ENTERED | Martingale debt cap");
                AddAlert("\u26A0\uFE0F Martingale debt cap reached. Trading halted.");
                return 0;
            }

            var pricePerContractTp = tpTicks * _pricePerTick;
            if (pricePerContractTp <= 0)
                return baseLots;

            var recoveryLots = (int)Math.Ceiling(_martingaleDebtUsd / pricePerContractTp);
            return Math.Min(Math.Max(baseLots, recoveryLots), _maxMartingaleLots);
        }

        /// <summary>
        /// Kelly fraction f = (rr × p − (1 − p)) / rr, floored at 0. Example: p = 0.5 and rr = 2
        /// give 0.5 / 2 = 0.25. A non-positive ratio is treated as 1, and the fraction stays 0
        /// until the window holds `_kellyLookback` results.
        /// </summary>
        private void UpdateKellyFraction()
        {
            if (_kellyWindow.Count < _kellyLookback)
            {
                _kellyFractionForNextTrade = 0;
                return;
            }
            var winRate = (decimal)_kellyWindowWins / _kellyWindow.Count;
            var rr = _riskRewardRatio <= 0 ? 1m : _riskRewardRatio;
            _kellyFractionForNextTrade = rr <= 0
                ? 0
                : Math.Max(0m, (rr * winRate - (1m - winRate)) / rr);
        }

        /// <summary>
        /// Keeps a rolling window of trade outcomes. When the window is full, the oldest result is
        /// removed and its win uncounted before the new one is added. The fraction is then
        /// recomputed.
        /// </summary>
        private void PushKellyResult(bool isWin)
        {
            if (_kellyWindow.Count >= _kellyLookback)
            {
                if (_kellyWindow.Dequeue())
                    _kellyWindowWins--;
            }
            _kellyWindow.Enqueue(isWin);
            if (isWin)
                _kellyWindowWins++;
            UpdateKellyFraction();
        }

        /// <summary>
        /// Computes a volume-weighted average of typical price (H + L + C) / 3 with standard
        /// deviation, anchored to the VWAP session window. It falls back to 21:30–04:00 wall time
        /// when the settings fail to parse. Bars outside the window, or without enough data, get
        /// zeros.
        /// </summary>
        private void UpdateVwapForBar(int bar)
        {
            if (!_enableVwapFilter && !_showVwap)
            {
                ZeroVwap(bar);
                return;
            }

            if (!IsValidBarIndex(bar))
            {
                ZeroVwap(bar);
                return;
            }

            var c = GetCandleSafe(bar);
            if (c == null)
            {
                ZeroVwap(bar);
                return;
            }

            var wall = ToSessionWallTime(c.Time);
            if (!TryParseHHmm(_vwapSessionStart, out var st))
                st = new TimeSpan(21, 30, 0);
            if (!TryParseHHmm(_vwapSessionEnd, out var en))
                en = new TimeSpan(4, 0, 0);

            var segId = GetSessionSegmentId(wall, st, en);
            if (segId < 0)
            {
                ZeroVwap(bar);
                return;
            }

            // A new session segment discards every stored bar and resets the accumulator, so VWAP
            // restarts at each session.
            if (segId != _vwapCustomSegId)
            {
                _vwapBarsByIndex.Clear();
                _vwapAccumulator.Reset();
                _vwapCustomSegId = segId;
            }

            // Recalculating the same bar, as on live ticks, first removes its previous
            // contribution so volume is not counted twice.
            if (_vwapBarsByIndex.TryGetValue(bar, out var existing) &&
                existing.SegmentId == segId)
            {
                _vwapAccumulator.Remove(existing.TypicalPrice, existing.Volume);
            }

            var vol = Math.Max(0, c.Volume);
            if (vol > 0)
            {
                var tp = (c.High + c.Low + c.Close) / 3m;
                _vwapAccumulator.Add(tp, vol);
                _vwapBarsByIndex[bar] = new VwapBarData
                {
                    SegmentId = segId,
                    TypicalPrice = tp,
                    Volume = vol,
                };
            }
            else
            {
                // A zero-volume bar contributes nothing, and any stored entry for it is discarded.
                _vwapBarsByIndex.Remove(bar);
            }

            if (!_vwapAccumulator.TryGetVwapAndSd(out var vwap, out var sd))
            {
                ZeroVwap(bar);
                return;
            }

            _vwapPlot[bar] = vwap;
            _vwapSdPlot[bar] = sd;

            // Bands use the sorted levels. Example: VWAP 100, SD 2 and level 1 give bands at 102
            // and 98.
            if (_showVwap || !_silentBacktestMode)
            {
                GetOrderedVwapLevels(out var l1, out var l2, out var l3);
                _vwapUpper1[bar] = vwap + l1 * sd;
                _vwapUpper2[bar] = vwap + l2 * sd;
                _vwapUpper3[bar] = vwap + l3 * sd;
                _vwapLower1[bar] = vwap - l1 * sd;
                _vwapLower2[bar] = vwap - l2 * sd;
                _vwapLower3[bar] = vwap - l3 * sd;
            }
        }

        /// <summary>
        /// Zero marks no VWAP for the bar. The zone filter treats a zero midline or SD as filter
        /// off.
        /// </summary>
        private void ZeroVwap(int bar)
        {
            _vwapPlot[bar] = _vwapSdPlot[bar] = 0;
            if (_showVwap || !_silentBacktestMode)
            {
                _vwapUpper1[bar] = _vwapUpper2[bar] = _vwapUpper3[bar] = 0;
                _vwapLower1[bar] = _vwapLower2[bar] = _vwapLower3[bar] = 0;
            }
        }

        /// <summary>
        /// Sorts the three SD multipliers with three swaps, then forces them positive and strictly
        /// increasing with a gap of at least 0.01. Example: 2, 0, 1 sorts to 0, 1, 2 and becomes
        /// 0.01, 1, 2. Example: 1, 1, 1 becomes 1, 1.01, 1.02.
        /// </summary>
        private void GetOrderedVwapLevels(out decimal l1, out decimal l2, out decimal l3)
        {
            var a = _vwapStd1;
            var b = _vwapStd2;
            var c = _vwapStd3;

            if (a > b) (a, b) = (b, a);
            if (b > c) (b, c) = (c, b);
            if (a > b) (a, b) = (b, a);

            const decimal epsilon = 0.01m;
            l1 = a <= 0 ? epsilon : a;
            l2 = b <= l1 ? l1 + epsilon : b;
            l3 = c <= l2 ? l2 + epsilon : c;
        }

        private void ApplyVwapSeriesVisibility()
        {
            // VWAP lines are hidden when the indicator moves to its own equity panel. The SD
            // series is always hidden because it exists only for calculation.
            var showVwapLines = _showVwap && _equityCurveDisplay != EquityCurveDisplayMode.NewPanel;
            _vwapPlot.IsHidden = !showVwapLines;
            _vwapUpper1.IsHidden = _vwapUpper2.IsHidden = _vwapUpper3.IsHidden = !showVwapLines;
            _vwapLower1.IsHidden = _vwapLower2.IsHidden = _vwapLower3.IsHidden = !showVwapLines;
            _vwapSdPlot.IsHidden = true;
        }

        /// <summary>
        /// The NewPanel mode locks the indicator into a separate panel and hides the arrows and
        /// trade lines there. Chart mode restores the arrows, shows the trade lines according to
        /// `_showTradeLines`, and hides the equity plot only when it is Off.
        /// </summary>
        private void ApplyEquityCurveLayout()
        {
            if (_equityCurveDisplay == EquityCurveDisplayMode.NewPanel)
            {
                Panel = "NewPanel";
                DenyToChangePanel = true;
                _equityPlot.IsHidden = false;
                _arrowsUp.IsHidden = _arrowsDown.IsHidden = true;
                _longEntry.IsHidden = _shortEntry.IsHidden = _slLong.IsHidden = _tpLong.IsHidden = true;
                _slShort.IsHidden = _tpShort.IsHidden = _actTpLong.IsHidden = _actTpShort.IsHidden = true;
                ApplyVwapSeriesVisibility();
            }
            else
            {
                Panel = "Chart";
                DenyToChangePanel = false;
                _equityPlot.IsHidden = _equityCurveDisplay == EquityCurveDisplayMode.Off;
                _arrowsUp.IsHidden = _arrowsDown.IsHidden = false;
                var showTradeLines = _showTradeLines;
                _longEntry.IsHidden = _shortEntry.IsHidden = !showTradeLines;
                _slLong.IsHidden = _tpLong.IsHidden = !showTradeLines;
                _slShort.IsHidden = _tpShort.IsHidden = !showTradeLines;
                _actTpLong.IsHidden = _actTpShort.IsHidden = !showTradeLines;
                ApplyVwapSeriesVisibility();
            }
        }
    }
}
