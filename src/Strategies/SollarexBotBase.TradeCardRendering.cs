/*
 * Draws trade annotations as card panels on the price chart, sets the signal arrow series, draws
 * an equity line along the chart's bottom edge and fills entry, stop and target line series.
 * DrawSignalLabels merges historical and live annotations, filters them with ShouldDrawAnnotation,
 * keeps those near the visible area, sorts them by entry bar, caps the count and picks a detail
 * mode before laying out stacked panels. Compact and result rows come from BuildCompactCardText
 * and BuildResultCardText, which share ExitCode for exit abbreviations.
 * RebuildSignalArrowsFromAnnotations uses the same filter, ordering and cap, but skips the
 * on-screen range check. It clears every arrow up to CurrentBar before placing new ones, then
 * requests a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using ATAS.Indicators;
using ATAS.Indicators.Filters;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        #region Annotation drawing (DrawSignalLabels)

        /// <summary>
        /// Draws one card per visible annotation, ordered by entry bar:
        /// source label + run mode + LONG/SHORT + lots + order type + state (PENDING/OPEN/exit code/CANCEL).
        /// Level rows only in Full detail; result rows once the trade has exited.
        /// </summary>
        private void DrawSignalLabels(RenderContext context)
        {
            // Without a price chart container there are no bar or price coordinates, so nothing is
            // drawn.
            var pcc = ChartInfo?.PriceChartContainer;
            if (pcc == null) return;

            var font = new RenderFont("Consolas", LabelSize);
            // The smaller font is one point below LabelSize but never under 7.
            var fontSmall = new RenderFont("Consolas", Math.Max(7, LabelSize - 1));
            var colLong = LongArrowColor;
            var colShort = ShortArrowColor;
            var colSl = SlLineColor;
            var colTp = TpLineColor;
            var colEntry = EntryLineColor;
            var colWin = System.Drawing.Color.FromArgb(255, 105, 240, 174);
            var colLoss = System.Drawing.Color.FromArgb(255, 255, 82, 82);
            var colBe = System.Drawing.Color.Yellow;
            var colTrail = System.Drawing.Color.FromArgb(255, 255, 200, 50);
            var panelBg = System.Drawing.Color.FromArgb(160, 15, 15, 15);

            var region = pcc.Region;
            // A card starts 10 px right of its entry bar and is up to 230 px wide. The 260 px left
            // margin keeps cards whose entry bar has just scrolled off the left edge. An empty
            // region disables the range check.
            int left = region.IsEmpty ? int.MinValue : region.Left - 260;
            int right = region.IsEmpty ? int.MaxValue : region.Right + 80;

            // The screen X of each entry bar is computed once here and reused for both the range
            // filter and the card position.
            var visible = _historicalAnnotations.Concat(_liveAnnotations)
                .Where(ShouldDrawAnnotation)
                .Select(a => new { A = a, X = pcc.GetXByBar(a.EntryBar) })
                .Where(x => x.X >= left && x.X <= right)
                .OrderBy(x => x.A.EntryBar)
                .ToList();

            // A cap of zero or less means no cap. Because the list is already sorted, the earliest
            // entry bars are kept: with 40 visible and a cap of 25, the first 25 are drawn.
            var cards = _maxVisibleTradeCards <= 0 ? visible : visible.Take(_maxVisibleTradeCards).ToList();

            // Crowding is judged on the capped count, and when it reaches the threshold it
            // overrides the configured detail for every card in this pass.
            var detail = _autoCompactWhenCrowded && cards.Count >= _autoCompactThreshold
                ? AnnotationDetailMode.Compact
                : _tradeCardDetail;

            var stackByGroup = new Dictionary<string, int>();
            foreach (var item in cards)
            {
                var a = item.A;
                var isLong = a.Direction == TradeDirection.Long;
                int baseX = item.X + 10;
                // With LabelSize 10, rowH is 13, so ResultOnly panels are 53 px, Compact 22 px and
                // any other mode, including Full, 122 px.
                int rowH = LabelSize + 3;
                int panelW = detail == AnnotationDetailMode.Compact ? 128 : 230;
                int panelH = detail == AnnotationDetailMode.ResultOnly
                    ? rowH * 3 + 14
                    : detail == AnnotationDetailMode.Compact
                        ? (LabelSize + 12)
                        : (rowH * 8 + 18);

                // Anchor beyond the entry candle's low/high; fall back to the stop loss
                int coreY;
                // The card anchors 4 ticks below the entry candle's low for longs or above its
                // high for shorts. Any exception while reading the candle falls back to the
                // stop-loss price.
                try
                {
                    var entryCandle = GetCandle(a.EntryBar);
                    decimal anchor = isLong
                        ? entryCandle.Low - (GetTickSize() * 4)
                        : entryCandle.High + (GetTickSize() * 4);
                    coreY = pcc.GetYByPrice(anchor);
                }
                catch { coreY = pcc.GetYByPrice(a.StopLoss); }
                // Entry bars are bucketed in threes with the direction, so long entries on bars 6,
                // 7 and 8 share key "2:Long". Each later card in a bucket moves another panelH + 4
                // px away from the anchor.
                string groupKey = $"{item.A.EntryBar / 3}:{item.A.Direction}";
                stackByGroup.TryGetValue(groupKey, out int stack);
                stackByGroup[groupKey] = stack + 1;
                // Long cards stack downward below the anchor and short cards upward above it.
                int panelTop = isLong ? coreY + 8 + stack * (panelH + 4) : coreY - panelH - 8 - stack * (panelH + 4);
                // Cards are clamped to stay 4 px inside the chart region, so near the edges
                // clamped cards can overlap.
                if (!region.IsEmpty) panelTop = Math.Max(region.Top + 4, Math.Min(panelTop, region.Bottom - panelH - 4));

                var accent = isLong ? colLong : colShort;
                var panel = new Rectangle(baseX - 4, panelTop, panelW, panelH);
                context.FillRectangle(panelBg, panel);
                context.DrawRectangle(new RenderPen(System.Drawing.Color.FromArgb(150, accent), 2f), panel);
                // A 4 px opaque accent strip marks the card's left edge in the direction colour.
                context.FillRectangle(System.Drawing.Color.FromArgb(190, accent), new Rectangle(baseX - 4, panelTop, 4, panelH));

                // Compact cards are a single line, so the rest of the loop body is skipped.
                if (detail == AnnotationDetailMode.Compact)
                {
                    var (line, cardCol) = BuildCompactCardText(a, isLong, colWin, colLoss, colBe, colTrail);
                    context.DrawString(line, font, cardCol, baseX + 3, panelTop + 4);
                    continue;
                }

                int rowY = panelTop + 5;
                // An explicit card label wins; otherwise the source decides between LIVE and
                // MODEL.
                var type = !string.IsNullOrEmpty(a.CardLabel)
                    ? a.CardLabel
                    : (a.Source == AnnotationSource.Live ? "LIVE" : "MODEL");
                // Backtest is the implied mode and is not printed; any other run mode is appended.
                string runM = a.RunModeUsed == StrategyRunMode.Backtest ? "" : $" {a.RunModeUsed}";
                // State precedence: cancelled, then predictive pending, then the exit code of a
                // closed trade, then OPEN for live, else the status name in upper case.
                string stateT = a.Status == AnnotationStatus.Cancelled ? $"CANCEL {a.CancelReason}" :
                    (a.IsPredictivePending ? "PENDING" :
                    (a.IsClosed ? ExitCode(a.ExitType) : (a.Source == AnnotationSource.Live ? "OPEN" : a.Status.ToString().ToUpperInvariant())));
                string amb = a.IsAmbiguousFill && _showAmbiguousMarker ? " AMB" : "";
                string orderType = string.IsNullOrEmpty(a.EntryOrderType) ? "" : " " + a.EntryOrderType;
                context.DrawString($"{type}{runM} {(isLong ? "LONG" : "SHORT")} x{a.Lots}{orderType}  {stateT}{amb}", font,
                    isLong ? colLong : colShort, baseX, rowY);
                rowY += rowH;

                // Price-level rows appear only in Full detail; ResultOnly goes straight from the
                // header to the result or risk rows.
                if (detail == AnnotationDetailMode.Full)
                {
                    if (a.IsPredictivePending)
                    {
                        context.DrawString($"Pred  {a.PredictedEntryPrice:F2}  C4 {a.C4ReferencePrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH;
                        if (a.ExpiryBar.HasValue) { context.DrawString($"Exp   bar {a.ExpiryBar}", fontSmall, LabelColor, baseX, rowY); rowY += rowH; }
                    }
                    else if (a.Source == AnnotationSource.Live)
                    {
                        if (a.PredictedEntryPrice.HasValue)
                        {
                            context.DrawString($"Pred  {a.PredictedEntryPrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH;
                        }
                        if (a.ActualFillPrice.HasValue)
                        {
                            context.DrawString($"Fill  {a.ActualFillPrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH;
                            if (a.SlippageTicks.HasValue)
                            {
                                context.DrawString($"Slip  {a.SlippageTicks}t", fontSmall, LabelColor, baseX, rowY); rowY += rowH;
                            }
                        }
                        else if (a.PredictedEntryPrice.HasValue)
                        {
                            context.DrawString($"Entry {a.PredictedEntryPrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH;
                        }
                    }
                    else
                    {
                        // Historical cards pair fill and prediction only when both exist;
                        // otherwise the plain entry price is shown.
                        if (a.ActualFillPrice.HasValue && a.PredictedEntryPrice.HasValue)
                        {
                            context.DrawString($"Fill  {a.ActualFillPrice:F2}  Pred {a.PredictedEntryPrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH;
                            if (a.SlippageTicks.HasValue) { context.DrawString($"Slip  {a.SlippageTicks}t", fontSmall, LabelColor, baseX, rowY); rowY += rowH; }
                        }
                        else { context.DrawString($"Entry {a.EntryPrice:F2}", fontSmall, colEntry, baseX, rowY); rowY += rowH; }
                    }

                    context.DrawString($"SL    {a.StopLoss:F2}  -{a.StopLossTicks}t", fontSmall, colSl, baseX, rowY); rowY += rowH;
                    // Without a predicted target, the row falls back to the actual TakeProfit and
                    // its tick count.
                    var preTp = a.PredictedTakeProfit ?? a.TakeProfit;
                    var preTt = a.PreTakeProfitTicks ?? a.TakeProfitTicks;
                    context.DrawString($"PreTP {preTp:F2}  +{preTt}t", fontSmall, colTp, baseX, rowY); rowY += rowH;
                    if (a.ActualTakeProfit.HasValue && a.ActTakeProfitTicks.HasValue)
                    { context.DrawString($"ActTP {a.ActualTakeProfit:F2}  +{a.ActTakeProfitTicks}t", fontSmall, System.Drawing.Color.White, baseX, rowY); rowY += rowH; }
                    // The reason row needs both a cancel reason and a non-empty text.
                    if (a.CancelReason != PredictiveCancelReason.None && !string.IsNullOrEmpty(a.CancelReasonText))
                    { context.DrawString("Why  " + a.CancelReasonText, fontSmall, LabelColor, baseX, rowY); rowY += rowH; }
                }

                // An exit type triggers the result rows and ends the card with continue, so the
                // Risk and State rows below appear only for trades without an exit.
                if (a.ExitType.HasValue)
                {
                    var (txt, resultCol) = BuildResultCardText(a, colWin, colLoss, colBe, colTrail);
                    context.DrawString(txt, font, resultCol, baseX, rowY);
                    rowY += rowH;

                    // The "+0;-0" format always prints a sign, with zero as "+0". Missing USD
                    // values print as +0 or 0.
                    if (detail == AnnotationDetailMode.Full && a.Source == AnnotationSource.Live)
                    {
                        if (a.ModelPnLTicks.HasValue)
                        {
                            context.DrawString($"PrePnL {a.ModelPnLTicks:+0;-0}t  ${a.ModelPnLUsd ?? 0:+0;-0}", fontSmall, LabelColor, baseX, rowY);
                            rowY += rowH;
                        }
                        if (a.ActPnLTicks.HasValue)
                        {
                            var net = a.ActNetPnLUsd.HasValue ? $"  Net ${a.ActNetPnLUsd.Value:+0;-0}" : "";
                            context.DrawString($"ActPnL {a.ActPnLTicks:+0;-0}t  ${a.FillPnLUsd ?? 0:+0;-0}  Fee ${a.CommissionUsd ?? 0:0}{net}", fontSmall, LabelColor, baseX, rowY);
                            rowY += rowH;
                        }
                    }

                    if (detail == AnnotationDetailMode.Full)
                    {
                    // Win rate is printed as a percentage with one decimal; 0.625 shows as 62.5 %.
                    if (a.WinRateAfter.HasValue)
                    {
                        context.DrawString($"WR    {a.WinRateAfter.Value:P1}", fontSmall, LabelColor, baseX, rowY);
                        rowY += rowH;
                    }
                    if (_showModelVsFillOnCards && a.FillPnLUsd.HasValue)
                    {
                        // This is the last row, so rowY is not advanced.
                        context.DrawString($"Fill ${a.FillPnLUsd.Value:+0;-0} Slip ${a.SlippageUsd ?? 0:+0;-0} Fee ${a.CommissionUsd ?? 0:0}", fontSmall, LabelColor, baseX, rowY);
                    }
                    }
                    continue;
                }

                context.DrawString($"Risk  {a.StopLossTicks}t", fontSmall, LabelColor, baseX, rowY);
                rowY += rowH;
                if (a.Source != AnnotationSource.Live)
                    context.DrawString($"State {a.Status}", font, LabelColor, baseX, rowY);
            }
        }

        /// <summary>
        /// Resets both arrow series to 0 from bar 0 through CurrentBar, so arrows from annotations
        /// that are no longer drawn do not persist after a rebuild.
        /// </summary>
        private void ClearAllSignalArrows()
        {
            for (int i = 0; i <= CurrentBar; i++)
            {
                _arrowsUp[i] = 0m;
                _arrowsDown[i] = 0m;
            }
        }

        /// <summary>
        /// Long arrows sit arrowOffset below the candle low and short arrows above the high. A bar
        /// with no candle is left untouched.
        /// </summary>
        private void PlaceSignalArrow(int bar, TradeDirection dir, decimal arrowOffset)
        {
            var candle = GetCandleSafe(bar);
            if (candle == null) return;
            if (dir == TradeDirection.Long)
                _arrowsUp[bar] = candle.Low - arrowOffset;
            else
                _arrowsDown[bar] = candle.High + arrowOffset;
        }

        private void RebuildSignalArrowsFromAnnotations()
        {
            ClearAllSignalArrows();
            var visible = _historicalAnnotations.Concat(_liveAnnotations)
                .Where(ShouldDrawAnnotation)
                .OrderBy(a => a.EntryBar);
            // Without the on-screen range filter, the cap here counts the earliest annotations
            // overall, so arrows can differ from the cards drawn for the current view.
            var cards = _maxVisibleTradeCards > 0
                ? visible.Take(_maxVisibleTradeCards)
                : visible;

            foreach (var a in cards)
            {
                var candle = GetCandleSafe(a.EntryBar);
                if (candle == null) continue;
                // The offset is 40 % of the entry candle's range: high 4510 and low 4500 give 4,
                // placing a long arrow at 4496.
                decimal arrowOffset = (candle.High - candle.Low) * 0.4m;
                PlaceSignalArrow(a.EntryBar, a.Direction, arrowOffset);
            }

            RequestChartRedrawSafe();
        }
        /// <summary>
        /// An annotation is drawn only if none of these switches excludes it. Open and closed
        /// trades are gated separately, so every annotation passes exactly one of the last two
        /// checks.
        /// </summary>
        private bool ShouldDrawAnnotation(SignalAnnotation a)
        {
            if (a.IsPredictivePending && !_showPredictivePendingCards) return false;
            if (a.Status == AnnotationStatus.Cancelled && !ShowCancelledPredictiveCards) return false;
            if (a.Source == AnnotationSource.Live && !_showLiveTradeCards) return false;
            if (a.Source == AnnotationSource.Historical && !_showHistoricalTradeCards) return false;
            if (a.IsClosed && !_showClosedTradeCards) return false;
            if (!a.IsClosed && !_showOpenTradeCards) return false;
            return true;
        }

        #endregion

        #region Tick & header (UI)

        /// <summary>
        /// A missing or non-positive chart step falls back to 0.25.
        /// </summary>
        private decimal GetTickSize()
        {
            var step = ChartInfo?.PriceChartContainer?.Step;
            return step == null || step <= 0m ? 0.25m : step.Value;
        }

        /// <summary>
        /// Order matters: a stopped strategy reports n/a before runtime state is checked, and exit
        /// states report before the quantity check. A client-side OCO reports CancelPending, any
        /// other mode WaitingFlat.
        /// </summary>
        private string GetOcoStatus()
        {
            if (!IsStrategyRunning()) return "n/a";
            if (_runtimeState == TradeRuntimeState.ExitSubmitted || _runtimeState == TradeRuntimeState.WaitingFlat)
                return _ocoMode == OcoMode.ClientSide ? "CancelPending" : "WaitingFlat";
            if (_runtimeState == TradeRuntimeState.PositionOpen && !IsProtectionQuantitySynced())
                return "Mismatch";
            return "OK";
        }

        /// <summary>
        /// Any exit not listed, including null, reads as OPEN.
        /// </summary>
        private static string ExitCode(TradeExit? exit) => exit switch
        {
            TradeExit.TakeProfit => "TP",
            TradeExit.StopLoss => "SL",
            TradeExit.BreakEven => "BE",
            TradeExit.CandleExit => "CE",
            TradeExit.TrailingStop => "TR",
            TradeExit.SessionEnd => "SE",
            TradeExit.Timeout => "TO",
            _ => "OPEN",
        };

        private static string ReconciliationDirectionLabel(TradeDirection dir)
            => dir == TradeDirection.Long ? "Long" : "Short";

        /// <summary>
        /// A null or unlisted exit yields an empty reason string.
        /// </summary>
        private static string ReconciliationExitReasonLabel(TradeExit? exit) => exit switch
        {
            TradeExit.TakeProfit => "Target",
            TradeExit.StopLoss => "Stop",
            TradeExit.BreakEven => "BreakEven",
            TradeExit.Timeout => "Timeout",
            TradeExit.SessionEnd => "SessionEnd",
            TradeExit.CandleExit => "CandleExit",
            TradeExit.TrailingStop => "TrailingStop",
            _ => "",
        };

        /// <summary>
        /// Without an exit the line shows the status in the label colour. After an exit the colour
        /// comes from BuildResultCardText, but the ticks always come from ProfitLossTicksPerLot,
        /// even for live trades that have actual ticks.
        /// </summary>
        private (string Text, System.Drawing.Color Color) BuildCompactCardText(SignalAnnotation a, bool isLong,
            System.Drawing.Color colWin, System.Drawing.Color colLoss,
            System.Drawing.Color colBe, System.Drawing.Color colTrail)
        {
            string dir = isLong ? "L" : "S";
            if (a.ExitType == null)
            {
                return ($"#{a.TradeNo} {dir} {a.Status}", LabelColor);
            }

            var (_, resultCol) = BuildResultCardText(a, colWin, colLoss, colBe, colTrail);
            int ticksPerLot = a.ProfitLossTicksPerLot ?? 0;
            string amb = a.IsAmbiguousFill && _showAmbiguousMarker ? " AMB" : "";
            string exit = ExitCode(a.ExitType);
            return ($"#{a.TradeNo} {dir} {exit} {ticksPerLot:+0;-0}t{amb}", resultCol);
        }

        private (string Text, System.Drawing.Color Color) BuildResultCardText(SignalAnnotation a,
            System.Drawing.Color colWin, System.Drawing.Color colLoss,
            System.Drawing.Color colBe, System.Drawing.Color colTrail)
        {
            // Live trades with actual ticks use them; all other cases use the model per-lot ticks,
            // with 0 when missing.
            int ticksPerLot = a.Source == AnnotationSource.Live && a.ActPnLTicks.HasValue
                ? a.ActPnLTicks.Value
                : (a.ProfitLossTicksPerLot ?? 0);
            int ticksTotal = a.ProfitLossTicksTotal ?? 0;
            // The lot total appears only for more than one lot, and only for TP, CE, TR and SL
            // rows: 3 lots at +8t per lot with a total of 24 print " x3=+24t".
            string lotsPart = a.Lots > 1 ? $" x{a.Lots}={ticksTotal:+0;-0}t" : "";
            string dollarPart = a.Source == AnnotationSource.Live && a.ActNetPnLUsd.HasValue
                ? $" / ${a.ActNetPnLUsd.Value:+0;-0}"
                : (a.DollarProfit.HasValue ? $" / ${a.DollarProfit.Value:+0;-0}" : "");

            // TakeProfit prefixes a literal plus and StopLoss prints the raw value. CandleExit
            // turns red only below zero, so a zero result shows in the win colour. Every other
            // exit, including null, falls through to the TO row.
            return a.ExitType switch
            {
                TradeExit.TakeProfit => ($"PnL   +{ticksPerLot}t{lotsPart}{dollarPart}", colWin),
                TradeExit.CandleExit => ($"PnL   {ticksPerLot:+0;-0}t CE{lotsPart}{dollarPart}", ticksPerLot < 0 ? colLoss : colWin),
                TradeExit.TrailingStop => ($"PnL   {ticksPerLot:+0;-0}t TR{lotsPart}{dollarPart}", colTrail),
                TradeExit.StopLoss => ($"PnL   {ticksPerLot}t SL{lotsPart}{dollarPart}", colLoss),
                TradeExit.BreakEven => ($"PnL   {ticksPerLot:+0;-0}t BE{dollarPart}", colBe),
                TradeExit.SessionEnd => ($"PnL   {ticksPerLot:+0;-0}t SE{dollarPart}", LabelColor),
                _ => ($"PnL   {ticksPerLot:+0;-0}t TO{dollarPart}", LabelColor),
            };
        }

        #endregion

        #region Equity strip (embedded bottom edge of price chart)

        /// <summary>
        /// The strip height is at least 40 px or four label sizes, whichever is greater, and it
        /// sits 6 px above the region bottom.
        /// </summary>
        private void DrawEmbeddedEquityStrip(RenderContext context, System.Drawing.Rectangle? region, RenderFont font)
        {
            var pcc = ChartInfo?.PriceChartContainer;
            if (pcc == null) return;

            var r = region ?? pcc.Region;
            int stripH = Math.Max(40, LabelSize * 4);
            // Draw along price-chart bottom edge (not a separate pane → no ATAS bottom panel)
            int baseY = r.Bottom - 6;
            int topY = baseY - stripH;
            var pen = new RenderPen(_equityPlot.RenderColor, 2f);

            // Min and max span every bar from 0 to CurrentBar, not just the visible ones, so the
            // scale stays fixed while scrolling.
            decimal min = decimal.MaxValue, max = decimal.MinValue;
            for (int i = 0; i <= CurrentBar; i++)
            {
                var v = _equityPlot[i];
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // A flat curve would divide by zero, so the range is widened to 1.
            if (max <= min) max = min + 1m;

            for (int i = 1; i <= CurrentBar; i++)
            {
                int x1 = pcc.GetXByBar(i - 1);
                int x2 = pcc.GetXByBar(i);
                var v1 = _equityPlot[i - 1];
                var v2 = _equityPlot[i];
                // Values are scaled linearly into the strip: with min 1000, max 1200 and stripH
                // 40, a value of 1100 is drawn 20 px above baseY.
                var y1 = baseY - (int)((v1 - min) / (max - min) * stripH);
                var y2 = baseY - (int)((v2 - min) / (max - min) * stripH);
                context.DrawLine(pen, x1, y1, x2, y2);
            }

            // The label shows equity at the last bar, rounded to whole dollars, just above the
            // strip.
            context.DrawString($"Equity ${_equityPlot[CurrentBar]:F0}", font, _equityPlot.RenderColor, r.Left + 6, topY - 2);
        }

        #endregion

        #region Lines helper

        /// <summary>
        /// Fills each series for _lineLength bars, at least one, starting at bar: bar 100 with
        /// length 5 writes bars 100 through 104. Only zero slots are written, so values already set
        /// by an earlier trade on those bars stay.
        /// </summary>
        private void DrawTradeLines(ValueDataSeries entry, ValueDataSeries sl, ValueDataSeries tp, int bar,
            decimal entryPrice, decimal stopLoss, decimal takeProfit)
        {
            for (int i = bar; i < bar + Math.Max(1, _lineLength); i++)
            {
                if (entry[i] == 0m) entry[i] = entryPrice;
                if (sl[i] == 0m) sl[i] = stopLoss;
                if (tp[i] == 0m) tp[i] = takeProfit;
            }
        }

        #endregion
    }
}
