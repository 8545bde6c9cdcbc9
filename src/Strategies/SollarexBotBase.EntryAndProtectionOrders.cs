/*
 * Turns pattern signals into simulated or live trades and keeps the stop-loss and take-profit
 * orders matched to the open position. Pending footprint signals are polled by
 * ProcessPendingFootprintSignals. A passing check leads to EnterTrade when the strategy is
 * running, or to ConfirmPatternEntry when it is not. EnterTrade checks the stop and target
 * distances, sizes the lots, applies the risk and session gates, fills _liveTrade and an
 * annotation, and in live mode sends a market order. The protection methods then build SL and TP
 * orders and send them through SubmitOrderExact. They track each order both in
 * _activeSlOrder/_activeTpOrder and on _liveTrade, and use _protectionSubmittedUtc as a grace
 * window before unacknowledged orders are treated as stale.
 */
using System;
using ATAS.Indicators;
using ATAS.DataFeedsCore;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Enters a trade at most once per pending signal id. A missing signal candle returns
        /// before the id is recorded, so a later call for the same signal can still enter.
        /// </summary>
        private void EnterTradeFromPendingSignal(PendingFootprintSignal pending, FootprintCheckResult fp)
        {
            // The id is added to the processed set only after EnterTrade returns. An early return
            // inside EnterTrade (bad stop, zero lots, out of session) still marks the signal as
            // consumed.
            if (_processedSignalIds.Contains(pending.Id)) return;
            var signalCandle = GetCandleSafe(pending.SignalBar);
            if (signalCandle == null) return;

            // _lastEntryBar is set before EnterTrade runs, so it moves to the signal bar even when
            // EnterTrade rejects the trade.
            _lastEntryBar = pending.SignalBar;
            var signalBar = pending.SignalBar;
            var direction = pending.Direction;
            var plannedEntry = pending.PlannedEntryPrice;
            var sl = pending.StopLossPrice;
            var tp = pending.TakeProfitPrice;

            EnterTrade(signalBar, direction, plannedEntry, sl, tp, arrowOffset: pending.ArrowOffset);
            _processedSignalIds.Add(pending.Id);
        }

        /// <summary>
        /// Polls the queued signals. A signal is checked at once on its first pass, then at most
        /// once per _footprintRetryIntervalMs. Pass may enter and then removes the signal, Fail
        /// removes it, and Missing keeps it until the retry count reaches
        /// EffectiveMaxFootprintRetryCount. Every removal also records the id as processed, so a
        /// signal is never queued twice.
        /// </summary>
        private void ProcessPendingFootprintSignals()
        {
            if (!EffectiveEnableFastFootprintRetry || _pendingFootprintSignals.Count == 0) return;
            DateTime now = DateTime.UtcNow;

            // Walks backwards so RemoveAt(i) shifts only elements already visited.
            for (int i = _pendingFootprintSignals.Count - 1; i >= 0; i--)
            {
                var pending = _pendingFootprintSignals[i];

                // 尚未检查过的待定信号：立刻检查，不等重试间隔
                bool isEarlyImmediate = pending.LastRetryTime == DateTime.MinValue;
                if (!isEarlyImmediate)
                {
                    // With a 500 ms interval and a last retry 300 ms ago, the signal is skipped
                    // this pass; at 500 ms or more it is checked again.
                    if ((now - pending.LastRetryTime).TotalMilliseconds < _footprintRetryIntervalMs)
                        continue;
                }

                // Both fields are updated before the check, so every attempt counts toward the
                // maximum, including one where the candle cannot be read.
                pending.LastRetryTime = now;
                pending.RetryCount++;
                // Bars elapsed since the signal was queued, floored at 0. A signal created at bar
                // 100 and checked at bar 102 gives 2, which is compared with
                // EffectiveMaxDelayedEntryBars below.
                int foundBarDelta = Math.Max(0, CurrentBar - pending.CreatedAtBar);

                // 信号 K 常在收盘后才形成 profile，必须先作废该 K 的快照缓存，否则会读到旧缓存 Missing
                InvalidateFootprintCacheForPattern(pending.SignalBar);

                var signalCandle = GetCandleSafe(pending.SignalBar);
                if (signalCandle == null)
                {
                    // With the candle unavailable, the signal is dropped only once retries are
                    // used up; otherwise it waits for the next interval.
                    if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                    {
                        _processedSignalIds.Add(pending.Id);
                        _pendingFootprintSignals.RemoveAt(i);
                    }
                    continue;
                }

                var fp = CheckFootprint(pending.SignalBar, pending.Direction, signalCandle);

                // A footprint pass is final: the signal is confirmed, then entered or only marked,
                // then removed.
                if (fp.Status == FootprintCheckStatus.Pass)
                {
                    pending.FootprintConfirmed = true;
                    // MarkerDrawn limits the delayed marker to one drawing per signal, whether or
                    // not an entry follows.
                    if (_drawDelayedFootprintMarkers && !pending.MarkerDrawn)
                    {
                        DrawFootprintMarkersForSignal(pending.SignalBar, pending.Direction, delayed: true);
                        pending.MarkerDrawn = true;
                    }

                    string entrySuppressReason = "";
                    bool allowDelayedEntry = false;
                    // Gates are tried in order: delayed entry disabled, then too many bars, then
                    // CanEnterFromPending. With a limit of 1 bar and foundBarDelta 2, the reason
                    // becomes "DelayTooLarge" and no entry is made. Only allowDelayedEntry decides
                    // the entry; the reason text is not used further here.
                    if (!AllowsDelayedFootprintMarketEntry)
                    {
                        entrySuppressReason = "DelayedEntryDisabled";
                    }
                    else if (foundBarDelta > EffectiveMaxDelayedEntryBars)
                    {
                        entrySuppressReason = "DelayTooLarge";
                    }
                    else
                    {
                        allowDelayedEntry = CanEnterFromPending(pending, out entrySuppressReason);
                    }

                    if (allowDelayedEntry)
                    {
                        // When running, the entry goes through EnterTradeFromPendingSignal and can
                        // send orders. Otherwise ConfirmPatternEntry receives the same planned
                        // prices together with the footprint result and the signal id.
                        if (IsStrategyRunning())
                            EnterTradeFromPendingSignal(pending, fp);
                        else
                            ConfirmPatternEntry(pending.SignalBar, pending.Direction,
                                pending.PlannedEntryPrice, pending.StopLossPrice, pending.TakeProfitPrice,
                                pending.ArrowOffset, fp, pending.Id);
                    }
                    else if (_drawDelayedFootprintMarkers)
                    {
                        LogStrategy($"Delayed marker drawn but no delayed entry | id={pending.Id}");
                    }

                    // A passed signal is removed even when no entry was allowed, so it is never
                    // evaluated again.
                    _processedSignalIds.Add(pending.Id);
                    _pendingFootprintSignals.RemoveAt(i);
                    continue;
                }

                // A failed footprint ends the signal at once, whatever its retry count.
                if (fp.Status == FootprintCheckStatus.Fail)
                {
                    _processedSignalIds.Add(pending.Id);
                    _pendingFootprintSignals.RemoveAt(i);
                    continue;
                }

                // Missing：达到最大重试次数后标记 processed，避免无限轮询
                if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                {
                    _processedSignalIds.Add(pending.Id);
                    _pendingFootprintSignals.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// Checks a planned trade, sizes it and records it as _liveTrade. In silent backtest mode
        /// it stops there. Otherwise it adds an annotation and an arrow, and when running it also
        /// sends a market entry order. Every rejection returns without an exception. The stop and
        /// target are first converted to tick distances, measured in the direction of the trade.
        /// </summary>
        private void EnterTrade(int bar, TradeDirection dir, decimal entryPrice, decimal sl, decimal tp,
            decimal? modelEntryForStats = null, decimal? arrowOffset = null)
        {
            decimal tickSize = GetTickSize();
            int slTicks = dir == TradeDirection.Long
                ? ToTicks(entryPrice - sl, tickSize)
                : ToTicks(sl - entryPrice, tickSize);
            int tpTicks = dir == TradeDirection.Long
                ? ToTicks(tp - entryPrice, tickSize)
                : ToTicks(entryPrice - tp, tickSize);
            // Rejects a stop on the wrong side of the entry (for a long, a stop at or above entry)
            // and any non-positive tick distance. This return writes no audit entry.
            if ((dir == TradeDirection.Long && sl >= entryPrice) ||
                (dir == TradeDirection.Short && sl <= entryPrice) ||
                slTicks <= 0 || tpTicks <= 0)
                return;

            // The stop-size filters apply only when the funnel stage cap reaches AfterStop, and a
            // limit of 0 turns that side off. With a minimum of 4 and a maximum of 40, a 3-tick
            // stop is rejected.
            if (_funnelStageCap >= FunnelStageLevel.AfterStop)
            {
                if (_minStopTicks > 0 && slTicks < _minStopTicks) return;
                if (_maxStopTicks > 0 && slTicks > _maxStopTicks) return;
            }

            // Counts trades that got past the stop filters during a silent backtest.
            if (_silentBacktestMode) _funnelCounters.AfterStop++;

            // Reset Kelly lot tracking before calculation
            _lastKellyLots = 0;
            // Sizing uses both tick distances; _lastKellyLots was reset just before so the sizing
            // call starts from zero.
            int lots = CalculatePositionLots(slTicks, tpTicks);
            if (lots <= 0)
            {
                // During a silent backtest with the funnel cap below AfterStop, a zero size is
                // forced to 1 lot so the trade is still counted. In every other case the trade is
                // skipped and the reason is kept for display and audit.
                if (_silentBacktestMode && _funnelStageCap < FunnelStageLevel.AfterStop)
                {
                    lots = 1;
                }
                else
                {
                    _lastSizingSkipReason = $"Sizing returned 0 lots | Mode={_sizingMode} SL={slTicks} TP={tpTicks}";
                    AddAudit($"ENTRY_SKIPPED | {_lastSizingSkipReason}");
                    return;
                }
            }
            else
            {
                // Clears the reason on success so an earlier skip message does not linger.
                _lastSizingSkipReason = "";
            }
            // Counted before the live risk and session gates, so this counter can include trades
            // those gates then block.
            if (_silentBacktestMode) _funnelCounters.TradesTaken++;

            // The live risk gate is checked only while the strategy is running.
            if (IsStrategyRunning() && IsLiveEntryBlocked(out var riskReason))
            {
                AuditLiveEntryBlocked("EnterTrade", riskReason);
                return;
            }

            var barForSession = GetCandleSafe(bar);
            // The session filter uses the signal bar's time; if that candle cannot be read, the
            // check is skipped and the entry goes ahead.
            if (barForSession != null && !IsWithinTradingSession(barForSession.Time))
            {
                AddAudit($"ENTRY_BLOCKED | OutOfSession | {DescribeSessionContext(barForSession.Time)}");
                if (IsStrategyRunning()) AuditLiveEntryBlocked("EnterTrade", "OutOfSession");
                return;
            }

            // Replaces any previous _liveTrade. The actual-fill fields start at the planned
            // values, and ActualTakeProfit starts at 0. The protection code treats 0 as unset and
            // falls back to TakeProfit. The trailing stop starts at the initial stop.
            _liveTrade = new LiveTrade
            {
                Direction = dir,
                EntryBar = bar,
                EntryPrice = entryPrice,
                ActualEntryPrice = entryPrice,
                ActualEntryAvgPrice = entryPrice,
                ActualFilledLots = lots,
                EntryFilledQty = lots,
                StopLoss = sl,
                TakeProfit = tp,
                PredictedTakeProfit = tp,
                ActualTakeProfit = 0,
                Lots = lots,
                TrailingStopPrice = sl,
                TrailingActivated = false,
                ReversalCount = 0,
                LastProcessedBar = bar,
                SameBarExit = false
            };

            // Annotation trade lines: optional; skip creation + repaint during silent backtest (Ctrl+R speed).
            if (_showTradeLines && !_silentBacktestMode)
            {
                // Each direction has its own set of entry, SL and TP line objects.
                if (dir == TradeDirection.Long)
                    DrawTradeLines(_longEntry, _slLong, _tpLong, bar, entryPrice, sl, tp);
                else
                    DrawTradeLines(_shortEntry, _slShort, _tpShort, bar, entryPrice, sl, tp);
            }

            // A silent backtest ends here with _liveTrade filled but no annotation, arrow or
            // order.
            if (_silentBacktestMode) return;

            // Live ids use the UTC time to milliseconds plus the bar. Historical ids use the bar,
            // direction and _nextTradeNo + 1, which matches the pre-incremented TradeNo below. For
            // example, bar 250, Long and _nextTradeNo 6 give "HIST-250-Long-7" and TradeNo 7.
            string tradeId = IsStrategyRunning() ? $"3+2-{DateTime.UtcNow:yyyyMMddHHmmssfff}-B{bar}" : $"HIST-{bar}-{dir}-{_nextTradeNo + 1}";

            // Create annotation AFTER we have the final lots calculation
            var ann = new SignalAnnotation
            {
                TradeId = tradeId,
                TradeNo = ++_nextTradeNo,
                Source = IsStrategyRunning() ? AnnotationSource.Live : AnnotationSource.Historical,
                Status = IsStrategyRunning() ? AnnotationStatus.EntrySubmitted : AnnotationStatus.Closed,
                EntryBar = bar,
                EntryTime = GetCandle(bar).Time,
                Direction = dir,
                EntryPrice = entryPrice,
                StopLoss = sl,
                TakeProfit = tp,
                PredictedTakeProfit = tp,
                Lots = lots,
                StopLossTicks = slTicks,
                TakeProfitTicks = tpTicks,
                PreTakeProfitTicks = tpTicks,
                SumWinTicksAtEntry = _sumWinTicks,
                SumLossTicksAtEntry = _sumLossTicks,
                RunModeUsed = GetEffectiveRunMode(),
                CardLabel = IsStrategyRunning() ? "LIVE" : "MODEL",
                PredictedEntryPrice = modelEntryForStats ?? entryPrice,
                ActualFillPrice = IsStrategyRunning() ? null : entryPrice,
                EntryOrderType = IsStrategyRunning() ? "Market" : "Model"
            };

            // Live and historical annotations are kept in separate lists, chosen by the source set
            // above.
            if (ann.Source == AnnotationSource.Live)
                _liveAnnotations.Add(ann);
            else
                _historicalAnnotations.Add(ann);

            // Separate arrow representing signal bar (3+2 pattern).
            if (!_silentBacktestMode)
            {
                var candle = GetCandleSafe(bar);
                if (candle != null)
                {
                    // Without a given offset, the arrow sits 40% of the candle range away; a
                    // candle from 100 to 101 gives 0.4.
                    decimal offset = arrowOffset ?? (candle.High - candle.Low) * 0.4m;
                    PlaceSignalArrow(bar, dir, offset);
                }
            }

            // Live path: updates the runtime state, locks out new entries, then sends the market
            // order.
            if (IsStrategyRunning())
            {
                var curBar = GetCandleSafe(bar);
                if (curBar != null)
                {
                    AddAudit($"ENTRY_SUBMIT | bar={bar} | mode={_sizingMode} | lots={lots} | {DescribeSessionContext(curBar.Time)}");
                }
                // The state passes through SignalDetected to EntrySubmitted in one step, so any
                // state listeners see both transitions.
                SetRuntimeState(TradeRuntimeState.SignalDetected, "signal detected");
                SetRuntimeState(TradeRuntimeState.EntrySubmitted, "entry submitted");
                // The pending flag and a 3-second entry lock mark the entry as in flight. If the
                // order throws, the lock is reset to 5 seconds from the failure instead.
                _liveOrderPending = true;
                _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(3);
                _lastSubmittedEntryBar = bar;
                RegisterSubmittedEntryBar(bar);
                _currentTradeId = tradeId;

                // The group id is "OCO-" followed by the first 6 hex characters of a new GUID,
                // upper-cased, giving 10 characters.
                _currentOcoGroupId = $"OCO-{Guid.NewGuid():N}".Substring(0, 10).ToUpperInvariant();
                var live = _liveTrade;
                // Works on a local reference to the trade just built, so the order uses one
                // consistent object.
                if (live == null)
                {
                    _liveOrderPending = false;
                    SetRuntimeState(TradeRuntimeState.Flat, "entry trade missing");
                    _currentTradeId = null;
                    return;
                }

                try
                {
                    // Open market order via OpenOrder + Portfolio.
                    var entryDir = live.Direction == TradeDirection.Long ? OrderDirections.Buy : OrderDirections.Sell;
                    var entryOrder = new Order
                    {
                        Portfolio = Portfolio,
                        Security = Security,
                        Direction = entryDir,
                        Type = OrderTypes.Market,
                        QuantityToFill = live.Lots,
                        Comment = BuildOrderComment("ENTRY", live.Direction, live.Lots),
                    };
                    // Sent as a plain order; SubmitOrderExact sets the quantity again and floors
                    // it at 1.
                    SubmitOrderExact(entryOrder, live.Lots);
                    // EntryOrder is stored only after the submit returns without throwing.
                    live.EntryOrder = entryOrder;
                }
                catch (Exception ex)
                {
                    // Rolls back the live state to Flat with no trade or trade id. The annotation
                    // and arrow added above remain.
                    _liveOrderPending = false;
                    _liveTrade = null;
                    SetRuntimeState(TradeRuntimeState.Flat, "entry failed");
                    _currentTradeId = null;
                    _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(5);
                    AddAlert($"⚠️ Entry order failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 把委托价格和触发价吸附到合约 TickSize。
        /// </summary>
        private void AlignOrderPricesToTick(Order order)
        {
            // Zero prices count as unset and are left alone. Any exception is swallowed, so the
            // order keeps whatever prices it had when the exception occurred.
            try
            {
                if (order.Price != 0m)
                    order.Price = ShrinkPrice(order.Price);
                if (order.TriggerPrice != 0m)
                    order.TriggerPrice = ShrinkPrice(order.TriggerPrice);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 平仓 / 保护单可设置 ReduceOnly（减仓不增反仓）。适配器不支持或失败时保持普通委托。
        /// </summary>
        private void TryAttachReduceOnly(Order order)
        {
            // Extended options are created for the order's type and attached only if they support
            // reduce-only. On an exception the order is left with no extended options.
            try
            {
                var opts = TradingManager?.GetSecurityTradingOptions()?.CreateExtendedOptions(order.Type);
                if (opts is IOrderOptionReduceOnly ro)
                {
                    ro.ReduceOnly = true;
                    order.ExtendedOptions = opts;
                }
            }
            catch
            {
                order.ExtendedOptions = null;
            }
        }

        /// <summary>精确数量下单：入场、平仓、保护单统一先清空 ExtendedOptions 再提交。</summary>
        private void SubmitOrderExact(Order order, int lots, bool tryReduceOnly = false)
        {
            // The quantity is floored at 1, so 0 or negative lots still send one contract. Options
            // are cleared first so a reused order object does not carry earlier settings.
            order.QuantityToFill = Math.Max(1, lots);
            AlignOrderPricesToTick(order);
            order.ExtendedOptions = null;

            // Reduce-only path: if OpenOrder throws, the order is retried once without options. A
            // failure on that retry propagates to the caller.
            if (tryReduceOnly)
            {
                try
                {
                    TryAttachReduceOnly(order);
                    OpenOrder(order);
                    AddAudit($"OPEN_ORDER | reduceOnly | {order.Type} | {order.Comment}");
                    AgentDebugLog("H1", "SubmitOrderExact-reduceOnly", new { order.Type, order.Comment, order.Price, lots }, "sl-tp-vis");
                }
                catch (Exception ex)
                {
                    order.ExtendedOptions = null;
                    AddAudit($"OPEN_ORDER | reduceOnly failed: {ex.Message} | retry plain");
                    OpenOrder(order);
                    AddAudit($"OPEN_ORDER | plain | {order.Type} | {order.Comment}");
                    AgentDebugLog("H1", "SubmitOrderExact-plain", new { order.Type, order.Comment, order.Price, lots, reduceOnly = tryReduceOnly }, "sl-tp-vis");
                }
                return;
            }

            // Plain path: an exception from OpenOrder propagates to the caller before anything is
            // audited.
            OpenOrder(order);
            AddAudit($"OPEN_ORDER | plain | {order.Type} | {order.Comment}");
            AgentDebugLog("H1", "SubmitOrderExact-plain", new { order.Type, order.Comment, order.Price, lots, reduceOnly = tryReduceOnly }, "sl-tp-vis");

        }

        /// <summary>
        /// An order is working when it is not done, bad or cancelled; null is never working.
        /// </summary>
        private static bool IsWorkingOrderState(Order? order)
        {
            if (order == null) return false;
            return !IsDoneOrderState(order) && !IsBadOrderState(order) && !IsCancelledOrderState(order);
        }

        /// <summary>
        /// Drops references to SL or TP orders that are no longer working. Inside the grace period
        /// after protection was submitted, nothing is dropped, so freshly sent orders awaiting
        /// acknowledgement are kept.
        /// </summary>
        private void ClearStaleProtectiveOrderRefs()
        {
            if (IsWithinProtectionGracePeriod()) return;
            if (_activeSlOrder != null && !IsWorkingOrderState(_activeSlOrder))
                _activeSlOrder = null;
            if (_activeTpOrder != null && !IsWorkingOrderState(_activeTpOrder))
                _activeTpOrder = null;
        }

        private bool HasWorkingSlOrder()
        {
            ClearStaleProtectiveOrderRefs();
            // A working order in either the active reference or the trade's own reference counts.
            return IsWorkingOrderState(_activeSlOrder) || IsWorkingOrderState(_liveTrade?.SlOrder);
        }

        private bool HasWorkingTpOrder()
        {
            ClearStaleProtectiveOrderRefs();
            return IsWorkingOrderState(_activeTpOrder) || IsWorkingOrderState(_liveTrade?.TpOrder);
        }

        /// <summary>
        /// 持仓缺少保护单或 TP 价格不符时需补挂保护。平仓、撤单收尾等状态下不判定。
        /// </summary>
        private bool NeedsProtectionResubmit()
        {
            // Returns false with no trade or no position, and in Flat, ExitSubmitted or
            // WaitingFlat states, because an exit or flattening is already under way there.
            if (_liveTrade == null || !HasAnyOpenPosition()) return false;
            var runtimeState = _runtimeState;
            if (runtimeState == TradeRuntimeState.Flat
                || runtimeState == TradeRuntimeState.ExitSubmitted
                || runtimeState == TradeRuntimeState.WaitingFlat)
                return false;

            ClearStaleProtectiveOrderRefs();
            bool missingSlOrder = !HasWorkingSlOrder();
            // A take-profit order is required only in FixedTpSl mode.
            bool missingTpOrder = _exitMode == ExitMode.FixedTpSl && !HasWorkingTpOrder();
            var tick = GetTickSize();
            // A positive ActualTakeProfit wins over the planned TakeProfit.
            decimal tradeTp = _liveTrade.ActualTakeProfit > 0m ? _liveTrade.ActualTakeProfit : _liveTrade.TakeProfit;
            // A price mismatch is checked only when a TP is working and the target is positive;
            // the tolerance is decided by IsProtectivePriceMismatch using the tick size.
            bool tpPriceMismatch = _exitMode == ExitMode.FixedTpSl
                && HasWorkingTpOrder()
                && tradeTp > 0m
                && IsProtectivePriceMismatch(GetWorkingTpPrice(), tradeTp, tick);
            return missingSlOrder || missingTpOrder || tpPriceMismatch;
        }

        /// <summary>
        /// 止损限价单的限价：在止损价基础上向不利方向偏移若干 tick（未设置时为 2 tick）。
        /// </summary>
        private decimal GetProtectiveStopLimitPrice(TradeDirection tradeDir, decimal sl)
        {
            // With a tick of 0.25 and no offset set, the offset is 0.5. A long stop at 99.5 then
            // gets a limit of 99.0, and a short stop at 101 gets 101.5.
            decimal tick = GetTickSize();
            decimal offset = _predictiveStopLimitOffsetTicks > 0
                ? _predictiveStopLimitOffsetTicks * tick
                : 2m * tick;
            // Long stop limit sits below the stop price, short stop limit above it.
            return tradeDir == TradeDirection.Long ? sl - offset : sl + offset;
        }

        /// <summary>
        /// The trigger is always the stop price. Price holds the offset limit for a stop-limit
        /// order, or the stop price itself for a plain stop.
        /// </summary>
        private Order BuildSlOrder(OrderDirections exitDir, TradeDirection tradeDir, decimal sl, int lots)
        {
            bool stopLimit = _slOrderType == ProtectiveStopOrderType.StopLimit;
            decimal price = stopLimit ? GetProtectiveStopLimitPrice(tradeDir, sl) : sl;
            var order = new Order
            {
                Portfolio = Portfolio,
                Security = Security,
                Direction = exitDir,
                Type = stopLimit ? OrderTypes.StopLimit : OrderTypes.Stop,
                Price = price,
                QuantityToFill = lots,
                Comment = "3+2 SL"
            };
            SetStopTriggerPrice(order, sl);
            return order;
        }

        private static void SetStopTriggerPrice(Order order, decimal stopPrice)
        {
            // ATAS futures orders expose stop trigger as TriggerPrice.
            order.TriggerPrice = stopPrice;
        }

        /// <summary>
        /// A resting limit order at the target, with the caller supplying the exit direction.
        /// </summary>
        private Order BuildTpOrder(OrderDirections dir, decimal tp, int lots)
        {
            return new Order
            {
                Portfolio = Portfolio,
                Security = Security,
                Direction = dir,
                Type = OrderTypes.Limit,
                Price = tp,
                QuantityToFill = lots,
                Comment = "3+2 TP"
            };
        }

        /// <summary>
        /// Ensures the live trade has a working SL and, in FixedTpSl mode, a TP at the target
        /// price. It places only the missing legs and reprices a TP at the wrong price. If no SL is
        /// working afterwards, it requests an exit. It does nothing when not running or with no
        /// trade.
        /// </summary>
        private void SubmitProtectionOrders(string source, bool requireActTp = false)
        {
            if (!IsStrategyRunning() || _liveTrade == null) return;

            // requireActTp with ActualTakeProfit 102 picks 102. Without requireActTp, a TakeProfit
            // of 101 picks 101. PredictedTakeProfit is used only when both are 0.
            decimal tp = requireActTp && _liveTrade.ActualTakeProfit > 0m
                ? _liveTrade.ActualTakeProfit
                : _liveTrade.TakeProfit > 0m
                    ? _liveTrade.TakeProfit
                    : _liveTrade.PredictedTakeProfit;

            AddAudit($"PROTECTION_ATTEMPT | {source} | sl={_liveTrade.StopLoss} tp={tp} " +
                $"preTp={_liveTrade.PredictedTakeProfit} actTp={_liveTrade.ActualTakeProfit} " +
                $"lots={_liveTrade.ActualFilledLots}/{_liveTrade.Lots} state={_runtimeState}");

            ClearStaleProtectiveOrderRefs();
            bool hasWorkingSlOrder = HasWorkingSlOrder();
            bool hasWorkingTpOrder = HasWorkingTpOrder();
            decimal tick = GetTickSize();
            decimal workingTpPrice = GetWorkingTpPrice();
            bool tpPriceMatchesTarget = hasWorkingTpOrder && !IsProtectivePriceMismatch(workingTpPrice, tp, tick);
            AgentDebugLog("H2", "SubmitProtectionOrders-enter", new
            {
                source,
                requireActTp,
                hasWorkingSlOrder,
                hasWorkingTpOrder,
                tpPriceMatchesTarget,
                workingTpPrice,
                targetTp = tp,
                exitMode = _exitMode,
                slPrice = _liveTrade.StopLoss,
                lots = _liveTrade.Lots,
                actLots = _liveTrade.ActualFilledLots,
                state = _runtimeState.ToString()
            }, "sl-tp-vis");

            // A mispriced TP is cancelled through both references and counted as missing, so a new
            // TP is placed below.
            if (hasWorkingTpOrder && !tpPriceMatchesTarget)
            {
                AddAudit($"TP_REPRICE | {source} | working={workingTpPrice} target={tp}");
                if (_activeTpOrder != null)
                {
                    CancelOrder(_activeTpOrder);
                    _activeTpOrder = null;
                }
                if (_liveTrade.TpOrder != null)
                {
                    CancelOrder(_liveTrade.TpOrder);
                    _liveTrade.TpOrder = null;
                }
                hasWorkingTpOrder = false;
            }

            // Returns early when an SL is working and the TP is either not needed or already
            // working at the target price.
            if (hasWorkingSlOrder && (_exitMode != ExitMode.FixedTpSl || (hasWorkingTpOrder && tpPriceMatchesTarget)))
            {
                SetRuntimeState(TradeRuntimeState.ProtectionSubmitted, "protection already present");
                AgentDebugLog("H4", "SubmitProtectionOrders-skip", new
                {
                    source,
                    hasWorkingSlOrder,
                    hasWorkingTpOrder,
                    tpPriceMatchesTarget
                }, "sl-tp-vis");
                return;
            }

            OrderDirections exitDir = _liveTrade.Direction == TradeDirection.Long ? OrderDirections.Sell : OrderDirections.Buy;
            // Uses the filled lots when recorded, otherwise the actual position size, and never
            // less than 1.
            int submitLots = Math.Max(1, _liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : GetActualLots());
            if (submitLots <= 0) submitLots = Math.Max(1, _liveTrade.Lots);
            SetRuntimeState(TradeRuntimeState.ProtectionSubmitted, "submitting protection");

            // slSubmitted starts true when an SL is already working, so only a failed new SL
            // counts as a protection failure.
            bool slSubmitted = hasWorkingSlOrder;
            // In exit modes other than FixedTpSl the TP counts as done, as no TP order is placed.
            bool tpSubmitted = hasWorkingTpOrder || _exitMode != ExitMode.FixedTpSl;

            if (!hasWorkingSlOrder)
            {
                try
                {
                    var slOrder = BuildSlOrder(exitDir, _liveTrade.Direction, _liveTrade.StopLoss, submitLots);
                    slOrder.Comment = BuildOrderComment("SL", _liveTrade.Direction, submitLots);
                    SubmitOrderExact(slOrder, submitLots);
                    _liveTrade.SlOrder = slOrder;
                    _activeSlOrder = slOrder;
                    slSubmitted = true;
                    AddAudit($"SL_SUBMITTED | {source} | sl={_liveTrade.StopLoss} | type={_slOrderType} | qty={submitLots}");
                }
                catch (Exception ex)
                {
                    AddAlert($"⚠️ SL order failed ({source}): {ex.Message}");
                    AddAudit($"SL_FAILED | {source} | {ex.Message}");
                }
            }

            // TP 仅在模型出场模式下挂载。
            if (_exitMode == ExitMode.FixedTpSl && !hasWorkingTpOrder)
            {
                try
                {
                    var tpOrder = BuildTpOrder(exitDir, tp, submitLots);
                    tpOrder.Comment = BuildOrderComment("TP", _liveTrade.Direction, submitLots);
                    SubmitOrderExact(tpOrder, submitLots);
                    _liveTrade.TpOrder = tpOrder;
                    _activeTpOrder = tpOrder;
                    tpSubmitted = true;
                    AddAudit($"TP_SUBMITTED | {source} | tp={tp} | qty={submitLots}");
                }
                catch (Exception ex)
                {
                    AddAlert($"⚠️ TP order failed ({source}): {ex.Message}");
                    AddAudit($"TP_FAILED | {source} | {ex.Message}");
                }
            }
            else if (_exitMode != ExitMode.FixedTpSl)
            {
                tpSubmitted = true;
                AddAudit($"TP_SKIPPED | {source} | ExitMode={_exitMode}");
            }

            // A working SL starts the grace period and marks the position open. With no SL, the
            // trade goes back to EntryFilled and a live exit is requested at the entry price.
            if (slSubmitted)
            {
                _protectionSubmittedUtc = DateTime.UtcNow;
                SetRuntimeState(TradeRuntimeState.PositionOpen, tpSubmitted ? "protection submitted" : "sl only");
                _liveOrderPending = true;
                AddAudit($"PROTECTION_SUBMITTED | {source} | {_currentTradeId} | qty={submitLots} | SL={slSubmitted} TP={tpSubmitted}");
                AddAlert(GetProtectionStatusAlert());
            }
            else
            {
                SetRuntimeState(TradeRuntimeState.EntryFilled, "protection failed");
                RequestLiveExit(CurrentBar, _liveTrade.EntryPrice, TradeExit.Timeout, "Protection Failed");
            }
        }

        /// <summary>
        /// Builds a status line from the current working orders; outside FixedTpSl mode the TP
        /// counts as OK.
        /// </summary>
        private string GetProtectionStatusAlert()
        {
            if (_liveTrade == null) return "PROTECTION: n/a";
            bool sl = HasWorkingSlOrder();
            bool tp = _exitMode == ExitMode.FixedTpSl ? HasWorkingTpOrder() : true;
            if (sl && tp) return "PROTECTION: SL+TP OK";
            if (sl) return "PROTECTION: SL OK, TP pending";
            if (tp) return "PROTECTION: TP OK, SL pending";
            return "PROTECTION: pending";
        }

        /// <summary>
        /// DateTime.MinValue means protection has not been submitted, so there is no grace period.
        /// </summary>
        private bool IsWithinProtectionGracePeriod()
        {
            if (_protectionSubmittedUtc == DateTime.MinValue) return false;
            return (DateTime.UtcNow - _protectionSubmittedUtc).TotalSeconds < ProtectionAckGraceSeconds;
        }

        /// <summary>
        /// True only when the position reports a positive size different from the recorded filled
        /// lots; a size of 0 does not count as a change here.
        /// </summary>
        private bool HasPositionSizeChanged()
        {
            if (_liveTrade == null) return false;
            int actualLots = GetActualLots();
            return actualLots > 0 && actualLots != _liveTrade.ActualFilledLots;
        }

        /// <summary>
        /// After a size change outside the grace period, it stores the new size, cancels all active
        /// orders, clears the trade's SL and TP references and resubmits protection. For example, a
        /// 3-lot position reduced to 2 gets new 2-lot orders.
        /// </summary>
        private void ReconcileProtectionQuantities(string source)
        {
            if (!IsStrategyRunning() || _liveTrade == null) return;
            if (!HasPositionSizeChanged()) return;
            if (IsWithinProtectionGracePeriod()) return;

            int actualLots = GetActualLots();
            if (actualLots <= 0)
            {
                CloseLiveTradeCardOnFlatConfirm("reconcile zero lots");
                CancelAllActiveOrders("reconcile flat " + source);
                SetRuntimeState(TradeRuntimeState.WaitingFlat, "no actual lots during reconcile");
                _liveOrderPending = true;
                return;
            }

            AgentDebugLog("H7", "ReconcileProtectionQuantities", new { source, actualLots, oldActLots = _liveTrade.ActualFilledLots }, "prot-cancel");
            _liveTrade.ActualFilledLots = actualLots;
            CancelAllActiveOrders("reconcile qty " + source);
            _liveTrade.SlOrder = null;
            _liveTrade.TpOrder = null;
            SubmitProtectionOrders(source, requireActTp: false);
        }

        /// <summary>
        /// When not running, this always reports synced. When flat, it reports synced only if no SL
        /// or TP is tracked. Within the grace period, any tracked order counts as synced. Otherwise
        /// each tracked order must match the position size, and an untracked order counts as
        /// matching.
        /// </summary>
        private bool IsProtectionQuantitySynced()
        {
            if (!IsStrategyRunning()) return true;
            int actualLots = GetActualLots();
            if (actualLots <= 0)
                return _activeSlOrder == null && _activeTpOrder == null;

            if (IsWithinProtectionGracePeriod() && (_activeSlOrder != null || _activeTpOrder != null))
                return true;
            int slLots = GetOrderQuantity(_activeSlOrder);
            int tpLots = GetOrderQuantity(_activeTpOrder);
            bool slOk = _activeSlOrder == null || slLots == actualLots;
            bool tpOk = _activeTpOrder == null || tpLots == actualLots;
            return slOk && tpOk;
        }

        private int GetOrderQuantity(Order? order)
        {
            if (order == null) return 0;
            // GetOrderInt is given several quantity property names; a negative result is clamped
            // to 0.
            int qty = GetOrderInt(order, "QuantityToFill", "Quantity", "Volume", "Lots");
            return Math.Max(0, qty);
        }

        /// <summary>
        /// The same sync check, reported with the position size and both order quantities.
        /// </summary>
        private string GetProtectionSyncStatus()
        {
            if (!IsStrategyRunning()) return "n/a";
            int actualLots = GetActualLots();
            int slLots = GetOrderQuantity(_activeSlOrder);
            int tpLots = GetOrderQuantity(_activeTpOrder);
            if (!IsProtectionQuantitySynced())
                return $"MISMATCH pos:{actualLots} SL:{slLots} TP:{tpLots}";
            return $"OK pos:{actualLots} SL:{slLots} TP:{tpLots}";
        }

        /// <summary>
        /// Replaces the stop with one at targetStopPrice. Both old SL references are cancelled
        /// before the new order is sent. It then records the new stop on the trade and redraws the
        /// lines. It returns true after a submit that does not throw.
        /// </summary>
        private bool MoveStopToBreakEven(decimal targetStopPrice)
        {
            if (_liveTrade == null || !IsStrategyRunning()) return false;

            if (_activeSlOrder != null && IsWorkingOrderState(_activeSlOrder))
                CancelOrder(_activeSlOrder);
            _activeSlOrder = null; // Clear old SL order
            
            if (_liveTrade.SlOrder != null && IsWorkingOrderState(_liveTrade.SlOrder))
                CancelOrder(_liveTrade.SlOrder);
            _liveTrade.SlOrder = null;
            // Short=Buy, Long=Sell
            OrderDirections exitDir = _liveTrade.Direction == TradeDirection.Long ? OrderDirections.Sell : OrderDirections.Buy;
            // The break-even stop is sized like the protection, to the filled lots, and it bypasses
            // the reduce-only path.
            int lots = Math.Max(1, _liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : GetActualLots());
            var beOrder = BuildSlOrder(exitDir, _liveTrade.Direction, targetStopPrice, lots); // BE/SL
            beOrder.Comment = BuildOrderComment("BE-SL", _liveTrade.Direction, lots);
            SubmitOrderExact(beOrder, lots);
            _liveTrade.SlOrder = beOrder;
            _activeSlOrder = beOrder;
            _liveTrade.StopLoss = targetStopPrice;
            UpdateLiveTradeLines(CurrentBar);
            return true;
        }

        /// <summary>Moves the protective stop-loss order to a new trailing price (replaces existing SL order).</summary>
        private void MoveTrailingStop(decimal newSlPrice)
        {
            // Same replacement as the break-even move, but with a trailing comment tag and no
            // return value.
            if (_liveTrade == null || !IsStrategyRunning()) return;

            if (_activeSlOrder != null && IsWorkingOrderState(_activeSlOrder))
                CancelOrder(_activeSlOrder);
            _activeSlOrder = null; // Clear old SL order

            if (_liveTrade.SlOrder != null && IsWorkingOrderState(_liveTrade.SlOrder))
                CancelOrder(_liveTrade.SlOrder);
            _liveTrade.SlOrder = null;

            OrderDirections slDir = _liveTrade.Direction == TradeDirection.Long ? OrderDirections.Sell : OrderDirections.Buy;
            // The trailing stop is sized like the protection, to the filled lots.
            int lots = Math.Max(1, _liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : GetActualLots());
            var slOrder = BuildSlOrder(slDir, _liveTrade.Direction, newSlPrice, lots);
            slOrder.Comment = BuildOrderComment("TR-SL", _liveTrade.Direction, lots);
            SubmitOrderExact(slOrder, lots);
            _liveTrade.SlOrder = slOrder;
            _activeSlOrder = slOrder;
            _liveTrade.StopLoss = newSlPrice;
            UpdateLiveTradeLines(CurrentBar);
        }

        /// <summary>
        /// Moves the entry price by _breakEvenTicksAddition ticks in the direction of profit, then
        /// snaps it to the tick. A long at 100.00 with 2 ticks of 0.25 gives 100.50.
        /// </summary>
        private decimal CalculateBreakEvenStopPrice(TradeDirection direction, decimal entryPrice, decimal tickSize)
        {
            decimal target = direction == TradeDirection.Long
                ? entryPrice + _breakEvenTicksAddition * tickSize
                : entryPrice - _breakEvenTicksAddition * tickSize;
            return AlignPriceToTick(target, tickSize);
        }

        /// <summary>
        /// Valid when the stop sits at least the minimum distance on the protective side of the
        /// reference price. For a long at 101 with 4 ticks of 0.25, the stop must be 100.00 or
        /// lower. A tick size of 0 or less fails; a minimum of 0 always passes.
        /// </summary>
        private bool TryValidateBreakEvenStopDistance(TradeDirection direction, decimal referencePrice, decimal targetStopPrice, decimal tickSize)
        {
            if (tickSize <= 0m) return false;
            if (_breakEvenMinStopDistanceTicks <= 0) return true;

            decimal minDistance = _breakEvenMinStopDistanceTicks * tickSize;
            return direction == TradeDirection.Long
                ? targetStopPrice <= referencePrice - minDistance
                : targetStopPrice >= referencePrice + minDistance;
        }

        /// <summary>
        /// Rounds to the nearest tick with midpoints away from zero, and returns the price
        /// unchanged for a non-positive tick. For example, 100.125 with a tick of 0.25 is 400.5
        /// ticks, which rounds to 401 and gives 100.25.
        /// </summary>
        private static decimal AlignPriceToTick(decimal price, decimal tickSize)
        {
            if (tickSize <= 0m) return price;
            return Math.Round(price / tickSize, MidpointRounding.AwayFromZero) * tickSize;
        }

    }
}
