/*
 * Turns the strategy's shared counters and state fields into caption/value rows for an on-chart
 * stats table, and draws footprint marker labels next to candles. BuildTableRows only reads state.
 * It returns either a short compact list or a full list split into sections, where each section
 * header is a "── … ──" caption with an empty value. DrawFootprintMarkers filters
 * _footprintMarkers to the marker lookback and the visible bar range, groups them by bar and
 * stacks boxed labels above the high or below the low. The visible range comes from two reflection
 * helpers that fall back to 0 and CurrentBar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ATAS.Indicators;
using ATAS.Indicators.Filters;
using OFT.Attributes;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using ATAS.DataFeedsCore;
using ATAS.Indicators.Drawing;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Row order is display order. Optional rows and sections appear only when their condition
        /// holds, so the row count changes with state.
        /// </summary>
        private List<(string Caption, string Value)> BuildTableRows()
        {
            var rows = new List<(string Caption, string Value)>();

            decimal initialCapital = _initialCapital;
            // The win rate counts only wins and losses, so break-evens do not dilute it. For
            // example, 6 wins and 4 losses give 60.0%. With no decided trades the rate is 0 rather
            // than a division by zero.
            int totalCount = _wins + _losses;
            decimal winRate = totalCount > 0 ? (100m * _wins / totalCount) : 0m;

            // Compact mode adds nine rows and returns, skipping every section below.
            if (_statsDisplayMode == StatsDisplayMode.Compact)
            {
                // The position text uses the model trade first (its direction, lot count and "L").
                // If there is no model trade, it uses the broker position while the strategy runs,
                // and otherwise shows "Flat".
                string pos = _liveTrade != null ? $"{_liveTrade.Direction} {_liveTrade.Lots}L" : IsStrategyRunning() ? $"{GetActualPosition()}" : "Flat";
                rows.Add(("State", _runtimeState.ToString()));
                rows.Add(("Pos", pos));
                rows.Add(("PnL", $"${_netDollarPnL:F0}"));
                rows.Add(("Trades", $"{_totalTrades} / WR {winRate:F1}%"));
                rows.Add(("FP", _footprintFilterMode.ToString()));
                rows.Add(("FP Data", _footprintDataAvailable ? "OK" : "No/Err"));
                rows.Add(("FP Status", string.IsNullOrWhiteSpace(_lastFootprintStatus) ? "—" : _lastFootprintStatus));
                rows.Add(("FP Markers", _footprintMarkers.Count.ToString()));
                // A lookback of zero or less is shown as "Full", meaning markers are not limited
                // by bar age.
                rows.Add(("FP Marker LB", _footprintMarkerLookbackBars <= 0 ? "Full" : _footprintMarkerLookbackBars.ToString()));
                return rows;
            }

            // Chart type (after detection)

            // ---- Chart (merged) ----
            rows.Add(("── Chart ──", ""));
            // The null-conditional chain shows "(null)" when ChartInfo or its TimeFrame is
            // missing, instead of throwing.
            var tfRaw = (ChartInfo?.TimeFrame)?.ToString() ?? "(null)";
            rows.Add(("TF Raw", tfRaw));
            rows.Add(("TF Type", ChartInfo?.TimeFrame?.GetType().Name ?? "(null)"));
            // Until chart type detection has run, the row reads "Detecting...". A range chart adds
            // its range size, and both chart kinds show the entry bar buffer.
            string chartTypeStr = _chartTypeDetected
                ? (_isRangeChart ? $"{_rangeSize}-Range  Buffer:{_entryBarBuffer}" : $"Time  Buffer:{_entryBarBuffer}")
                : "Detecting...";
            rows.Add(("Type", chartTypeStr));
            rows.Add(("IsRange", _isRangeChart ? "YES ★" : "No"));
            rows.Add(("Run Mode", GetEffectiveRunMode().ToString()));
            // The backtest execution model only applies in Backtest run mode, so other modes show
            // a dash.
            rows.Add(("BT Exec", GetEffectiveRunMode() == StrategyRunMode.Backtest ? _backtestExecutionModel.ToString() : "—"));
            rows.Add(("Pred FP", _predictiveFootprintMode.ToString()));
            rows.Add(("Pred Vol/D", _predictiveVolumeDeltaScope.ToString()));
            rows.Add(("Pred Ord", _predictiveEntryOrderType.ToString()));
            rows.Add(("Pred LimOff", $"{_predictiveStopLimitOffsetTicks}t"));
            rows.Add(("Pred Pend", _pendingPredictiveEntry != null ? $"{_pendingPredictiveEntry.Status} B{_pendingPredictiveEntry.SetupBarIndex}" : "No"));
            rows.Add(("SameBar", _sameBarFillPolicy.ToString()));
            rows.Add(("OCO Mode", _ocoMode.ToString()));
            rows.Add(("OCO Status", GetOcoStatus()));
            rows.Add(("VWAP Store", $"BarIdx {_vwapBarsByIndex.Count}"));

            // ---- Footprint ----
            rows.Add(("── Footprint ──", ""));
            rows.Add(("FP Mode", _footprintFilterMode.ToString()));
            rows.Add(("FP Data", _footprintDataAvailable ? "OK" : "Unavailable"));
            // The full view truncates the footprint status to 32 characters, while the compact
            // view shows it whole.
            rows.Add(("FP Status", string.IsNullOrWhiteSpace(_lastFootprintStatus) ? "—" : TruncateHudText(_lastFootprintStatus, 32)));
            rows.Add(("FP FailOpen", _footprintFailOpen ? "Yes" : "No"));
            rows.Add(("FP Marker LB", _footprintMarkerLookbackBars <= 0 ? "Full" : _footprintMarkerLookbackBars.ToString()));
            rows.Add(("FP Markers", _footprintMarkers.Count.ToString()));
            rows.Add(("Imb", $"{_imbalanceRatioPct:F0}% / Vol {_minImbalanceVolume:F0} / Stack {_stackedImbalanceLevels}"));
            rows.Add(("Abs", $"Vol {_minAbsorptionVolume:F0} / Edge {_absorptionEdgePct:F0}% / Reject {_absorptionCloseRejectPct:F0}%"));

            // C1-C5 footprint 4-bar lookback pattern (observational only).
            if (CurrentBar >= 4 && _footprintFilterMode != FootprintFilterMode.Off)
            {
                int c5 = CurrentBar;
                int c1 = c5 - 4;
                int c2 = c5 - 3;
                int c3 = c5 - 2;
                int c4 = c5 - 1;

                HasAnyLongAbsorptionInPattern(c1, c2, c3, c4, c5, out var lAbsTag);
                HasAnyShortAbsorptionInPattern(c1, c2, c3, c4, c5, out var sAbsTag);
                HasAnyBuyImbalanceInPattern(c1, c2, c3, c4, c5, out var lBuyTag, out var _);
                HasAnySellImbalanceInPattern(c1, c2, c3, c4, c5, out var sSellTag, out var _);

                rows.Add(("FP C1-C5 L", "Abs:" + lAbsTag + " BI:" + lBuyTag));
                rows.Add(("FP C1-C5 S", "Abs:" + sAbsTag + " SI:" + sSellTag));
            }

            // ---- Position ----
            rows.Add(("── Position ──", ""));
            rows.Add(("Runtime", _runtimeState.ToString()));
            rows.Add(("Health", _healthStatus));
            if (!string.IsNullOrWhiteSpace(_healthAction))
            {
                rows.Add(("Health Act", _healthAction));
            }
            // DateTime.MinValue means no health check has run yet, so the row is omitted.
            // Otherwise the time is shown in local time.
            if (_lastHealthCheckUtc != DateTime.MinValue)
            {
                rows.Add(("Last Check", _lastHealthCheckUtc.ToLocalTime().ToString("HH:mm:ss")));
            }

            rows.Add(("Pending", _liveOrderPending ? "YES" : "No"));
            rows.Add(("ActualPos", IsStrategyRunning() ? $"{GetActualPosition()}" : "n/a"));
            rows.Add(("Protection", GetProtectionSyncStatus()));
            // The entry lock reads ON while the current UTC time is before _entryLockUntilUtc.
            rows.Add(("Lock", DateTime.UtcNow < _entryLockUntilUtc ? "ON" : "off"));
            rows.Add(("LastEntryBar", $"{_lastSubmittedEntryBar}"));
            if (!string.IsNullOrWhiteSpace(_currentTradeId))
                rows.Add(("TradeId", _currentTradeId.Length > 24 ? _currentTradeId[^24..] : _currentTradeId));

            if (_liveTrade != null)
            {
                rows.Add(("Dir", _liveTrade.Direction.ToString()));
                rows.Add(("Model Entry", $"{_liveTrade.EntryPrice:F2}"));
                rows.Add(("Fill Entry", _liveTrade.ActualEntryPrice > 0m ? $"{_liveTrade.ActualEntryPrice:F2}" : "pending"));
                rows.Add(("SL", $"{_liveTrade.StopLoss:F2}"));
                rows.Add(("TP", $"{_liveTrade.TakeProfit:F2}"));
                rows.Add(("Lots", $"{_liveTrade.Lots} model / {_liveTrade.ActualFilledLots} fill"));
                rows.Add(("BE", _liveTrade.BreakEvenApplied ? "✓" : "—"));

                // TP expected
                decimal tickSize = GetTickSize();
                // The TP distance is measured in the profit direction: target minus entry for
                // longs, entry minus target for shorts.
                int tpTicks    = _liveTrade.Direction == TradeDirection.Long
                    ? ToTicks(_liveTrade.TakeProfit  - _liveTrade.EntryPrice, tickSize)
                    : ToTicks(_liveTrade.EntryPrice  - _liveTrade.TakeProfit, tickSize);
                // Filled lots are preferred over model lots, with a floor of 1. For example, 4 TP
                // ticks on 2 filled lots give 8t and 8 × _pricePerTick dollars.
                int tpLotsEff  = Math.Max(1, _liveTrade.ActualFilledLots > 0 ? _liveTrade.ActualFilledLots : _liveTrade.Lots);
                int tpExpNet   = tpTicks * tpLotsEff;
                decimal tpExpDollars = (decimal)tpExpNet * _pricePerTick;
                rows.Add(("TP Exp", $"{tpTicks}t/lot ({tpExpNet}t)  ${tpExpDollars:F2}"));

                // The entry reference falls back from average fill, to single fill, to model
                // entry. An exit reference of zero means nothing has exited yet, which leads to
                // "pending fill".
                decimal entryRef = _liveTrade.ActualEntryAvgPrice > 0m ? _liveTrade.ActualEntryAvgPrice : _liveTrade.ActualEntryPrice > 0m ? _liveTrade.ActualEntryPrice : _liveTrade.EntryPrice;
                decimal exitRef = _liveTrade.ActualExitAvgPrice > 0m ? _liveTrade.ActualExitAvgPrice : _liveTrade.ActualExitPrice;
                if (exitRef > 0m && tickSize > 0m)
                {
                    int tpActTicks = _liveTrade.Direction == TradeDirection.Long
                        ? ToTicks(exitRef - entryRef, tickSize)
                        : ToTicks(entryRef - exitRef, tickSize);
                    // The realized quantity uses exit-filled lots if any, else the lot count used
                    // for the expected TP, never less than 1.
                    int tpActLots = Math.Max(1, _liveTrade.ExitFilledQty > 0 ? _liveTrade.ExitFilledQty : tpLotsEff);
                    int tpActNet = tpActTicks * tpActLots;
                    decimal tpActDollars = (decimal)tpActNet * _pricePerTick;
                    rows.Add(("TP Act", $"{tpActTicks}t/lot ({tpActNet}t)  ${tpActDollars:F2}"));
                }
                else
                {
                    rows.Add(("TP Act", "pending fill"));
                }

                if (_liveTrade.TrailingActivated)
                {
                    rows.Add(("Trail SL", $"{_liveTrade.TrailingStopPrice:F2}"));
                }

                if (_liveTrade.SameBarExit)
                {
                    rows.Add(("⚠ Same-bar", "Range exit"));
                }
            }
            else
            {
                rows.Add(("Status", "Flat"));

                // Broker position while the model is flat
                if (IsStrategyRunning())
                {
                    int actualLotsAll = GetActualLots();
                    if (actualLotsAll > 0)
                    {
                        rows.Add(("⚠ Broker Pos", $"{actualLotsAll} lots ({GetActualDirection()?.ToString() ?? "?"})"));
                    }
                }
            }

            // Max Position
            if (_maxPositionLots > 0)
            {
                // Used lots come from the model trade when the strategy is not running and from
                // the broker otherwise. The remaining count is clamped at 0 so an over-limit
                // position never shows a negative value.
                int usedLots = !IsStrategyRunning()
                    ? (_liveTrade?.Lots ?? 0)
                    : GetActualLots();
                rows.Add(("── Position Limit ──", ""));
                rows.Add(("Max Lots", $"{_maxPositionLots}"));
                rows.Add(("Used Lots", $"{usedLots}"));
                rows.Add(("Remaining", $"{Math.Max(0, _maxPositionLots - usedLots)}"));
            }

            // Daily Risk
            if (_dailyMaxLoss > 0)
            {
                rows.Add(("── Daily Risk ──", ""));
                rows.Add(("Daily Loss", $"${_dailyLossAccum:F0}"));
                rows.Add(("Daily Limit", $"${_dailyMaxLoss:F0}"));
                rows.Add(("Status", _dailyLimitHit ? "⚠ HALTED" : "OK"));
            }

            // ---- Sessions ----
            rows.Add(("── Sessions ──", ""));
            // An empty session list means trading is unrestricted.
            if (_sessions.Count == 0)
            {
                rows.Add(("Trading", "All hours"));
            }
            else
            {
                for (int i = 0; i < _sessions.Count; i++)
                {
                    var s = _sessions[i];
                    // Sessions are labelled from S1 upward. The escaped colon is required by
                    // TimeSpan custom formatting.
                    rows.Add(($"S{i + 1}", $"{s.Start:hh\\:mm}–{s.End:hh\\:mm}"));
                }
            }

            // ---- Stats ----
            rows.Add(("── Stats ──", ""));
            rows.Add(("Trades", $"{_totalTrades}"));
            rows.Add(("W / L / BE", $"{_wins} / {_losses} / {_breakEvens}"));
            rows.Add(("Timeout", $"{_timeouts}"));
            rows.Add(("SessionEnd", $"{_sessionEndExits}"));
            // The ambiguous-fill share is relative to all trades. For example, 3 of 40 gives 7.5%.
            // With no trades, only the raw count is shown, to avoid dividing by zero.
            rows.Add(("Ambiguous", _totalTrades > 0 ? $"{_ambiguousFillCount} / {_totalTrades} = {(100m * _ambiguousFillCount / _totalTrades):F1}%" : $"{_ambiguousFillCount}"));
            rows.Add(("Win Rate", $"{winRate:F1}%"));
            rows.Add(("Net Ticks", $"{_netTicks}  (total×lots)"));
            rows.Add(("Sim Net $", $"{_netDollarPnL:F2}"));
            rows.Add(("Fill Net $", $"{_fillDollarPnL:F2}"));
            rows.Add(("Slippage $", $"{_slippageDollarPnL:F2}"));
            rows.Add(("Fees $", $"{_commissionDollarPnL:F2}"));
            // The net after fees is the fill-based PnL minus the commission total.
            rows.Add(("Net Fees $", $"{_fillDollarPnL - _commissionDollarPnL:F2}"));
            
            // The percentage is relative to the initial capital and only appears when that capital
            // is positive. A plus sign is prefixed for non-negative PnL, so $500 on 10000 shows
            // "+5.00%".
            if (initialCapital > 0)
            {
                decimal profitPct = _netDollarPnL >= 0m ? +(100m * _netDollarPnL / initialCapital) : +(100m * _netDollarPnL / initialCapital);
                rows.Add(("Profit %", $"{(_netDollarPnL >= 0 ? "+" : "")}{profitPct:F2}%"));
            }

            // ---- EV ----
            var (evTicksAll, _, avgWinAll, avgLossAll, evTotalAll) = CalcEvStats(_wins, _losses, _sumWinTicks, _sumLossTicks);
            var (evTicksLong, winRateLong, avgWinLong, avgLossLong, evTotalLong) = CalcEvStats(_longWins, _longLosses, _longSumWinTicks, _longSumLossTicks);
            var (evTicksShort, winRateShort, avgWinShort, avgLossShort, evTotalShort) = CalcEvStats(_shortWins, _shortLosses, _shortSumWinTicks, _shortSumLossTicks);
            string warnAll = evTotalAll < 30 ? $" ⚠n={evTotalAll}" : "";

            rows.Add(("── EV (t/lot) ──", ""));
            rows.Add(("EV All", $"{evTicksAll:F2}t{warnAll}"));
            // Each average here is guarded by its trade count and shows 0.00 when that count is
            // zero.
            rows.Add(("EV All Model", _allModelTrades > 0 ? $"{(decimal)_allModelTicks / _allModelTrades:F2}t" : "0.00t"));
            rows.Add(("EV Fill", _fillEvTrades > 0 ? $"${_fillEvDollarSum / _fillEvTrades:F2}/tr" : "$0.00/tr"));
            rows.Add(("EV Ex-Amb", _exAmbiguousTrades > 0 ? $"{(decimal)_exAmbiguousTicks / _exAmbiguousTrades:F2}t" : "0.00t"));
            rows.Add(("EV AmbOnly", _ambiguousOnlyTrades > 0 ? $"{(decimal)_ambiguousOnlyTicks / _ambiguousOnlyTrades:F2}t" : "0.00t"));
            rows.Add(("AvgWin", $"+{avgWinAll:F1}t"));
            rows.Add(("AvgLoss", $"{avgLossAll:F1}t"));
            if (_mfeMaeTrades > 0)
            {
                rows.Add(("Avg MFE", $"{(decimal)_sumMfeTicks / _mfeMaeTrades:F1}t"));
                rows.Add(("Avg MAE", $"{(decimal)_sumMaeTicks / _mfeMaeTrades:F1}t"));
                rows.Add(("Avg Giveback", $"{(decimal)_sumGivebackTicks / _mfeMaeTrades:F1}t"));
                // MFE capture is the share of favourable excursion that was kept. For example, MFE
                // 200 ticks with 50 ticks given back gives 75.0%.
                rows.Add(("MFE Capture", _sumMfeTicks > 0L ? $"{(100m * (_sumMfeTicks - _sumGivebackTicks) / _sumMfeTicks):F1}%" : "0.0%"));
            }

            // Per-direction blocks appear only when that side has at least one counted trade.
            if (evTotalLong > 0)
            {
                string warn = evTotalLong < 30 ? $" ⚠n={evTotalLong}" : "";
                rows.Add(("EV Long", $"{evTicksLong:F2}t{warn}"));
                rows.Add(("  WR", $"{winRateLong:F1}%  W:{_longWins} L:{_longLosses}"));
                rows.Add(("  AvgW", $"+{avgWinLong:F1}t  AvgL:{avgLossLong:F1}t"));
            }

            if (evTotalShort > 0)
            {
                string warn = evTotalShort < 30 ? $" ⚠n={evTotalShort}" : "";
                rows.Add(("EV Short", $"{evTicksShort:F2}t{warn}"));
                rows.Add(("  WR", $"{winRateShort:F1}%  W:{_shortWins} L:{_shortLosses}"));
                rows.Add(("  AvgW", $"+{avgWinShort:F1}t  AvgL:{avgLossShort:F1}t"));
            }

            // ---- Sizing ----
            rows.Add(("── Sizing ──", ""));
            rows.Add(("Mode", _sizingMode.ToString()));
            // A bound of zero or less is shown as "off", independently for the minimum and maximum
            // stop.
            rows.Add(("SL Ticks", $"{(_minStopTicks > 0 ? _minStopTicks.ToString() : "off")}–{(_maxStopTicks > 0 ? _maxStopTicks.ToString() : "off")}"));

            if (_sizingMode == SizingMode.Martingale)
            {
                rows.Add(("Mart. Debt", $"${_martingaleDebtUsd:F2}"));
                rows.Add(("Mart. Max", $"{_maxMartingaleLots} lots / ${_maxMartingaleDebtUsd:F0}"));
                rows.Add(("Mart. Halt", _dailyLimitHit ? "YES" : "No"));
            }

            if (_sizingMode == SizingMode.Kelly)
            {
                int winWindowCount = _kellyWindow.Count;
                // The Kelly win rate is computed over the current rolling window. It is shown next
                // to the window's fill level against the configured lookback, for example
                // "(12/20)".
                decimal wr = winWindowCount > 0 ? 100m * _kellyWindowWins / winWindowCount : 0m;
                rows.Add(("Kelly WR", $"{wr:F1}%" + $" ({winWindowCount}/{_kellyLookback})"));
                rows.Add(("Kelly f*", $"{_kellyFractionForNextTrade:F3}"));
                rows.Add(("Kelly Lots", $"{_lastKellyLots}"));
                rows.Add(("Kelly Skip", _kellyCanSkipTrade ? "Allowed" : "Min 1 lot"));
            }

            if (!string.IsNullOrWhiteSpace(_lastSizingSkipReason))
            {
                rows.Add(("Sizing Skip", _lastSizingSkipReason));
            }
            if (_sizingMode == SizingMode.Kelly || _sizingMode == SizingMode.Martingale)
            {
                // This row is a fixed formula label and is not computed here. The blocked-entry
                // counter next to it is maintained elsewhere.
                rows.Add(("Margin Cap", "lots ≤ floor(equity/(margin+riskPerLot))"));
                rows.Add(("Margin Blocked", $"{_sizingMarginBlockedEntries}"));
            }

            rows.Add(("Peak Lots", $"{_peakLotsUsed}"));
            rows.Add(("Total Lots", $"{_totalLotsTraded}"));
            // Peak margin is the peak lot count times the per-contract margin, and is shown only
            // when a margin is set.
            if (MarginPerContract > 0m)
                rows.Add(("Peak Margin", $"${_peakLotsUsed * MarginPerContract:F0}"));

            // ---- Streaks ----
            rows.Add(("── Streaks ──", ""));
            rows.Add(("Max Win Str.", $"{_maxConsecWins}"));
            rows.Add(("Max Loss Str.", $"{_maxConsecLosses}"));
            rows.Add(("Max DD%", initialCapital > 0m ? $"{_maxLossStreakDrawdownPct:F2}%" : "—"));

            // Loss streak lengths are bucketed into 1 (or less), 2–3, 4, 5–6 and 7+. Each bucket
            // is a percentage of _totalLossStreaks, so 4 streaks of length 1 out of 10 give 40.0%.
            if (_totalLossStreaks > 0)
            {
                int len1 = 0, len2to3 = 0, len4 = 0, len5to6 = 0, len7plus = 0;
                foreach (var kvp in _lossStreakLenCounts)
                {
                    if (kvp.Key <= 1) len1 += kvp.Value;
                    else if (kvp.Key <= 3) len2to3 += kvp.Value;
                    else if (kvp.Key == 4) len4 += kvp.Value;
                    else if (kvp.Key <= 6) len5to6 += kvp.Value;
                    else len7plus += kvp.Value;
                }

                rows.Add(("── Loss Dist ──", ""));
                rows.Add(("1", $"{100m * len1 / _totalLossStreaks:F1}%"));
                rows.Add(("2–3", $"{100m * len2to3 / _totalLossStreaks:F1}%"));
                rows.Add(("4", $"{100m * len4 / _totalLossStreaks:F1}%"));
                rows.Add(("5–6", $"{100m * len5to6 / _totalLossStreaks:F1}%"));
                rows.Add(("7+", $"{100m * len7plus / _totalLossStreaks:F1}%"));
            }

            // ---- Doubling ----
            if (initialCapital > 0 && _doublingCount > 0)
            {
                rows.Add(("── Doubling ──", ""));
                rows.Add(("# Doubles", $"{_doublingCount}"));

                // The average interval is the mean gap between consecutive doubling bars, so bars
                // 100, 250 and 400 give 150 bars. It needs at least two entries.
                if (_doublingBars.Count >= 2)
                {
                    double sum = 0.0;
                    for (int i = 1; i < _doublingBars.Count; i++)
                        sum += (_doublingBars[i] - _doublingBars[i - 1]);
                    double avgInterval = sum / (_doublingBars.Count - 1);
                    rows.Add(("Avg Interval", $"{avgInterval:F0} bars"));
                }

                // At most the first six doubling dates are listed, and any more are summarized in
                // a single "+N more" row.
                int showCount = Math.Min(6, _doublingDates.Count);
                for (int i = 0; i < showCount; i++)
                    rows.Add(($"  x{i + 1}", _doublingDates[i].ToString("MM/dd HH:mm")));

                if (_doublingDates.Count > 6)
                    rows.Add(($"  +{_doublingDates.Count - 6} more", ""));
            }

            return rows;
        }

        /// <summary>
        /// Nothing is drawn when markers are disabled, the price container is missing or its region
        /// is empty.
        /// </summary>
        private void DrawFootprintMarkers(RenderContext context)
        {
            if (!_showFootprintMarkers)
            {
                return;
            }

            var pcc = ChartInfo?.PriceChartContainer;
            if (pcc == null)
            {
                return;
            }

            var region = pcc.Region;
            if (region.IsEmpty)
            {
                return;
            }

            var firstVisibleBar = TryGetFirstVisibleBar(pcc);
            var lastVisibleBar = TryGetLastVisibleBar(pcc);
            // The label font is two points smaller than the configured label size, but never below
            // 7.
            var markerFont = new RenderFont("Consolas", Math.Max(7, LabelSize - 2));
            // The background is near-black with alpha 130, so candles remain partly visible behind
            // the labels.
            var backgroundColor = Color.FromArgb(130, 10, 10, 10);
            // Markers are filtered by lookback, then by visible range, and grouped per bar in
            // ascending bar order so each bar's labels can be stacked together.
            var markersByBar = _footprintMarkers
                .Where(m => IsWithinFootprintMarkerLookback(m.Bar))
                .Where(m => m.Bar >= firstVisibleBar && m.Bar <= lastVisibleBar)
                .GroupBy(m => m.Bar)
                .OrderBy(g => g.Key);
            decimal tickSize = GetTickSize();

            foreach (var group in markersByBar)
            {
                int barIndex = group.Key;
                int x;

                // A bar whose X position cannot be resolved is skipped instead of stopping the
                // whole draw pass.
                try
                {
                    x = pcc.GetXByBar(barIndex);
                }
                catch
                {
                    continue;
                }

                // A 50-pixel margin still draws labels for bars just past either edge, so labels
                // overlapping the border are not cut off abruptly.
                if (x < region.Left - 50 || x > region.Right + 50)
                {
                    continue;
                }

                var candle = GetCandle(barIndex);
                // The anchors sit two ticks beyond the candle's high and low, so labels do not
                // touch the wick.
                int highY = pcc.GetYByPrice(candle.High + (tickSize * 2m), snap: false);
                int lowY = pcc.GetYByPrice(candle.Low - (tickSize * 2m), snap: false);
                int topOffset = 0;
                int bottomOffset = 0;

                // Top markers are drawn before bottom ones, each ordered by text. The running
                // offsets push every further label away from the candle, with a 2-pixel gap.
                foreach (var marker in group.OrderBy(m => m.Top ? 0 : 1).ThenBy(m => m.Text))
                {
                    var textSize = context.MeasureString(marker.Text, markerFont);
                    int width = textSize.Width + 6;
                    int height = textSize.Height + 4;
                    // Screen Y grows downward, so a top label is placed at the anchor minus its
                    // own height and the stack offset, while a bottom label starts at the anchor
                    // plus its offset.
                    int y = marker.Top ? highY - height - topOffset : lowY + bottomOffset;
                    // Each label is centered horizontally on the bar's X coordinate.
                    int left = x - width / 2;
                    var rect = new Rectangle(left, y, width, height);

                    context.FillRectangle(backgroundColor, rect);
                    context.DrawRectangle(new RenderPen(marker.Color, 1), rect);
                    context.DrawString(marker.Text, markerFont, marker.Color, left + 3, y + 2);

                    if (marker.Top)
                    {
                        topOffset += height + 2;
                    }
                    else
                    {
                        bottomOffset += height + 2;
                    }
                }
            }
        }
        /// <summary>
        /// Two property names are tried by reflection. If neither yields an int, or reflection
        /// throws, 0 is returned, so the lower visibility bound admits every bar.
        /// </summary>
        private static int TryGetFirstVisibleBar(object pcc)
        {
            try
            {
                var prop = pcc.GetType().GetProperty("FirstVisibleBarNumber") ?? pcc.GetType().GetProperty("FirstVisibleBar");
                if (prop?.GetValue(pcc) is int v) return v;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// This mirrors the first-bar lookup but falls back to CurrentBar. That use of CurrentBar
        /// is why it is an instance method.
        /// </summary>
        private int TryGetLastVisibleBar(object pcc)
        {
            try
            {
                var prop = pcc.GetType().GetProperty("LastVisibleBarNumber") ?? pcc.GetType().GetProperty("LastVisibleBar");
                if (prop?.GetValue(pcc) is int v) return v;
            }
            catch
            {
            }

            return CurrentBar;
        }
    }
}
