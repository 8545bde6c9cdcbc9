/*
 * Classifies broker orders of this strategy by their comment text and state name, reacts to fills,
 * cancellations and rejections of entry, close and protective orders, and closes the chart
 * annotation (the trade card) that mirrors the live trade. Comments made by BuildOrderComment have
 * the form "3+2|id|role|oco|direction|Qn", and the role and ownership checks read that form as
 * well as older "3+2 SL" / "3+2 TP" prefixes. Closing is two-phase: when a trade's exit stats are
 * not yet recorded, exits go to SimCloseStatsOnly, and FinalizeLiveTradeCardIfNeeded later copies
 * the recorded exit into the open annotation through ApplyAnnotationClose. The methods share
 * _liveTrade, _currentTradeId, the active SL/TP order references, _liveOrderPending,
 * _entryLockUntilUtc and the runtime state changed through SetRuntimeState, which also refreshes
 * the annotation's status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;
using DColors = System.Drawing.Color;
using WColors = System.Windows.Media.Colors;
using WPoint = System.Windows.Point;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Decides whether a working order counts as one of this strategy's protective orders. The
        /// exclusions run before the inclusions because the generic "3+2|" test further down would
        /// otherwise also accept close, entry and predictive-entry comments. For example,
        /// "3+2|T1|Entry|OCO-1|Long|Q1" returns false at the Entry check even though it contains
        /// "3+2|".
        /// </summary>
        private static bool ShouldCancelStrategyOrderOnSweep(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
                return false;

            // Substring match, case-insensitive, anywhere in the comment; an order without "3+2"
            // is never treated as protective, whatever its role text.
            if (!comment.Contains("3+2", StringComparison.OrdinalIgnoreCase))
                return false;

            // Never cancel an order that just closes the position.
            if (comment.Contains("|CLOSE|", StringComparison.OrdinalIgnoreCase))
                return false;

            // Never cancel the entry order during protection sweeps.
            if (comment.Contains("|Entry|", StringComparison.OrdinalIgnoreCase))
                return false;

            // PRED-Entry is a resting one-shot — never sweep it here
            if (comment.Contains("|PRED-ENTRY|", StringComparison.OrdinalIgnoreCase))
                return false;

            // Strict role check for current indexed protection comments.
            if (OrderCommentHasRole(comment, "SL") ||
                OrderCommentHasRole(comment, "TP") ||
                OrderCommentHasRole(comment, "BE-SL") ||
                OrderCommentHasRole(comment, "TR-SL"))
                return true;

            // Current generated protection comments are indexed after "3+2|".
            if (comment.Contains("3+2|", StringComparison.OrdinalIgnoreCase))
                return true;

            // Legacy comments before indexed order comments.
            return comment.StartsWith("3+2 SL", StringComparison.OrdinalIgnoreCase)
                || comment.StartsWith("3+2 TP", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only reports and never cancels. It lists every non-terminal order whose comment passes
        /// ShouldCancelStrategyOrderOnSweep, then writes an ORPHAN_PROTECTION audit line and a
        /// debug entry. HandleProtectiveExitFill calls it right after CancelAllActiveOrders, so it
        /// records protection orders still working after that cancel request. It does nothing while
        /// the strategy is not running.
        /// </summary>
        private void AssertNoWorkingProtectionOrders(string source)
        {
            if (!IsStrategyRunning())
                return;

            // Holds anonymous records with comment, type and state text, used only as the debug
            // payload.
            var leftover = new List<object>();

            // Any exception while enumerating Orders is swallowed, and the entries collected
            // before it are still reported.
            try
            {
                foreach (var o in Orders)
                {
                    if (o == null)
                        continue;

                    // Done, rejected, failed, expired and cancelled orders are skipped, judged by
                    // substrings of the state name.
                    if (IsDoneOrderState(o) || IsBadOrderState(o) || IsCancelledOrderState(o))
                        continue;

                    var c = o.Comment ?? string.Empty;

                    if (!ShouldCancelStrategyOrderOnSweep(c))
                        continue;

                    leftover.Add(new
                    {
                        Comment = c,
                        Type = o.Type.ToString(),
                        State = o.State.ToString()
                    });
                }
            }
            catch
            {
            }

            if (leftover.Count > 0)
            {
                AddAudit($"ORPHAN_PROTECTION | {source} | count={leftover.Count}");
                AgentDebugLog("H12", "AssertNoWorkingProtectionOrders", new { source, leftover }, "prot-cancel");
            }
        }

        /// <summary>
        /// Either hands an unrecorded exit to SimCloseStatsOnly or, once stats are recorded, closes
        /// the card from the recorded values. It is a no-op without a live trade.
        /// </summary>
        private void CloseLiveTradeCard(int exitBar, decimal exitPrice, TradeExit exit, string source)
        {
            if (_liveTrade == null)
                return;

            if (!_liveTrade.ExitStatsRecorded)
            {
                // This path returns straight after SimCloseStatsOnly, so this method does not
                // finalize the card on it.
                SimCloseStatsOnly(exitBar, exitPrice, exit, source);
                return;
            }

            FinalizeLiveTradeCardIfNeeded(source);
        }

        /// <summary>
        /// The role must be present first. With no current trade id, any indexed "3+2|" comment
        /// with that role is accepted. Otherwise the id only has to appear somewhere in the
        /// comment, compared case-insensitively.
        /// </summary>
        private bool IsCurrentTradeOrder(Order order, string tag)
        {
            var comment = order.Comment ?? "";
            if (!OrderCommentHasRole(comment, tag))
                return false;

            if (string.IsNullOrWhiteSpace(_currentTradeId))
                return comment.Contains("3+2|", StringComparison.OrdinalIgnoreCase);

            return comment.Contains(_currentTradeId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts three forms: the indexed "|role|" segment, the exact legacy "3+2 role", and the
        /// legacy "3+2 role " prefix. For "SL" it matches "3+2|T1|SL|OCO|Long|Q1", "3+2 SL" and
        /// "3+2 SL 2", but not "3+2|T1|BE-SL|…", because that text has "-SL|" rather than "|SL|". A
        /// null or empty comment returns false.
        /// </summary>
        private static bool OrderCommentHasRole(string comment, string role)
        {
            if (string.IsNullOrEmpty(comment))
                return false;

            return comment.Contains("|" + role + "|", StringComparison.OrdinalIgnoreCase)
                || comment.Equals("3+2 " + role, StringComparison.OrdinalIgnoreCase)
                || comment.StartsWith("3+2 " + role + " ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Object identity with the active or trade-held TP order wins first. Otherwise the comment
        /// must carry the TP role and then pass the ownership and price check against the trade's
        /// TakeProfit.
        /// </summary>
        private bool IsProtectiveTpOrder(Order order)
        {
            if (IsSameOrder(order, _activeTpOrder) || IsSameOrder(order, _liveTrade?.TpOrder))
                return true;

            if (!OrderCommentHasRole(order.Comment, "TP"))
                return false;

            return MatchesLiveProtectiveOrder(order, _liveTrade?.TakeProfit);
        }

        /// <summary>
        /// Same layering as the TP check, but any of the three stop roles (SL, BE-SL, TR-SL)
        /// qualifies, and the price is compared with the trade's current StopLoss.
        /// </summary>
        private bool IsProtectiveSlOrder(Order order)
        {
            if (IsSameOrder(order, _activeSlOrder) || IsSameOrder(order, _liveTrade?.SlOrder))
                return true;

            if (!OrderCommentHasRole(order.Comment, "SL") &&
                !OrderCommentHasRole(order.Comment, "BE-SL") &&
                !OrderCommentHasRole(order.Comment, "TR-SL"))
                return false;

            return MatchesLiveProtectiveOrder(order, _liveTrade?.StopLoss);
        }

        /// <summary>
        /// Tries ownership tests in order: the current trade id inside an indexed comment, then any
        /// indexed comment while a position is being worked, then any legacy "3+2 " prefix, and
        /// last a price within half a tick of the protective level. It returns false without a live
        /// trade, even if the comment would match.
        /// </summary>
        private bool MatchesLiveProtectiveOrder(Order order, decimal? protectivePrice)
        {
            if (_liveTrade == null)
                return false;

            var comment = order.Comment ?? "";

            // An indexed comment carrying a foreign trade id during Flat or SignalDetected is not
            // matched by this branch, nor by the legacy "3+2 " prefix check that follows.
            if (comment.Contains("3+2|", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(_currentTradeId) &&
                    comment.Contains(_currentTradeId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // In these post-entry states, any indexed comment is accepted, including one that
                // carries a different trade id.
                if (_runtimeState == TradeRuntimeState.EntryFilled ||
                    _runtimeState == TradeRuntimeState.ProtectionSubmitted ||
                    _runtimeState == TradeRuntimeState.PositionOpen ||
                    _runtimeState == TradeRuntimeState.ExitSubmitted ||
                    _runtimeState == TradeRuntimeState.WaitingFlat)
                {
                    return true;
                }
            }

            // Indexed comments start with "3+2|", not "3+2 ", so an indexed comment rejected above
            // falls through to the price check here.
            if (comment.StartsWith("3+2 ", StringComparison.OrdinalIgnoreCase))
                return true;

            if (protectivePrice.HasValue && protectivePrice.Value > 0m)
            {
                var tick = GetTickSize();
                // A tolerance of just over half a tick accepts only prices at the same tick level.
                // With tick 0.25, tol is 0.1275, so an order at 4500.00 does not match a stop at
                // 4500.25. When the tick size is unknown, 0.01 is used.
                var tol = tick > 0m ? tick * 0.51m : 0.01m;
                // The order price is read from the listed properties. A non-positive result skips
                // the price match entirely.
                var orderPrice = GetOrderDecimal(order, "Price", "StopPrice", "TriggerPrice", "AveragePrice");
                if (orderPrice > 0m && Math.Abs(orderPrice - protectivePrice.Value) <= tol)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs when a protective order fills. It cancels the remaining orders, reports leftovers,
        /// records the exit price and quantity on the trade, records exit stats, moves the runtime
        /// state to Flat or WaitingFlat, and finalizes the card. This order matters: finalizing
        /// reads the stats recorded just above, and the state change refreshes the annotation
        /// before it is closed.
        /// </summary>
        private void HandleProtectiveExitFill(Order order, bool isTp)
        {
            string label = isTp ? "TP" : "SL";
            CancelAllActiveOrders(label.ToLowerInvariant() + " filled");
            AssertNoWorkingProtectionOrders(label.ToLowerInvariant() + " filled");

            if (_liveTrade != null)
            {
                var exitPx = GetOrderDecimal(order, "AveragePrice", "AvgPrice", "Price", "LastPrice");
                if (exitPx > 0m)
                    _liveTrade.ActualExitPrice = exitPx;

                // Copies ActualExitPrice even when no new fill price was read, so the average
                // keeps any earlier value or stays 0.
                _liveTrade.ActualExitAvgPrice = _liveTrade.ActualExitPrice;
                // The filled quantity is clamped to at least 1, so a fill report without a
                // quantity still counts one lot.
                _liveTrade.ExitFilledQty = Math.Max(1, GetOrderInt(order, "Filled", "FilledQuantity", "QuantityFilled", "Volume"));
                AddAudit($"EXIT_FILLED | {label} | qty={_liveTrade.ExitFilledQty} | avg={_liveTrade.ActualExitAvgPrice}");

                // With no positive average exit price, the planned TP or SL level stands in as the
                // exit price for the stats.
                var px = _liveTrade.ActualExitAvgPrice > 0m
                    ? _liveTrade.ActualExitAvgPrice
                    : (isTp ? _liveTrade.TakeProfit : _liveTrade.StopLoss);

                // A TP fill is always labelled TakeProfit, while the stop label comes from
                // ClassifyCurrentStop.
                var classifiedExit = isTp ? TradeExit.TakeProfit : ClassifyCurrentStop();
                // A CurrentBar of 0 falls back to the trade's entry bar for the stats.
                var barForStats = CurrentBar > 0 ? CurrentBar : _liveTrade.EntryBar;
                SimCloseStatsOnly(barForStats, px, classifiedExit, "broker-" + label.ToLowerInvariant() + "-fill");
            }

            // If any position remains after the fill, the state waits for flat instead of claiming
            // Flat.
            if (!HasAnyOpenPosition())
                SetRuntimeState(TradeRuntimeState.Flat, label.ToLowerInvariant() + " filled flat", true);
            else
                SetRuntimeState(TradeRuntimeState.WaitingFlat, label.ToLowerInvariant() + " filled", true);

            FinalizeLiveTradeCardIfNeeded(label.ToLowerInvariant() + " filled");

            // Marks an order as pending and sets the entry lock five seconds after the current UTC
            // time.
            _liveOrderPending = true;
            _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(5.0);
        }

        /// <summary>
        /// Used when the broker reports flat. If the exit stats are already recorded it only
        /// finalizes. Otherwise it infers an exit type and price from the trade's levels and closes
        /// through CloseLiveTradeCard. It does nothing when there is no trade or no open annotation
        /// for it.
        /// </summary>
        private void CloseLiveTradeCardOnFlatConfirm(string source)
        {
            var trade = _liveTrade;
            if (trade == null)
                return;

            var ann = FindOpenAnnotationForTrade(trade);
            if (ann == null || ann.IsClosed)
                return;

            if (trade.ExitStatsRecorded && trade.RecordedExit.HasValue)
            {
                FinalizeLiveTradeCardIfNeeded(source);
                return;
            }

            // Prefers the average exit price, then the single exit price, and otherwise uses 0 to
            // mean unknown.
            decimal exitPx = trade.ActualExitAvgPrice > 0m ? trade.ActualExitAvgPrice
                : trade.ActualExitPrice > 0m ? trade.ActualExitPrice
                : 0m;

            // With exitPx 0, the inference returns Timeout, and the block below retries it once a
            // price is found.
            var exit = InferExitFromTradeLevels(trade, exitPx, GetTickSize());

            int exitBar = IsValidBarIndex(CurrentBar) ? CurrentBar : trade.EntryBar;

            // With no known exit price, the exit bar's close is used, or the TP/SL level when no
            // candle is available. For example, if exitPx is 0 the first inference gives Timeout;
            // a close of 4510 with TakeProfit 4510 then re-infers as TakeProfit.
            if (exitPx <= 0m)
            {
                var candle = GetCandleSafe(exitBar);
                exitPx = candle != null
                    ? candle.Close
                    : (exit == TradeExit.TakeProfit ? trade.TakeProfit : trade.StopLoss);

                if (exit == TradeExit.Timeout)
                    exit = InferExitFromTradeLevels(trade, exitPx, GetTickSize());
            }

            AgentDebugLog("H11", "CloseLiveTradeCardOnFlatConfirm", new
            {
                source,
                exit = exit.ToString(),
                exitPx,
                tradeId = _currentTradeId
            }, "flat-close");

            CloseLiveTradeCard(exitBar, exitPx, exit, source);
        }

        /// <summary>
        /// Fills the predicted TP only when it is missing. It always overwrites the actual TP and
        /// its tick distance when an actual TP exists, and computes predicted TP ticks only when
        /// they are missing. Distances are signed by direction, so a target beyond entry in the
        /// trade's favour gives a positive count.
        /// </summary>
        private void SyncAnnotationPreActTp(SignalAnnotation ann, LiveTrade trade, decimal tick)
        {
            if (ann.PredictedTakeProfit == null || ann.PredictedTakeProfit <= 0m)
                ann.PredictedTakeProfit = trade.PredictedTakeProfit > 0m ? trade.PredictedTakeProfit : ann.TakeProfit;

            if (trade.ActualTakeProfit > 0m)
            {
                ann.ActualTakeProfit = trade.ActualTakeProfit;
                ann.ActTakeProfitTicks = trade.Direction == TradeDirection.Long
                    ? ToTicks(trade.ActualTakeProfit - trade.ActualEntryPrice, tick)
                    : ToTicks(trade.ActualEntryPrice - trade.ActualTakeProfit, tick);
            }

            // The predicted TP distance is measured from the predicted entry, or from the
            // annotation's EntryPrice when no prediction was stored. It is skipped when the tick
            // size is not positive.
            if ((ann.PreTakeProfitTicks == null || ann.PreTakeProfitTicks <= 0) &&
                ann.PredictedTakeProfit.HasValue && tick > 0m)
            {
                ann.PreTakeProfitTicks = trade.Direction == TradeDirection.Long
                    ? ToTicks(ann.PredictedTakeProfit.Value - (ann.PredictedEntryPrice ?? ann.EntryPrice), tick)
                    : ToTicks((ann.PredictedEntryPrice ?? ann.EntryPrice) - ann.PredictedTakeProfit.Value, tick);
            }
        }

        /// <summary>
        /// First looks for an exit within half a tick of either level, then for one beyond a level.
        /// Anything else, or a non-positive price, is Timeout. For a long with TP 102, SL 99 and
        /// tick 0.25 (tol 0.1275): 102.5 gives TakeProfit, 99.0 gives StopLoss, 100.5 gives
        /// Timeout.
        /// </summary>
        private static TradeExit InferExitFromTradeLevels(LiveTrade trade, decimal exitPx, decimal tickSize)
        {
            var tol = (tickSize > 0m ? tickSize : 0.01m) * 0.51m;

            if (exitPx > 0m)
            {
                // TP is tested before SL, so if both levels lie within tolerance of the price,
                // TakeProfit wins.
                if (Math.Abs(exitPx - trade.TakeProfit) <= tol)
                    return TradeExit.TakeProfit;
                if (Math.Abs(exitPx - trade.StopLoss) <= tol)
                    return TradeExit.StopLoss;

                if (trade.Direction == TradeDirection.Long)
                {
                    if (exitPx >= trade.TakeProfit - tol)
                        return TradeExit.TakeProfit;
                    if (exitPx <= trade.StopLoss + tol)
                        return TradeExit.StopLoss;
                }
                else
                {
                    if (exitPx <= trade.TakeProfit + tol)
                        return TradeExit.TakeProfit;
                    if (exitPx >= trade.StopLoss - tol)
                        return TradeExit.StopLoss;
                }
            }

            return TradeExit.Timeout;
        }

        /// <summary>
        /// Builds the indexed comment that the role and ownership checks parse. The role sits
        /// between pipes so OrderCommentHasRole can find "|role|". For example, id T7, role SL,
        /// group OCO-3, Long and qty 0 give "3+2|T7|SL|OCO-3|Long|Q1"; the quantity is clamped to
        /// at least 1, and missing ids get the fixed fallbacks.
        /// </summary>
        private string BuildOrderComment(string role, TradeDirection direction, int qty)
        {
            var id = _currentTradeId ?? "3+2-UNKNOWN";
            var ocoGroup = _currentOcoGroupId ?? "OCO-NA";
            // OCO metadata lets us later isolate the current trade's protective orders.
            return $"3+2|{id}|{role}|{ocoGroup}|{direction}|Q{Math.Max(1, qty)}";
        }

        /// <summary>
        /// force defaults to true here. When the transition reports no change, nothing is audited
        /// and the annotation status is not refreshed.
        /// </summary>
        private void SetRuntimeState(TradeRuntimeState state, string reason = "", bool force = true)
        {
            var result = _tradeState.TransitionTo(state, force);
            if (!result.Changed)
                return;

            AddAudit($"STATE | {state} | {reason}");
            UpdateLiveAnnotationStatus();
        }

        /// <summary>
        /// Maps the runtime state onto the open annotation's status. Every state after protection
        /// maps to Open, Halted shows as Cancelled, and any unmapped state such as Flat leaves the
        /// status unchanged. Closed annotations are never touched.
        /// </summary>
        private void UpdateLiveAnnotationStatus()
        {
            if (_liveTrade == null)
                return;

            var ann = FindAnnotationForLiveTrade();
            if (ann == null || ann.IsClosed)
                return;

            ann.Status = _runtimeState switch
            {
                TradeRuntimeState.SignalDetected => AnnotationStatus.Signal,
                TradeRuntimeState.EntrySubmitted => AnnotationStatus.EntrySubmitted,
                TradeRuntimeState.EntryFilled => AnnotationStatus.EntryFilled,
                TradeRuntimeState.ProtectionSubmitted => AnnotationStatus.Protected,
                TradeRuntimeState.PositionOpen => AnnotationStatus.Open,
                TradeRuntimeState.ExitSubmitted => AnnotationStatus.Open,
                TradeRuntimeState.WaitingFlat => AnnotationStatus.Open,
                TradeRuntimeState.Recovering => AnnotationStatus.Open,
                TradeRuntimeState.Halted => AnnotationStatus.Cancelled,
                TradeRuntimeState.Error => AnnotationStatus.Error,
                _ => ann.Status
            };
        }

        /// <summary>
        /// Looks the annotation up by the current trade id, then falls back to the newest open live
        /// annotation with the trade's entry bar. Unlike FindOpenAnnotationForTrade, it never
        /// searches historical annotations.
        /// </summary>
        private SignalAnnotation FindAnnotationForLiveTrade()
        {
            if (_liveTrade == null)
                return null;

            if (!string.IsNullOrWhiteSpace(_currentTradeId))
            {
                var byId = FindAnnotationByTradeId(_currentTradeId);
                if (byId != null && !byId.IsClosed)
                    return byId;
            }

            for (var i = _liveAnnotations.Count - 1; i >= 0; i--)
            {
                var ann = _liveAnnotations[i];
                if (ann.EntryBar == _liveTrade.EntryBar && !ann.IsClosed)
                    return ann;
            }

            return null;
        }

        /// <summary>
        /// Same lookup as FindAnnotationForLiveTrade, but for an explicit trade and with a final
        /// pass over historical annotations. Searching newest first returns the latest open card on
        /// the entry bar. Because closed cards are skipped, finalizing a second time finds nothing.
        /// </summary>
        private SignalAnnotation FindOpenAnnotationForTrade(LiveTrade trade)
        {
            if (!string.IsNullOrWhiteSpace(_currentTradeId))
            {
                var byId = FindAnnotationByTradeId(_currentTradeId);
                if (byId != null && !byId.IsClosed)
                    return byId;
            }

            for (var i = _liveAnnotations.Count - 1; i >= 0; i--)
            {
                var ann = _liveAnnotations[i];
                if (!ann.IsClosed && ann.EntryBar == trade.EntryBar)
                    return ann;
            }

            for (var i = _historicalAnnotations.Count - 1; i >= 0; i--)
            {
                var ann = _historicalAnnotations[i];
                if (!ann.IsClosed && ann.EntryBar == trade.EntryBar)
                    return ann;
            }

            return null;
        }

        /// <summary>
        /// Falls back from the given bar to CurrentBar and then to the entry bar, whenever a
        /// candidate is not a valid bar index.
        /// </summary>
        private int ResolveExitBarForAnnotation(int exitBar, LiveTrade trade)
        {
            if (IsValidBarIndex(exitBar))
                return exitBar;
            if (IsValidBarIndex(CurrentBar))
                return CurrentBar;
            return trade.EntryBar;
        }

        /// <summary>
        /// Closes the card and fills in its result fields. Model P&amp;L is measured from the
        /// predicted entry and fill P&amp;L from the actual entry, both to the same exit price, and
        /// slippage is their difference. For example, model 4 ticks and fill 3 ticks at 12.5 per
        /// tick on one lot give ModelPnLUsd 50, FillPnLUsd 37.5 and SlippageUsd -12.5. The P&amp;L
        /// tick arguments are stored as given and are not recomputed.
        /// </summary>
        private void ApplyAnnotationClose(SignalAnnotation a, LiveTrade trade, int exitBar, TradeExit exit,
            int plTicksPerLot, int plTicksTotal, decimal dollarPl, DateTime? exitTime = null)
        {
            a.ExitBar = exitBar;
            a.ExitTime = exitTime ?? DateTime.UtcNow;
            a.ExitType = exit;
            a.Status = AnnotationStatus.Closed;
            a.IsClosed = true;
            // A fill is flagged ambiguous when the trade exited on its entry bar, since the order
            // of events inside that bar is unknown.
            a.IsAmbiguousFill = trade.SameBarExit || exitBar == trade.EntryBar;
            a.ProfitLossTicksPerLot = plTicksPerLot;
            a.ProfitLossTicksTotal = plTicksTotal;
            a.DollarProfit = dollarPl;

            // The exit price falls back from the average fill to the single fill to the recorded
            // exit price.
            decimal exitPx = trade.ActualExitAvgPrice > 0m ? trade.ActualExitAvgPrice
                : trade.ActualExitPrice > 0m ? trade.ActualExitPrice
                : trade.RecordedExitPrice;

            // The exit bar's close is the last fallback. Without a candle, exitPx stays 0 and the
            // P&L figures are computed against 0.
            if (exitPx <= 0m)
            {
                var barCandle = GetCandleSafe(exitBar);
                if (exitPx <= 0m && barCandle != null)
                    exitPx = barCandle.Close;
            }

            var tick = GetTickSize();
            var predEntry = a.PredictedEntryPrice ?? trade.EntryPrice;
            var actEntry = trade.ActualEntryPrice > 0m ? trade.ActualEntryPrice : trade.EntryPrice;

            var predPlTicks = trade.Direction == TradeDirection.Long
                ? ToTicks(exitPx - predEntry, tick)
                : ToTicks(predEntry - exitPx, tick);

            var actPlTicks = trade.Direction == TradeDirection.Long
                ? ToTicks(exitPx - actEntry, tick)
                : ToTicks(actEntry - exitPx, tick);

            // Filled lots are preferred over planned lots, with at least one lot.
            var lots = Math.Max(1, trade.ActualFilledLots > 0 ? trade.ActualFilledLots : trade.Lots);

            a.ModelPnLUsd = (decimal)predPlTicks * _pricePerTick * lots;
            a.ModelPnLTicks = predPlTicks;

            // Only live annotations get fill P&L, actual ticks, commission and net P&L. For any
            // other source these are null, or 0 for commission, and slippage becomes null.
            a.FillPnLUsd = a.Source == AnnotationSource.Live
                ? (decimal)actPlTicks * _pricePerTick * lots
                : (decimal?)null;
            a.ActPnLTicks = a.Source == AnnotationSource.Live ? actPlTicks : (int?)null;

            a.SlippageUsd = a.FillPnLUsd.HasValue && a.ModelPnLUsd.HasValue
                ? a.FillPnLUsd.Value - a.ModelPnLUsd.Value
                : (decimal?)null;

            a.CommissionUsd = a.Source == AnnotationSource.Live ? CalculateRoundTurnFees(lots) : 0m;
            a.ActNetPnLUsd = a.FillPnLUsd.HasValue ? a.FillPnLUsd.Value - a.CommissionUsd.Value : (decimal?)null;

            a.MfeTicks = trade.MfeTicks;
            a.MaeTicks = trade.MaeTicks;
            a.GivebackTicks = trade.GivebackTicks;
            // Measures how much of the best excursion was kept, with losses counted as 0. For
            // example, 6 ticks kept of an 8-tick MFE gives 75; with no MFE the value is 0.
            a.MfeCapturePct = trade.MfeTicks > 0
                ? 100m * Math.Max(0, plTicksPerLot) / trade.MfeTicks
                : 0m;

            // Copies the running win/loss totals as they are at this call. WinRateAfter is a
            // fraction, so 3 wins and 1 loss give 0.75, not 75.
            a.SumWinTicksAfter = _sumWinTicks;
            a.SumLossTicksAfter = _sumLossTicks;
            var totalTradesAfter = _wins + _losses;
            a.WinRateAfter = totalTradesAfter > 0
                ? (decimal)_wins / (decimal)totalTradesAfter
                : 0m;

            RequestChartRedrawSafe();
        }

        /// <summary>
        /// Closes the open card only when an exit has been recorded, passing the recorded bar, exit
        /// type and P&amp;L. Because the card is closed afterwards and closed cards are not found
        /// again, repeated calls from several exit paths close it at most once. The exit time is
        /// the current UTC time.
        /// </summary>
        private void FinalizeLiveTradeCardIfNeeded(string source)
        {
            var trade = _liveTrade;
            if (trade == null || !trade.ExitStatsRecorded || !trade.RecordedExit.HasValue)
                return;

            var ann = FindOpenAnnotationForTrade(trade);
            if (ann == null || ann.IsClosed)
                return;

            AgentDebugLog("H9", "FinalizeLiveTradeCardIfNeeded", new
            {
                source,
                exit = trade.RecordedExit.Value.ToString(),
                tradeId = _currentTradeId
            }, "trade-card-close");

            ApplyAnnotationClose(ann, trade,
                trade.RecordedExitBar,
                trade.RecordedExit.Value,
                trade.RecordedPlTicksPerLot,
                trade.RecordedPlTicksTotal,
                trade.RecordedDollarPl);
        }

        /// <summary>
        /// State checks compare substrings of the state's name, so they do not depend on the exact
        /// enum member.
        /// </summary>
        private static bool IsDoneOrderState(Order order)
        {
            var state = order.State.ToString();
            return state.Contains("Done", StringComparison.OrdinalIgnoreCase)
                || state.Contains("Filled", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPartialOrderState(Order order)
        {
            return order.State.ToString().Contains("Partial", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBadOrderState(Order order)
        {
            var state = order.State.ToString();
            return state.Contains("Reject", StringComparison.OrdinalIgnoreCase)
                || state.Contains("Fail", StringComparison.OrdinalIgnoreCase)
                || state.Contains("Expired", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCancelledOrderState(Order order)
        {
            return order.State.ToString().Contains("Cancel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flags are checked in priority order: entry, then close, then protective. A cancelled
        /// protective order only has its references cleared here, and no replacement is placed by
        /// this method.
        /// </summary>
        private void HandleCancelledOrderState(Order order, bool isEntry, bool isSl, bool isTp, bool isClose)
        {
            var state = order.State.ToString();

            if (isEntry)
            {
                // A cancelled predictive entry is handed to CancelPredictiveEntry instead of the
                // normal reset.
                if (IsPredictiveEntryOrder(order) && _pendingPredictiveEntry != null)
                {
                    CancelPredictiveEntry(PredictiveCancelReason.PatternInvalidated, $"broker cancelled: {state}");
                    return;
                }

                // A position can exist even though the entry was reported cancelled. In that case
                // the trade is kept, the state moves to Recovering, and a refresh of fill and
                // protection is attempted instead of a reset.
                if (HasAnyOpenPosition())
                {
                    _liveOrderPending = true;
                    SetRuntimeState(TradeRuntimeState.Recovering, "entry cancelled but position open", force: true);
                    TryRefreshEntryFillAndProtection(order, "entry cancelled mismatch");
                    AddAudit("ENTRY_STATE_MISMATCH | entry cancelled but position open | blocked re-entry");

                    return;
                }

                // Full reset: remaining orders are cancelled before the trade, the order
                // references and the trade id are cleared and the state is forced to Flat.
                CancelAllActiveOrders("entry cancelled");
                _liveTrade = null;
                _activeSlOrder = null;
                _activeTpOrder = null;
                SetRuntimeState(TradeRuntimeState.Flat, "entry cancelled", force: true);
                _liveOrderPending = false;
                _currentTradeId = null;
                AddAlert($"⚠️ Entry order {state}; strategy reset.");
            }
            else if (isClose)
            {
                // A cancelled close keeps the strategy waiting for flat, sets the pending flag and
                // sets a ten-second entry lock.
                SetRuntimeState(TradeRuntimeState.WaitingFlat, "close cancelled", force: true);
                _liveOrderPending = true;
                _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(10.0);
                AddAlert($"⚠️ Close order {state}; manual check required.");
            }
            else
            {
                if (isSl)
                {
                    if (IsSameOrder(order, _activeSlOrder))
                        _activeSlOrder = null;

                    if (_liveTrade?.SlOrder != null && IsSameOrder(order, _liveTrade.SlOrder))
                        _liveTrade.SlOrder = null;
                }

                if (isTp)
                {
                    if (IsSameOrder(order, _activeTpOrder))
                        _activeTpOrder = null;

                    if (_liveTrade?.TpOrder != null && IsSameOrder(order, _liveTrade.TpOrder))
                        _liveTrade.TpOrder = null;
                }
            }
        }

        /// <summary>
        /// Mirrors the cancellation handling, except that a rejected, failed or expired entry
        /// resets into Error rather than Flat, and a failed protective order triggers an exit
        /// request.
        /// </summary>
        private void HandleBadOrderState(Order order, bool isEntry, bool isSl, bool isTp, bool isClose)
        {
            var state = order.State.ToString();

            if (isEntry)
            {
                if (HasAnyOpenPosition())
                {
                    _liveOrderPending = true;
                    SetRuntimeState(TradeRuntimeState.Recovering, "entry bad state but position open", force: true);
                    TryRefreshEntryFillAndProtection(order, "entry bad state mismatch");
                    AddAudit("ENTRY_STATE_MISMATCH | entry bad state but position open | blocked re-entry");

                    return;
                }

                CancelAllActiveOrders("entry bad state");
                _liveTrade = null;
                _activeSlOrder = null;
                _activeTpOrder = null;
                SetRuntimeState(TradeRuntimeState.Error, "entry bad state", force: true);
                _liveOrderPending = false;
                _currentTradeId = null;
                AddAlert($"⚠️ Entry order {state}; strategy reset.");
            }
            else if (isSl || isTp)
            {
                AddAlert($"⚠️ Protective order {state}; attempting emergency close.");
                // With a live trade, the exit is requested through RequestLiveExit using the entry
                // price and the Timeout label. Without one, the generic RequestExit is used with
                // the StopLoss label.
                if (_liveTrade != null)
                    RequestLiveExit(CurrentBar, _liveTrade.EntryPrice, TradeExit.Timeout, "Protection Failed");
                else
                    RequestExit("Protection Failed", TradeExit.StopLoss);
            }
            else if (isClose)
            {
                // A failed close goes to Error with the pending flag set and a ten-second entry
                // lock.
                SetRuntimeState(TradeRuntimeState.Error, "close bad state", force: true);
                _liveOrderPending = true;
                _entryLockUntilUtc = DateTime.UtcNow.AddSeconds(10.0);
                AddAlert($"⚠️ Close order {state}; manual check required.");
            }
        }

        /// <summary>
        /// Returns false without a live trade, or when no positive fill price can be resolved from
        /// the order or the position. In that case it only logs the candidate prices and changes
        /// nothing. On success it stores the actual entry, recomputes TP from it, resolves the
        /// filled quantity and updates the annotation.
        /// </summary>
        private bool RecordEntryFill(Order order, string source, Position position = null)
        {
            if (_liveTrade == null)
                return false;

            decimal resolvedFillPrice = ResolveBrokerEntryFillPrice(order, position);
            if (resolvedFillPrice <= 0m)
            {
                AgentDebugLog("H14", "RecordEntryFill-deferred", new
                {
                    source,
                    orderPrice = order != null ? GetOrderDecimal(order, "Price") : 0m,
                    orderAvg = order != null ? GetOrderDecimal(order, "AveragePrice", "AvgPrice", "FillPrice") : 0m,
                    positionAvg = position != null ? GetObjectDecimal(position, "AveragePrice", "AvgPrice", "OpenPrice") : 0m
                }, "entry-fill");
                return false;
            }

            var oldEntry = _liveTrade.ActualEntryPrice;
            _liveTrade.ActualEntryPrice = resolvedFillPrice;
            _liveTrade.ActualEntryAvgPrice = resolvedFillPrice;

            // The TP is recomputed from the actual fill and the current stop and overwrites
            // TakeProfit as well. Later price matching in MatchesLiveProtectiveOrder and
            // InferExitFromTradeLevels therefore uses this runtime level.
            decimal runTimeTp = CalculateTakeProfitFromEntry(_liveTrade.Direction, _liveTrade.ActualEntryPrice, _liveTrade.StopLoss);
            _liveTrade.ActualTakeProfit = runTimeTp;
            _liveTrade.TakeProfit = runTimeTp;

            // The quantity falls back from the order's filled count, to the absolute position
            // volume, to GetActualLots, to the planned lots, and is finally clamped to at least 1.
            int filledQty = order != null ? GetOrderInt(order, "Filled", "FilledQuantity", "QuantityFilled", "Volume") : 0;
            if (filledQty <= 0 && position != null)
                filledQty = (int)Math.Abs(position.Volume);
            if (filledQty <= 0)
                filledQty = GetActualLots();
            if (filledQty <= 0)
                filledQty = _liveTrade.Lots;

            _liveTrade.ActualFilledLots = Math.Max(1, filledQty);
            _liveTrade.EntryFilledQty = _liveTrade.ActualFilledLots;

            // Records the trade's signal entry bar, not the bar on which the fill arrived.
            _lastActualFillBar = _liveTrade.EntryBar;

            var tick = GetTickSize();
            var actTpTicks = _liveTrade.Direction == TradeDirection.Long
                ? ToTicks(runTimeTp - _liveTrade.ActualEntryPrice, tick)
                : ToTicks(_liveTrade.ActualEntryPrice - runTimeTp, tick);

            var ann = FindAnnotationForLiveTrade();
            if (ann != null)
            {
                ann.ActualFillPrice = _liveTrade.ActualEntryPrice;
                ann.ActualTakeProfit = runTimeTp;
                ann.ActTakeProfitTicks = actTpTicks;
                ann.FillTimeUtc = DateTime.UtcNow;

                SyncAnnotationPreActTp(ann, _liveTrade, tick);

                if (tick > 0m && ann.PredictedEntryPrice.HasValue)
                {
                    // Slippage is stored as an absolute tick distance, so a better or worse fill
                    // both give a positive value. For example, predicted 100.00 and actual 100.50
                    // with tick 0.25 give a 0.50 distance.
                    ann.SlippageTicks = ToTicks(Math.Abs(ann.ActualFillPrice.Value - ann.PredictedEntryPrice.Value), tick);
                    LogStrategy($"Actual fill vs predicted entry slippage: {ann.SlippageTicks} ticks");
                }
            }

            AgentDebugLog("H13", "RecordEntryFill", new
            {
                source,
                oldEntry,
                predEntry = ann?.PredictedEntryPrice,
                actEntry = _liveTrade.ActualEntryPrice,
                predTp = _liveTrade.PredictedTakeProfit,
                actTp = runTimeTp,
                actTpTicks
            }, "entry-fill");

            AddAudit($"ENTRY_FILLED | {source} | qty={_liveTrade.EntryFilledQty} | avg={_liveTrade.ActualEntryAvgPrice} | actTp={runTimeTp}");
            RequestChartRedrawSafe();

            return true;
        }
    }
}
