/*
 * Decides when an open position must be closed because trading has left the configured sessions,
 * picks the exit price, and drops pending entries. TryEnforceSessionFlat is the entry point. It
 * asks ShouldForceFlatForSession, clears pending state, resolves a price, then either flattens the
 * live position or closes the simulated one. _sessionFlattenBar records the handled bar, so a
 * second call for the same bar does nothing.
 */
using System.Linq;
using ATAS.Indicators;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase
    {
        /// <summary>
        /// Copies _sessions into SessionWindow values for SessionBoundaryHelper. It reports false
        /// when either candle is missing or no sessions are configured. Whether any position is
        /// open is passed to the helper as well.
        /// </summary>
        private bool DidLeaveTradingSessionBetween(int prevBar, int currBar)
        {
            var prev = GetCandleSafe(prevBar);
            var curr = GetCandleSafe(currBar);
            if (prev == null || curr == null)
                return false;

            if (_sessions.Count == 0)
                return false;

            var windows = new SessionWindow[_sessions.Count];
            for (var i = 0; i < _sessions.Count; i++)
                windows[i] = new SessionWindow { Start = _sessions[i].Start, End = _sessions[i].End };

            return SessionBoundaryHelper.DidLeaveSessionBetween(
                prev.Time,
                curr.Time,
                _liveTrade != null || HasAnyOpenPosition(),
                windows,
                ToSessionWallTime);
        }

        /// <summary>
        /// Backtest gap flatten: exit at the last completed bar close, not eval bar close.
        /// Example session 21:30 Fri -> 21:30 Sun: exit Friday last bar, not Sunday.
        /// </summary>
        private decimal ResolveSessionForceFlatExitPrice(int bar, bool gapCrossed)
        {
            // After a gap, the exit uses the prior bar's close. If bar 100 is the first bar after
            // a weekend, the exit is bar 99's close. A missing candle yields 0, which the caller
            // replaces with the current close.
            if (gapCrossed && bar > 0)
            {
                var prior = GetCandleSafe(bar - 1);
                if (prior != null)
                    return prior.Close;
            }

            return GetCandleSafe(bar)?.Close ?? 0m;
        }

        /// <summary>
        /// Never carry pending entries across session boundaries (session-first).
        /// </summary>
        private void ClearSessionPendingState()
        {
            // A predictive entry is cancelled only when _cancelPredictiveOnSessionEnd is set.
            // Pending footprint signals are always cleared and audited.
            if (_pendingPredictiveEntry != null && _cancelPredictiveOnSessionEnd)
                CancelPredictiveEntry(PredictiveCancelReason.SessionEnd, "session boundary");

            if (_pendingFootprintSignals.Count > 0)
            {
                AddAudit($"PENDING_FP_CLEARED | out of session | count={_pendingFootprintSignals.Count}");
                _pendingFootprintSignals.Clear();
            }
        }

        /// <summary>
        /// There are two triggers: the bar itself lies outside the trading session, or a session
        /// boundary was crossed between the previous bar and this one. Only the second sets
        /// gapCrossed, which makes the exit use the earlier bar's close.
        /// </summary>
        private bool ShouldForceFlatForSession(int bar, out bool gapCrossed)
        {
            gapCrossed = false;

            var candle = GetCandleSafe(bar);
            if (candle == null)
                return false;

            // Only flat when a position actually exists (live or backtest).
            if (_liveTrade == null && !HasAnyOpenPosition())
                return false;

            // Never touch live broker state while recovery is in progress.
            if (_runtimeState == TradeRuntimeState.Recovering)
                return false;

            // Already handled this bar — avoid double-close from backtest + live OnCalculate.
            if (_sessionFlattenBar == bar)
                return false;

            // Outside the session with no gap, gapCrossed stays false and the exit price is this
            // bar's close.
            if (!IsWithinTradingSession(candle.Time))
                return true;

            if (bar > 0 && DidLeaveTradingSessionBetween(bar - 1, bar))
            {
                gapCrossed = true;
                return true;
            }

            return false;
        }

        private bool TryEnforceSessionFlat(int bar)
        {
            if (!ShouldForceFlatForSession(bar, out var gapCrossed))
                return false;

            // Pending entries are cleared before the candle and price checks below, so they are
            // dropped even if the method then returns false.
            ClearSessionPendingState();

            var candle = GetCandleSafe(bar);
            if (candle == null)
                return false;

            if (_liveTrade == null && !HasAnyOpenPosition())
                return false;

            var exitPrice = ResolveSessionForceFlatExitPrice(bar, gapCrossed);
            // A resolved price of 0 or below falls back to the current bar's close.
            if (exitPrice <= 0)
                exitPrice = candle.Close;

            AddAlert("⏰ Session ended — force closing position.");
            AddAudit($"SESSION_FORCE_FLAT | bar={bar} | gap={gapCrossed} | price={exitPrice} | {DescribeSessionContext(candle.Time)}");

            // The bar is recorded before closing, so any repeat call for this bar returns early in
            // ShouldForceFlatForSession.
            _sessionFlattenBar = bar;

            // A running strategy flattens through the live path. Otherwise a simulated close is
            // recorded with exit reason SessionEnd.
            if (IsStrategyRunning())
            {
                ForceSessionFlatten(bar, exitPrice);
                return true;
            }

            SimClose(bar, exitPrice, TradeExit.SessionEnd);
            return true;
        }
    }
}
