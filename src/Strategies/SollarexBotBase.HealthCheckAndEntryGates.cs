/*
 * Manages an open trade's protection, periodic health checks, reset on recalculation, VWAP
 * warm-up, run-mode gates and entry checks for a five-candle reversal pattern. A fill event goes
 * through TryRefreshEntryFillAndProtection, which calls RecordEntryFill and, if the entry or
 * target moved or a protective leg is missing, SubmitProtectionAfterFill cancels every active
 * order and places new ones. HealthCheck is throttled by _lastHealthCheckUtc and compares
 * _runtimeState with the broker position, then retries flattening, rebuilds protection or cancels
 * stale orders and predictive entries. Broker order and position fields are read by property name
 * through reflection, and any value that cannot be read becomes 0. OnRecalculate clears the shared
 * trade, order, statistics and cache state unless a silent backtest is running.
 */
#nullable enable

using System;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Returns false if the strategy is not running, there is no live trade, neither an order
        /// nor a position is given, or RecordEntryFill rejects the fill. Otherwise it returns true,
        /// whether or not protection had to be rebuilt.
        /// </summary>
        private bool TryRefreshEntryFillAndProtection(ATAS.DataFeedsCore.Order? order, string source, ATAS.DataFeedsCore.Position? position = null)
        {
            if (!IsStrategyRunning() || _liveTrade == null)
                return false;

            if (order == null && position == null)
                return false;

            // Snapshot taken before RecordEntryFill overwrites the values, so that a price move
            // caused by this fill can be detected.
            decimal previousEntry = _liveTrade.ActualEntryPrice;
            decimal previousTp = _liveTrade.ActualTakeProfit;

            if (!RecordEntryFill(order, source, position))
                return false;

            decimal tickSize = GetTickSize();
            // A non-positive previous value means this is the first fill, which always counts as a
            // change. The tolerance is just over half a tick: with a 0.25 tick it is 0.1275, so a
            // one-tick move counts as a change and sub-tick rounding does not.
            bool entryChanged = previousEntry <= 0m ||
                Math.Abs(previousEntry - _liveTrade.ActualEntryPrice) > tickSize * 0.51m;
            bool tpChanged = previousTp <= 0m ||
                Math.Abs(previousTp - _liveTrade.ActualTakeProfit) > tickSize * 0.51m;
            // Only checked when a TP is working. A TP that is absent is handled by the
            // HasWorkingTpOrder test in the condition below.
            bool tpMismatch = HasWorkingTpOrder() &&
                IsProtectivePriceMismatch(GetWorkingTpPrice(), _liveTrade.ActualTakeProfit, tickSize);

            // Protection is resubmitted if the entry or target moved, if the working TP is at the
            // wrong price, or if a leg the exit mode places is missing (only FixedTpSl places a TP).
            // SubmitProtectionAfterFill cancels all active orders first, so both legs are always
            // rebuilt together.
            if (entryChanged || tpChanged || tpMismatch || !HasWorkingSlOrder() || (_exitMode == ExitMode.FixedTpSl && !HasWorkingTpOrder()))
                SubmitProtectionAfterFill(source + "-reprotect");

            // Advances only out of EntrySubmitted. A refill that arrives in a later state leaves
            // the state unchanged.
            if (_runtimeState == TradeRuntimeState.EntrySubmitted)
                SetRuntimeState(TradeRuntimeState.EntryFilled, source, true);

            return true;
        }

        /// <summary>
        /// Prefers the order's average fill price, falls back to the position's average open price,
        /// and returns 0 when neither is positive. For example, an order fill of 0 with a position
        /// price of 4500.25 gives 4500.25. The order's limit Price is logged only for comparison
        /// and is never used as the fill.
        /// </summary>
        private decimal ResolveBrokerEntryFillPrice(ATAS.DataFeedsCore.Order? order, ATAS.DataFeedsCore.Position? position = null)
        {
            decimal orderFill = order != null
                ? GetOrderDecimal(order, "AveragePrice", "AvgPrice", "FillPrice", "ExecutionPrice", "AvgFillPrice")
                : 0m;
            decimal positionFill = position != null
                ? GetObjectDecimal(position, "AveragePrice", "AvgPrice", "OpenPrice", "AverageOpenPrice", "Price")
                : 0m;
            // A zero or negative order value also falls back to the position value.
            decimal fill = orderFill > 0m ? orderFill : positionFill;

            AgentDebugLog(
                "H1",
                "ResolveBrokerEntryFillPrice",
                new { orderFill, positionFill, picked = fill, orderPrice = order != null ? GetOrderDecimal(order, "Price") : 0m },
                "entry-fill");

            return fill;
        }

        /// <summary>
        /// Does nothing without a running strategy and a live trade. If no target is known yet, it
        /// derives one from the actual entry and the stop.
        /// </summary>
        private void SubmitProtectionAfterFill(string source)
        {
            if (!IsStrategyRunning() || _liveTrade == null)
                return;

            // Needs a real entry price. Without one, no target can be derived and the method exits
            // on the next check, leaving the existing orders in place.
            if (_liveTrade.ActualTakeProfit <= 0m && _liveTrade.ActualEntryPrice > 0m)
            {
                // For example, a Long with entry 100, stop 98 and a risk-reward ratio of 2 gets a
                // target of 100 + 2 × 2 = 104. TakeProfit is kept equal to ActualTakeProfit.
                _liveTrade.ActualTakeProfit = CalculateTakeProfitFromEntry(
                    _liveTrade.Direction,
                    _liveTrade.ActualEntryPrice,
                    _liveTrade.StopLoss);
                _liveTrade.TakeProfit = _liveTrade.ActualTakeProfit;
            }

            if (_liveTrade.ActualTakeProfit <= 0m)
                return;

            // Every active order is cancelled first, so old and new SL/TP legs never work side by
            // side.
            CancelAllActiveOrders("pre-protection " + source);
            SubmitProtectionOrders(source, requireActTp: true);
        }

        /// <summary>
        /// A zero or negative price on either side counts as a mismatch, which forces a resubmit.
        /// With tick 0.25, an order at 101.25 against a target of 101.00 differs by 0.25, which
        /// exceeds 0.1275, so the result is true. An unknown tick size falls back to a fixed
        /// tolerance of 0.01.
        /// </summary>
        private static bool IsProtectivePriceMismatch(decimal orderPrice, decimal targetPrice, decimal tickSize)
        {
            if (targetPrice <= 0m || orderPrice <= 0m)
                return true;

            decimal tol = tickSize > 0m ? tickSize * 0.51m : 0.01m;
            return Math.Abs(orderPrice - targetPrice) > tol;
        }

        /// <summary>
        /// Uses the tracked active TP order first and the trade's own TpOrder second. Returns 0
        /// when neither exists or no listed price property can be read.
        /// </summary>
        private decimal GetWorkingTpPrice()
        {
            var order = _activeTpOrder ?? _liveTrade?.TpOrder;
            if (order == null)
                return 0m;

            return GetOrderDecimal(order, "Price", "StopPrice", "TriggerPrice", "AveragePrice");
        }

        private static decimal GetOrderDecimal(ATAS.DataFeedsCore.Order order, params string[] propertyNames)
        {
            return GetObjectDecimal(order, propertyNames);
        }

        /// <summary>
        /// Tries the property names in order and returns the first one that exists and holds a
        /// decimal, double, float, int or long. A property that exists but holds 0 also ends the
        /// search with 0. A missing property, a null value, or an exception during the read or cast
        /// (for example a NaN double) moves on to the next name.
        /// </summary>
        private static decimal GetObjectDecimal(object target, params string[] propertyNames)
        {
            foreach (string name in propertyNames)
            {
                try
                {
                    var value = target.GetType().GetProperty(name)?.GetValue(target);
                    if (value is decimal d) return d;
                    if (value is double db) return (decimal)db;
                    if (value is float f) return (decimal)f;
                    if (value is int i) return i;
                    if (value is long l) return l;
                }
                catch
                {
                }
            }

            return 0m;
        }

        /// <summary>
        /// Works like GetObjectDecimal but returns an int, truncating fractional values toward zero
        /// (2.9 becomes 2). A conversion that throws is swallowed and the next name is tried.
        /// </summary>
        private static int GetOrderInt(ATAS.DataFeedsCore.Order order, params string[] propertyNames)
        {
            foreach (string name in propertyNames)
            {
                try
                {
                    var value = order.GetType().GetProperty(name)?.GetValue(order);
                    if (value is int i) return i;
                    if (value is long l) return (int)l;
                    if (value is decimal d) return (int)d;
                    if (value is double db) return (int)db;
                    if (value is float f) return (int)f;
                }
                catch
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares the trade's direction with the sign of the broker position. A flat position, or
        /// one on the same side as the trade, needs no action. A position on the opposite side
        /// triggers an alert and an exit request classed as a stop loss.
        /// </summary>
        private void CheckUnexpectedReversePosition()
        {
            if (_liveTrade == null) return;
            decimal actualPosition = GetActualPosition();
            bool reverseLong = _liveTrade.Direction == TradeDirection.Long && actualPosition < 0;
            bool reverseShort = _liveTrade.Direction == TradeDirection.Short && actualPosition > 0;
            if (!reverseLong && !reverseShort) return;
            AddAlert("⚠️ Unexpected reverse position detected — emergency flatten.");
            RequestExit("Unexpected Reverse Position", TradeExit.StopLoss);
        }
        /// <summary>
        /// Historical bars never reach HealthCheck. Only the bar equal to CurrentBar does, and only
        /// while the strategy runs.
        /// </summary>
        private void MaybeHealthCheck(int bar)
        {
            // OnCalculate 阶段写交易状态会触发历史图表重建循环，只允许在策略运行后的 OnBarUpdate 检查。
            if (!IsStrategyRunning() || bar != CurrentBar)
                return;
            HealthCheck();
        }

        /// <summary>
        /// Runs at most once per HealthCheckIntervalSeconds. With an interval of 5 seconds and a
        /// last check 3 seconds ago, the pass is skipped. The status is reset to OK on each pass,
        /// and the checks below run in a fixed order. Some checks return early, while others let a
        /// later check overwrite the status and action.
        /// </summary>
        private void HealthCheck()
        {
            if (!_enableHealthCheck || !IsStrategyRunning()) return;
            var now = DateTime.UtcNow;
            if (_lastHealthCheckUtc != DateTime.MinValue &&
                (now - _lastHealthCheckUtc).TotalSeconds < HealthCheckIntervalSeconds)
                return;
            _lastHealthCheckUtc = now;
            _healthStatus = "OK";
            _healthAction = "";

            decimal actualPosition = GetActualPosition();
            // The cast truncates, so a fractional position such as 0.5 counts as 0 lots and is
            // treated as flat.
            int actualLots = (int)Math.Abs(actualPosition);
            // Halted counts as flat here, so a position left open during a daily halt is caught by
            // the flat-but-position check.
            bool flat = _runtimeState == TradeRuntimeState.Flat || _runtimeState == TradeRuntimeState.Halted;

            // ── Session no-entry / force flatten ──
            if (IsValidBarIndex(CurrentBar) && ShouldForceFlatForSession(CurrentBar, out _))
            {
                _healthStatus = "WARN";
                _healthAction = "Session end — force flatten";
                TryEnforceSessionFlat(CurrentBar);
                return;
            }

            // ── Flat but position exists ──
            if (flat && actualLots > 0)
            {
                _healthStatus = "ERROR";
                _healthAction = "Flat state has broker position";
                SetRuntimeState(TradeRuntimeState.Recovering, "health flat but has position", true);
                AddAudit($"HEALTH_ERROR | {_healthAction} | pos={actualPosition}");
                RequestExit("HealthCheck FlatHasPosition", TradeExit.StopLoss);
                return;
            }

            // ── WaitingFlat timeout ──
            if (_runtimeState == TradeRuntimeState.WaitingFlat)
            {
                double elapsedSeconds = (now - _stateChangedUtc).TotalSeconds;
                if (elapsedSeconds > _waitingFlatTimeoutSeconds)
                {
                    if (actualLots > 0)
                    {
                        _healthStatus = "ERROR";
                        _healthAction = "WaitingFlat timeout";
                        AddAudit($"HEALTH_ERROR | {_healthAction} | pos={actualPosition}");
                        // The counter is compared before it is incremented. With
                        // _maxFlattenRetries at 3, timeouts seen at counts 0, 1 and 2 retry a
                        // market close, and the one seen at count 3 enters Error. OnRecalculate
                        // resets the counter.
                        if (_flattenRetryCount++ >= _maxFlattenRetries)
                        {
                            SetRuntimeState(TradeRuntimeState.Error, "max flatten retries exceeded", true);
                            AddAudit("ERROR_ENTERED | Max flatten retries exceeded");
                        }
                        else
                        {
                            SetRuntimeState(TradeRuntimeState.Recovering, "waiting flat retry", true);
                            ClosePositionMarket("HealthCheck WaitingFlat Timeout");
                        }
                        return;
                    }
                    else
                    {
                        // The position closed on its own, so leftover orders are cancelled and the
                        // state returns to Halted if the daily limit was hit, or Flat otherwise.
                        // Because `flat` was computed at the start of the pass, the
                        // stale-protection check below does not see this new state until the next
                        // pass.
                        CancelAllActiveOrders("health waiting flat resolved");
                        SetRuntimeState(_dailyLimitHit ? TradeRuntimeState.Halted : TradeRuntimeState.Flat,
                            "health waiting flat resolved", true);
                        _liveOrderPending = false;
                    }
                }
            }

            // ── ExitSubmitted timeout ──
            if (_runtimeState == TradeRuntimeState.ExitSubmitted)
            {
                double elapsedSeconds = (now - _stateChangedUtc).TotalSeconds;
                if (elapsedSeconds > _exitSubmittedTimeoutSeconds)
                {
                    // The status is WARN even when the position is already gone. Only a remaining
                    // position consumes a retry from the same counter that WaitingFlat uses.
                    _healthStatus = "WARN";
                    _healthAction = "ExitSubmitted timeout";
                    if (actualLots > 0)
                    {
                        if (_flattenRetryCount++ >= _maxFlattenRetries)
                        {
                            SetRuntimeState(TradeRuntimeState.Error, "exit timeout retries exceeded", true);
                            AddAudit("ERROR_ENTERED | Exit timeout retries exceeded");
                        }
                        else
                        {
                            SetRuntimeState(TradeRuntimeState.Recovering, "exit timeout retry", true);
                            ClosePositionMarket("HealthCheck Exit Timeout");
                        }
                    }
                }
            }

            // ── Flat with stale protection ──
            if (flat && actualLots == 0)
            {
                // These orders are still tracked although the state is flat and no lots are held,
                // so they are cancelled.
                if (_activeSlOrder != null || _activeTpOrder != null)
                {
                    _healthStatus = "WARN";
                    _healthAction = "Flat with stale protection";
                    CancelAllActiveOrders("health flat stale protection");
                }
            }

            // ── Predictive pending checks ──
            HealthCheckPredictivePending(now);

            // ── InPosition without protection ──
            if (HasAnyOpenPosition() && _liveTrade != null &&
                (_runtimeState == TradeRuntimeState.EntryFilled ||
                 _runtimeState == TradeRuntimeState.ProtectionSubmitted ||
                 _runtimeState == TradeRuntimeState.PositionOpen) &&
                actualLots > 0 && !IsWithinProtectionGracePeriod())
            {
                HealthCheckProtectionAfterEntry(actualLots);
            }
        }

        /// <summary>
        /// Checks run in this order: daily halt, session end, flat with no position, missing order
        /// reference, then expiry. The first three cancel and stop. A missing order reference only
        /// warns. Expiry applies only when ExpiryBar is positive: with ExpiryBar 120, the entry
        /// survives bar 120 and is cancelled on bar 121.
        /// </summary>
        private void HealthCheckPredictivePending(DateTime now)
        {
            if (_pendingPredictiveEntry == null) return;
            var p = _pendingPredictiveEntry;

            if (_dailyLimitHit)
            {
                _healthStatus = "WARN";
                _healthAction = "Cancel predictive — daily halt";
                CancelPredictiveEntry(PredictiveCancelReason.RiskLimit, "health daily halt");
                return;
            }
            if (_cancelPredictiveOnSessionEnd && IsValidBarIndex(CurrentBar))
            {
                var barNow = GetCandleSafe(CurrentBar);
                if (barNow != null && !IsWithinTradingSession(barNow.Time))
                {
                    _healthStatus = "WARN";
                    _healthAction = "Cancel predictive — session end";
                    CancelPredictiveEntry(PredictiveCancelReason.SessionEnd, "health session end");
                    return;
                }
            }

            // A pending predictive entry while flat with no broker position is treated as stale
            // and cancelled as pattern-invalidated.
            if (_runtimeState == TradeRuntimeState.Flat && GetActualPosition() == 0m)
            {
                _healthStatus = "WARN";
                _healthAction = "Stale predictive pending while flat";
                AddAudit("HEALTH_WARN | stale predictive pending | id=" + p.TradeId);
                CancelPredictiveEntry(PredictiveCancelReason.PatternInvalidated, "health stale pending");
                return;
            }

            // The entry is flagged as submitted, but no order object or id is held. This is only
            // recorded and the pending entry is kept.
            if (p.LiveOrderSubmitted && p.EntryOrder == null && p.EntryOrderId == null)
            {
                _healthStatus = "WARN";
                _healthAction = "Predictive missing order ref";
                AddAudit("HEALTH_WARN | missing order ref | " + p.TradeId);
            }

            if (p.ExpiryBar > 0 && CurrentBar > p.ExpiryBar)
                CancelPredictiveEntry(PredictiveCancelReason.Expired, "health expiry");
        }

        /// <summary>
        /// A missing SL is fixed first and the method returns, so a missing TP is handled on a
        /// later pass. Both resubmits pass requireActTp false, unlike the post-fill path.
        /// </summary>
        private void HealthCheckProtectionAfterEntry(int actualLots)
        {
            if (actualLots <= 0 || _liveTrade == null) return;
            if (!HasWorkingSlOrder())
            {
                _healthStatus = "ERROR";
                _healthAction = "Entry filled without SL";
                AddAudit("HEALTH_ERROR | filled without SL | " + _currentTradeId);
                SubmitProtectionOrders("health post-fill", requireActTp: false);
                return;
            }
            // A TP is required only in the fixed SL/TP exit mode.
            if (_exitMode == ExitMode.FixedTpSl && !HasWorkingTpOrder())
            {
                _healthStatus = "WARN";
                _healthAction = "Entry filled without TP";
                AddAudit("HEALTH_WARN | filled without TP | " + _currentTradeId);
                SubmitProtectionOrders("health post-fill TP", requireActTp: false);
            }
        }

        /// <summary>
        /// Trailing takes precedence over break-even. The break-even class applies only if the stop
        /// lies within half a tick of the computed break-even price. With tick 0.25, the tolerance
        /// is 0.125. The comparison uses the planned EntryPrice, not ActualEntryPrice. Without a
        /// live trade, the result is StopLoss.
        /// </summary>
        private TradeExit ClassifyCurrentStop()
        {
            if (_liveTrade == null)
                return TradeExit.StopLoss;
            if (_liveTrade.TrailingActivated)
                return TradeExit.TrailingStop;
            if (!_liveTrade.BreakEvenApplied)
                return TradeExit.StopLoss;

            decimal tickSize = GetTickSize();
            decimal tol = tickSize > 0m ? tickSize / 2m : 0.0001m;
            decimal breakEvenStop = tickSize > 0m
                ? CalculateBreakEvenStopPrice(_liveTrade.Direction, _liveTrade.EntryPrice, tickSize)
                : _liveTrade.EntryPrice;

            if (Math.Abs(_liveTrade.StopLoss - breakEvenStop) <= tol)
                return TradeExit.BreakEven;

            return TradeExit.StopLoss;
        }
        /// <summary>
        /// Returns false if either order is null, including when both are. Otherwise the orders
        /// match by reference, or by non-blank Id strings that are equal.
        /// </summary>
        private static bool IsSameOrder(ATAS.DataFeedsCore.Order? left, ATAS.DataFeedsCore.Order? right)
        {
            if (left == null || right == null)
                return false;

            if (ReferenceEquals(left, right))
                return true;

            string? leftId = Convert.ToString(left.Id);
            string? rightId = Convert.ToString(right.Id);

            return !string.IsNullOrWhiteSpace(leftId) && leftId == rightId;
        }
        /// <summary>
        /// In silent backtest mode, nothing is reset while the bar loop is active, and otherwise
        /// only the silent core state is reset. In all other cases, the live trade, order
        /// references, throttles, statistics, annotations and caches go back to their initial
        /// values. A per-run field that is not cleared here keeps its value across a chart
        /// recalculation.
        /// </summary>
        protected override void OnRecalculate()
        {
            base.OnRecalculate();

            // 静默 WFO 的 OnRecalculate 不得清空外层已预计算的核心数组；
            // 外层用 _silentBacktestBarLoopActive 守卫，仅在 loop 之外才重置。
            if (_silentBacktestMode)
            {
                if (_silentBacktestBarLoopActive)
                    return;

                // Safety fallback：若静默回放异常路径漏掉入口反射/LogStrategy 包装，
                // 不再让 ATAS 原生 OnRecalculate 触发 UI 同步 LogStrategy。
                ResetSilentBacktestCoreState();
                return;
            }
            _liveTrade = null;
            _activeSlOrder = null;
            _activeTpOrder = null;
            _liveOrderPending = false;
            _lastEntryBar = -1;
            SetRuntimeState(TradeRuntimeState.Flat, "recalculate", true);
            _currentTradeId = null;
            _entryLockUntilUtc = DateTime.MinValue;
            _sessionFlattenBar = -1;
            // MinValue turns off the throttle in HealthCheck, so the first check after a
            // recalculation runs immediately.
            _lastHealthCheckUtc = DateTime.MinValue;
            _healthStatus = "OK";
            _healthAction = "";
            _flattenRetryCount = 0;
            _currentOcoGroupId = null;
            _lastSubmittedEntryBar = -1;
            _submittedEntryBars.Clear();
            _submittedEntryBarQueue.Clear();
            _chartTypeDetected = false;

            // ── Reset statistics ──
            _totalTrades = 0; _wins = 0; _losses = 0; _breakEvens = 0; _timeouts = 0; _sessionEndExits = 0;
            _netTicks = 0; _sumWinTicks = 0; _sumLossTicks = 0;
            _netDollarPnL = 0; _fillDollarPnL = 0; _slippageDollarPnL = 0; _commissionDollarPnL = 0;
            _allModelTicks = 0; _allModelTrades = 0; _fillEvDollarSum = 0; _fillEvTrades = 0;
            _exAmbiguousTicks = 0; _exAmbiguousTrades = 0; _ambiguousOnlyTicks = 0; _ambiguousOnlyTrades = 0;
            _sumMfeTicks = 0; _sumMaeTicks = 0; _sumGivebackTicks = 0; _mfeMaeTrades = 0;
            _maxConsecWins = 0; _maxConsecLosses = 0; _curConsecWins = 0; _curConsecLosses = 0;
            _totalLotsTraded = 0; _peakLotsUsed = 0; _sizingMarginBlockedEntries = 0;
            _marginRequiredAlertShown = false; _ambiguousFillCount = 0;
            _martingaleDebtUsd = 0m;
            _maxLossStreakDrawdownPct = 0m;
            _curLossStreakStartEquity = _curLossStreakLossUsd = 0m;
            _lastClosedLossStreakLength = 0;
            _lossStreakLenCounts.Clear();
            _totalLossStreaks = 0;
            _doublingCount = 0; _doublingDates.Clear(); _doublingBars.Clear();
            _kellyWindow.Clear();
            _kellyWindowWins = 0;
            _kellyFractionForNextTrade = 0m;
            _lastKellyLots = 0;
            _dailyLossResetBar = -1;
            _dailyLossAccum = 0;
            _dailyLimitHit = false;
            _dailyFlattenSubmitted = false;

            _historicalAnnotations.Clear();
            _liveAnnotations.Clear();
            ClearAllSignalArrows();
            _nextTradeNo = 0;
            // Clearing the flag lets WarmVwapFromHistory replay the history again, and the
            // MinValue segment id forces the session start to be recomputed.
            _vwapWarmedFromHistory = false;
            _vwapCustomSegId = int.MinValue;
            ResetVwapState();
            _domStrengthHistory.Clear();
            _startupStateSynced = false;
            _longWins = _longLosses = _shortWins = _shortLosses = 0;
            _longSumWinTicks = _longSumLossTicks = 0;
            _shortSumWinTicks = _shortSumLossTicks = 0;
            _lastSizingSkipReason = "";
            _footprintDataAvailable = true;
            _footprintReadErrors = 0;
            _footprintLastOkBar = -1;
            _footprintLastErrorBar = -1;
            _lastFootprintStatus = "Not checked";
            _footprintLevelsCache.Clear();
            _footprintMarkers.Clear();
            _pendingFootprintSignals.Clear();
            _processedSignalIds.Clear();
            _drawnFootprintMarkerIds.Clear();
            _pendingPredictiveEntry = null;
            _lastActualFillBar = -1;
            _runModeLogged = false;
            _reconciliationExportDone = false;
        }

        /// <summary>
        /// Runs once until the flag is cleared. It replays bars 0 through CurrentBar − 1 and skips
        /// the current bar. With CurrentBar 500, bars 0–499 are replayed. A negative CurrentBar
        /// replays nothing.
        /// </summary>
        private void WarmVwapFromHistory()
        {
            if (_vwapWarmedFromHistory) return;
            // Ensure the custom algo VWAP segment id is recomputed
            // against the *current* OnCalculate session. Otherwise an indicator
            // restart within the same ATAS process keeps the previous segment
            // id and refuses to accumulate over the fresh history this loop
            // is about to replay.
            _vwapCustomSegId = int.MinValue;
            ResetVwapState();
            int end = Math.Max(0, CurrentBar);
            for (int bar = 0; bar < end; bar++)
            {
                if (!IsValidBarIndex(bar)) continue;
                UpdateVwapForBar(bar);
            }
            _vwapWarmedFromHistory = true;
        }

        /// <summary>
        /// Clears both the per-bar VWAP map and the running accumulator. Callers reset the segment
        /// id separately.
        /// </summary>
        private void ResetVwapState()
        {
            _vwapBarsByIndex.Clear();
            _vwapAccumulator.Reset();
        }

        /// <summary>
        /// 静默 WFO 试验前：重置日线/VWAP 累加器，并回放 loopStart 之前 K 线以恢复 warming 状态，
        /// 避免 WFO 窗口从序列头起算时沿用上一次 run 的 accumulator / 长度 varies。
        /// </summary>
        private void PrimeVwapForSilentTrial(int loopStart)
        {
            // 与 WarmVwapFromHistory 对称，强制下一次 GetCustomAlgoSegmentId
            // 重算 session 起点。否则 trial 2 复用 trial 1 缓存的 segment id，
            // 由于新数组系列更短，UpdateVwapForBar 在 warm-up 段会被跳过累计，
            // 导致 trial #2 起点 VWAP 由 bar-0 兜底值 + 极少量 accumulator 决定（即 0/earlier 相关失配的真因）。
            _vwapCustomSegId = int.MinValue;
            ResetVwapState();
            // 显式设为 false，由 WarmVwapFromHistory 回放后重新置 true。
            _vwapWarmedFromHistory = false;
            // Replays only bars before loopStart, so a loopStart of 0 replays nothing. Unlike
            // WarmVwapFromHistory, the warmed flag stays false afterwards.
            for (int bar = 0; bar < loopStart; bar++)
            {
                if (!IsValidBarIndex(bar)) continue;
                UpdateVwapForBar(bar);
            }
        }
        /// <summary>
        /// Only two results are possible: Backtest when the strategy is not running, and LiveStrict
        /// when it is. The Effective* properties below therefore use the configured values only
        /// when not running.
        /// </summary>
        private StrategyRunMode GetEffectiveRunMode()
        {
            if (!IsStrategyRunning()) return StrategyRunMode.Backtest;
            return StrategyRunMode.LiveStrict;
        }
        private bool UsesPredictiveC4Entry()
        {
            return false;
        }
        private bool UsesC5CloseEntry()
        {
            return true;
        }
        /// <summary>
        /// While the strategy runs, delayed footprint entries are always off. Otherwise the
        /// configured flag applies.
        /// </summary>
        private bool EffectiveAllowDelayedFootprintEntry =>
            GetEffectiveRunMode() switch
            {
                StrategyRunMode.LiveStrict => false,
                StrategyRunMode.LivePredictive => false,
                _ => _allowDelayedFootprintEntry,
            };
        private int EffectiveMaxDelayedEntryBars =>
            GetEffectiveRunMode() switch
            {
                StrategyRunMode.LiveStrict => 0,
                StrategyRunMode.LivePredictive => 0,
                _ => _maxDelayedEntryBars,
            };
        private int EffectiveMaxDelayedEntryDeviationTicks =>
            GetEffectiveRunMode() switch
            {
                StrategyRunMode.LiveStrict => 0,
                StrategyRunMode.LivePredictive => 0,
                _ => _maxDelayedEntryDeviationTicks,
            };
        /// <summary>
        /// Footprint retries are zero while the strategy runs. Otherwise the configured count
        /// applies.
        /// </summary>
        private int EffectiveMaxFootprintRetryCount =>
            GetEffectiveRunMode() == StrategyRunMode.LiveStrict ? 0 : _maxFootprintRetryCount;
        private bool EffectiveEnableFastFootprintRetry =>
            GetEffectiveRunMode() switch
            {
                StrategyRunMode.LiveStrict => false,
                StrategyRunMode.LivePredictive => false,
                _ => _enableFastFootprintRetry,
            };
        /// <summary>
        /// UsesC5CloseEntry returns true, so this equals EffectiveAllowDelayedFootprintEntry.
        /// </summary>
        private bool AllowsDelayedFootprintMarketEntry =>
            EffectiveAllowDelayedFootprintEntry && UsesC5CloseEntry();
        /// <summary>
        /// Overwrites the configured fields based on the configured _strategyRunMode, not the
        /// effective mode. LiveStrict zeroes all four delay and retry settings, and LivePredictive
        /// turns off only delayed entry. Any other mode leaves them unchanged, and nothing here
        /// restores the earlier values.
        /// </summary>
        private void ApplyRunModeSideEffects()
        {
            if (_strategyRunMode == StrategyRunMode.LiveStrict)
            {
                _allowDelayedFootprintEntry = false;
                _maxDelayedEntryBars = 0;
                _maxDelayedEntryDeviationTicks = 0;
                _maxFootprintRetryCount = 0;
            }
            else if (_strategyRunMode == StrategyRunMode.LivePredictive)
            {
                _allowDelayedFootprintEntry = false;
            }
        }
        /// <summary>
        /// Logs once per run unless forced. OnRecalculate clears _runModeLogged. The message text
        /// is the same whatever the configured mode.
        /// </summary>
        private void LogRunModeSelected(bool force = false)
        {
            if (_runModeLogged && !force) return;
            _runModeLogged = true;
            LogStrategy("Mode selected: LiveStrict | BacktestModel=disabled | FootprintMode=C5-only");
        }
        /// <summary>
        /// For example, a C4 on bar 250 with Long gives "PRED-C4-250-Long".
        /// </summary>
        private static string BuildPredictiveSignalId(int c4Bar, TradeDirection dir) => $"PRED-C4-{c4Bar}-{dir}";
        /// <summary>
        /// Moves the entry price away from the C4 close in the trade's direction. With 2 offset
        /// ticks and a 0.25 tick, a Long at close 100 enters at 100.50, and a Short at close 100
        /// enters at 99.50.
        /// </summary>
        private decimal CalculatePredictiveEntryPrice(TradeDirection dir, decimal c4Close)
        {
            decimal tick = GetTickSize();
            decimal offset = _predictiveEntryOffsetTicks * tick;
            return dir == TradeDirection.Long ? (c4Close + offset) : (c4Close - offset);
        }
        /// <summary>
        /// The target is the entry plus the risk multiplied by _riskRewardRatio, in the trade's
        /// direction. A Short with entry 100, stop 102 and a ratio of 1.5 gets 100 − 2 × 1.5 = 97.
        /// </summary>
        private decimal CalculateTakeProfitFromEntry(TradeDirection dir, decimal entryPrice, decimal stopLoss)
        {
            return dir == TradeDirection.Long
                ? (entryPrice + (entryPrice - stopLoss) * _riskRewardRatio)
                : (entryPrice - (stopLoss - entryPrice) * _riskRewardRatio);
        }
        /// <summary>
        /// A positive stop-limit offset setting takes precedence. Otherwise the maximum slippage
        /// ticks are used, and a negative value is clamped to 0. With 3 ticks and a 0.25 tick, a
        /// Long predicted at 100 gets a limit of 100.75.
        /// </summary>
        private decimal GetPredictiveStopLimitPrice(TradeDirection dir, decimal predictedEntry)
        {
            decimal tick = GetTickSize();
            int offsetTicksSetting = _predictiveStopLimitOffsetTicks > 0 ? _predictiveStopLimitOffsetTicks : _maxPredictiveEntrySlippageTicks;
            decimal offset = Math.Max(0, offsetTicksSetting) * tick;
            return dir == TradeDirection.Long ? (predictedEntry + offset) : (predictedEntry - offset);
        }
        /// <summary>
        /// Returns null for a null order, a blank Id, or any exception thrown while converting the
        /// Id.
        /// </summary>
        private static string? TryGetOrderId(ATAS.DataFeedsCore.Order? order)
        {
            if (order == null) return null;
            try
            {
                string? id = Convert.ToString(order.Id);
                return string.IsNullOrWhiteSpace(id) ? null : id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Three bearish candles followed by a bullish C4. A candle whose close equals its open
        /// fails both the long and the short setup.
        /// </summary>
        private bool IsC4LongSetup(IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4)
        {
            return c1.Close < c1.Open
                && c2.Close < c2.Open
                && c3.Close < c3.Open
                && c4.Close > c4.Open;
        }

        private bool IsC4ShortSetup(IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4)
        {
            return c1.Close > c1.Open
                && c2.Close > c2.Open
                && c3.Close > c3.Open
                && c4.Close < c4.Open;
        }

        /// <summary>
        /// C5 must be bullish and close above C1's open, which is the level where the three-bar
        /// decline started.
        /// </summary>
        private bool IsC5LongContinuation(IndicatorCandle c1, IndicatorCandle c5)
        {
            return c5.Close > c5.Open && c5.Close > c1.Open;
        }

        private bool IsC5ShortContinuation(IndicatorCandle c1, IndicatorCandle c5)
        {
            return c5.Close < c5.Open && c5.Close < c1.Open;
        }

        /// <summary>
        /// Treats `bar` as C5, so at least four earlier bars are needed. With bar 10, candles 6 to
        /// 10 are used. Any unavailable candle gives false. It repeats the setup and continuation
        /// conditions inline for both directions.
        /// </summary>
        private bool IsCompleteC5PatternBar(int bar)
        {
            if (bar < 4) return false;
            var c1 = GetCandleSafe(bar - 4);
            var c2 = GetCandleSafe(bar - 3);
            var c3 = GetCandleSafe(bar - 2);
            var c4 = GetCandleSafe(bar - 1);
            var c5 = GetCandleSafe(bar);
            if (c1 == null || c2 == null || c3 == null || c4 == null || c5 == null) return false;
            bool longP = c1.Close < c1.Open && c2.Close < c2.Open && c3.Close < c3.Open && c4.Close > c4.Open && c5.Close > c5.Open && c5.Close > c1.Open;
            bool shortP = c1.Close > c1.Open && c2.Close > c2.Open && c3.Close > c3.Open && c4.Close < c4.Open && c5.Close < c5.Open && c5.Close < c1.Open;
            return longP || shortP;
        }

        private bool CanCreateNewEntryOrder(int bar)
        {
            return CanCreateNewEntryOrder(bar, out _);
        }

        /// <summary>
        /// The gates run in order: the live-entry block, then the session, then the minimum bar
        /// spacing, and the first failure sets blockReason. A candle that cannot be read skips the
        /// session gate. With _minBarsBetweenEntries at 3 and the last fill on bar 100, bar 103 is
        /// blocked (3 ≤ 3) and bar 104 passes.
        /// </summary>
        private bool CanCreateNewEntryOrder(int bar, out string? blockReason)
        {
            blockReason = null;

            if (IsLiveEntryBlocked(out string liveBlockReason))
            {
                blockReason = liveBlockReason;
                return false;
            }

            var barCandle = GetCandleSafe(bar);
            if (barCandle != null && !IsWithinTradingSession(barCandle.Time))
            {
                blockReason = "OutOfSession";
                // Only the out-of-session block writes an audit entry. The other blocks report
                // only through blockReason.
                AddAudit("ENTRY_BLOCKED | OutOfSession | " + DescribeSessionContext(barCandle.Time));
                return false;
            }

            if (_lastActualFillBar >= 0 && bar - _lastActualFillBar <= _minBarsBetweenEntries)
            {
                blockReason = "MinBars";
                return false;
            }
            // While running, spacing is also measured from the last submitted entry. Otherwise it
            // is measured from _lastEntryBar. The actual-fill gate above applies in both cases.
            if (IsStrategyRunning())
            {
                if (_lastSubmittedEntryBar >= 0 && bar - _lastSubmittedEntryBar <= _minBarsBetweenEntries)
                {
                    blockReason = "MinBars";
                    return false;
                }
            }
            else
            {
                if (_lastEntryBar >= 0 && bar - _lastEntryBar <= _minBarsBetweenEntries)
                {
                    blockReason = "MinBars";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false if neither side survives. On the minimum-volume reject path, both out
        /// flags stay true, so callers must check the return value before reading them. Volume and
        /// delta are summed over C1–C4, and the bar after C4, which may still be forming, is added
        /// when that scope is selected.
        /// </summary>
        private bool FiltersAllowC4Setup(int c4Bar, IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4, out bool allowLong, out bool allowShort)
        {
            allowLong = true;
            allowShort = true;

            if (_predictiveVolumeDeltaScope != PredictiveVolumeDeltaScope.DisabledInPredictive)
            {
                decimal setupVol = c1.Volume + c2.Volume + c3.Volume + c4.Volume;
                decimal setupDelta = c1.Delta + c2.Delta + c3.Delta + c4.Delta;
                if (_predictiveVolumeDeltaScope == PredictiveVolumeDeltaScope.C1ToC4PlusPartialC5 && IsValidBarIndex(c4Bar + 1))
                {
                    var c5p = GetCandle(c4Bar + 1);
                    setupVol += c5p.Volume;
                    setupDelta += c5p.Delta;
                }
                // The threshold itself fails: with a minimum of 5000, a setup volume of exactly
                // 5000 is rejected for both sides.
                if (_enableVolumeFilter && _minTotalVolume > 0m && setupVol <= _minTotalVolume)
                    return false;
                if (_enableDeltaLongFilter && setupDelta < _deltaLongMinThreshold)
                    allowLong = false;
                if (_enableDeltaShortFilter && setupDelta > _deltaShortMaxThreshold)
                    allowShort = false;
            }

            // The VWAP, footprint and DOM filters run only while at least one side is still
            // allowed, and each of them can only clear a flag.
            if (!allowLong && !allowShort) return false;

            ApplyVwapZoneFilter(c4Bar, ref allowLong, ref allowShort);
            ApplyPredictiveFootprintFilters(c4Bar, c1, c2, c3, c4, ref allowLong, ref allowShort);

            if (_domFilterMode != DomFilterMode.Off)
            {
                // The DOM filter evaluates the current order book for each direction, not the book
                // at the time of the C4 bar.
                ApplyDomFilter(TradeDirection.Long, out bool ok, out _);
                if (!ok) allowLong = false;
                ApplyDomFilter(TradeDirection.Short, out ok, out _);
                if (!ok) allowShort = false;
            }
            return allowLong || allowShort;
        }

        /// <summary>
        /// Does nothing when footprint filtering is off or the mode is not one of the listed cases.
        /// When not running, RequireRealtimeReadyOnly falls back to the C1–C4 filters without
        /// logging. While running, it blocks a side whose check is either DataNotReady or Fail.
        /// </summary>
        private void ApplyPredictiveFootprintFilters(int c4Bar, IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4, ref bool allowLong, ref bool allowShort)
        {
            if (_footprintFilterMode == FootprintFilterMode.Off)
                return;

            switch (_predictiveFootprintMode)
            {
                case PredictiveFootprintMode.DisableFootprintForPredictiveEntry:
                    LogStrategy($"Footprint mode used: {PredictiveFootprintMode.DisableFootprintForPredictiveEntry} (skipped)");
                    return;
                case PredictiveFootprintMode.UseC1ToC4Only:
                case PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill:
                    ApplyFootprintFiltersC1ToC4(c4Bar, c1, c2, c3, c4, ref allowLong, ref allowShort);
                    LogStrategy($"Footprint mode used: {_predictiveFootprintMode} | C4bar={c4Bar}");
                    break;
                case PredictiveFootprintMode.RequireRealtimeReadyOnly:
                    if (!IsStrategyRunning())
                    {
                        ApplyFootprintFiltersC1ToC4(c4Bar, c1, c2, c3, c4, ref allowLong, ref allowShort);
                        return;
                    }
                    var longR = CheckFootprintC1ToC4(c4Bar, TradeDirection.Long, c4);
                    var shortR = CheckFootprintC1ToC4(c4Bar, TradeDirection.Short, c4);
                    if (longR.Status == FootprintCheckStatus.DataNotReady) allowLong = false;
                    else if (longR.Status == FootprintCheckStatus.Fail) allowLong = false;
                    if (shortR.Status == FootprintCheckStatus.DataNotReady) allowShort = false;
                    else if (shortR.Status == FootprintCheckStatus.Fail) allowShort = false;
                    LogStrategy($"Footprint mode used: {PredictiveFootprintMode.RequireRealtimeReadyOnly} | L={longR.Status} S={shortR.Status}");
                    break;
            }
        }

    }
}
