/*
 * Finds a four-candle reversal pattern, where C1 to C3 trend one way and C4 turns, and turns a
 * passing setup into one pending stop entry at a predicted price just beyond C4. Footprint filters
 * over C1 to C4 can narrow which directions are allowed. The shared field _pendingPredictiveEntry
 * holds at most one setup at a time, and _processedSignalIds keeps a bar and direction from being
 * set up twice. While the strategy runs, a stop or stop-limit order goes to the broker and
 * OnPredictiveBrokerFill builds the live trade. In a backtest, ProcessPredictivePending simulates
 * the trigger, opposite break and expiry on each later bar, then ConfirmPredictiveFill enters the
 * simulated trade. Every cancel path goes through CancelPredictiveEntry, which clears the pending
 * slot and the runtime state tied to it.
 */
using System;
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace ATAS.Strategies;

public abstract partial class SollarexBotBase : Indicator
{
    /// <summary>
    /// Only narrows the caller's permissions: each flag can be cleared here but never set back to
    /// true, so callers seed both flags with their own earlier decision. If the filter is off or
    /// the bars are out of range, the flags come back unchanged.
    /// </summary>
    private void ApplyFootprintFiltersC1ToC4(int c4Bar, IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4, ref bool allowLong, ref bool allowShort)
    {
        if (_footprintFilterMode == FootprintFilterMode.Off)
            return;

        // The pattern is the four bars ending at C4. For example, c4Bar 100 gives C1 97, C2 98 and
        // C3 99.
        int c1Bar = c4Bar - 3;
        int c2Bar = c4Bar - 2;
        int c3Bar = c4Bar - 1;
        // The four indices are contiguous, so checking the first and last covers the whole span.
        if (!IsValidBarIndex(c1Bar) || !IsValidBarIndex(c4Bar))
            return;

        // No footprint levels on any of the four bars means there is no cluster data to judge.
        // _footprintFailOpen then decides between blocking both sides and leaving the flags as
        // they were.
        if (GetFootprintLevels(c1Bar).Count == 0 &&
            GetFootprintLevels(c2Bar).Count == 0 &&
            GetFootprintLevels(c3Bar).Count == 0 &&
            GetFootprintLevels(c4Bar).Count == 0)
        {
            if (!_footprintFailOpen)
            {
                allowLong = false;
                allowShort = false;
            }
            return;
        }

        // Each scan gets the four pattern bars plus c4Bar as the reference bar. The out details
        // are discarded because only the yes or no answer feeds the mode switch below.
        bool hasLongAbs = HasAnyLongAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c4Bar, out _);
        bool hasShortAbs = HasAnyShortAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c4Bar, out _);
        bool hasBuyImb = HasAnyBuyImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c4Bar, out _, out _);
        bool hasSellImb = HasAnySellImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c4Bar, out _, out _);
        // The sign of C4's delta is used only by ImbalanceOrAbsorption, as a third way to pass. A
        // zero delta qualifies neither side.
        bool c4LongDisplacement = c4.Delta > 0;
        bool c4ShortDisplacement = c4.Delta < 0;

        bool longPass = true;
        bool shortPass = true;

        // Any mode without a case here leaves both sides passing, because Off has already returned
        // above.
        switch (_footprintFilterMode)
        {
            case FootprintFilterMode.ImbalanceOnly:
                longPass = hasBuyImb;
                shortPass = hasSellImb;
                break;
            case FootprintFilterMode.AbsorptionOnly:
                longPass = hasLongAbs;
                shortPass = hasShortAbs;
                break;
            case FootprintFilterMode.ImbalanceOrAbsorption:
                longPass = hasBuyImb || hasLongAbs || c4LongDisplacement;
                shortPass = hasSellImb || hasShortAbs || c4ShortDisplacement;
                break;
            // Both the imbalance and the absorption must appear on the same side for that side to
            // pass.
            case FootprintFilterMode.ImbalanceAndAbsorption:
                longPass = hasBuyImb && hasLongAbs;
                shortPass = hasSellImb && hasShortAbs;
                break;
        }

        // A failing side is cleared. A passing side keeps whatever the caller passed in.
        if (!longPass) allowLong = false;
        if (!shortPass) allowShort = false;
    }

    /// <summary>
    /// Wraps the C1 to C4 filter for one direction as a status, so that missing data (DataNotReady)
    /// is kept apart from a real rejection (Reject). The steps run in order: filter off, bar range,
    /// cluster readiness of each bar, then the filter itself.
    /// </summary>
    private FootprintCheckResult CheckFootprintC1ToC4(int c4Bar, TradeDirection direction, IndicatorCandle c4)
    {
        var result = new FootprintCheckResult { BarIndex = c4Bar, Direction = direction };
        if (_footprintFilterMode == FootprintFilterMode.Off)
        {
            result.Status = FootprintCheckStatus.Pass;
            result.Reason = "FilterOff";
            return result;
        }

        int c1Bar = c4Bar - 3;
        if (!IsValidBarIndex(c1Bar) || !IsValidBarIndex(c4Bar))
        {
            result.Status = FootprintCheckStatus.DataNotReady;
            result.Reason = "InvalidBars";
            return result;
        }

        // Stops at the first bar whose cluster data is not ready. The reason names that bar and
        // its cause, for example "Bar97:" followed by the reported text.
        for (int i = c1Bar; i <= c4Bar; i++)
        {
            if (!IsClusterDataReady(i, out var notReady))
            {
                result.Status = FootprintCheckStatus.DataNotReady;
                result.Reason = $"Bar{i}:{notReady}";
                return result;
            }
        }

        // Both flags start true, so the outcome reflects only the footprint filters and not any
        // earlier gate.
        bool allowLong = true, allowShort = true;
        ApplyFootprintFiltersC1ToC4(c4Bar, GetCandle(c1Bar), GetCandle(c4Bar - 2), GetCandle(c4Bar - 1), c4, ref allowLong, ref allowShort);
        bool pass = direction == TradeDirection.Long ? allowLong : allowShort;
        result.Status = pass ? FootprintCheckStatus.Pass : FootprintCheckStatus.Reject;
        result.Reason = pass ? "Pass" : "ConditionsNotMet";
        return result;
    }

    /// <summary>
    /// Skips when predictive entry is not in use or a setup is already pending, so only one pending
    /// entry exists at a time. The guard bar &lt; 3 keeps C1 at index zero or above.
    /// </summary>
    private void TryProcessC4PredictiveSetup(int bar)
    {
        if (!UsesPredictiveC4Entry()) return;
        if (_pendingPredictiveEntry != null) return;
        if (bar < 3) return;

        var c1 = GetCandle(bar - 3);
        var c2 = GetCandle(bar - 2);
        var c3 = GetCandle(bar - 1);
        var c4 = GetCandle(bar);

        // FiltersAllowC4Setup decides both directions at once. Its failure stops the whole bar,
        // not just one side.
        if (!FiltersAllowC4Setup(bar, c1, c2, c3, c4, out var allowLong, out var allowShort))
        {
            LogStrategy($"Filters fail at C4 bar={bar}");
            return;
        }

        // Long is tried first. When a long setup is found, the method returns, so a short setup on
        // the same bar is never evaluated.
        if (EnableLong && allowLong && IsC4LongSetup(c1, c2, c3, c4))
        {
            LogStrategy("Predictive setup detected | LONG");
            LogStrategy("C1-C3 trend confirmed (bearish)");
            LogStrategy("C4 reversal confirmed (bullish)");
            SetupPredictiveEntry(bar, TradeDirection.Long, c4);
            return;
        }

        if (EnableShort && allowShort && IsC4ShortSetup(c1, c2, c3, c4))
        {
            LogStrategy("Predictive setup detected | SHORT");
            LogStrategy("C1-C3 trend confirmed (bullish)");
            LogStrategy("C4 reversal confirmed (bearish)");
            SetupPredictiveEntry(bar, TradeDirection.Short, c4);
        }
    }

    private void SetupPredictiveEntry(int c4Bar, TradeDirection dir, IndicatorCandle c4)
    {
        // The id is added to _processedSignalIds further down and is never removed in this code,
        // so a cancelled setup is not recreated for the same bar and direction.
        string signalId = BuildPredictiveSignalId(c4Bar, dir);
        if (_processedSignalIds.Contains(signalId)) return;

        // A block reason other than "MinBars" is audited only while the strategy runs. A "MinBars"
        // block, a null reason or a historical run is logged as a minimum-bars skip instead.
        if (!CanCreateNewEntryOrder(c4Bar, out var newOrderBlock))
        {
            if (newOrderBlock != null && newOrderBlock != "MinBars" && IsStrategyRunning())
            {
                AuditLiveEntryBlocked("PredictiveSetup", newOrderBlock);
                return;
            }
            LogStrategy($"Predictive skipped: MinBarBetweenEntries | bar={c4Bar}");
            return;
        }

        decimal predicted = CalculatePredictiveEntryPrice(dir, c4.Close);
        // The stop sits at the C4 extreme against the trade: C4 low for a long, C4 high for a
        // short.
        decimal stopPrice = dir == TradeDirection.Long ? c4.Low : c4.High;
        decimal tpPrice = CalculateTakeProfitFromEntry(dir, predicted, stopPrice);

        LogStrategy($"Filters pass | dir={dir} C4={c4.Close:F2}");
        LogStrategy($"Predictive entry price calculated: {predicted:F2} (offset {_predictiveEntryOffsetTicks}t)");

        decimal tick = GetTickSize();
        // Both distances are taken as entry-to-level differences in the trade's favour, so a valid
        // setup yields positive tick counts for stop and target alike.
        int slTicks = dir == TradeDirection.Long ? ToTicks(predicted - stopPrice, tick) : ToTicks(stopPrice - predicted, tick);
        int tpTicks = dir == TradeDirection.Long ? ToTicks(tpPrice - predicted, tick) : ToTicks(predicted - tpPrice, tick);

        // Rejects a zero or negative stop or target distance, and a stop outside the configured
        // bounds. A bound of zero turns that bound off.
        if (slTicks <= 0 || tpTicks <= 0) return;
        if (_minStopTicks > 0 && slTicks < _minStopTicks) return;
        if (_maxStopTicks > 0 && slTicks > _maxStopTicks) return;

        int lots = CalculatePositionLots(slTicks, tpTicks);
        if (lots <= 0) return;

        // The expiry is counted from C4. For example, C4 at bar 100 with three expiry bars gives
        // ExpiryBar 103.
        int expiryBar = c4Bar + _predictiveOrderExpiryBars;
        // The arrow sits 40 percent of C4's range away from the candle. A range of 101 to 99 gives
        // an offset of 0.8, so a long arrow is drawn at 98.2.
        decimal arrowOffset = (c4.High - c4.Low) * 0.4m;

        // A live TradeId carries a UTC timestamp and the C4 bar. A historical one uses bar,
        // direction and _nextTradeNo + 1, without incrementing the counter here.
        var pending = new PendingPredictiveEntry
        {
            Id = signalId,
            Direction = dir,
            SetupBarIndex = c4Bar,
            ExpectedTriggerBarIndex = c4Bar + 1,
            ExpiryBar = expiryBar,
            ExpiryBars = _predictiveOrderExpiryBars,
            C4High = c4.High,
            C4Low = c4.Low,
            C4Close = c4.Close,
            PredictedEntryPrice = predicted,
            StopLossPrice = stopPrice,
            TakeProfitPrice = tpPrice,
            ArrowOffset = arrowOffset,
            PlannedLots = lots,
            Status = PredictivePendingStatus.Pending,
            TradeId = IsStrategyRunning() ? $"3+2-PRED-{DateTime.UtcNow:yyyyMMddHHmmssfff}-B{c4Bar}" : $"HIST-PRED-{c4Bar}-{dir}-{_nextTradeNo + 1}"
        };

        // The pending slot is filled before any order goes out. From here on,
        // TryProcessC4PredictiveSetup ignores new setups until this one fills or is cancelled.
        _pendingPredictiveEntry = pending;
        _processedSignalIds.Add(signalId);

        if (dir == TradeDirection.Long)
            _arrowsUp[c4Bar] = c4.Low - arrowOffset;
        else
            _arrowsDown[c4Bar] = c4.High + arrowOffset;

        DrawFootprintMarkersForSignal(c4Bar, dir, delayed: false);

        // A live run records the card and then submits the broker order. A backtest submits
        // nothing, and ProcessPredictivePending simulates the fill starting on the next bar.
        if (IsStrategyRunning())
        {
            CreatePredictivePendingAnnotation(pending);
            SubmitPredictiveStopOrder(pending);
        }
        else
        {
            LogStrategy($"Backtest predictive pending | fill watch from bar {c4Bar + 1}");
        }
    }

    /// <summary>
    /// Builds the chart card for a live pending entry and links it to the pending object, so later
    /// cancel and fill steps can update it in place. _nextTradeNo advances only when cards are
    /// shown.
    /// </summary>
    private void CreatePredictivePendingAnnotation(PendingPredictiveEntry pending)
    {
        if (!_showPredictivePendingCards) return;

        decimal tick = GetTickSize();
        int slTicks = pending.Direction == TradeDirection.Long
            ? ToTicks(pending.PredictedEntry - pending.StopLoss, tick)
            : ToTicks(pending.StopLoss - pending.PredictedEntry, tick);
        int tpTicks = pending.Direction == TradeDirection.Long
            ? ToTicks(pending.TakeProfit - pending.PredictedEntry, tick)
            : ToTicks(pending.PredictedEntry - pending.TakeProfit, tick);
        string orderType = pending.Direction == TradeDirection.Long ? "Buy Stop" : "Sell Stop";

        // The win and loss tick totals are copied at submission time, so the card shows the
        // running totals as they stood when the entry was placed.
        var ann = new SignalAnnotation
        {
            TradeId = pending.TradeId,
            TradeNo = ++_nextTradeNo,
            Source = AnnotationSource.Live,
            Status = AnnotationStatus.EntrySubmitted,
            EntryBar = pending.SetupBar,
            EntryTime = GetCandle(pending.SetupBar).Time,
            Direction = pending.Direction,
            EntryPrice = pending.PredictedEntry,
            StopLoss = pending.StopLoss,
            TakeProfit = pending.TakeProfit,
            Lots = pending.PlannedLots,
            StopLossTicks = slTicks,
            TakeProfitTicks = tpTicks,
            SumWinTicksAtEntry = _sumWinTicks,
            SumLossTicksAtEntry = _sumLossTicks,
            RunModeUsed = StrategyRunMode.LivePredictive,
            CardLabel = "LIVE",
            PredictedEntryPrice = pending.PredictedEntryPrice,
            C4ReferencePrice = pending.C4Close,
            EntryOrderType = orderType,
            ExpiryBar = pending.ExpiryBar,
            IsPredictivePending = true
        };
        pending.Annotation = ann;
        _liveAnnotations.Add(ann);
        RequestChartRedrawSafe();
    }

    private void SubmitPredictiveStopOrder(PendingPredictiveEntry pending)
    {
        // Guards against a second submission for the same pending entry and against submitting
        // outside a live run.
        if (pending.LiveOrderSubmitted) return;
        if (!IsStrategyRunning()) return;
        if (IsLiveEntryBlocked(out var blockReason))
        {
            AuditLiveEntryBlocked("PredictiveSubmit", blockReason!);
            return;
        }

        try
        {
            // Shared fields are set before the order is sent, so any callback raised during
            // submission already sees the trade id, the OCO group and the pending-order flag.
            _currentTradeId = pending.TradeId;
            // Keeps the first ten characters of "OCO-" followed by 32 hex digits, which gives
            // "OCO-" plus six uppercase hex digits.
            _currentOcoGroupId = $"OCO-{Guid.NewGuid():N}"[..10].ToUpperInvariant();
            _liveOrderPending = true;
            SetRuntimeState(TradeRuntimeState.EntrySubmitted, "predictive stop submitted");

            var dir = pending.Direction == TradeDirection.Long ? OrderDirections.Buy : OrderDirections.Sell;
            // A stop-limit is used only when that order type is chosen and a positive slippage cap
            // exists. Otherwise a plain stop goes out, with Price equal to the trigger.
            bool useStopLimit = _predictiveEntryOrderType == PredictiveEntryOrderType.StopLimit && _maxPredictiveEntrySlippageTicks > 0;
            decimal limitPrice = useStopLimit
                ? GetPredictiveStopLimitPrice(pending.Direction, pending.PredictedEntry)
                : pending.PredictedEntry;

            var entryOrder = new Order
            {
                Portfolio = Portfolio,
                Security = Security,
                Direction = dir,
                Type = useStopLimit ? OrderTypes.StopLimit : OrderTypes.Stop,
                Price = limitPrice,
                QuantityToFill = pending.PlannedLots,
                Comment = BuildOrderComment("PRED-ENTRY", pending.Direction, pending.PlannedLots)
            };
            // The trigger is always the predicted entry, while Price may hold a separate limit
            // computed from it.
            SetStopTriggerPrice(entryOrder, pending.PredictedEntry);

            SubmitOrderExact(entryOrder, pending.PlannedLots);
            pending.EntryOrder = entryOrder;
            // The order reference, the bar bookkeeping and the Submitted status are recorded only
            // if SubmitOrderExact returned without throwing.
            pending.EntryOrderId = TryGetOrderId(entryOrder);
            pending.LiveOrderSubmitted = true;
            pending.Status = PredictivePendingStatus.Submitted;
            _lastSubmittedEntryBar = pending.SetupBar;
            RegisterSubmittedEntryBar(pending.SetupBar);

            string sideText = pending.Direction == TradeDirection.Long ? "Buy Stop" : "Sell Stop";
            string typeText = useStopLimit ? "StopLimit" : "StopMarket";
            LogStrategy($"Pending stop order submitted: {sideText} {typeText} @ {pending.PredictedEntry:F2}" +
                (useStopLimit ? $" limit={limitPrice:F2}" : ""));
            AddAudit($"PRED_ENTRY_SUBMITTED | {pending.TradeId} | {sideText} | {pending.PredictedEntry:F2}");
        }
        catch (Exception ex)
        {
            // A failed submission cancels the pending entry. That also undoes the trade id, the
            // pending-order flag and the EntrySubmitted state set above.
            CancelPredictiveEntry(PredictiveCancelReason.FilterInvalid, "submit failed: " + ex.Message);
            AddAlert("⚠️ Predictive stop order failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A live run only checks cancel conditions here, because fills arrive through the broker
    /// callback. A backtest also simulates the trigger and the fill from each bar's high, low and
    /// open.
    /// </summary>
    private void ProcessPredictivePending(int bar)
    {
        if (_pendingPredictiveEntry == null) return;
        var p = _pendingPredictiveEntry;

        if (IsStrategyRunning())
        {
            TryCancelPredictiveEntryContext(bar, p);
            if (_pendingPredictiveEntry == null) return;
            TryCancelPredictiveEntryOnOppositeBreak(bar, p);
            return;
        }

        // The setup bar itself can never fill, because the entry sits beyond the close of that
        // same candle.
        if (bar <= p.SetupBar) return;

        TryCancelPredictiveEntryContext(bar, p);
        if (_pendingPredictiveEntry == null) return;

        var candle = GetCandleSafe(bar);
        if (candle == null) return;

        decimal tick = GetTickSize();
        // For example, a long with C4Low 99.00, a two-tick buffer and a 0.25 tick counts as broken
        // once a bar's low reaches 98.50.
        decimal breakBuf = _oppositeBreakBufferTicks * tick;
        bool oppositeBreak = false;
        if (_cancelPredictiveOnOppositeBreak)
        {
            oppositeBreak = p.Direction == TradeDirection.Long
                ? candle.Low <= p.C4Low - breakBuf
                : candle.High >= p.C4High + breakBuf;
        }

        bool stopTouched;
        bool limitFillable;
        decimal limitLevel;
        if (p.Direction == TradeDirection.Long)
        {
            // A long triggers when the high reaches the entry. A stop-limit also needs the low at
            // or under entry plus the offset: with entry 100, an offset of 2 and a 0.25 tick, the
            // limit is 100.50.
            stopTouched = candle.High >= p.PredictedEntry;
            limitLevel = p.PredictedEntry + _predictiveStopLimitOffsetTicks * tick;
            limitFillable = candle.Low <= limitLevel;
        }
        else
        {
            stopTouched = candle.Low <= p.PredictedEntry;
            limitLevel = p.PredictedEntry - _predictiveStopLimitOffsetTicks * tick;
            limitFillable = candle.High >= limitLevel;
        }

        bool isStopLimit = _predictiveEntryOrderType == PredictiveEntryOrderType.StopLimit;
        bool triggerOccurred = isStopLimit ? stopTouched && limitFillable : stopTouched;

        // When the break and the trigger fall on the same bar, their order inside the bar is
        // unknown. Conservative and IgnoreAmbiguous both cancel, and any other policy goes on to
        // fill.
        if (oppositeBreak)
        {
            if (!triggerOccurred)
            {
                CancelPredictiveEntry(PredictiveCancelReason.OppositeBreak, "backtest structure break");
                return;
            }
            if (_sameBarFillPolicy == SameBarFillPolicy.Conservative)
            {
                CancelPredictiveEntry(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (Conservative)");
                return;
            }
            if (_sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
            {
                CancelPredictiveEntry(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (IgnoreAmbiguous)");
                return;
            }
        }

        if (!triggerOccurred)
        {
            // A stop-limit that was touched but could not reach its limit is treated as exceeded
            // slippage, not left waiting.
            if (isStopLimit && stopTouched && !limitFillable)
            {
                CancelPredictiveEntry(PredictiveCancelReason.SlippageExceeded, $"backtest StopLimit not fillable @ bar {bar}");
                return;
            }
            // Here an untriggered entry expires on ExpiryBar itself. The context check above
            // cancels only once the bar is past ExpiryBar.
            if (bar >= p.ExpiryBar)
                CancelPredictiveEntry(PredictiveCancelReason.Expired, "backtest expiry");
            return;
        }

        // A gap past the entry fills at the open. For example, a long with entry 100 and an open
        // of 100.75 fills at 100.75, and a stop-limit then caps it at its 100.50 limit.
        decimal fillPrice = p.PredictedEntry;
        if (p.Direction == TradeDirection.Long && candle.Open > p.PredictedEntry)
            fillPrice = candle.Open;
        else if (p.Direction == TradeDirection.Short && candle.Open < p.PredictedEntry)
            fillPrice = candle.Open;

        if (isStopLimit)
            fillPrice = p.Direction == TradeDirection.Long
                ? Math.Min(fillPrice, limitLevel)
                : Math.Max(fillPrice, limitLevel);

        ConfirmPredictiveFill(bar, p, fillPrice, isLiveBrokerFill: false);
    }

    /// <summary>
    /// The checks run in order: session end, then the daily limit, then expiry. Each one cancels
    /// and returns, so callers must test _pendingPredictiveEntry for null afterwards.
    /// </summary>
    private void TryCancelPredictiveEntryContext(int bar, PendingPredictiveEntry pending)
    {
        var candle = GetCandle(bar);
        if (_cancelPredictiveOnSessionEnd && !IsWithinTradingSession(candle.Time))
        {
            CancelPredictiveEntry(PredictiveCancelReason.SessionEnd, "session end");
            return;
        }

        if (_dailyLimitHit)
        {
            CancelPredictiveEntry(PredictiveCancelReason.RiskLimit, "daily limit");
            return;
        }

        // Expiry is strict here, so the pending entry stays alive through ExpiryBar and is
        // cancelled on the first bar after it.
        if (bar > pending.ExpiryBar && bar > pending.SetupBar)
            CancelPredictiveEntry(PredictiveCancelReason.Expired, $"bar>{pending.ExpiryBar}");
    }

    /// <summary>
    /// A live structure break counts only after the broker order exists. The same buffer rule as in
    /// the backtest path applies to the C4 low or high.
    /// </summary>
    private void TryCancelPredictiveEntryOnOppositeBreak(int bar, PendingPredictiveEntry pending)
    {
        if (!_cancelPredictiveOnOppositeBreak) return;
        if (!pending.LiveOrderSubmitted) return;

        var candle = GetCandleSafe(bar);
        if (candle == null) return;

        decimal tick = GetTickSize();
        decimal buf = _oppositeBreakBufferTicks * tick;
        bool opposite = pending.Direction == TradeDirection.Long
            ? candle.Low <= pending.C4Low - buf
            : candle.High >= pending.C4High + buf;

        if (opposite)
            CancelPredictiveEntry(PredictiveCancelReason.OppositeBreak, "structure break");
    }

    /// <summary>
    /// Runs the context checks, then the opposite-break check, stopping early if the first step
    /// already cleared the pending entry.
    /// </summary>
    private void TryCancelPredictiveEntry(int bar, PendingPredictiveEntry pending)
    {
        TryCancelPredictiveEntryContext(bar, pending);
        if (_pendingPredictiveEntry == null) return;
        TryCancelPredictiveEntryOnOppositeBreak(bar, pending);
    }

    /// <summary>
    /// Does nothing when no entry is pending. Otherwise it closes out the pending entry, its card
    /// and any live entry order, then resets the shared submission state.
    /// </summary>
    private void CancelPredictiveEntry(PredictiveCancelReason reason, string detail)
    {
        if (_pendingPredictiveEntry == null) return;
        var p = _pendingPredictiveEntry;

        if (p.EntryOrder != null)
        {
            // Errors from the broker cancel are swallowed, so local state is cleared even if the
            // order could not be cancelled.
            try { CancelOrder(p.EntryOrder); } catch { }
        }

        LogStrategy($"Pending order cancelled: {reason} | {detail}");
        AddAudit($"PRED_CANCELLED | {p.TradeId} | {reason} | {detail}");

        // Expiry gets its own status, and every other reason is recorded as Cancelled.
        p.Status = reason == PredictiveCancelReason.Expired ? PredictivePendingStatus.Expired : PredictivePendingStatus.Cancelled;
        p.CancelReason = reason;
        p.CancelReasonText = detail;

        if (p.Annotation != null)
        {
            p.Annotation.Status = AnnotationStatus.Cancelled;
            p.Annotation.CancelReason = reason;
            p.Annotation.CancelReasonText = detail;
            p.Annotation.IsPredictivePending = false;
            p.Annotation.IsClosed = true;
            // Cancelled cards stay on the chart only when ShowCancelledPredictiveCards is set.
            if (!ShowCancelledPredictiveCards)
                _liveAnnotations.Remove(p.Annotation);
        }

        _pendingPredictiveEntry = null;
        _liveOrderPending = false;
        // The state goes back to Flat only when no live trade exists, so an open position's state
        // is not overwritten.
        if (_runtimeState == TradeRuntimeState.EntrySubmitted && _liveTrade == null)
            SetRuntimeState(TradeRuntimeState.Flat, "predictive cancelled");
        _currentTradeId = null;
        RequestChartRedrawSafe();
    }

    /// <summary>
    /// Finalises a fill at fillPrice. Too much slippage cancels the entry, except for a live
    /// StopMarket fill, which has already happened and is only logged.
    /// </summary>
    private void ConfirmPredictiveFill(int fillBar, PendingPredictiveEntry pending, decimal fillPrice, bool isLiveBrokerFill)
    {
        decimal tick = GetTickSize();
        // Slippage is the absolute distance from the predicted entry in ticks. A tick size of zero
        // or less counts as no slippage.
        int slippageTicks = tick > 0 ? ToTicks(Math.Abs(fillPrice - pending.PredictedEntry), tick) : 0;
        if (_maxPredictiveEntrySlippageTicks > 0 && slippageTicks > _maxPredictiveEntrySlippageTicks)
        {
            if (isLiveBrokerFill && _predictiveEntryOrderType == PredictiveEntryOrderType.StopMarket)
            {
                LogStrategy($"Slippage {slippageTicks}t exceeds max (StopMarket — post-fill only)");
            }
            else
            {
                CancelPredictiveEntry(PredictiveCancelReason.SlippageExceeded, $"slippage {slippageTicks}t");
                return;
            }
        }

        // The target is recomputed from the actual fill with the original stop, so a gap fill
        // moves the target but not the stop.
        decimal tpActual = CalculateTakeProfitFromEntry(pending.Direction, fillPrice, pending.StopLoss);
        pending.TakeProfit = tpActual;

        LogStrategy($"Pending order filled @ {fillPrice:F2} | predicted {pending.PredictedEntry:F2} | slip {slippageTicks}t");
        if (pending.Annotation != null)
        {
            pending.Annotation.Status = AnnotationStatus.EntryFilled;
            pending.Annotation.IsPredictivePending = false;
            pending.Annotation.ActualFillPrice = fillPrice;
            pending.Annotation.PredictedEntryPrice = pending.PredictedEntry;
            pending.Annotation.SlippageTicks = slippageTicks;
            pending.Annotation.FillTimeUtc = DateTime.UtcNow;
            pending.Annotation.EntryPrice = fillPrice;
            pending.Annotation.EntryBar = fillBar;
            pending.Annotation.TakeProfit = tpActual;
            pending.Annotation.TakeProfitTicks = pending.Direction == TradeDirection.Long
                ? ToTicks(tpActual - fillPrice, tick)
                : ToTicks(fillPrice - tpActual, tick);
        }

        pending.Status = PredictivePendingStatus.Filled;
        _lastEntryBar = fillBar;
        _lastActualFillBar = fillBar;
        _pendingPredictiveEntry = null;

        // A live broker fill only updates state here. The simulated trade entry below runs for
        // backtest fills alone.
        if (isLiveBrokerFill)
            return;

        // The predicted price is handed over separately, so statistics can compare the model's
        // entry with the actual fill.
        EnterTrade(fillBar, pending.Direction, fillPrice, pending.StopLoss, tpActual,
            modelEntryForStats: pending.PredictedEntry);
        // The fill bar is checked at once, so a stop or target reached on that same bar closes the
        // simulated trade.
        TrySimCloseOnBar(fillBar);

        if (_predictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
            ValidateC5FootprintAfterPredictiveFill(fillBar, pending);
    }

    /// <summary>
    /// Checks the footprint on the bar after C4 and records the result on the pending entry and its
    /// card. Only the optional live exit acts on it, so backtest results are not changed.
    /// </summary>
    private void ValidateC5FootprintAfterPredictiveFill(int c5Bar, PendingPredictiveEntry pending)
    {
        var c5 = GetCandleSafe(c5Bar);
        if (c5 == null) return;

        var c5Check = CheckFootprint(c5Bar, pending.Direction, c5);
        bool ok = c5Check.Status == FootprintCheckStatus.Pass;
        pending.PostFillC5FootprintOk = ok;

        LogStrategy($"Post-fill C5 footprint validate: {c5Check.Status} ({c5Check.Reason}) — note only, no entry/PnL change");

        // Falls back to a lookup by trade id when the pending entry has no card attached.
        var ann = pending.Annotation ?? FindAnnotationByTradeId(pending.TradeId);
        if (ann != null)
            ann.PostFillC5FootprintOk = ok;

        if (!ok && _postFillValidationExit && IsStrategyRunning() && _liveTrade != null)
        {
            LogStrategy("PostFillValidationExit enabled — requesting exit (C5 FP fail)");
            RequestLiveExit(c5Bar, c5.Close, TradeExit.Timeout, "C5 FP Validation Fail");
        }
    }

    /// <summary>
    /// Searches newest first, live cards before historical ones, and returns the first match on
    /// trade id or null.
    /// </summary>
    private SignalAnnotation? FindAnnotationByTradeId(string tradeId)
    {
        for (int i = _liveAnnotations.Count - 1; i >= 0; i--)
            if (_liveAnnotations[i].TradeId == tradeId) return _liveAnnotations[i];
        for (int i = _historicalAnnotations.Count - 1; i >= 0; i--)
            if (_historicalAnnotations[i].TradeId == tradeId) return _historicalAnnotations[i];
        return null;
    }

    private void OnPredictiveBrokerFill(Order order, PendingPredictiveEntry pending)
    {
        // The fill price is read from the first order field found in the listed order, falling
        // back to the predicted entry when none gives a positive value.
        decimal fillPrice = GetOrderDecimal(order, "AveragePrice", "AvgPrice", "Price", "LastPrice");
        if (fillPrice <= 0) fillPrice = pending.PredictedEntry;

        int filledLots = GetOrderInt(order, "Filled", "FilledQuantity", "QuantityFilled", "Volume");
        if (filledLots <= 0) filledLots = pending.PlannedLots;

        // The fill is placed on the bar before CurrentBar, falling back to the setup bar when that
        // index is zero or invalid.
        int fillBar = CurrentBar > 0 ? CurrentBar - 1 : pending.SetupBar;
        if (!IsValidBarIndex(fillBar))
            fillBar = pending.SetupBar;

        decimal tick = GetTickSize();
        int slippageTicks = tick > 0 ? ToTicks(Math.Abs(fillPrice - pending.PredictedEntry), tick) : 0;
        // A live StopMarket fill cannot be undone, so slippage beyond the cap only produces a log
        // and an audit entry.
        if (_maxPredictiveEntrySlippageTicks > 0 && slippageTicks > _maxPredictiveEntrySlippageTicks &&
            _predictiveEntryOrderType == PredictiveEntryOrderType.StopMarket)
        {
            LogStrategy($"Slippage {slippageTicks}t exceeds max after StopMarket fill");
            AddAudit($"PRED_SLIPPAGE_WARN | slip={slippageTicks}t | fill={fillPrice}");
        }

        decimal tpActual = CalculateTakeProfitFromEntry(pending.Direction, fillPrice, pending.StopLoss);
        pending.TakeProfit = tpActual;

        // EntryPrice keeps the predicted price for comparison, while the Actual fields and the lot
        // counts carry what the broker reported.
        _liveTrade = new LiveTrade
        {
            Direction = pending.Direction,
            EntryBar = fillBar,
            EntryPrice = pending.PredictedEntry,
            ActualEntryPrice = fillPrice,
            ActualEntryAvgPrice = fillPrice,
            ActualFilledLots = filledLots,
            EntryFilledQty = filledLots,
            StopLoss = pending.StopLoss,
            TakeProfit = tpActual,
            Lots = filledLots,
            TrailingStopPrice = pending.StopLoss,
            LastProcessedBar = fillBar
        };

        if (_showTradeLines)
        {
            if (pending.Direction == TradeDirection.Long)
                DrawTradeLines(_longEntry, _slLong, _tpLong, fillBar, fillPrice, pending.StopLoss, pending.TakeProfit);
            else
                DrawTradeLines(_shortEntry, _slShort, _tpShort, fillBar, fillPrice, pending.StopLoss, pending.TakeProfit);
        }

        _lastActualFillBar = fillBar;
        _lastEntryBar = fillBar;
        _pendingPredictiveEntry = null;
        _liveOrderPending = true;

        if (pending.Annotation != null)
        {
            pending.Annotation.Status = AnnotationStatus.EntryFilled;
            pending.Annotation.IsPredictivePending = false;
            pending.Annotation.ActualFillPrice = fillPrice;
            pending.Annotation.EntryPrice = fillPrice;
            pending.Annotation.EntryBar = fillBar;
            pending.Annotation.TakeProfit = tpActual;
            pending.Annotation.SlippageTicks = slippageTicks;
            pending.Annotation.FillTimeUtc = DateTime.UtcNow;
            pending.Annotation.TakeProfitTicks = pending.Direction == TradeDirection.Long
                ? ToTicks(tpActual - fillPrice, tick)
                : ToTicks(fillPrice - tpActual, tick);
        }

        LogStrategy($"Actual fill vs predicted slippage: {slippageTicks} ticks");
        LogStrategy("Protective SL/TP submitted");
        // The state moves to EntryFilled before protection orders are submitted, so those orders
        // see a filled entry.
        SetRuntimeState(TradeRuntimeState.EntryFilled, "predictive stop filled");
        SubmitProtectionOrders("predictive entry fill");

        if (_predictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
            ValidateC5FootprintAfterPredictiveFill(fillBar, pending);
    }

    /// <summary>
    /// Matches the "PRED-ENTRY" tag that SubmitPredictiveStopOrder puts in the order comment,
    /// ignoring case. A null comment counts as no match.
    /// </summary>
    private bool IsPredictiveEntryOrder(Order order)
    {
        string c = order.Comment ?? "";
        return c.Contains("PRED-ENTRY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Draws footprint markers on C5, the bar after a registered C4 setup, without creating any
    /// entry. While running, the still-forming current bar is skipped.
    /// </summary>
    private void TryDrawDelayedFootprintMarkersForPredictiveC5(int bar)
    {
        if (GetEffectiveRunMode() != StrategyRunMode.LivePredictive) return;
        if (!_drawDelayedFootprintMarkers || !_showFootprintMarkers) return;
        if (bar < 4) return;
        if (IsStrategyRunning() && bar >= CurrentBar) return;

        int patternBar = bar - 1;
        if (patternBar < 3) return;

        foreach (var dir in new[] { TradeDirection.Long, TradeDirection.Short })
        {
            // Only directions whose C4 setup was actually registered get a delayed marker.
            string predId = BuildPredictiveSignalId(patternBar, dir);
            if (!_processedSignalIds.Contains(predId)) continue;

            string markerId = BuildSignalId(bar, dir);
            // The "DELAY-" prefix keeps delayed marker ids apart from the ones drawn at setup
            // time.
            if (_drawnFootprintMarkerIds.Contains("DELAY-" + markerId)) continue;

            if (GetCandleSafe(bar) == null) continue;
            var cChk = CheckFootprint(bar, dir, GetCandleSafe(bar)!);
            // Nothing is recorded when data is not ready, so the same bar is tried again on a
            // later call.
            if (cChk.Status == FootprintCheckStatus.DataNotReady)
            {
                SetFootprintStatusCompact($"FP delay wait B{bar}");
                continue;
            }
            DrawFootprintMarkersForSignal(bar, dir, delayed: true);
            _drawnFootprintMarkerIds.Add("DELAY-" + markerId);
            LogStrategy($"Delayed marker drawn but no delayed entry | C5 bar={bar} dir={dir}");

            if (_predictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
            {
                var ann = FindAnnotationForLiveTrade();
                // The card is updated only when the live trade filled on this C5 bar and is still
                // open.
                if (ann != null && ann.EntryBar == bar && !ann.IsClosed)
                    ann.PostFillC5FootprintOk = cChk.Status == FootprintCheckStatus.Pass;
            }
        }
    }
}
