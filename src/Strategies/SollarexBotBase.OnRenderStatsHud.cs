/*
 * Draws the strategy's on-chart heads-up display and feeds an optional floating stats window.
 * OnRender stops early when unlicensed, during parameter search or silent backtests, before bar 2,
 * or when the equity curve has its own panel. Otherwise it draws a one-line summary and then,
 * according to settings, the stats table, footprint markers, signal labels, an embedded equity
 * strip and the DOM strength chart. RecreateFloatWindow rebuilds the window on the WPF dispatcher,
 * and PushToFloatWindow sends it table rows and a per-trade equity series at most every 500 ms.
 * Both the HUD and the window read the same trade counters and closed-trade annotations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OFT.Attributes;
using OFT.Attributes.Editors;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Without an active license only the overlay is drawn, and the base render is skipped
            // as well.
            if (!IsLicenseActive)
            {
                DrawUnlicensedOverlay(context);
                return;
            }

            base.OnRender(context, layout);
            // Rendering is skipped while parameter search or silent backtesting runs, presumably
            // so those runs do not pay the drawing cost.
            if (_paramSearchActive || _silentBacktestMode) return;
            if (CurrentBar < 2 || ChartInfo == null) return;
            // In NewPanel mode this method draws nothing at all on the price chart, including the
            // summary and table.
            if (_equityCurveDisplay == EquityCurveDisplayMode.NewPanel) return;

            // ── HUD compact label (one-line summary, top-left) ──
            var region = ((IContainer)Container)?.Region;
            // When the container has no region, the label falls back to a 6 px inset from the
            // origin.
            int labelX = (region?.Left ?? 0) + 6;
            int labelY = (region?.Top ?? 0) + 6;
            // The summary font is one point smaller than LabelSize, but never below 8.
            var font = new RenderFont("Arial", Math.Max(8, LabelSize - 1));

            // The tag stays empty until the chart type has been detected; a range size of 10
            // yields " [10-Range]".
            string chartTag = _chartTypeDetected
                ? (_isRangeChart ? $" [{_rangeSize}-Range]" : " [Time]")
                : "";

            string tradeText;
            if (_liveTrade != null)
            {
                string trailText = _liveTrade.TrailingActivated
                    ? $"  TR-SL:{_liveTrade.TrailingStopPrice:F2}"
                    : "";
                // The reversal counter is shown only in the two exit modes that count candles.
                string reversalText = _exitMode == ExitMode.CandleCount || _exitMode == ExitMode.CandleAndTrail
                    ? $"  Rev:{_liveTrade.ReversalCount}/{_reversalCandlesRequired}"
                    : "";
                tradeText = $"  ● LIVE {_liveTrade.Direction} @{_liveTrade.EntryPrice:F2}  SL:{_liveTrade.StopLoss:F2}  TP:{_liveTrade.TakeProfit:F2}  BE:{_liveTrade.BreakEvenApplied}{trailText}{reversalText}";
            }
            else
            {
                tradeText = "  ○ Flat";
            }

            // A hit daily limit takes precedence over the loss counter, and a max loss of zero or
            // less hides the daily text entirely.
            string dailyText = _dailyLimitHit
                ? "  ⚠ DAILY LIMIT HIT"
                : _dailyMaxLoss > 0m
                    ? $"  DailyLoss:${_dailyLossAccum:F0}/${_dailyMaxLoss:F0}"
                    : "";

            context.DrawString(
                $"3+2{chartTag}  Trades:{_totalTrades}  W:{_wins}  L:{_losses}  BE:{_breakEvens}  SimNet$:{_netDollarPnL:F0}{tradeText}{dailyText}",
                font, LabelColor, labelX, labelY);

            DrawStatsTable(context, region);

            if (_showFootprintMarkers)
                DrawFootprintMarkers(context);

            if (_showTradeLabels)
                DrawSignalLabels(context);

            // The strip is drawn only on the Final layout pass, so other passes do not draw it a
            // second time.
            if (_equityCurveDisplay == EquityCurveDisplayMode.EmbeddedBelow && layout == DrawingLayouts.Final && CurrentBar >= 1)
                DrawEmbeddedEquityStrip(context, region, font);

            if (ShowDomStrengthChart)
                RenderDomStrengthChart(context, layout);
        }

        /// <summary>
        /// Runs synchronously on the UI thread via Invoke and does nothing without a WPF
        /// application. Any existing window is closed first, so at most one is kept; the callbacks
        /// switch the display mode and repush, or turn the window mode off and close it.
        /// </summary>
        private void RecreateFloatWindow()
        {
            var root = System.Windows.Application.Current;
            if (root?.Dispatcher == null)
                return;

            root.Dispatcher.Invoke(new System.Action(() =>
            {
                if (_floatWindow != null)
                {
                    try { _floatWindow.Close(); } catch { }
                    _floatWindow = null;
                }
                // When the mode is no longer Floating, the old window stays closed and no new one
                // is made.
                if (_statsWindowMode != StatsWindowMode.Floating) return;

                _floatWindow = new StatsFloatWindow("sollarexBot (ENG)",
                    () => { StatsDisplayMode = StatsDisplayMode.Compact; PushToFloatWindow(); },
                    () => { StatsDisplayMode = StatsDisplayMode.Full;    PushToFloatWindow(); },
                    () => { StatsWindowMode = StatsWindowMode.Off; try { _floatWindow?.Close(); } catch { } });
                _floatWindow.Show();
                // This first push can still be dropped by the 500 ms throttle if a push happened
                // just before.
                PushToFloatWindow();
            }));
        }

        private void PushToFloatWindow()
        {
            if (_paramSearchActive || _silentBacktestMode) return;
            if (_floatWindow == null) return;

            // Throttle to ~2 Hz — avoids overwhelming Host Dispatcher
            var now = System.DateTime.UtcNow;
            // MinValue marks "never pushed", so the first call always passes the throttle.
            if (_lastFloatPushUtc != System.DateTime.MinValue &&
                (now - _lastFloatPushUtc).TotalMilliseconds < 500) return;
            // The timestamp is set before the data is built, so a failed build still counts toward
            // the throttle.
            _lastFloatPushUtc = now;

            try
            {
                var rows = BuildTableRows();
                var equityPts = SampleEquityByTrade();
                var equityList = equityPts.Select(p => p.Equity).ToList();
                // The trade count is the last point's TradeNumber; with points numbered 0, 1 and 2
                // it is 2.
                int totalTrades = equityPts.Count > 0 ? equityPts[equityPts.Count - 1].TradeNumber : 0;
                // CurrentBar is zero-based, so one is added; a negative bar counts as 1.
                int barsElapsed = (CurrentBar >= 0 ? CurrentBar + 1 : 1);
                string tSpan = GetTimeSpanLabel(barsElapsed);

                var root = System.Windows.Application.Current;
                if (root?.Dispatcher == null)
                    return;
                root.Dispatcher.Invoke(new System.Action(() =>
                {
                    // The window may have been closed between the null check and this call, hence
                    // the null-conditional.
                    _floatWindow?.UpdateStats(rows, equityList, totalTrades, tSpan,
                        (double)_netDollarPnL, (double)_initialCapital);
                }));
            }
            catch { }
        }

        /// <summary>
        /// In search or silent mode this returns only the capital point. Otherwise it starts at
        /// initial capital and adds each closed annotation's profit in entry-bar order, counting
        /// null as 0. With capital 10000 and profits 50 and -20, the result is 10000/0, 10050/1 and
        /// 10030/2.
        /// </summary>
        private List<EquityPoint> SampleEquityByTrade()
        {
            if (_paramSearchActive || _silentBacktestMode)
                return new List<EquityPoint> { new EquityPoint { Equity = (double)_initialCapital, TradeNumber = 0 } };
            var curve = new List<EquityPoint>();
            double cum = (double)_initialCapital;
            int tradeN = 0;
            curve.Add(new EquityPoint { Equity = cum, TradeNumber = 0 }); // anchor: capital before any trade
            var ordered = _historicalAnnotations
                .Where(a => a.IsClosed)
                .OrderBy(a => a.EntryBar)
                .ToList();
            foreach (var ann in ordered)
            {
                cum += (double)(ann.DollarProfit ?? 0m);
                tradeN++;
                curve.Add(new EquityPoint { Equity = cum, TradeNumber = tradeN });
            }
            // Without closed trades, a second point at capital plus net PnL and trade number 0 is
            // added so the curve has two points.
            if (curve.Count == 1) // no closed trades yet — show current state as single point
                curve.Add(new EquityPoint { Equity = (double)(_initialCapital + _netDollarPnL), TradeNumber = tradeN });
            return curve;
        }

        private void DrawStatsTable(RenderContext context, System.Drawing.Rectangle? region)
        {
            if (_statsDisplayMode == StatsDisplayMode.Off) return;
            var rows = BuildTableRows();
            if (rows.Count == 0) return;

            // Box position — inset 8px from chart right + below top region
            var r = region ?? ((IContainer)Container)?.Region ?? default;
            // An empty rectangle means the panel has no size yet; this frame gets no table and the
            // next one tries again.
            if (r.IsEmpty) return; // panel not yet ready — skip this frame
            // Truncate cells to keep box within bounds (defensive)
            var truncRows = rows.Select(row =>
                (TruncateHudText(row.Item1, 20), TruncateHudText(row.Item2, 32))).ToList();
            // Adaptive font size: shrink LabelSize until total height fits the available height
            int availH = _statsDisplayMode == StatsDisplayMode.Full
                ? Math.Max(120, r.Height - 40)
                : Math.Max(60, r.Height / 2);
            int fontSize = LabelSize;
            int lineH = fontSize + 4;
            // In Compact mode with 20 rows, LabelSize 12 and a 400 px region, availH is 200. The
            // font shrinks to 6, where 20×10+10=210 still exceeds 200, because it never goes below
            // 6.
            while (((truncRows.Count * lineH) + 10) > availH && fontSize > 6) { fontSize--; lineH = fontSize + 4; }

            var font = new RenderFont("Consolas", fontSize);

            int labelMax = 0, valueMax = 0;
            foreach (var (label, value) in truncRows)
            {
                var lblSize = context.MeasureString(label, font);
                var valSize = context.MeasureString(value, font);
                if (lblSize.Width > labelMax) labelMax = lblSize.Width;
                if (valSize.Width > valueMax) valueMax = valSize.Width;
            }

            int pad = 8;
            int innerPad = 6;
            int extraSpace = 4;
            int boxW = labelMax + pad + valueMax + innerPad * 2;
            int maxAllowedW = _statsDisplayMode == StatsDisplayMode.Full ? 420 : 300;
            // The width is capped at 420 px in Full mode and 300 px in Compact mode, regardless of
            // how wide the measured text is.
            boxW = Math.Min(boxW, maxAllowedW);
            int boxH = (truncRows.Count * lineH) + (extraSpace * 2);
            // The box is right-aligned 8 px inside the chart edge and sits 28 px below the top,
            // clear of the summary line.
            int boxX = r.Right - boxW - 8;
            int boxY = r.Top + 28;

            var bgColor = Color.FromArgb(180, 10, 10, 10);
            var borderColor = Color.FromArgb(80, 120, 120, 120);
            var separatorColor = Color.FromArgb(255, 80, 80, 80);
            var boxRect = new Rectangle(boxX, boxY, boxW, boxH);
            context.FillRectangle(bgColor, boxRect);
            context.DrawRectangle(new RenderPen(borderColor, 1f), boxRect);

            var labelColor = LabelColor;
            var valueColor = Color.FromArgb(255, 200, 230, 255);

            int currentY = boxY + extraSpace;
            foreach (var (label, value) in truncRows)
            {
                // Rows whose label starts with "──" act as separators: they are drawn in gray, and
                // their value is not drawn.
                bool isSep = label.StartsWith("──");
                var lc = isSep ? separatorColor : labelColor;
                var vc = isSep ? separatorColor : valueColor;

                context.DrawString(label, font, lc, boxX + innerPad, currentY);
                if (!isSep && value.Length > 0)
                    context.DrawString(value, font, vc, boxX + innerPad + labelMax + pad, currentY);

                currentY += lineH;
            }
        }
    }
}
