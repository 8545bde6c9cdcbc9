/*
 * Closes trades and records their statistics along two paths that share `_liveTrade` and the
 * running counters. On the live path, `TrySimCloseStatsOnly` checks the bar for session end,
 * timeout, candle-count exits and virtual SL/TP. `RequestLiveExit` then records the result once
 * through `SimCloseStatsOnly`, which is guarded by `ExitStatsRecorded`, before `RequestExit`
 * cancels working orders and sends a market close. On the backtest path, `TrySimCloseOnBar`
 * settles SL/TP hits itself, including same-bar ambiguity. It closes through `SimClose`, which
 * deducts fixed fees and clears `_liveTrade`. Both paths feed the same helpers for daily loss,
 * streaks, Kelly/martingale sizing and MFE/MAE aggregation, and `IsLiveEntryBlocked` reads the
 * runtime state and pending flag that the exit paths set.
 */
using System;
using System.Windows;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Attributes.Editors;
using Color = System.Drawing.Color;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        #region Force Exit
        /// <summary>
        /// Stats are recorded with `TradeExit.SessionEnd` before the flatten order goes out. The
        /// runtime state, pending flag and entry lock are set before `ClosePositionMarket`, so
        /// entry checks already see the trade as exiting.
        /// </summary>
        private void ForceSessionFlatten(int bar, decimal exitPrice)
        {
            // Cancel ALL working orders first to prevent any more entries.
            // This catches limit reversal orders, protective stop/TP, etc.
            CancelAllActiveOrders("session force flat");
            AssertNoWorkingProtectionOrders("session force flat");
            // Ensure exit is allowed for flatten order
            if (_liveTrade != null)
            {
                // The flag is cleared for the recording step and set again right after. The trade
                // therefore leaves this block marked as exit-submitted whatever it held before,
                // and `RequestExit` ignores any further exit for it.
                _liveTrade.ExitOrderSubmitted = false;
                if (!_liveTrade.ExitStatsRecorded)
                    SimCloseStatsOnly(bar, exitPrice, TradeExit.SessionEnd);

                _liveTrade.ExitOrderSubmitted = true;
            }
            AddAudit("SESSION_FORCE_FLAT | live flatten submitted");
            SetRuntimeState(TradeRuntimeState.ExitSubmitted, "Session End");
            // While this flag is set, `IsLiveEntryBlocked` reports `OrderPending`. The lock time
            // is ten seconds past the current UTC time.
            _liveOrderPending     = true;
            _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(10);
            ClosePositionMarket("Session End");
        }
        #endregion

        #region Live lifecycle helpers
        /// <summary>
        /// Returns the signed position, positive for long and negative for short. If reading
        /// `CurrentPosition` throws, the local trade stands in: a short of 3 lots gives -3, and no
        /// trade gives 0.
        /// </summary>
        private decimal GetActualPosition()
        {
            try { return CurrentPosition; }
            catch
            {
                if (_liveTrade == null)
                    return 0m;

                return _liveTrade.Direction == TradeDirection.Long
                    ? _liveTrade.Lots
                    : -_liveTrade.Lots;
            }
        }

        private bool HasAnyOpenPosition()
        {
            // A position in either direction counts, because the sign is dropped.
            return Math.Abs(GetActualPosition()) > 0m;
        }

        /// <summary>
        /// Blocks new entries while any visible or local trade lifecycle state is in flight.
        /// Runtime state and order-pending flags cover the gap between ATAS accepting an order
        /// and the broker position text updating.
        /// </summary>
        private bool IsLiveEntryBlocked(out string reason)
        {
            // Stays empty whenever the method returns false.
            reason = "";

            // When the strategy is not running, entries are never blocked here.
            if (!IsStrategyRunning())
                return false;

            // Checks run in a fixed order and the first match sets the reason. A broker position
            // is therefore reported ahead of a local trade or a pending order.
            if (HasAnyOpenPosition())
            {
                reason = "BrokerPosition";
                return true;
            }

            if (_liveTrade != null)
            {
                reason = "LiveTradeActive";
                return true;
            }

            if (_liveOrderPending)
            {
                reason = "OrderPending";
                return true;
            }

            // Any runtime state not listed here, such as `Halted`, does not block entries on its
            // own.
            if (_runtimeState is TradeRuntimeState.EntrySubmitted or
                               TradeRuntimeState.EntryFilled or
                               TradeRuntimeState.ExitSubmitted or
                               TradeRuntimeState.WaitingFlat or
                               TradeRuntimeState.Recovering or
                               TradeRuntimeState.Error)
            {
                // The reason carries the state name, for example "Runtime=WaitingFlat".
                reason = $"Runtime={_runtimeState}";
                return true;
            }

            return false;
        }

        private void AuditLiveEntryBlocked(string source, string reason)
        {
            AddAudit($"ENTRY_BLOCKED | OpenTradeCycle | {source} | {reason}");
        }

        private TradeDirection? GetActualDirection()
        {
            // Positive means long, negative means short, and zero gives null (flat).
            var position = GetActualPosition();
            if (position > 0m) return TradeDirection.Long;
            if (position < 0m) return TradeDirection.Short;
            return null;
        }

        private int GetActualLots()
        {
            // The absolute position is truncated toward zero, so 2.5 becomes 2.
            return (int)Math.Abs(GetActualPosition());
        }
        #endregion

        #region Live trade updates
        private void TryUpdateBreakEven(int bar)
        {
            var trade = _liveTrade;
            // Break-even is applied at most once per trade, and a trigger of zero or less turns it
            // off.
            if (trade == null || _breakEvenTicks <= 0 || trade.BreakEvenApplied)
                return;

            var tickSize = GetTickSize();
            if (tickSize <= 0m) return;

            var candle = GetCandleSafe(bar);
            if (candle == null) return;

            // The trigger is a fixed tick distance from the model entry. For a long at 100 with
            // tick size 0.25 and an 8-tick trigger, the bar high must reach 102. A short at 100
            // needs the low to reach 98.
            bool hit = trade.Direction == TradeDirection.Long
                ? candle.High >= trade.EntryPrice + _breakEvenTicks * tickSize
                : candle.Low  <= trade.EntryPrice - _breakEvenTicks * tickSize;
            if (!hit) return;

            decimal beStop  = CalculateBreakEvenStopPrice(trade.Direction, trade.EntryPrice, tickSize);
            // If the target stop sits too close to the bar close, nothing is marked applied. The
            // check then repeats on later bars until it passes or the trade ends.
            if (!TryValidateBreakEvenStopDistance(trade.Direction, candle.Close, beStop, tickSize))
            {
                AddAudit($"BE_SKIP | target={beStop:F2} | close={candle.Close:F2} | minDistance={_breakEvenMinStopDistanceTicks}t");
                return;
            }
            // The local stop and the applied flag change only when moving the order reports
            // success. A failed move leaves the trade eligible again next bar.
            if (MoveStopToBreakEven(beStop))
            {
                trade.StopLoss          = beStop;
                trade.BreakEvenApplied = true;
                AddAudit($"BE_APPLIED | trigger={_breakEvenTicks}t | add={_breakEvenTicksAddition}t | sl={beStop:F2}");
            }
        }

        /// <summary>
        /// Tracks the best and worst excursion from the model entry price, measured in ticks on bar
        /// highs and lows.
        /// </summary>
        private void UpdateMfeMae(int bar)
        {
            var trade = _liveTrade;
            if (trade == null) return;
            var tickSize = GetTickSize();
            if (tickSize <= 0m) return;
            var candle = GetCandleSafe(bar);
            if (candle == null) return;

            int favorTicks, adverseTicks;
            // A long gains toward the high and loses toward the low. A short reverses both sides.
            if (trade.Direction == TradeDirection.Long)
            {
                favorTicks   = ToTicks(candle.High - trade.EntryPrice, tickSize);
                adverseTicks = ToTicks(trade.EntryPrice - candle.Low,  tickSize);
            }
            else
            {
                favorTicks   = ToTicks(trade.EntryPrice - candle.Low,  tickSize);
                adverseTicks = ToTicks(candle.High - trade.EntryPrice, tickSize);
            }
            // Both values only ratchet upward, so a bar that moves less than an earlier one
            // changes nothing.
            if (favorTicks   > trade.MfeTicks) trade.MfeTicks = favorTicks;
            if (adverseTicks > trade.MaeTicks) trade.MaeTicks = adverseTicks;
        }

        private void TryUpdateTrailingStop(int bar)
        {
            var trade = _liveTrade;
            if (trade == null) return;
            // The bar marker is set before the candle is read, so each bar is processed at most
            // once even when its candle is missing.
            if (trade.LastProcessedBar >= bar) return;
            trade.LastProcessedBar = bar;

            var tickSize = GetTickSize();
            var candle   = GetCandleSafe(bar);
            if (candle == null) return;

            decimal newStop;
            bool    shouldUpdate;

            // The stop trails the bar close by a fixed tick distance and may only tighten. For a
            // long with close 105, tick 0.25 and 8 trailing ticks, the candidate is 103. It is
            // applied only if it is above the current trailing price.
            if (trade.Direction == TradeDirection.Long)
            {
                newStop      = candle.Close - _trailingStopTicks * tickSize;
                shouldUpdate = newStop > trade.TrailingStopPrice;
            }
            else
            {
                newStop      = candle.Close + _trailingStopTicks * tickSize;
                shouldUpdate = newStop < trade.TrailingStopPrice;
            }

            // An update also replaces `StopLoss`, so the virtual stop checks in both close paths
            // use the trailed price.
            if (shouldUpdate)
            {
                trade.TrailingStopPrice = newStop;
                trade.TrailingActivated = true;
                trade.StopLoss          = newStop;
                // The broker stop order is moved only when the strategy runs. Offline, only the
                // local fields change.
                if (IsStrategyRunning())
                    MoveTrailingStop(newStop);
            }
        }

        private void TryUpdateCandleCountExit(int bar)
        {
            var trade = _liveTrade;
            if (trade == null) return;
            // The entry bar is never counted. The trailing update's LastProcessedBar marker is not
            // read here, so in CandleAndTrail mode the count still advances after it.
            if (bar <= trade.EntryBar) return;

            var candle = GetCandleSafe(bar);
            if (candle == null) return;
            // A reversal is a bar closing against the trade. A doji, where close equals open, is
            // not a reversal and resets the count.
            bool reversal = (trade.Direction == TradeDirection.Long)
                ? candle.Close < candle.Open
                : candle.Close > candle.Open;
            // The counter holds consecutive opposite bars only, so one bar in the trade's favour
            // starts it over.
            if (reversal)
                trade.ReversalCount++;
            else
                trade.ReversalCount = 0;
        }
        #endregion

        #region UpdateAdvancedStats
        /// <summary>
        /// Backtest close. It computes model P&amp;L from the signal entry price and deducts fixed
        /// per-lot costs, updates every statistic, then ends the trade.
        /// </summary>
        private void SimClose(int exitBar, decimal exitPrice, TradeExit exit)
        {
            var trade = _liveTrade;
            if (trade == null) return;

            var tickSize      = GetTickSize();
            int plTicksPerLot = trade.Direction == TradeDirection.Long
                ? ToTicks(exitPrice - trade.EntryPrice, tickSize)
                : ToTicks(trade.EntryPrice - exitPrice, tickSize);

            // A lot count of zero or less is treated as 1 lot in all size and fee figures.
            int totalLots     = Math.Max(1, trade.Lots);
            int plTicksTotal  = plTicksPerLot * totalLots;

            _totalLotsTraded += totalLots;
            if (totalLots > _peakLotsUsed) _peakLotsUsed = totalLots;

            // Example at 12.5 per tick: 2 lots winning 4 ticks each give 8 ticks, or 100.
            // Commission is 2.50 × 2 × 2 = 10, and the fee of one tick value per lot is 25,
            // leaving a net of 65.
            decimal dollarPl = plTicksTotal * _pricePerTick;
            decimal commission  = 2.50m * 2 * Math.Max(1, trade.Lots);
            decimal exchangeFee = _pricePerTick * Math.Max(1, trade.Lots);
            dollarPl -= (commission + exchangeFee);
            _netDollarPnL += dollarPl;

            // A close on the entry bar marks the trade as same-bar. `UpdateAdvancedStats` then
            // books it in the ambiguous bucket.
            if (exitBar == trade.EntryBar) trade.SameBarExit = true;
            UpdateDailyLoss(dollarPl);
            UpdateStreaks(exit, plTicksPerLot);
            UpdateKellyAndMartingale(exit, dollarPl, plTicksPerLot);
            UpdateLossStreakDrawdown(exit, dollarPl, plTicksPerLot);
            UpdateDoubling(exitBar);
            UpdateCounters(exit, plTicksPerLot, plTicksTotal, dollarPl);
            // The captured trade is put back because `UpdateAdvancedStats` returns early when
            // `_liveTrade` is null. That matters if any helper above changed the field.
            _liveTrade = trade;

            // No fill figure is passed, so backtest trades never enter the fill-EV totals.
            UpdateAdvancedStats(plTicksPerLot, dollarPl, null);

            UpdateDirectionStats(trade.Direction, exit, plTicksPerLot);

            // Silent trial runs skip chart annotation. They only record the trade result, where a
            // win means a positive per-lot tick result.
            if (!_silentBacktestMode)
                UpdateAnnotation(exitBar, exit, plTicksPerLot, plTicksTotal, dollarPl);

            if (_silentBacktestMode)
                RecordSilentTrialTrade(trade.EntryBar, dollarPl, plTicksPerLot > 0);

            // Clearing the trade ends it. `TrySimCloseOnBar` then sees null and does nothing on
            // later bars.
            _liveTrade = null;
        }

        /// <summary>
        /// Live stats recording, applied at most once per trade. It also freezes the summary fields
        /// read by the trade card.
        /// </summary>
        private void SimCloseStatsOnly(int exitBar, decimal exitPrice, TradeExit exit, string source = "")
        {
            if (_liveTrade == null)
                return;

            if (_liveTrade.ExitStatsRecorded)
                return;

            // The flag is set before any work, so a re-entrant or repeated call returns at the
            // check above.
            _liveTrade.ExitStatsRecorded = true;
            // Only the first exit price seen is kept as the actual exit. A later call cannot
            // overwrite a price already stored.
            if (_liveTrade.ActualExitPrice <= 0m)
                _liveTrade.ActualExitPrice = exitPrice;
            var tickSize = GetTickSize();
            // The entry price is taken from the first positive value among actual average entry,
            // actual entry and model entry.
            var comparisonEntryPrice = _liveTrade.ActualEntryAvgPrice > 0m
                ? _liveTrade.ActualEntryAvgPrice
                : (_liveTrade.ActualEntryPrice > 0m ? _liveTrade.ActualEntryPrice : _liveTrade.EntryPrice);
            int plTicksPerLot = _liveTrade.Direction == TradeDirection.Long
                ? ToTicks(exitPrice - comparisonEntryPrice, tickSize)
                : ToTicks(comparisonEntryPrice - exitPrice, tickSize);
            int totalLots = Math.Max(1, _liveTrade.Lots);
            int plTicksTotal = plTicksPerLot * totalLots;
            // Unlike `SimClose`, this model dollar figure has no fees deducted. Fees go to the
            // separate commission total below.
            decimal dollarPl = plTicksTotal * _pricePerTick;

            // 冻结离场汇总, 避免后续 M1 tick 回放改写交易卡片头部。
            _liveTrade.RecordedExit = exit;
            _liveTrade.RecordedExitBar = ResolveExitBarForAnnotation(exitBar, _liveTrade);
            _liveTrade.RecordedExitPrice = exitPrice;
            _liveTrade.RecordedPlTicksPerLot = plTicksPerLot;
            _liveTrade.RecordedPlTicksTotal = plTicksTotal;
            _liveTrade.RecordedDollarPl = dollarPl;
            AgentDebugLog("H8", "SimCloseStatsOnly", new {
                source,
                exitBar,
                exit = exit.ToString(),
                entry = comparisonEntryPrice,
                exitPrice,
                plTicksPerLot,
                actualExitAvgPrice = _liveTrade.ActualExitAvgPrice
            }, "trade-card-pnl");

            _totalLotsTraded += totalLots;
            if (totalLots > _peakLotsUsed) _peakLotsUsed = totalLots;

            _netDollarPnL += dollarPl;
            // Fill P&L uses broker fill prices where known. Commission is based on filled lots
            // when any were filled, otherwise planned lots.
            decimal fillGrossUsd = CalculateFillPnlUsd(exitPrice);
            decimal fillCommissionUsd = CalculateRoundTurnFees(Math.Max(
                1, _liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : _liveTrade.Lots));
            _fillDollarPnL += fillGrossUsd;
            _commissionDollarPnL += fillCommissionUsd;
            // Slippage is fill gross minus model P&L. A model result of 50 with a fill result of
            // 37.5 adds -12.5.
            _slippageDollarPnL += fillGrossUsd - dollarPl;

            if (exitBar == _liveTrade.EntryBar) _liveTrade.SameBarExit = true;

            UpdateDailyLoss(dollarPl);
            UpdateStreaks(exit, plTicksPerLot);
            UpdateKellyAndMartingale(exit, dollarPl, plTicksPerLot);
            UpdateLossStreakDrawdown(exit, dollarPl, plTicksPerLot);
            UpdateDoubling(exitBar);
            UpdateCounters(exit, plTicksPerLot, plTicksTotal, dollarPl);

            // Live trades pass net fill dollars, fill gross minus round-turn fees, so the fill-EV
            // totals advance only on this path.
            UpdateAdvancedStats(
                plTicksPerLot,
                dollarPl,
                fillGrossUsd - fillCommissionUsd);
            UpdateDirectionStats(_liveTrade.Direction, exit, plTicksPerLot);

            // 实盘也用冻结后的模型离场 K，避免 ExitBar 因成交确认晚到而漂到恢复 K。
            UpdateAnnotation(_liveTrade.RecordedExitBar, exit, plTicksPerLot, plTicksTotal, dollarPl);

            // The card is finalised after every total and the annotation are updated, so it reads
            // the frozen values set above.
            FinalizeLiveTradeCardIfNeeded("post-stats:" + source);
        }

        /// <summary>
        /// Live exit entry point. The model exit price is recorded before the order is sent.
        /// </summary>
        private void RequestLiveExit(int bar, decimal exitPrice, TradeExit exit, string reason)
        {
            if (_liveTrade == null)
                return;

            // Because stats are recorded first, `RequestExit` sees `ExitStatsRecorded` and does
            // not close the card a second time at the bar close price.
            if (!_liveTrade.ExitStatsRecorded)
                SimCloseStatsOnly(bar, exitPrice, exit, "live-exit:" + reason);

            RequestExit(reason, exit);
        }

        private decimal CalculateFillPnlUsd(decimal modelExitPrice)
        {
            // Returns 0 when there is no trade or when tick value or tick size is not positive,
            // rather than dividing or scaling by them.
            if (_liveTrade == null || _pricePerTick <= 0m)
                return 0m;

            var tickSize = GetTickSize();
            if (tickSize <= 0m)
                return 0m;

            var entryPrice = _liveTrade.ActualEntryAvgPrice > 0m
                ? _liveTrade.ActualEntryAvgPrice
                : (_liveTrade.ActualEntryPrice > 0m ? _liveTrade.ActualEntryPrice : _liveTrade.EntryPrice);
            // Each side takes its first positive value in order: average fill, single fill, then
            // the model price.
            var exitPrice = _liveTrade.ActualExitAvgPrice > 0m
                ? _liveTrade.ActualExitAvgPrice
                : (_liveTrade.ActualExitPrice > 0m ? _liveTrade.ActualExitPrice : modelExitPrice);
            // Lots come from exit fill quantity, then entry filled lots, then planned lots, with a
            // floor of 1.
            var lots = Math.Max(1, _liveTrade.ExitFilledQty > 0
                ? _liveTrade.ExitFilledQty
                : (_liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : _liveTrade.Lots));

            int ticks = _liveTrade.Direction == TradeDirection.Long
                ? ToTicks(exitPrice - entryPrice, tickSize)
                : ToTicks(entryPrice - exitPrice, tickSize);
            return ticks * lots * _pricePerTick;
        }

        private decimal CalculateRoundTurnFees(int lots)
        {
            // Example: commission 1.00 and exchange fee 0.50 per contract per side, over 3 lots,
            // give 3 × 2 × 1.50 = 9. Zero or negative lots are billed as 1.
            return Math.Max(1, lots) * 2m *
                   (_commissionPerContractPerSideUsd + _exchangeFeesPerContractPerSideUsd);
        }

        private void UpdateAdvancedStats(int plTicksPerLot, decimal modelUsd, decimal? fillNetUsd)
        {
            // Nothing is counted without a current trade, which is why `SimClose` restores
            // `_liveTrade` before calling here.
            if (_liveTrade == null)
                return;

            _allModelTicks  += plTicksPerLot;
            _allModelTrades++;
            if (fillNetUsd.HasValue)
            {
                _fillEvDollarSum += fillNetUsd.Value;
                _fillEvTrades++;
            }

            // Trades closed on their entry bar go to the ambiguous bucket and all others to the
            // second bucket. The two bucket counts add up to `_allModelTrades`.
            if (_liveTrade.SameBarExit)
            {
                _ambiguousOnlyTicks += plTicksPerLot;
                _ambiguousOnlyTrades++;
            }
            else
            {
                _exAmbiguousTicks += plTicksPerLot;
                _exAmbiguousTrades++;
            }

            // MFE/MAE/giveback 聚合。
            _liveTrade.GivebackTicks = Math.Max(0, _liveTrade.MfeTicks - Math.Max(0, plTicksPerLot));
            _sumMfeTicks     += _liveTrade.MfeTicks;
            _sumMaeTicks     += _liveTrade.MaeTicks;
            _sumGivebackTicks += _liveTrade.GivebackTicks;
            _mfeMaeTrades++;
        }
        #endregion

        #region Exit
        private void RequestExit(string reason, TradeExit exitType)
        {
            // Repeat requests are dropped while an exit is in flight or the state is `Error`. A
            // `Halted` state drops them only when the position is already flat.
            if (_runtimeState == TradeRuntimeState.ExitSubmitted ||
                _runtimeState == TradeRuntimeState.WaitingFlat ||
                _runtimeState == TradeRuntimeState.Error ||
                (_runtimeState == TradeRuntimeState.Halted && GetActualPosition() == 0m))
            {
                AddAudit($"EXIT_IGNORED_DUPLICATE | {reason} | State={_runtimeState}");
                return;
            }
            // A second exit for the same trade is refused once its exit order is marked submitted.
            if (_liveTrade != null && _liveTrade.ExitOrderSubmitted)
            {
                AddAudit($"EXIT_IGNORED_ALREADY_SUBMITTED | {reason}");
                return;
            }

            int bar = CurrentBar > 0 ? CurrentBar : 0;
            // The exit price defaults to the model entry and is replaced by the bar close when the
            // candle can be read. Errors from `GetCandle` are swallowed, so the entry price then
            // stands.
            decimal exitPrice = _liveTrade?.EntryPrice ?? 0m;
            if (_liveTrade != null)
            {
                try { exitPrice = GetCandle(bar).Close; } catch { }
                // This runs only when no stats were recorded yet. `RequestLiveExit` and
                // `ForceSessionFlatten` record them beforehand, so this covers direct callers such
                // as the daily loss limit.
                if (!_liveTrade.ExitStatsRecorded)
                    CloseLiveTradeCard(bar, exitPrice, exitType, "exit-request:" + reason);

                _liveTrade.ExitOrderSubmitted = true;
            }
            AddAudit($"EXIT_REQUESTED | Reason={reason} | Type={exitType}");

            // State, pending flag and entry lock are set before orders are touched, so entry
            // checks block during cancel and close. Working orders are cancelled before the market
            // close so no protective or pending order can fill afterward.
            SetRuntimeState(TradeRuntimeState.ExitSubmitted, reason);
            _liveOrderPending     = true;
            _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(10);
            CancelAllActiveOrders("exit requested " + reason);
            AssertNoWorkingProtectionOrders("exit requested " + reason);
            ClosePositionMarket(reason);
        }

        private bool BrokerProtectionHandlesSl()
        {
            // Broker-side SL counts only when the strategy runs, a trade exists and a working SL
            // order is present. Otherwise the stop is checked virtually.
            return IsStrategyRunning() && _liveTrade != null && HasWorkingSlOrder();
        }

        private bool BrokerProtectionHandlesTp()
        {
            // Broker-side TP also requires `FixedTpSl` mode, the only mode in which a target is
            // used.
            return IsStrategyRunning() && _liveTrade != null && _exitMode == ExitMode.FixedTpSl && HasWorkingTpOrder();
        }

        /// <summary>
        /// Entry/SL/TP 纯 live 渲染。
        /// </summary>
        private void UpdateLiveTradeLines(int bar)
        {
            // Nothing is drawn without a trade, with lines turned off, or in silent backtest mode.
            var trade = _liveTrade;
            if (trade == null || !_showTradeLines || _silentBacktestMode)
                return;

            if (bar < trade.EntryBar) return;

            // For Long trades use Long series, for Short use Short series
            var entrySeries = trade.Direction == TradeDirection.Long ? _longEntry : _shortEntry;
            var stopSeries  = trade.Direction == TradeDirection.Long ? _slLong : _slShort;
            var tpSeries    = trade.Direction == TradeDirection.Long ? _tpLong : _tpShort;
            var actualTpSeries = trade.Direction == TradeDirection.Long ? _actTpLong : _actTpShort;

            // The drawn target is the predicted TP when one is set, otherwise the trade's current
            // TP.
            decimal frozenTakeProfit = trade.PredictedTakeProfit > 0m
                ? trade.PredictedTakeProfit
                : trade.TakeProfit;

            // The line spans at least `_lineLength` bars from entry, at least 1, and extends to
            // the current bar if that is later. With entry 100 and length 20, bar 105 draws to 119
            // and bar 130 draws to 130.
            long maxEnd = Math.Max(bar, trade.EntryBar + Math.Max(1, _lineLength) - 1);

            for (int i = trade.EntryBar; i <= maxEnd; i++)
            {
                decimal dispEntry = trade.ActualEntryPrice > 0m ? trade.ActualEntryPrice : trade.EntryPrice;
                // The entry value is written only into empty cells, so entry marks already drawn
                // stay as they are.
                if (entrySeries[i] == 0m)
                    entrySeries[i] = dispEntry;
                // The stop is rewritten over the whole span on each call, so a moved stop redraws
                // the full line at the new price.
                stopSeries[i] = trade.StopLoss;
                if (_exitMode == ExitMode.FixedTpSl)
                    tpSeries[i] = frozenTakeProfit;

                if (_exitMode == ExitMode.FixedTpSl && trade.ActualTakeProfit > 0m)
                    actualTpSeries[i] = trade.ActualTakeProfit;
            }
        }

        /// <summary>
        /// Live per-bar exit check. Each exit it finds goes through `RequestLiveExit`, which
        /// records stats and then closes at market.
        /// </summary>
        private void TrySimCloseStatsOnly(int bar)
        {
            // A trailing stop wins the classification. After break-even, the exit counts as
            // `BreakEven` only if the stop is still within half a tick of the break-even price.
            // With tick 0.25 the tolerance is 0.125, and a stop moved further reports `StopLoss`.
            TradeExit ClassifyStop()
            {
                if (_liveTrade.TrailingActivated)
                    return TradeExit.TrailingStop;
                if (!_liveTrade.BreakEvenApplied)
                    return TradeExit.StopLoss;

                var tickSize = GetTickSize();
                decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
                decimal beStop = tickSize > 0m
                    ? CalculateBreakEvenStopPrice(_liveTrade.Direction, _liveTrade.EntryPrice, tickSize)
                    : _liveTrade.EntryPrice;
                return Math.Abs(_liveTrade.StopLoss - beStop) <= tolerance
                    ? TradeExit.BreakEven
                    : TradeExit.StopLoss;
            }

            var trade = _liveTrade;
            if (trade == null)
                return;

            var candle = GetCandle(bar);

            // Session end is checked first, then timeout. Both exit at the bar close.
            if (!IsWithinTradingSession(candle.Time))
            {
                RequestLiveExit(bar, candle.Close, TradeExit.SessionEnd, "Session End");
                return;
            }

            // Timeout fires once more bars than the limit have passed since entry. With a limit of
            // 30 and entry at bar 100, it fires at bar 131. A limit of zero or less turns it off.
            if (_maxLookaheadBars > 0 && bar - trade.EntryBar > _maxLookaheadBars)
            {
                RequestLiveExit(bar, candle.Close, TradeExit.Timeout, "Timeout");
                return;
            }

            bool trailingExit = _exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail;
            bool candleExit = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail;
            // Trailing and candle-count updates, and the candle exit, run only when this gate
            // allows them on this bar.
            bool optionalExitReady = ShouldMonitorOptionalExits(bar);

            if (trailingExit && optionalExitReady)
                TryUpdateTrailingStop(bar);

            if (candleExit && optionalExitReady)
                TryUpdateCandleCountExit(bar);

            // The trade and candle are read again after the updates, so the checks below use any
            // trailed stop.
            trade = _liveTrade;
            if (trade == null)
                return;

            candle = GetCandle(bar);

            // Candle exit is optional, but still respects the same execution-ready gate.
            if (optionalExitReady && candleExit && trade.ReversalCount >= _reversalCandlesRequired)
            {
                RequestLiveExit(bar, candle.Close, TradeExit.CandleExit, "CandleExit");
                return;
            }

            if (trade.Direction == TradeDirection.Long)
            {
                // When running in `FixedTpSl` mode, broker orders handle SL and TP, so no virtual
                // check runs.
                if (IsStrategyRunning() && _exitMode == ExitMode.FixedTpSl)
                    return;

                bool hitSlOpen = candle.Open <= trade.StopLoss;
                bool hitSlLow  = candle.Low  <= trade.StopLoss;
                bool hitTpOpen = _exitMode == ExitMode.FixedTpSl && candle.Open >= trade.TakeProfit;
                bool hitTpHigh = _exitMode == ExitMode.FixedTpSl && candle.High >= trade.TakeProfit;

                // The stop is checked before the target, so a bar touching both exits as a stop.
                // It is booked at the stop price, not the bar price.
                if (hitSlOpen || hitSlLow)
                    if (!BrokerProtectionHandlesSl())
                    {
                        AgentDebugLog("H5", "TrySimClose-virtual-sl", new { bar, sl = trade.StopLoss, brokerHandled = false }, "sl-tp-vis");
                        RequestLiveExit(bar, trade.StopLoss, ClassifyStop(), "StopLoss");
                        return;
                    }
                if (hitTpOpen || hitTpHigh)
                    if (!BrokerProtectionHandlesTp())
                    {
                        AgentDebugLog("H5", "TrySimClose-virtual-tp", new { bar, tp = trade.TakeProfit, brokerHandled = false }, "sl-tp-vis");
                        RequestLiveExit(bar, trade.TakeProfit, TradeExit.TakeProfit, "TakeProfit");
                        return;
                    }
            }
            else
            {
                // Same skip as the long side: with a live strategy in `FixedTpSl` mode, broker
                // orders own the exits.
                if (IsStrategyRunning() && _exitMode == ExitMode.FixedTpSl)
                    return;

                bool hitSlOpen = candle.Open  >= trade.StopLoss;
                bool hitSlHigh = candle.High  >= trade.StopLoss;
                bool hitTpOpen = _exitMode == ExitMode.FixedTpSl && candle.Open  <= trade.TakeProfit;
                bool hitTpLow  = _exitMode == ExitMode.FixedTpSl && candle.Low   <= trade.TakeProfit;

                // For a short, the stop is hit at or above the stop price. The stop is again
                // checked before the target.
                if (hitSlOpen || hitSlHigh)
                    if (!BrokerProtectionHandlesSl())
                    {
                        AgentDebugLog("H5", "TrySimClose-virtual-sl", new { bar, sl = trade.StopLoss, brokerHandled = false }, "sl-tp-vis");
                        RequestLiveExit(bar, trade.StopLoss, ClassifyStop(), "StopLoss");
                        return;
                    }
                if (hitTpOpen || hitTpLow)
                    if (!BrokerProtectionHandlesTp())
                    {
                        AgentDebugLog("H5", "TrySimClose-virtual-tp", new { bar, tp = trade.TakeProfit, brokerHandled = false }, "sl-tp-vis");
                        RequestLiveExit(bar, trade.TakeProfit, TradeExit.TakeProfit, "TakeProfit");
                        return;
                    }
            }
        }

        /// <summary>
        /// Backtest counterpart of the live check. It closes through `SimClose` and resolves bars
        /// that touch both stop and target through `_sameBarFillPolicy`.
        /// </summary>
        private void TrySimCloseOnBar(int bar)
        {
            var trade = _liveTrade;

            // Same classification as the live version, but it reads the local `trade`, which is
            // reassigned after the stop updates below.
            TradeExit ClassifyStop()
            {
                if (trade.TrailingActivated)
                    return TradeExit.TrailingStop;
                if (!trade.BreakEvenApplied)
                    return TradeExit.StopLoss;

                var tickSize = GetTickSize();
                decimal tolerance = tickSize > 0m ? tickSize / 2m : 0.0001m;
                decimal beStop = tickSize > 0m
                    ? CalculateBreakEvenStopPrice(trade.Direction, trade.EntryPrice, tickSize)
                    : trade.EntryPrice;
                return Math.Abs(trade.StopLoss - beStop) <= tolerance
                    ? TradeExit.BreakEven
                    : TradeExit.StopLoss;
            }

            if (trade == null)
                return;

            var candle = GetCandleSafe(bar);
            if (candle == null)
                return;

            // Session end and timeout close at the bar close, in that order, before any stop or
            // target check.
            if (!IsWithinTradingSession(candle.Time))
            {
                SimClose(bar, candle.Close, TradeExit.SessionEnd);
                return;
            }

            if (_maxLookaheadBars > 0 && bar - trade.EntryBar > _maxLookaheadBars)
            {
                SimClose(bar, candle.Close, TradeExit.Timeout);
                return;
            }

            bool trailingExit = _exitMode == ExitMode.TrailingStop || _exitMode == ExitMode.CandleAndTrail;
            bool candleExit = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail;
            bool optionalExitReady = ShouldMonitorOptionalExits(bar);

            if (trailingExit && optionalExitReady)
                TryUpdateTrailingStop(bar);

            if (candleExit && optionalExitReady)
                TryUpdateCandleCountExit(bar);

            trade = _liveTrade;
            if (trade == null)
                return;

            candle = GetCandleSafe(bar);
            if (candle == null)
                return;

            if (optionalExitReady && candleExit && trade.ReversalCount >= _reversalCandlesRequired)
            {
                SimClose(bar, candle.Close, TradeExit.CandleExit);
                return;
            }

            if (trade.Direction == TradeDirection.Long)
            {
                bool hitSlOpen = candle.Open <= trade.StopLoss;
                bool hitSlLow  = candle.Low  <= trade.StopLoss;
                bool hitTpOpen = _exitMode == ExitMode.FixedTpSl && candle.Open >= trade.TakeProfit;
                bool hitTpHigh = _exitMode == ExitMode.FixedTpSl && candle.High >= trade.TakeProfit;

                // A bar touching both levels is counted as ambiguous. `IgnoreAmbiguous` leaves the
                // trade open for the next bar, `OptimisticTargetFirst` books the target, and any
                // other policy books the stop.
                if ((hitSlOpen || hitSlLow) && (hitTpOpen || hitTpHigh))
                {
                    _ambiguousFillCount++;
                    if (_sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                        return;
                    if (_sameBarFillPolicy == SameBarFillPolicy.OptimisticTargetFirst)
                    {
                        SimClose(bar, trade.TakeProfit, TradeExit.TakeProfit);
                        return;
                    }
                    SimClose(bar, trade.StopLoss, ClassifyStop());
                    return;
                }
                // Without ambiguity, a stop touch closes at the stop price.
                if (hitSlOpen || hitSlLow)
                {
                    SimClose(bar, trade.StopLoss, ClassifyStop());
                    return;
                }
                if (hitTpOpen || hitTpHigh)
                {
                    SimClose(bar, trade.TakeProfit, TradeExit.TakeProfit);
                    return;
                }
            }
            else
            {
                // Short side mirrors the long one. The stop triggers upward and the target
                // triggers downward.
                bool hitSlOpen = candle.Open >= trade.StopLoss;
                bool hitSlHigh = candle.High >= trade.StopLoss;
                bool hitTpOpen = _exitMode == ExitMode.FixedTpSl && candle.Open <= trade.TakeProfit;
                bool hitTpLow  = _exitMode == ExitMode.FixedTpSl && candle.Low  <= trade.TakeProfit;

                // The same policy handles a short bar that touches both the stop and the target.
                if ((hitSlOpen || hitSlHigh) && (hitTpOpen || hitTpLow))
                {
                    _ambiguousFillCount++;
                    if (_sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                        return;
                    if (_sameBarFillPolicy == SameBarFillPolicy.OptimisticTargetFirst)
                    {
                        SimClose(bar, trade.TakeProfit, TradeExit.TakeProfit);
                        return;
                    }
                    SimClose(bar, trade.StopLoss, ClassifyStop());
                    return;
                }
                if (hitSlOpen || hitSlHigh)
                {
                    SimClose(bar, trade.StopLoss, ClassifyStop());
                    return;
                }
                if (hitTpOpen || hitTpLow)
                {
                    SimClose(bar, trade.TakeProfit, TradeExit.TakeProfit);
                    return;
                }
            }
        }
        #endregion

        #region Helpers — Stats
        private static bool IsWinExit(TradeExit exit, int plTicksPerLot)
        {
            // A `BreakEven` exit is never a win, even when its tick result is positive.
            return exit != TradeExit.BreakEven && plTicksPerLot > 0;
        }

        private static bool IsLossExit(TradeExit exit, int plTicksPerLot)
        {
            return exit != TradeExit.BreakEven && plTicksPerLot < 0;
        }

        private static bool IsBreakEvenExit(TradeExit exit, int plTicksPerLot)
        {
            // A `BreakEven` exit or a zero tick result counts as break-even, so such a trade is
            // neither a win nor a loss.
            return exit == TradeExit.BreakEven || plTicksPerLot == 0;
        }

        private void UpdateDailyLoss(decimal dollarPl)
        {
            // Only losses accumulate. Gains never reduce the daily total.
            if (dollarPl >= 0m) return;
            _dailyLossAccum    += (-dollarPl);
            // Example: with a limit of 500, losses of 300 and then 250 reach 550 and trip it. A
            // limit of zero or less turns the check off.
            if (_dailyMaxLoss > 0m && _dailyLossAccum >= _dailyMaxLoss)
            {
                _dailyLimitHit = true;
                AddAlert($"⚠️ Daily loss limit ${_dailyMaxLoss:F0} reached.");
                // The flatten is requested at most once, guarded by `_dailyFlattenSubmitted`. The
                // alert and audit lines repeat for every losing trade while the total is at or
                // above the limit.
                if (IsStrategyRunning() && !_dailyFlattenSubmitted)
                {
                    _dailyFlattenSubmitted = true;
                    RequestExit("Daily Max Loss", TradeExit.StopLoss);
                }
                AddAudit("HALTED_ENTERED | Daily Max Loss");
            }
        }

        private void EnforceDailyLossLimit(int bar)
        {
            // Returns early when the limit is disabled or already handled (offline, once hit).
            // Otherwise it counts the open loss at the bar close on top of realised losses.
            if (_dailyMaxLoss <= 0m || (_dailyLimitHit && (_dailyFlattenSubmitted || !IsStrategyRunning())))
                return;

            // Example: with a limit of 500, realised losses of 400 plus an open loss of 120 give
            // 520, which trips the limit.
            if (_dailyLossAccum + GetUnrealizedLoss(bar) < _dailyMaxLoss)
                return;

            _dailyLimitHit = true;
            AddAlert($"⚠️ Daily loss limit ${_dailyMaxLoss:F0} reached incl. unrealized.");
            if (IsStrategyRunning() && !_dailyFlattenSubmitted)
            {
                _dailyFlattenSubmitted = true;
                RequestExit("Daily Max Loss", TradeExit.StopLoss);
            }
            AddAudit("HALTED_ENTERED | Daily Max Loss incl unrealized");
        }

        /// <summary>
        /// Open loss is marked at the bar close against the model entry price. It is returned as a
        /// positive amount, or 0 when the trade is in profit or data is missing.
        /// </summary>
        private decimal GetUnrealizedLoss(int bar)
        {
            if (_liveTrade == null || _pricePerTick <= 0m)
                return 0m;

            var tickSize = GetTickSize();
            if (tickSize <= 0m)
                return 0m;

            var candle = GetCandleSafe(bar);
            if (candle == null)
                return 0m;

            decimal mark = candle.Close;
            // Lots below 1 count as 1, matching how closed trades are sized.
            decimal pnl = (_liveTrade.Direction == TradeDirection.Long
                ? ToTicks(mark - _liveTrade.EntryPrice, tickSize)
                : ToTicks(_liveTrade.EntryPrice - mark, tickSize)) *
                Math.Max(1, _liveTrade.Lots) * _pricePerTick;

            return pnl < 0m ? -pnl : 0m;
        }

        private void UpdateStreaks(TradeExit exit, int plTicksPerLot = 0)
        {
            bool win = IsWinExit(exit, plTicksPerLot);
            bool loss = IsLossExit(exit, plTicksPerLot);
            // On a win or a break-even, the length of the loss streak that just ended is recorded.
            // After L, L, W it holds 2. A loss resets it to 0.
            if (win)
            {
                _lastClosedLossStreakLength = _curConsecLosses;
                _curConsecWins++;
                _curConsecLosses = 0;
                if (_curConsecWins > _maxConsecWins) _maxConsecWins = _curConsecWins;
            }
            else if (loss)
            {
                _lastClosedLossStreakLength = 0;
                _curConsecLosses++;
                _curConsecWins = 0;
                if (_curConsecLosses > _maxConsecLosses) _maxConsecLosses = _curConsecLosses;
            }
            else
            {
                // A break-even ends both the win and the loss streak without counting toward
                // either.
                _lastClosedLossStreakLength = _curConsecLosses;
                _curConsecWins = 0;
                _curConsecLosses = 0;
            }
        }

        private void UpdateKellyAndMartingale(TradeExit exit, decimal dollarPl, int plTicksPerLot = 0)
        {
            // Only wins and losses feed the Kelly history. Break-even trades push nothing.
            bool win = IsWinExit(exit, plTicksPerLot);
            bool loss = IsLossExit(exit, plTicksPerLot);
            if (win)
                PushKellyResult(true);
            if (loss)
                PushKellyResult(false);

            // In martingale sizing, debt is cleared on a win and grows by the dollar amount of
            // each loss. Break-evens leave it unchanged.
            if (_sizingMode == SizingMode.Martingale)
            {
                if (win)
                    _martingaleDebtUsd = 0m;
                else if (loss && dollarPl < 0m)
                    _martingaleDebtUsd += -dollarPl;
            }
        }
        #endregion
    }
}
