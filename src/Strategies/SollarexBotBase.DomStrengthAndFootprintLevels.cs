/*
 * Records and draws order-book (DOM) strength, feeds a live comparison window, and reads footprint
 * price levels per bar. Each DOM capture turns the top book levels into a depth-weighted bid, ask
 * and net strength, appended to a bounded history that the chart panel draws over the visible
 * bars. The float window lives on the WPF dispatcher thread: it is opened and closed there, and
 * snapshots are built on the caller's thread and then passed to it. Footprint levels are looked up
 * first in a whole-session snapshot, then in a per-bar cache for settled bars, and only then read
 * from the candle. The last five bars are kept out of the cache because they can still change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;
using Brushes = System.Windows.Media.Brushes;
using Core = ATAS.DataFeedsCore;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using ATAS.Strategies.Chart;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        #region DOM 尺寸过滤参数

        /// <summary>是否显示 DOM 尺寸比较浮动窗口</summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool ShowDomFloatWindow
        {
            // Every set that changes the value closes any open window and, if the new value is
            // true, opens a fresh one; setting the same value does nothing.
            get => _showDomFloatWindow;
            set
            {
                if (_showDomFloatWindow == value) return;
                _showDomFloatWindow = value;
                RecreateDomFloatWindow();
            }
        }

        /// <summary>DOM 强度图高度（像素），可调</summary>
        [Display(Name = "DOM图高度", GroupName = "DOM过滤", Order = 214)]
        [Parameter]
        [Range(40, 200)]
        public int DomChartHeight { get; set; } = 100;

        /// <summary>
        /// Always record DOM strength each bar (even if chart display is off).
        /// This ensures J-SCORE historical calculation works regardless of chart setting.
        /// </summary>
        private void CaptureAndRecordDomStrength(int bar)
        {
            // The point is recorded whether or not the chart is shown, but an absent or invalid
            // snapshot records nothing for this bar.
            var snapshot = CaptureDomSnapshot();
            if (snapshot == null || !snapshot.IsValid) return;

            decimal bidStrength = 0;
            decimal askStrength = 0;

            // Depth is the configured level count, capped by the shorter of the two sides. If
            // either side is empty the loop is skipped and a zero point is still stored.
            int levels = Math.Min(_domDepthLevels, Math.Min(snapshot.Bids.Count, snapshot.Asks.Count));
            for (int i = 0; i < levels; i++)
            {
                // Weights fall linearly from 1.0 at the best level and never reach 0.2. With 5
                // levels, i=0 gives 1.0, i=1 gives 0.84 and i=4 gives 0.36.
                decimal weight = 1.0m - (decimal)i / levels * 0.8m;
                bidStrength += snapshot.Bids[i].Volume * weight;
                askStrength += snapshot.Asks[i].Volume * weight;
            }

            var point = new DomStrengthPoint
            {
                BarIndex = bar,
                BidStrength = bidStrength,
                AskStrength = askStrength,
                NetStrength = bidStrength - askStrength,
                Timestamp = DateTime.UtcNow
            };
            // The history acts as a FIFO capped at MaxDomHistoryPoints; once it is full, each new
            // point pushes out the oldest one.
            _domStrengthHistory.Enqueue(point);
            while (_domStrengthHistory.Count > MaxDomHistoryPoints)
                _domStrengthHistory.Dequeue();
        }

        // ========== DOM 强度图渲染 ==========

        private void RenderDomStrengthChart(RenderContext context, DrawingLayouts layout)
        {
            // Nothing is drawn unless the chart is enabled and at least two points exist, since a
            // line needs two ends.
            if (!ShowDomStrengthChart) return;
            if (_domStrengthHistory.Count < 2) return;

            var pcc = ChartInfo?.PriceChartContainer;
            if (pcc == null) return;
            var containerBounds = ((ATAS.Indicators.IContainer)Container)?.Region ?? default(Rectangle);
            if (containerBounds.IsEmpty) return;

            // Drawing happens only on the Final layout, so the panel is painted once per frame and
            // ends up above earlier layers.
            if (layout != DrawingLayouts.Final) return;

            // The height is clamped again here to 40..200, so a value set outside the Range
            // attribute still yields a usable panel.
            int chartH = Math.Max(40, Math.Min(200, DomChartHeight));
            // 放在价格图+时间轴之下，彻底避免被 K 线或刻度覆盖
            int chartBt = containerBounds.Bottom - 4;
            // The panel is anchored 4 px above the container's bottom edge and grows upward by
            // chartH.
            int chartTp = chartBt - chartH;

            int chartLf = containerBounds.Left + 2;
            int chartRt = containerBounds.Right - 2;
            int chartW = chartRt - chartLf;

            // 黑底
            var bgRect = new Rectangle(chartLf, chartTp, chartW, chartH);
            // The background and border are painted before the visible-range check, so the empty
            // frame still shows when there is nothing to plot.
            context.FillRectangle(Color.FromArgb(20, 40, 40, 50), bgRect);
            context.DrawRectangle(new RenderPen(Color.FromArgb(60, 80, 80, 90), 1), bgRect);

            // A visible range of one bar or less returns here, which also keeps the x-divisor
            // below from becoming zero or negative.
            var firstVisibleBar = TryGetFirstVisibleBar(Container);
            var lastVisibleBar = TryGetLastVisibleBar(Container);
            if (lastVisibleBar <= firstVisibleBar) return;

            // One bar past the last visible bar is kept so the line runs through to the right
            // edge, where x = chartLf + chartW.
            var drawPoints = _domStrengthHistory
                .Where(p => p.BarIndex >= firstVisibleBar && p.BarIndex <= lastVisibleBar + 1)
                .ToList();
            if (drawPoints.Count < 2) return;

            // Both bounds start at 0, so the scale always includes zero even when every value is
            // positive.
            decimal maxStrength = 0;
            decimal minStrength = 0;
            foreach (var p in drawPoints)
            {
                if (p.BidStrength > maxStrength) maxStrength = p.BidStrength;
                if (p.AskStrength > maxStrength) maxStrength = p.AskStrength;
                if (p.NetStrength > maxStrength) maxStrength = p.NetStrength;
                if (p.NetStrength < minStrength) minStrength = p.NetStrength;
                if (p.BidStrength < minStrength) minStrength = p.BidStrength;
                if (p.AskStrength < minStrength) minStrength = p.AskStrength;
            }

            // When every value is 0 the range falls back to 1, which avoids dividing by zero in
            // the y-mapping.
            decimal range = maxStrength - minStrength;
            // The fallback to maxStrength only applies if max and min were equal; because both
            // start at 0, that happens only when all values are 0.
            if (range <= 0) range = maxStrength > 0 ? maxStrength : 1;
            decimal margin = range * 0.1m;
            minStrength -= margin;
            maxStrength += margin;
            range = maxStrength - minStrength;

            // scale is the share of the padded range that lies below zero, which places the zero
            // line on the lines' scale. Example: min -100 and max 300 give range 400 and margin 40.
            // The padded range is -140..340 (480), so scale is 140/480, about 0.29, and with
            // chartH 100 the zero line sits about 29 px above the bottom.
            decimal scale = -minStrength / range;
            // The zero line is drawn at the same y that a NetStrength of 0 gets from the formula
            // used for the lines.
            int zeroY = chartBt - (int)(scale * chartH);

            var zeroLine = new RenderPen(Color.FromArgb(80, 128, 128, 128), 1);
            context.DrawLine(zeroLine, chartLf, zeroY, chartRt, zeroY);

            // NET 柱状图（在 BID/ASK 折线下方绘制，半透明）
            if (drawPoints.Count >= 2)
            {
                // x maps bars onto the width in proportion to their distance from the first
                // visible bar. With first 100 and last 199 the span is 100 bars, so bar 150 lands
                // at half of chartW. y maps the padded range from chartBt upward to chartH.
                var barPoints = drawPoints.Select(p =>
                {
                    int x = chartLf + (int)((p.BarIndex - firstVisibleBar) / (decimal)(lastVisibleBar - firstVisibleBar + 1) * chartW);
                    int yt = (int)((chartBt - (p.NetStrength - minStrength) / range * chartH));
                    return new { X = x, Y = yt, P = p };
                }).ToList();

                // Each neighbouring pair of points fills the area between the net curve and the
                // zero line: reddish for positive net, greenish for negative.
                for (int j = 1; j < barPoints.Count; j++)
                {
                    var p0 = barPoints[j - 1];
                    var p1 = barPoints[j];
                    // Pairs on the same side of zero get one rectangle from the zero line to the
                    // point nearer zero, drawn one pixel wider so adjacent fills touch.
                    if (p0.P.NetStrength >= 0 && p1.P.NetStrength >= 0)
                    {
                        int yTop = Math.Min(p0.Y, p1.Y);
                        int yBot = zeroY;
                        if (yTop < yBot)
                        {
                            var r = new Rectangle(Math.Min(p0.X, p1.X), yTop, Math.Abs(p1.X - p0.X) + 1, yBot - yTop);
                            context.FillRectangle(Color.FromArgb(30, 200, 80, 80), r);
                        }
                    }
                    else if (p0.P.NetStrength < 0 && p1.P.NetStrength < 0)
                    {
                        int yTop = zeroY;
                        int yBot = Math.Max(p0.Y, p1.Y);
                        if (yTop < yBot)
                        {
                            var r = new Rectangle(Math.Min(p0.X, p1.X), yTop, Math.Abs(p1.X - p0.X) + 1, yBot - yTop);
                            context.FillRectangle(Color.FromArgb(30, 80, 200, 80), r);
                        }
                    }
                    else
                    {
                        // For a pair that crosses zero, the crossing is found by linear
                        // interpolation. With net 30 then -10 the ratio is 30/40 = 0.75, so the
                        // split sits three quarters of the way from p0 to p1. The signs differ, so
                        // the denominator is never zero.
                        decimal zeroCrossRatio = p0.P.NetStrength / (p0.P.NetStrength - p1.P.NetStrength);
                        int zeroCrossX = p0.X + (int)(zeroCrossRatio * (p1.X - p0.X));
                        int zeroCrossY = zeroY;

                        // A p0 of exactly 0 falls into the else branch, so its segment is coloured
                        // as if it started on the negative side.
                        if (p0.P.NetStrength > 0)
                        {
                            int upperTop = Math.Min(p0.Y, zeroCrossY);
                            int upperBot = zeroY;
                            if (upperTop < upperBot)
                            {
                                var ur = new Rectangle(Math.Min(p0.X, zeroCrossX), upperTop, Math.Abs(zeroCrossX - p0.X) + 1, upperBot - upperTop);
                                context.FillRectangle(Color.FromArgb(30, 200, 80, 80), ur);
                            }
                            int lowerTop = zeroY;
                            int lowerBot = Math.Max(zeroCrossY, p1.Y);
                            if (lowerTop < lowerBot)
                            {
                                var lr = new Rectangle(Math.Min(zeroCrossX, p1.X), lowerTop, Math.Abs(p1.X - zeroCrossX) + 1, lowerBot - lowerTop);
                                context.FillRectangle(Color.FromArgb(30, 80, 200, 80), lr);
                            }
                        }
                        else
                        {
                            int upperTop = zeroY;
                            int upperBot = Math.Max(p0.Y, zeroCrossY);
                            if (upperTop < upperBot)
                            {
                                var ur = new Rectangle(Math.Min(p0.X, zeroCrossX), upperTop, Math.Abs(zeroCrossX - p0.X) + 1, upperBot - upperTop);
                                context.FillRectangle(Color.FromArgb(30, 80, 200, 80), ur);
                            }
                            int lowerTop = Math.Min(zeroCrossY, p1.Y);
                            int lowerBot = zeroY;
                            if (lowerTop < lowerBot)
                            {
                                var lr = new Rectangle(Math.Min(zeroCrossX, p1.X), lowerTop, Math.Abs(p1.X - zeroCrossX) + 1, lowerBot - lowerTop);
                                context.FillRectangle(Color.FromArgb(30, 200, 80, 80), lr);
                            }
                        }
                    }
                }
            }

            // BID 线（红）
            var bidPen = new RenderPen(Color.FromArgb(220, 230, 60, 60), 2);
            // The bid and ask lines use the same x and y mapping as the net fill, so all series
            // share one vertical scale.
            var bidPoints = drawPoints.Select(p =>
            {
                int x = chartLf + (int)((p.BarIndex - firstVisibleBar) / (decimal)(lastVisibleBar - firstVisibleBar + 1) * chartW);
                int y = (int)((chartBt - (p.BidStrength - minStrength) / range * chartH));
                return (x, y);
            }).ToList();
            for (int i = 1; i < bidPoints.Count; i++)
            {
                context.DrawLine(bidPen, bidPoints[i - 1].x, bidPoints[i - 1].y, bidPoints[i].x, bidPoints[i].y);
            }

            // ASK 线（绿）
            var askPen = new RenderPen(Color.FromArgb(220, 60, 200, 60), 2);
            var askPoints = drawPoints.Select(p =>
            {
                int x = chartLf + (int)((p.BarIndex - firstVisibleBar) / (decimal)(lastVisibleBar - firstVisibleBar + 1) * chartW);
                int y = (int)((chartBt - (p.AskStrength - minStrength) / range * chartH));
                return (x, y);
            }).ToList();
            for (int i = 1; i < askPoints.Count; i++)
            {
                context.DrawLine(askPen, askPoints[i - 1].x, askPoints[i - 1].y, askPoints[i].x, askPoints[i].y);
            }

            // NET 线（白）
            var netPen = new RenderPen(Color.FromArgb(160, 160, 160, 170), 1);
            var netPoints = drawPoints.Select(p =>
            {
                int x = chartLf + (int)((p.BarIndex - firstVisibleBar) / (decimal)(lastVisibleBar - firstVisibleBar + 1) * chartW);
                int y = (int)((chartBt - (p.NetStrength - minStrength) / range * chartH));
                return (x, y);
            }).ToList();
            for (int i = 1; i < netPoints.Count; i++)
            {
                context.DrawLine(netPen, netPoints[i - 1].x, netPoints[i - 1].y, netPoints[i].x, netPoints[i].y);
            }

            // 右上角当前值标签
            var font = new RenderFont("Arial", 8);
            // The labels show the rightmost drawn point, which may be the bar just past the
            // visible range and not the newest point in the history.
            var latest = drawPoints[drawPoints.Count - 1];
            string bidText = $"BID:{latest.BidStrength:F0}";
            context.DrawString(bidText, font, Color.FromArgb(220, 230, 60, 60), chartRt - 80, chartTp + 2);
            string askText = $"ASK:{latest.AskStrength:F0}";
            context.DrawString(askText, font, Color.FromArgb(220, 60, 200, 60), chartRt - 80, chartTp + 14);
            string netText = $"NET:{latest.NetStrength:F0}";
            // NET text takes the bid colour when bids dominate (net ≥ 0) and the ask colour
            // otherwise, matching the fill colours.
            var netColor = latest.NetStrength >= 0 ? Color.FromArgb(220, 230, 60, 60) : Color.FromArgb(220, 60, 200, 60);
            context.DrawString(netText, font, netColor, chartRt - 80, chartTp + 26);

            // 标题
            context.DrawString("DOM Strength", font, Color.FromArgb(150, 180, 180, 180), chartLf + 4, chartTp + 2);
        }

        // ========== DOM 浮动窗口（实时 DOM 强弱对比）==========

        private void RecreateDomFloatWindow()
        {
            // With no WPF application or dispatcher, no window can be created; the skip is audited
            // only when the window was actually requested.
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
            {
                if (_showDomFloatWindow) AddAudit("DOM_FLOAT_SKIP | no dispatcher");
                return;
            }
            // Invoke runs synchronously on the UI thread, so when this returns any old window is
            // closed and a new one, if requested, is showing.
            app.Dispatcher.Invoke(() =>
            {
                if (_domFloatWindow != null)
                {
                    // Errors from closing are swallowed so that a window already closed or broken
                    // cannot block its replacement.
                    try { _domFloatWindow.Close(); } catch { }
                    _domFloatWindow = null;
                }
                // Turning the flag off ends here, after the close above.
                if (!_showDomFloatWindow) return;
                // The window's callback and its Closed event both null the field, so closing the
                // window by hand leaves no stale reference and later pushes stop.
                _domFloatWindow = new DomStrengthFloatWindow(
                    "DOM 力量对比 — sollarexBot",
                    () => { _domFloatWindow = null; });
                _domFloatWindow.Closed += (s, e) => { _domFloatWindow = null; };
                _domFloatWindow.Show();
                AddAudit("DOM_FLOAT_OPEN");
            });
        }

        public void HideDomStrengthWindow()
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null) return;
            // Invoke runs synchronously, so the field is null once this method returns; the flag
            // is left as it is.
            app.Dispatcher.Invoke(() =>
            {
                try { _domFloatWindow?.Close(); } catch { }
                _domFloatWindow = null;
            });
        }

        private void PushDomStrengthToWindow()
        {
            // Skips all work when no window is visible, so the snapshot and aggregates are only
            // built for an open window.
            if (_domFloatWindow == null || !_domFloatWindow.IsVisible) return;
            var now = DateTime.UtcNow;
            // Updates are limited to one every 250 ms. The timestamp is stored before the snapshot
            // is checked, so a failed capture still uses up that slot.
            if ((now - _lastDomWindowUpdate).TotalMilliseconds < 250) return;
            _lastDomWindowUpdate = now;

            // Aggregates use every level the snapshot holds, not the _domDepthLevels cap used for
            // the history.
            var snapshot = CaptureDomSnapshot();
            if (snapshot == null || !snapshot.IsValid) return;

            // Top-3 concentration divides by at least 1, so an empty or fractional-volume side
            // cannot divide by zero. Top levels worth 60 out of 200 give 0.30.
            var data = new DomStrengthData
            {
                LargeOrderThreshold = _domLargeOrderThreshold,
                IsDataAvailable = true,
                BidVolumes = snapshot.Bids.Select(b => b.Volume).ToList(),
                AskVolumes = snapshot.Asks.Select(a => a.Volume).ToList(),
                TotalBidVolume = snapshot.Bids.Sum(b => b.Volume),
                TotalAskVolume = snapshot.Asks.Sum(a => a.Volume),
                LargeBidCount = snapshot.Bids.Count(b => b.Volume >= _domLargeOrderThreshold),
                LargeAskCount = snapshot.Asks.Count(a => a.Volume >= _domLargeOrderThreshold),
                LargeBidVolume = snapshot.Bids.Where(b => b.Volume >= _domLargeOrderThreshold).Sum(b => b.Volume),
                LargeAskVolume = snapshot.Asks.Where(a => a.Volume >= _domLargeOrderThreshold).Sum(a => a.Volume),
                BidTop3Concentration = snapshot.Bids.Take(3).Sum(b => b.Volume) /
                    Math.Max(1m, snapshot.Bids.Sum(b => b.Volume)),
                AskTop3Concentration = snapshot.Asks.Take(3).Sum(a => a.Volume) /
                    Math.Max(1m, snapshot.Asks.Sum(a => a.Volume))
            };
            // 买卖比
            decimal totalB = data.TotalBidVolume;
            decimal totalA = data.TotalAskVolume;
            // BuySellRatio is bids/asks and is 0 when there are no asks.
            data.BuySellRatio = totalA > 0 ? totalB / totalA : 0;
            // The text always shows the larger side over the smaller. Bids 300 and asks 200 give
            // 偏多 1.50x; the reverse gives 偏空 1.50x; equal totals give 均衡 1.00x.
            data.BuySellRatioText = totalB > totalA ? $"偏多 {data.BuySellRatio:F2}x" : totalA > totalB ? $"偏空 {(totalA / Math.Max(1, totalB)):F2}x" : "均衡 1.00x";

            // BeginInvoke queues the update without waiting; the data object is built here and
            // handed to the UI thread.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { _domFloatWindow?.UpdateData(data); } catch { }
            }));
        }

        #endregion

        #region 足迹图方法

        /// <summary>足迹图 HUD 刷新：反射调图表 Redraw 方法名，版本差异处 catch</summary>
        private void RequestChartRedrawSafe()
        {
            try
            {
                // Candidate names are tried in this order on the runtime type, and the first one
                // found is the only one invoked.
                foreach (var name in new[] { "RedrawChart", "Redraw", "InvalidateVisual" })
                {
                    var m = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null)
                    {
                        // It is invoked with no arguments. A match that needs parameters, or any
                        // other failure, throws and is swallowed below, leaving the chart without
                        // a redraw.
                        m.Invoke(this, null);
                        break;
                    }
                }
            }
            catch { }
        }

        private void ResetFootprintVisualsOnly()
        {
            // Only the drawn footprint state is cleared here; the session snapshot is left in
            // place.
            _footprintLevelsCache.Clear();
            _footprintMarkers.Clear();
            SetFootprintStatusCompact("FP reset");
            RequestChartRedrawSafe();
        }

        /// <summary>JOYAHA / J-SCORE 等显著影响回测量的参数变更时调用，触发指标完整重算，避免使用旧参数状态轨迹回放（参考 NorrirelSwing）。</summary>
        private void OnFootprintFilterParameterChanged()
        {
            // While recalculation is suppressed (depth above zero), only a deferred flag is set
            // and neither the reset nor the recalculation runs now.
            if (_suppressRecalculateDepth > 0)
            {
                _deferredFootprintVisualReset = true;
                return;
            }

            ResetFootprintVisualsOnly();
            RecalculateValues();
        }

        private void SetFootprintStatusCompact(string status)
        {
            // Null or whitespace clears the status to an empty string.
            if (string.IsNullOrWhiteSpace(status))
            {
                _lastFootprintStatus = "";
                return;
            }

            // Line breaks become spaces so the status fits on one HUD line. Anything over 36
            // characters is cut to 33 plus "...", giving exactly 36.
            status = status.Replace("\r", " ").Replace("\n", " ");
            const int maxLen = 36;
            if (status.Length > maxLen)
                status = status.Substring(0, maxLen - 3) + "...";

            _lastFootprintStatus = status;
        }

        private static string TruncateHudText(object value, int maxLen = 32)
        {
            // Null becomes an empty string. With the default 32, longer text is cut to 29
            // characters plus "...".
            string text = value?.ToString() ?? "";
            text = text.Replace("\r", " ").Replace("\n", " ");
            if (text.Length <= maxLen)
                return text;

            return text.Substring(0, maxLen - 3) + "...";
        }

        private bool IsValidBarIndex(int bar)
        {
            // A bar is valid only from 0 to CurrentBar inclusive; before any bar exists
            // (CurrentBar < 0), every index is rejected.
            if (bar < 0)
                return false;

            if (CurrentBar < 0)
                return false;

            return bar <= CurrentBar;
        }

        private IndicatorCandle GetCandleSafe(int bar)
        {
            // Returns null for an out-of-range index and for any exception from GetCandle, so
            // callers need only check for null.
            if (!IsValidBarIndex(bar))
                return null;

            try
            {
                return GetCandle(bar);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private List<FootprintLevel> EmptyFootprintLevels()
        {
            // Returns the shared EmptyFootprintLevelList and not a new list, so a caller that
            // added to it would change the result for every later caller.
            return EmptyFootprintLevelList;
        }

        /// <summary>足迹图按K线索引分档缓存（参考 footprint_bot）减少 GetAllPriceLevels 与列表分配</summary>
        private bool ShouldCacheFootprintLevels(int bar)
        {
            // Bars older than the last five are cacheable. With CurrentBar 100, bars 0..95 are
            // cached and 96..100 are always re-read; with CurrentBar 3 or lower, nothing is
            // cached.
            return bar < Math.Max(0, CurrentBar - 4);
        }

        /// <summary>末位五根K线<see cref="CurrentBar"/> 在途更新，须失效缓存以免整轮都拿到首笔 tick 的旧快照</summary>
        private void InvalidateFootprintCacheForLiveTail(int bar)
        {
            // Drops the cache for the live bar and the four before it. For bar 100 that is
            // 96..100, the same window ShouldCacheFootprintLevels excludes.
            for (int i = Math.Max(0, bar - 4); i <= bar; i++)
                _footprintLevelsCache.Remove(i);
        }

        /// <summary>仅比较影响显示的字段，避免整型/顺序相同但细节抖动导致多余 invalidate</summary>
        private static string BuildFootprintMarkerSignature(IEnumerable<FootprintMarker> markers)
        {
            // Top markers sort before bottom ones and then by text, so the same set gives the same
            // signature in any order, such as "A:T|B:B". Fields other than Text and Top have no
            // effect on it.
            return string.Join("|",
                markers.OrderBy(m => m.Top ? 0 : 1).ThenBy(m => m.Text).Select(
                    m => m.Text + ":" + (m.Top ? "T" : "B")));
        }

        /// <summary>
        /// 正式逐单足迹主路径：与朋友足迹策略一致，数据随 IndicatorCandle 就绪，
        /// 不依赖在途头寸位 DataContext.GetFootPrint / GetAllFootPrints（两策略皆不用，读时易滞后 2 根）。
        /// 在途整根阶段：仅用 GetAllPriceLevels；结束后 bot 通常先补回历史中间根，轨迹会在后续 tick 收敛。
        /// </summary>
        private void RefreshFootprintMarkersOnLiveTick(int bar)
        {
            // Runs only when markers are enabled and only for the live bar; calls for historical
            // bars return at once.
            if (!_showFootprintMarkers || bar != CurrentBar) return;

            InvalidateFootprintCacheForLiveTail(bar);

            bool changed = false;

            // 上一根在成交流上已补齐，刷新刚封口的那根末位快照（S1092 类滞后）
            if (_lastFootprintLiveBar >= 0 && CurrentBar != _lastFootprintLiveBar)
            {
                // When CurrentBar has moved past the last live bar seen, the bar just closed is
                // reloaded and its markers rebuilt. Nothing happens on the first call, while
                // _lastFootprintLiveBar is still negative.
                int closedBar = CurrentBar - 1;
                if (closedBar >= 0 && IsValidBarIndex(closedBar))
                {
                    _footprintLevelsCache.Remove(closedBar);
                    changed |= UpdateFootprintMarkersForBar(closedBar);
                }
            }

            // Recording the live bar here is what lets the next call spot a bar change.
            _lastFootprintLiveBar = CurrentBar;

            // The last five bars are refreshed each tick, but only those inside the marker
            // lookback.
            for (int i = Math.Max(0, CurrentBar - 4); i <= CurrentBar; i++)
            {
                if (!IsWithinFootprintMarkerLookback(i)) continue;
                changed |= UpdateFootprintMarkersForBar(i);
            }

            // The chart is redrawn only when some marker update reported a change.
            if (changed)
                RequestChartRedrawSafe();
        }

        private List<FootprintLevel> GetFootprintLevels(int bar)
        {
            // An invalid index returns the shared empty list and sets a status only when hot-path
            // diagnostics are on.
            if (!IsValidBarIndex(bar))
            {
                if (!SkipFootprintHotPathDiagnostics)
                    SetFootprintStatusCompact($"Skip bar {bar}");
                return EmptyFootprintLevels();
            }

            // The session snapshot comes first, even for the live tail bars, so its levels stay
            // frozen until it is cleared or rebuilt.
            List<FootprintLevel> snap;
            if (_footprintSessionSnapshot != null && _footprintSessionSnapshot.TryGetValue(bar, out snap))
                return snap;

            // The per-bar cache is consulted only for settled bars. Tail bars skip it and always
            // reach the candle read.
            bool cacheAllowed = ShouldCacheFootprintLevels(bar);
            List<FootprintLevel> fromLevelCache;
            if (cacheAllowed && _footprintLevelsCache.TryGetValue(bar, out fromLevelCache))
                return fromLevelCache;

            return LoadFootprintLevelsForBar(bar, cacheAllowed);
        }

        private List<FootprintLevel> LoadFootprintLevelsForBar(int bar, bool useCache)
        {
            // A fresh list is made so that the missing-data and error paths can return, and cache,
            // a private empty list.
            var levels = new List<FootprintLevel>();

            try
            {
                var candle = GetCandleSafe(bar);
                if (candle == null)
                {
                    if (!SkipFootprintHotPathDiagnostics)
                        SetFootprintStatusCompact($"No candle {bar}");
                    if (useCache) _footprintLevelsCache[bar] = levels;
                    return levels;
                }

                // A missing candle or a null level collection returns an empty list, which is
                // cached for settled bars, so the bar is not read again until its entry is
                // removed.
                var priceLevels = candle.GetAllPriceLevels();
                if (priceLevels == null)
                {
                    if (!SkipFootprintHotPathDiagnostics)
                        SetFootprintStatusCompact($"No FP {bar}");
                    if (useCache) _footprintLevelsCache[bar] = levels;
                    return levels;
                }

                // ToList copies the levels before iterating. Null entries, levels with neither bid
                // nor ask volume, and entries that throw are skipped one by one.
                foreach (var info in priceLevels.ToList())
                {
                    if (info == null)
                        continue;

                    try
                    {
                        decimal px = info.Price;
                        decimal bid = info.Bid;
                        decimal ask = info.Ask;
                        if (bid <= 0 && ask <= 0)
                            continue;

                        levels.Add(new FootprintLevel
                        {
                            Price = px,
                            Bid = bid,
                            Ask = ask
                        });
                    }
                    catch { }
                }

                // Levels are returned in ascending price order, whatever order the candle gave
                // them in.
                levels = levels.OrderBy(x => x.Price).ToList();

                // _footprintDataAvailable is only ever set to true here; an empty result does not
                // reset it.
                if (levels.Count > 0)
                {
                    _footprintDataAvailable = true;
                    _footprintLastOkBar = bar;
                    if (!SkipFootprintHotPathDiagnostics)
                        SetFootprintStatusCompact($"OK {bar} lvls {levels.Count}");
                }
                else if (!SkipFootprintHotPathDiagnostics)
                {
                    SetFootprintStatusCompact($"No FP data {bar}");
                }

                // Empty results and results from error paths are cached on the same terms as good
                // ones, for cacheable bars only.
                if (useCache)
                    _footprintLevelsCache[bar] = levels;

                return levels;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Each error type bumps the same counter and last-error bar; the only difference
                // is the status text.
                _footprintReadErrors++;
                _footprintLastErrorBar = bar;
                if (!SkipFootprintHotPathDiagnostics) SetFootprintStatusCompact($"Err OOR {bar}");
                if (useCache) _footprintLevelsCache[bar] = levels;
                return levels;
            }
            catch (IndexOutOfRangeException)
            {
                _footprintReadErrors++;
                _footprintLastErrorBar = bar;
                if (!SkipFootprintHotPathDiagnostics) SetFootprintStatusCompact($"Err IDX {bar}");
                if (useCache) _footprintLevelsCache[bar] = levels;
                return levels;
            }
            catch (Exception)
            {
                _footprintReadErrors++;
                _footprintLastErrorBar = bar;
                if (!SkipFootprintHotPathDiagnostics) SetFootprintStatusCompact($"Err FP {bar}");
                if (useCache) _footprintLevelsCache[bar] = levels;
                return levels;
            }
        }

        private void EnsureFootprintSessionSnapshot(int endBar)
        {
            // With footprint filtering off, no snapshot is built and lookups fall through to the
            // cache or the candle.
            if (_footprintFilterMode == FootprintFilterMode.Off)
                return;
            // An existing snapshot is reused if it already reaches endBar. Built to 500 and asked
            // for 480 or 500, it is reused; asked for 501, it is rebuilt in full.
            if (_footprintSessionSnapshot != null && _footprintSessionSnapshotEndBar >= endBar)
                return;

            // The rebuild replaces the whole snapshot and does not extend the old one.
            ClearFootprintSessionSnapshot();

            // Bars are loaded with useCache false, so the snapshot holds its own lists and the
            // per-bar cache is left as it is.
            var snap = new Dictionary<int, List<FootprintLevel>>(endBar + 1);
            for (int b = 0; b <= endBar; b++)
            {
                if (!IsValidBarIndex(b))
                    continue;
                // Invalid indexes are left out, so lookups for them miss the snapshot and go on to
                // the normal path.
                snap[b] = LoadFootprintLevelsForBar(b, false);
            }

            _footprintSessionSnapshot = snap;
            _footprintSessionSnapshotEndBar = endBar;
        }

        private void ClearFootprintSessionSnapshot()
        {
            // Clearing sends the next GetFootprintLevels call to the cache or a candle read, and
            // makes the next EnsureFootprintSessionSnapshot rebuild.
            _footprintSessionSnapshot = null;
            _footprintSessionSnapshotEndBar = -1;
        }

        #endregion
    }
}
