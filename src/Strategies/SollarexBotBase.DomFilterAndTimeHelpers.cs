/*
 * Gathers helpers for the bot: default tick value and margin by instrument prefix, tick and
 * win-rate math, hex colour parsing, session wall-clock conversion and session-day ids, an
 * unlicensed overlay, alert and audit logging, and a DOM filter. The DOM path starts in
 * ApplyDomFilter or BuildDomStrengthData and goes into CaptureDomSnapshot. That method tries
 * TryCaptureDomOfficial first, then falls back to reflection over Security while the strategy
 * runs. DetectDomStacking reduces a snapshot to 1, -1 or 0, and ApplyDomFilter maps that to
 * allow/reason or to _domBonusScore, which GetDomBonusScore reads later. The capture methods
 * update _domDataAvailable and _lastDomSnapshot. Each DOM setter calls RecalculateValues only when
 * the stored value actually changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using ATAS.Indicators;
using ATAS.Strategies;
using ATAS.Strategies.Chart;
using ATAS.DataFeedsCore;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;
using Panel = System.Windows.Controls.Panel;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Timer = System.Timers.Timer;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Fills _pricePerTick and, only when no positive margin is set yet, _marginPerContract
        /// from the instrument name. A name matching no prefix leaves both fields untouched, so
        /// manually entered values survive.
        /// </summary>
        void TryAutoDetectTickValue()
        {
            if (!_autoDetectTickValue)
                return;

            try
            {
                // The instrument name is preferred, then Security's text, then an empty string. It
                // is upper-cased and trimmed so prefix tests ignore case and leading spaces.
                var instrument = (InstrumentInfo?.Instrument ?? Security?.ToString() ?? string.Empty)
                    .ToUpperInvariant()
                    .Trim();

                // Arms are tested top to bottom and the first matching prefix wins; an unknown
                // symbol yields 0, which the check below treats as "no value".
                var tickValue = instrument switch
                {
                    var x when x.StartsWith("MES") => 1.25m,
                    var x when x.StartsWith("MNQ") => 0.50m,
                    var x when x.StartsWith("M2K") => 0.50m,
                    var x when x.StartsWith("MYM") => 0.50m,
                    var x when x.StartsWith("ES") => 12.50m,
                    var x when x.StartsWith("NQ") => 5.00m,
                    var x when x.StartsWith("RTY") => 5.00m,
                    var x when x.StartsWith("YM") => 5.00m,
                    var x when x.StartsWith("CL") => 10.00m,
                    var x when x.StartsWith("NG") => 10.00m,
                    var x when x.StartsWith("GC") => 10.00m,
                    var x when x.StartsWith("SI") => 25.00m,
                    var x when x.StartsWith("HG") => 12.50m,
                    var x when x.StartsWith("ZB") => 31.25m,
                    var x when x.StartsWith("ZN") => 15.625m,
                    var x when x.StartsWith("ZF") => 7.8125m,
                    var x when x.StartsWith("ZT") => 15.625m,
                    var x when x.StartsWith("6E") => 12.50m,
                    var x when x.StartsWith("6J") => 6.25m,
                    var x when x.StartsWith("6B") => 6.25m,
                    var x when x.StartsWith("6A") => 10.00m,
                    var x when x.StartsWith("6C") => 10.00m,
                    _ => 0m
                };
                if (tickValue > 0m)
                    _pricePerTick = tickValue;

                // The margin table is consulted only when the current margin is zero or negative,
                // so a user-set margin is never replaced.
                if (_marginPerContract <= 0m)
                {
                    var margin = instrument switch
                    {
                        var x when x.StartsWith("MES") => 40m,
                        var x when x.StartsWith("MNQ") => 50m,
                        var x when x.StartsWith("M2K") => 50m,
                        var x when x.StartsWith("MYM") => 50m,
                        var x when x.StartsWith("ES") => 400m,
                        var x when x.StartsWith("NQ") => 500m,
                        var x when x.StartsWith("RTY") => 500m,
                        var x when x.StartsWith("YM") => 500m,
                        _ => 0m
                    };
                    if (margin > 0m)
                        _marginPerContract = margin;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts a price difference to whole ticks, rounding halves away from zero. With
        /// tickSize 0.25, a diff of 0.75 gives 3, 0.125 gives 1 and -0.125 gives -1. A non-positive
        /// tick size returns 0 instead of dividing.
        /// </summary>
        static int ToTicks(decimal diff, decimal tickSize)
        {
            if (tickSize <= 0m)
                return 0;
            return (int)Math.Round(diff / tickSize, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Percentage of wins among wins plus losses, e.g. 3 wins and 1 loss give 75; with no
        /// trades it returns 0 rather than dividing by zero.
        /// </summary>
        decimal WinRatePct(int w, int l) => (w + l) <= 0 ? 0m : 100m * (decimal)w / (w + l);

        /// <summary>
        /// Accepts RRGGBB or AARRGGBB with an optional leading '#'; a six-digit value gets full
        /// opacity (alpha 255). Any other length, a non-hex digit or a blank input returns the
        /// fallback colour.
        /// </summary>
        static Color ParseHexColor(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            var h = hex.Trim().TrimStart('#');
            try
            {
                if (h.Length == 6)
                {
                    var r = Convert.ToByte(h.Substring(0, 2), 16);
                    var g = Convert.ToByte(h.Substring(2, 2), 16);
                    var b = Convert.ToByte(h.Substring(4, 2), 16);
                    return Color.FromArgb(255, r, g, b);
                }
                if (h.Length == 8)
                {
                    var a = Convert.ToByte(h.Substring(0, 2), 16);
                    var r = Convert.ToByte(h.Substring(2, 2), 16);
                    var g = Convert.ToByte(h.Substring(4, 2), 16);
                    var b = Convert.ToByte(h.Substring(6, 2), 16);
                    return Color.FromArgb(a, r, g, b);
                }
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Built from _sessionWallUtcOffset on first use and cached in _sessionDisplayTz; later
        /// reads return the cached zone while that field is non-null.
        /// </summary>
        TimeZoneInfo SessionDisplayTimeZone =>
            _sessionDisplayTz ??= TradingSessionPresets.FromUtcOffset(_sessionWallUtcOffset);

        /// <summary>
        /// Candle times with Unspecified kind are taken as already being UTC and only relabelled,
        /// not shifted.
        /// </summary>
        DateTime ToUtcFromCandleTime(DateTime t) => t.Kind switch
        {
            DateTimeKind.Utc => t,
            DateTimeKind.Local => TimeZoneInfo.ConvertTimeToUtc(t, TimeZoneInfo.Local),
            _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        };

        /// <summary>
        /// Normalises the candle time to UTC first, so Local and Unspecified inputs both end up in
        /// the session display zone.
        /// </summary>
        DateTime ToSessionWallTime(DateTime t)
        {
            var utc = ToUtcFromCandleTime(t);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, SessionDisplayTimeZone);
        }

        /// <summary>
        /// Returns a yyyymmdd-style number (year*10000 + month*100 + day) naming the day the
        /// session started, or -1 when the wall time is outside the session. Only the start gets
        /// the 30-second grace, so 09:29:45 counts for a 09:30–16:00 session while 16:00:00 itself
        /// is already outside.
        /// </summary>
        static int GetSessionSegmentId(DateTime wallTime, TimeSpan start, TimeSpan end)
        {
            var time = wallTime.TimeOfDay;
            var date = wallTime.Date;
            var grace = TimeSpan.FromSeconds(30);

            // Same-day session: start and end fall on one calendar day, so the id is simply the
            // wall date.
            if (start < end)
            {
                if (time < start - grace || time >= end)
                    return -1;
                return date.Year * 10000 + date.Month * 100 + date.Day;
            }

            // Overnight session (start >= end): times after the start belong to today's session.
            // Times before the end belong to the session that began the previous day, e.g. 02:00
            // with an 18:00–17:00 session gets yesterday's id. With start equal to end, every time
            // of day falls into one of these two branches.
            if (time >= start - grace)
                return date.Year * 10000 + date.Month * 100 + date.Day;
            if (time < end)
            {
                var prev = date.AddDays(-1);
                return prev.Year * 10000 + prev.Month * 100 + prev.Day;
            }

            return -1;
        }

        /// <summary>
        /// Tries the strict h:mm/hh:mm forms first, then any form TimeSpan.TryParse accepts (such
        /// as one with seconds). The span is reset to zero before parsing, so a failed parse leaves
        /// it at zero.
        /// </summary>
        static bool TryParseHHmm(string text, out TimeSpan span)
        {
            span = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return TimeSpan.TryParseExact(
                text.Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out span)
                || TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out span);
        }

        /// <summary>
        /// Groups the bar count in blocks of 24. For example, 50 bars gives "2d (50 bars)", 10 bars
        /// gives "10 bars", and zero or negative gives "0 bars".
        /// </summary>
        string GetTimeSpanLabel(int totalBars)
        {
            if (totalBars <= 0) return "0 bars";
            int days = totalBars / 24;
            if (days <= 0) return $"{totalBars} bars";
            return $"{days}d ({totalBars} bars)";
        }

        /// <summary>
        /// Draws a dark box at a fixed 40-pixel inset from the clip bounds. The notice, the licence
        /// message and the machine id go inside it, one row per '\n'-separated line, 16 pixels
        /// apart.
        /// </summary>
        void DrawUnlicensedOverlay(RenderContext context)
        {
            var machineId = MachineFingerprint.Get();
            var text = "Unauthorized\nPlease enter a valid License Key in settings\n" +
                       _license.Message + "\nMachine ID: " + machineId;

            var bounds = context.ClipBounds;
            var rect = new Rectangle(bounds.X + 40, bounds.Y + 40, 560, 100);

            context.FillRectangle(Color.FromArgb(210, 15, 15, 15), rect);
            var font = new RenderFont("Consolas", 10);

            // Splitting the whole text means any newlines inside _license.Message also become
            // separate rows.
            var lines = text.Split('\n');
            var y = rect.Y + 8;
            foreach (var line in lines)
            {
                context.DrawString(line, font, Color.OrangeRed, rect.X + 8, y);
                y += 16;
            }
        }
        void AddAlert(string msg)
        {
            SendAlert(msg);
        }

        /// <summary>
        /// Prefixes each log entry with a UTC timestamp to the millisecond, independent of the
        /// machine's local zone.
        /// </summary>
        void AddAudit(string msg)
        {
            var ts = DateTime.UtcNow;
            WriteLog($"{ts:yyyy-MM-dd HH:mm:ss.fff} | {msg}");
        }

        // ============ DOM过滤方法 ============

        [Display(Name = "DOM过滤模式", GroupName = "DOM过滤", Order = 200)]
        [Parameter]
        public DomFilterMode DomFilterModeParam
        {
            get => _domFilterMode;
            set
            {
                // Recalculation runs only when the mode actually changes, so assigning the same
                // value costs nothing.
                if (value != _domFilterMode)
                {
                    _domFilterMode = value;
                    RecalculateValues();
                }
            }
        }

        [Display(Name = "DOM深度（档位）", GroupName = "DOM过滤", Order = 201)]
        [Parameter]
        [Range(3, 20)]
        public int DomDepthLevels
        {
            get => _domDepthLevels;
            set
            {
                // Clamps to the 3–20 range that [Range] advertises, e.g. 25 becomes 20 and 0
                // becomes 3. The same limit is used to trim both snapshot sides.
                var normalized = value < 3 ? 3 : value > 20 ? 20 : value;
                if (normalized != _domDepthLevels)
                {
                    _domDepthLevels = normalized;
                    RecalculateValues();
                }
            }
        }

        [Display(Name = "大单阈值（手）", GroupName = "DOM过滤", Order = 202)]
        [Parameter]
        public decimal DomLargeOrderThreshold
        {
            get => _domLargeOrderThreshold;
            set
            {
                // Zero or negative input falls back to 50 lots rather than counting every level as
                // a large order.
                var normalized = value <= 0 ? 50m : value;
                if (normalized != _domLargeOrderThreshold)
                {
                    _domLargeOrderThreshold = normalized;
                    RecalculateValues();
                }
            }
        }

        [Display(Name = "买卖不平衡比率", GroupName = "DOM过滤", Order = 203)]
        [Parameter]
        public decimal DomImbalanceRatio
        {
            get => _domImbalanceRatio;
            set
            {
                // Zero or negative input falls back to 2.0, the multiplier DetectDomStacking
                // applies to the opposite side's large-order volume.
                var normalized = value <= 0 ? 2.0m : value;
                if (normalized != _domImbalanceRatio)
                {
                    _domImbalanceRatio = normalized;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// 捕获当前DOM快照：优先使用官方接口，否则在策略运行时通过Security的Dom数据读取。
        /// </summary>
        DomSnapshot CaptureDomSnapshot()
        {
            // An official snapshot is cached in _lastDomSnapshot and returned without touching
            // reflection.
            var official = TryCaptureDomOfficial();
            if (official != null)
            {
                _lastDomSnapshot = official;
                return official;
            }

            // The reflection fallback is only tried while the strategy is running; otherwise no
            // snapshot is returned.
            if (!IsStrategyRunning())
                return null;

            try
            {
                if (Security == null)
                {
                    _domDataAvailable = false;
                    return null;
                }

                object domManager = null;
                var secType = Security.GetType();
                // The DOM manager is looked up by name, first as a "Dom" property, then as a
                // parameterless GetDomManager method; if neither yields an object, DOM is marked
                // unavailable.
                var domProp = secType.GetProperty("Dom");
                if (domProp != null)
                    domManager = domProp.GetValue(Security);

                if (domManager == null)
                {
                    var domMethod = secType.GetMethod("GetDomManager", Type.EmptyTypes);
                    if (domMethod != null)
                        domManager = domMethod.Invoke(Security, null);
                }

                if (domManager == null)
                {
                    _domDataAvailable = false;
                    return null;
                }

                _domDataAvailable = true;
                var snapshot = new DomSnapshot { Timestamp = DateTime.UtcNow };

                var bidsProp = domManager.GetType().GetProperty("Bids");
                var asksProp = domManager.GetType().GetProperty("Asks");

                var bids = bidsProp?.GetValue(domManager) as IEnumerable;
                var asks = asksProp?.GetValue(domManager) as IEnumerable;

                // Levels are taken in the order the collection enumerates them, not sorted. An
                // entry lacking Price or Volume is skipped and does not use up one of the
                // _domDepthLevels slots.
                int count = 0;
                if (bids != null)
                {
                    foreach (var item in bids)
                    {
                        if (count >= _domDepthLevels) break;
                        var priceVal = item.GetType().GetProperty("Price")?.GetValue(item);
                        var volumeVal = item.GetType().GetProperty("Volume")?.GetValue(item);
                        var countVal = item.GetType().GetProperty("OrderCount")?.GetValue(item);

                        if (priceVal != null && volumeVal != null)
                        {
                            snapshot.Bids.Add(new DomPriceLevel
                            {
                                Price = Convert.ToDecimal(priceVal),
                                Volume = Convert.ToDecimal(volumeVal),
                                OrderCount = countVal as int? ?? 0,
                            });
                            count++;
                        }
                    }
                }

                // The counter is reset so the ask side gets its own _domDepthLevels allowance.
                count = 0;
                if (asks != null)
                {
                    foreach (var item in asks)
                    {
                        if (count >= _domDepthLevels) break;
                        var priceVal = item.GetType().GetProperty("Price")?.GetValue(item);
                        var volumeVal = item.GetType().GetProperty("Volume")?.GetValue(item);
                        var countVal = item.GetType().GetProperty("OrderCount")?.GetValue(item);

                        if (priceVal != null && volumeVal != null)
                        {
                            snapshot.Asks.Add(new DomPriceLevel
                            {
                                Price = Convert.ToDecimal(priceVal),
                                Volume = Convert.ToDecimal(volumeVal),
                                OrderCount = countVal as int? ?? 0,
                            });
                            count++;
                        }
                    }
                }

                if (snapshot.IsValid)
                {
                    // Best bid is the highest bid price and best ask the lowest ask price, found
                    // with Max/Min because this path does not sort; e.g. 100.00 and 100.50 give a
                    // mid of 100.25.
                    var bestBid = snapshot.Bids.Max(p => p.Price);
                    var bestAsk = snapshot.Asks.Min(p => p.Price);
                    snapshot.MidPrice = (bestBid + bestAsk) / 2m;
                }

                // An invalid snapshot clears the cached one, so stale book data is not reused.
                _lastDomSnapshot = snapshot.IsValid ? snapshot : null;
                return _lastDomSnapshot;
            }
            catch
            {
                // Any exception during reflection or conversion marks DOM data unavailable and
                // returns null.
                _domDataAvailable = false;
                return null;
            }
        }

        /// <summary>
        /// 使用官方 MarketDepthInfo / MarketDataArg 采集 DOM 快照。
        /// </summary>
        DomSnapshot TryCaptureDomOfficial()
        {
            try
            {
                // Without MarketDepthInfo the method returns null and the caller moves on to the
                // reflection path.
                if (!(MarketDepthInfo is { } mdInfo))
                    return null;

                var raw = mdInfo.GetMarketDepthSnapshot();
                if (raw == null)
                    return null;

                var snapshot = new DomSnapshot { Timestamp = DateTime.UtcNow };
                foreach (var item in raw)
                {
                    if (item == null)
                        continue;

                    decimal vol = item.Volume;
                    // Empty or negative-volume levels are dropped, and an entry that is neither
                    // bid nor ask is ignored.
                    if (vol <= 0m)
                        continue;

                    if (item.IsBid)
                    {
                        snapshot.Bids.Add(new DomPriceLevel
                        {
                            Price = item.Price,
                            Volume = vol,
                        });
                    }
                    else if (item.IsAsk)
                    {
                        snapshot.Asks.Add(new DomPriceLevel
                        {
                            Price = item.Price,
                            Volume = vol,
                        });
                    }
                }

                // Bids are sorted by descending price and asks by ascending price, so index 0 on
                // each side is the best price. Trimming then keeps the levels nearest the spread,
                // e.g. the five highest of twelve bids when the depth is 5.
                snapshot.Bids.Sort((a, b) => b.Price.CompareTo(a.Price));
                snapshot.Asks.Sort((a, b) => a.Price.CompareTo(b.Price));

                if (snapshot.Bids.Count > _domDepthLevels)
                    snapshot.Bids.RemoveRange(_domDepthLevels, snapshot.Bids.Count - _domDepthLevels);
                if (snapshot.Asks.Count > _domDepthLevels)
                    snapshot.Asks.RemoveRange(_domDepthLevels, snapshot.Asks.Count - _domDepthLevels);

                // An invalid result marks DOM unavailable and returns null, which lets
                // CaptureDomSnapshot try the reflection route.
                if (!snapshot.IsValid)
                {
                    _domDataAvailable = false;
                    return null;
                }

                var bestBid = snapshot.Bids.Max(p => p.Price);
                var bestAsk = snapshot.Asks.Min(p => p.Price);
                snapshot.MidPrice = (bestBid + bestAsk) / 2m;
                _domDataAvailable = true;
                return snapshot;
            }
            catch
            {
                // Exceptions return null without changing _domDataAvailable.
                return null;
            }
        }

        /// <summary>
        /// 构建 DOM 强度数据，供绘图使用。
        /// </summary>
        public DomStrengthData BuildDomStrengthData()
        {
            // Each call captures a fresh snapshot, so it also refreshes _lastDomSnapshot and
            // _domDataAvailable.
            var snapshot = CaptureDomSnapshot();
            var data = new DomStrengthData
            {
                LargeOrderThreshold = _domDepthLevels > 0 ? _domLargeOrderThreshold : 50m,
                IsDataAvailable = snapshot != null && snapshot.IsValid,
            };

            // With no valid snapshot only the threshold and the availability flag are filled; the
            // volume fields keep their defaults.
            if (snapshot == null || !snapshot.IsValid)
                return data;

            data.BidVolumes = snapshot.Bids.Select(b => b.Volume).ToList();
            data.AskVolumes = snapshot.Asks.Select(a => a.Volume).ToList();

            decimal totalBid = snapshot.Bids.Sum(b => b.Volume);
            decimal totalAsk = snapshot.Asks.Sum(b => b.Volume);

            data.TotalBidVolume = totalBid;
            data.TotalAskVolume = totalAsk;
            // Bid volume over ask volume: 300 against 200 gives 1.5, shown as "1.50:1". An empty
            // ask side gives 0 and "N/A".
            data.BuySellRatio = totalAsk > 0 ? totalBid / totalAsk : 0m;
            data.BuySellRatioText = totalAsk > 0 ? $"{data.BuySellRatio:F2}:1" : "N/A";

            // A level counts as large when its volume is at or above the threshold, so with a
            // threshold of 50 a level of exactly 50 is included.
            data.LargeBidCount = snapshot.Bids.Count(b => b.Volume >= _domLargeOrderThreshold);
            data.LargeAskCount = snapshot.Asks.Count(a => a.Volume >= _domLargeOrderThreshold);
            data.LargeBidVolume = snapshot.Bids.Where(b => b.Volume >= _domLargeOrderThreshold).Sum(b => b.Volume);
            data.LargeAskVolume = snapshot.Asks.Where(a => a.Volume >= _domLargeOrderThreshold).Sum(a => a.Volume);

            // Share of the side's volume held in its first three levels, e.g. 180 of 300 gives
            // 0.6. The first three are the best prices for official snapshots, or enumeration
            // order on the reflection path.
            data.BidTop3Concentration = totalBid > 0 ? snapshot.Bids.Take(3).Sum(b => b.Volume) / totalBid : 0m;
            data.AskTop3Concentration = totalAsk > 0 ? snapshot.Asks.Take(3).Sum(a => a.Volume) / totalAsk : 0m;

            return data;
        }

        /// <summary>
        /// DOM堆积检测：检查买盘/卖盘是否异常堆积。
        /// </summary>
        int DetectDomStacking(DomSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.IsValid)
                return 0;

            decimal bidLargeSum = snapshot.Bids
                .Where(l => l.Volume >= _domLargeOrderThreshold)
                .Sum(l => l.Volume);

            decimal askLargeSum = snapshot.Asks
                .Where(l => l.Volume >= _domLargeOrderThreshold)
                .Sum(l => l.Volume);

            decimal bidTopVol = snapshot.Bids.Take(3).Sum(l => l.Volume);
            decimal totalBid = snapshot.Bids.Sum(l => l.Volume);
            decimal bidConcentration = totalBid > 0 ? bidTopVol / totalBid : 0m;

            decimal askTopVol = snapshot.Asks.Take(3).Sum(l => l.Volume);
            decimal totalAsk = snapshot.Asks.Sum(l => l.Volume);
            decimal askConcentration = totalAsk > 0 ? askTopVol / totalAsk : 0m;

            // A side is stacked when its large-order volume exceeds the other side's large-order
            // volume times _domImbalanceRatio and its top three levels hold more than 60% of its
            // volume. With ratio 2, bid large 300 against ask large 100 passes (300 > 200), and
            // with 70% concentration the result is 1. When both large sums are 0, neither side
            // passes.
            bool bidIsStacked = bidLargeSum > askLargeSum * _domImbalanceRatio &&
                                bidConcentration > 0.6m;

            bool askIsStacked = askLargeSum > bidLargeSum * _domImbalanceRatio &&
                                askConcentration > 0.6m;

            // Bids are checked first, so if a ratio below 1 lets both sides pass, the result is 1.
            if (bidIsStacked)
                return 1;

            if (askIsStacked)
                return -1;

            return 0;
        }

        /// <summary>
        /// 根据DOM过滤模式应用信号过滤。
        /// </summary>
        void ApplyDomFilter(TradeDirection dir, out bool allow, out string reason)
        {
            allow = true;
            reason = string.Empty;

            if (_domFilterMode == DomFilterMode.Off)
                return;

            var snapshot = CaptureDomSnapshot();
            // When no snapshot is available, only RequireConfirm blocks entry. BlockOpposite and
            // BonusScore let the trade through, the latter with no bonus.
            if (snapshot == null)
            {
                _domBonusScore = 0;
                if (_domFilterMode == DomFilterMode.RequireConfirm)
                {
                    allow = false;
                    reason = "DOM数据不可用，RequireConfirm模式阻止入场";
                }
                return;
            }

            int stackingSignal = DetectDomStacking(snapshot);

            switch (_domFilterMode)
            {
                // Blocks only trades against a stacked side; with no stacking every direction
                // passes.
                case DomFilterMode.BlockOpposite:
                    if (stackingSignal == 1 && dir == TradeDirection.Short)
                    {
                        allow = false;
                        reason = "DOM买盘堆积，阻止做空";
                    }
                    else if (stackingSignal == -1 && dir == TradeDirection.Long)
                    {
                        allow = false;
                        reason = "DOM卖盘堆积，阻止做多";
                    }
                    break;

                // Needs stacking in the trade's own direction: no stacking, or stacking on the
                // opposite side, both block entry.
                case DomFilterMode.RequireConfirm:
                    if (stackingSignal == 0)
                    {
                        allow = false;
                        reason = "DOM无明显堆积，RequireConfirm模式要求确认";
                    }
                    else if (stackingSignal == 1 && dir == TradeDirection.Short)
                    {
                        allow = false;
                        reason = "DOM买盘堆积与做空方向不一致";
                    }
                    else if (stackingSignal == -1 && dir == TradeDirection.Long)
                    {
                        allow = false;
                        reason = "DOM卖盘堆积与做多方向不一致";
                    }
                    break;

                // Never blocks. It scores +2 when stacking matches the direction, 0 with no
                // stacking and -1 when stacking opposes the direction.
                case DomFilterMode.BonusScore:
                    if (stackingSignal == 1 && dir == TradeDirection.Long)
                        _domBonusScore = 2;
                    else if (stackingSignal == -1 && dir == TradeDirection.Short)
                        _domBonusScore = 2;
                    else if (stackingSignal == 0)
                        _domBonusScore = 0;
                    else
                        _domBonusScore = -1;
                    break;
            }
        }

        /// <summary>
        /// 获取DOM加分（用于入场信号评分）。
        /// </summary>
        int GetDomBonusScore()
        {
            return _domBonusScore;
        }

        /// <summary>
        /// 检查DOM数据是否可用。
        /// </summary>
        bool IsDomDataAvailable => _domDataAvailable;

        /// <summary>
        /// 启用/禁用DOM强度图表显示。
        /// </summary>
        [Display(Name = "显示DOM强度图", GroupName = "DOM过滤", Order = 210)]
        [Parameter]
        public bool ShowDomStrengthChart { get; set; }
    }
}
