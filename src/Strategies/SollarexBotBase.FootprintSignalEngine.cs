/*
 * Turns a bar's per-price bid/ask volumes from GetFootprintLevels into four detectors: stacked buy
 * imbalance, stacked sell imbalance, absorption at the low and absorption at the high. Pattern
 * helpers run these detectors over the five bars C1–C5, which end at the signal bar, and stop at
 * the first bar that matches. ApplyFootprintFiltersForPattern and CheckFootprint combine the
 * results according to _footprintFilterMode. TryEnterAfterPattern then routes a Pass to
 * ConfirmPatternEntry, a Fail to a permanent skip, and DataNotReady to a pending retry, a
 * fail-open entry or a drop. Ids from BuildSignalId, kept in _processedSignalIds, allow at most
 * one entry decision per bar and direction. _footprintMarkers holds chart labels that are rebuilt
 * bar by bar.
 */
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using IndicatorCandle = ATAS.Indicators.IndicatorCandle;
using ATAS.Indicators.Filters;
using OFT.Attributes;
using OFT.Attributes.Editors;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Drawing;
using OFT.Rendering.Settings;

namespace ATAS.Strategies
{
    // =============================
    // TradingBot Indicator Base
    // =============================
    public abstract partial class SollarexBotBase : Indicator
    {
        // ---------- BASE FOOTPRINT SIGNAL ENGINE ----------
        private bool HasBuyStackedImbalance(int bar, out int maxStack)
        {
            maxStack = 0;

            // Levels are sorted by ascending price so that index i and i+1 are neighbouring
            // prices. Each pair compares the ask at the upper price with the bid one level below
            // it.
            var levels = GetFootprintLevels(bar)
                .OrderBy(x => x.Price)
                .ToList();

            if (levels.Count < 2)
                return false;

            // The setting is a percentage. For example, 300 becomes 3.0, so the upper ask must
            // exceed three times the lower bid.
            var ratio = _imbalanceRatioPct / 100m;
            var current = 0;

            for (var i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];

                // Example: with min volume 20 and ratio 3, a lower bid of 10 and an upper ask of
                // 35 give 35 ≥ 20, 10 > 0 and 35 > 30, so the pair is strong. A lower bid of zero
                // never counts, so an empty bid cannot produce a match on ask volume alone.
                var strong =
                    upper.Ask >= _minImbalanceVolume &&
                    lower.Bid > 0m &&
                    upper.Ask > lower.Bid * ratio;

                if (strong)
                {
                    // current is the length of the run of consecutive strong pairs, and maxStack
                    // keeps the longest run seen. Both count pairs, not levels: four levels with
                    // three strong pairs give a stack of 3.
                    current++;
                    maxStack = Math.Max(maxStack, current);
                }
                else
                {
                    // Any pair that is not strong breaks the run, so two separate runs of 2 never
                    // add up to a stack of 4.
                    current = 0;
                }
            }

            // maxStack is returned even when the threshold is missed, so callers can still read
            // the longest run.
            return maxStack >= _stackedImbalanceLevels;
        }

        private bool HasSellStackedImbalance(int bar, out int maxStack)
        {
            maxStack = 0;

            var levels = GetFootprintLevels(bar)
                .OrderBy(x => x.Price)
                .ToList();

            if (levels.Count < 2)
                return false;

            var ratio = _imbalanceRatioPct / 100m;
            var current = 0;

            for (var i = 0; i < levels.Count - 1; i++)
            {
                var lower = levels[i];
                var upper = levels[i + 1];

                // Mirror of the buy rule: the bid at the lower price must exceed ratio times the
                // ask one level above it, and the lower bid needs the minimum volume.
                var strong =
                    lower.Bid >= _minImbalanceVolume &&
                    upper.Ask > 0m &&
                    lower.Bid > upper.Ask * ratio;

                if (strong)
                {
                    current++;
                    maxStack = Math.Max(maxStack, current);
                }
                else
                {
                    current = 0;
                }
            }

            return maxStack >= _stackedImbalanceLevels;
        }

        private bool HasSellAbsorptionAtLow(int bar)
        {
            var c = GetCandleSafe(bar);
            if (c == null)
                return false;

            var levels = GetFootprintLevels(bar);
            if (levels.Count == 0)
                return false;

            // A bar with high equal to low cannot be measured, and this exit also keeps the
            // close-position division below from dividing by zero.
            var range = c.High - c.Low;
            if (range <= 0m)
                return false;

            var tick = GetTickSize();
            if (tick <= 0m)
                return false;

            // Example: low 100, high 104 and an edge of 25 % give a zone up to 101. Only levels at
            // or below 101 feed lowBid, lowAsk and nearLowVol.
            var edge = range * (_absorptionEdgePct / 100m);
            var lowEdge = c.Low + edge;

            decimal lowBid = 0m;
            decimal lowAsk = 0m;
            decimal nearLowVol = 0m;

            foreach (var x in levels)
            {
                if (x.Price <= lowEdge)
                {
                    lowBid += x.Bid;
                    lowAsk += x.Ask;
                    nearLowVol += (x.Bid + x.Ask);
                }
            }

            // The level with the largest bid plus ask in the bar. On ties, the sort keeps the one
            // that came first in the list.
            var maxLevel = levels
                .OrderByDescending(x => x.Bid + x.Ask)
                .FirstOrDefault();

            // The half-tick tolerance treats the heaviest level as sitting at the low when its
            // price is within rounding of the low.
            var maxAtLow =
                maxLevel != null &&
                Math.Abs(maxLevel.Price - c.Low) <= tick / 2m;

            // maxAtLow alone satisfies the volume, passive-buyer and delta conditions. Only the
            // close rejection below has to hold in every case.
            var volumeOk =
                (nearLowVol >= _minAbsorptionVolume) ||
                maxAtLow;

            var passiveBuyersSupport = (lowBid > lowAsk) || maxAtLow;

            // The close position runs from 0 at the low to 1 at the high. Example: low 100, high
            // 104 and close 103 give 0.75, which passes a 60 % setting.
            var closeReject =
                (((c.Close - c.Low) / range) >= (_absorptionCloseRejectPct / 100m));

            // This check applies only when delta confirmation is enabled. It then passes on a
            // non-positive bar delta, on bids near the low of at least half the asks there, or on
            // maxAtLow.
            var deltaConfirmRelaxed =
                !_useDeltaConfirmForAbsorption ||
                c.Delta <= 0m ||
                lowBid >= lowAsk * 0.5m ||
                maxAtLow;

            return volumeOk && passiveBuyersSupport && closeReject && deltaConfirmRelaxed;
        }

        private bool HasBuyAbsorptionAtHigh(int bar)
        {
            var c = GetCandleSafe(bar);
            if (c == null)
                return false;

            var levels = GetFootprintLevels(bar);
            if (levels.Count == 0)
                return false;

            var range = c.High - c.Low;
            if (range <= 0m)
                return false;

            var tick = GetTickSize();
            if (tick <= 0m)
                return false;

            var edge = range * (_absorptionEdgePct / 100m);
            // The zone is measured down from the high. With high 104, range 4 and edge 25 %,
            // levels at 103 or above are summed.
            var highEdge = c.High - edge;

            decimal highBid = 0m;
            decimal highAsk = 0m;
            decimal nearHighVol = 0m;

            foreach (var x in levels)
            {
                if (x.Price >= highEdge)
                {
                    highBid += x.Bid;
                    highAsk += x.Ask;
                    nearHighVol += (x.Bid + x.Ask);
                }
            }

            var maxLevel = levels
                .OrderByDescending(x => x.Bid + x.Ask)
                .FirstOrDefault();

            var maxAtHigh =
                maxLevel != null &&
                Math.Abs(maxLevel.Price - c.High) <= tick / 2m;

            var volumeOk =
                (nearHighVol >= _minAbsorptionVolume) ||
                maxAtHigh;

            var passiveSellersResist = (highAsk > highBid) || maxAtHigh;

            // The close must sit in the lower part of the bar. With a 60 % setting, (close - low)
            // / range must be at most 0.40. For example, low 100, high 104 and close 101 give
            // 0.25, which passes.
            var closeReject =
                (((c.Close - c.Low) / range) <= (1m - (_absorptionCloseRejectPct / 100m)));

            // Mirror of the low-side delta rule: it passes on a non-negative delta, on asks near
            // the high of at least half the bids there, or on maxAtHigh.
            var deltaConfirmRelaxed =
                !_useDeltaConfirmForAbsorption ||
                c.Delta >= 0m ||
                highAsk >= highBid * 0.5m ||
                maxAtHigh;

            return volumeOk && passiveSellersResist && closeReject && deltaConfirmRelaxed;
        }

        private bool HasPatternSellAbsorptionCluster(int c1Bar, int c2Bar, int c3Bar)
        {
            var hits = 0;
            var deltaLeanNegative = false;
            var tick = GetTickSize();
            if (tick <= 0m)
                return false;

            // Walks every bar from c1Bar through c3Bar inclusive. It needs at least two bars whose
            // heaviest level sits at the low, and at least one bar with negative delta.
            for (var i = c1Bar; i <= c3Bar; i++)
            {
                var c = GetCandle(i);
                var lv = GetFootprintLevels(i);
                // A bar without levels adds neither a hit nor a delta vote.
                if (lv.Count == 0)
                    continue;

                var max = lv
                    .OrderByDescending(x => x.Bid + x.Ask)
                    .FirstOrDefault();

                if (max != null && Math.Abs(max.Price - c.Low) <= tick / 2m)
                    hits++;

                if (c.Delta < 0m)
                    deltaLeanNegative = true;
            }

            return hits >= 2 && deltaLeanNegative;
        }

        private bool HasPatternBuyAbsorptionCluster(int c1Bar, int c2Bar, int c3Bar)
        {
            var hits = 0;
            var deltaLeanPositive = false;
            var tick = GetTickSize();
            if (tick <= 0m)
                return false;

            // High-side mirror: hits are bars whose heaviest level is at the high, and at least
            // one bar must have positive delta.
            for (var i = c1Bar; i <= c3Bar; i++)
            {
                var c = GetCandle(i);
                var lv = GetFootprintLevels(i);
                if (lv.Count == 0)
                    continue;

                var max = lv
                    .OrderByDescending(x => x.Bid + x.Ask)
                    .FirstOrDefault();

                if (max != null && Math.Abs(max.Price - c.High) <= tick / 2m)
                    hits++;

                if (c.Delta > 0m)
                    deltaLeanPositive = true;
            }

            return hits >= 2 && deltaLeanPositive;
        }

        private bool HasAnyBuyImbalanceInPattern(
            int c1Bar, int c2Bar, int c3Bar, int c4Bar, int c5Bar,
            out string source, out int bestStack)
        {
            source = "none";
            bestStack = 0;

            // Bars are checked C1 first, and the method returns on the first match. So source and
            // bestStack describe the earliest matching bar, not the largest stack across the five.
            if (HasBuyStackedImbalance(c1Bar, out var s1)) { source = $"C1 BIx{s1}"; bestStack = s1; return true; }
            if (HasBuyStackedImbalance(c2Bar, out var s2)) { source = $"C2 BIx{s2}"; bestStack = s2; return true; }
            if (HasBuyStackedImbalance(c3Bar, out var s3)) { source = $"C3 BIx{s3}"; bestStack = s3; return true; }
            if (HasBuyStackedImbalance(c4Bar, out var s4)) { source = $"C4 BIx{s4}"; bestStack = s4; return true; }
            if (HasBuyStackedImbalance(c5Bar, out var s5)) { source = $"C5 BIx{s5}"; bestStack = s5; return true; }

            return false;
        }

        private bool HasAnySellImbalanceInPattern(
            int c1Bar, int c2Bar, int c3Bar, int c4Bar, int c5Bar,
            out string source, out int bestStack)
        {
            source = "none";
            bestStack = 0;

            // Same earliest-bar-wins order for sell imbalances. The label takes the form "C3 SIx4"
            // for a 4-pair stack on the third bar.
            if (HasSellStackedImbalance(c1Bar, out var s1)) { source = $"C1 SIx{s1}"; bestStack = s1; return true; }
            if (HasSellStackedImbalance(c2Bar, out var s2)) { source = $"C2 SIx{s2}"; bestStack = s2; return true; }
            if (HasSellStackedImbalance(c3Bar, out var s3)) { source = $"C3 SIx{s3}"; bestStack = s3; return true; }
            if (HasSellStackedImbalance(c4Bar, out var s4)) { source = $"C4 SIx{s4}"; bestStack = s4; return true; }
            if (HasSellStackedImbalance(c5Bar, out var s5)) { source = $"C5 SIx{s5}"; bestStack = s5; return true; }

            return false;
        }

        private bool HasAnyLongAbsorptionInPattern(
            int c1Bar, int c2Bar, int c3Bar, int c4Bar, int c5Bar,
            out string source)
        {
            // A low absorption counts toward a long. The first of C1–C5 that shows it sets the
            // label, and source is assigned on every path as an out parameter must be.
            if (HasSellAbsorptionAtLow(c1Bar)) { source = "C1 ABS-L"; return true; }
            if (HasSellAbsorptionAtLow(c2Bar)) { source = "C2 ABS-L"; return true; }
            if (HasSellAbsorptionAtLow(c3Bar)) { source = "C3 ABS-L"; return true; }
            if (HasSellAbsorptionAtLow(c4Bar)) { source = "C4 ABS-L"; return true; }
            if (HasSellAbsorptionAtLow(c5Bar)) { source = "C5 ABS-L"; return true; }

            source = "none";
            return false;
        }

        private bool HasAnyShortAbsorptionInPattern(
            int c1Bar, int c2Bar, int c3Bar, int c4Bar, int c5Bar,
            out string source)
        {
            // A high absorption counts toward a short, checked in the same C1 to C5 order.
            if (HasBuyAbsorptionAtHigh(c1Bar)) { source = "C1 ABS-H"; return true; }
            if (HasBuyAbsorptionAtHigh(c2Bar)) { source = "C2 ABS-H"; return true; }
            if (HasBuyAbsorptionAtHigh(c3Bar)) { source = "C3 ABS-H"; return true; }
            if (HasBuyAbsorptionAtHigh(c4Bar)) { source = "C4 ABS-H"; return true; }
            if (HasBuyAbsorptionAtHigh(c5Bar)) { source = "C5 ABS-H"; return true; }

            source = "none";
            return false;
        }

        private void ApplyFootprintFiltersForPattern(
            int bar,
            IndicatorCandle c1, IndicatorCandle c2, IndicatorCandle c3, IndicatorCandle c4, IndicatorCandle c5,
            ref bool allowLong, ref bool allowShort)
        {
            // The method can only clear allowLong or allowShort, never set them. It therefore
            // narrows decisions already made by the caller.
            if (_footprintFilterMode == FootprintFilterMode.Off)
                return;

            // C1-C5 对应 bar-4 到 bar
            var c1Bar = bar - 4;
            var c2Bar = bar - 3;
            var c3Bar = bar - 2;
            var c4Bar = bar - 1;
            var c5Bar = bar;

            // If any of the five bars is out of range, as near the start of history, the flags are
            // left unchanged.
            if (!IsValidBarIndex(c1Bar) || !IsValidBarIndex(c2Bar) || !IsValidBarIndex(c3Bar) || !IsValidBarIndex(c4Bar) || !IsValidBarIndex(c5Bar))
                return;

            // One bar with levels is enough to run the detectors. Bars without levels simply fail
            // their own checks.
            var hasClusterData =
                (GetFootprintLevels(c1Bar).Count > 0) ||
                (GetFootprintLevels(c2Bar).Count > 0) ||
                (GetFootprintLevels(c3Bar).Count > 0) ||
                (GetFootprintLevels(c4Bar).Count > 0) ||
                (GetFootprintLevels(c5Bar).Count > 0);

            if (!hasClusterData)
            {
                // The audit entry is written before the fail-open decision, so it is logged
                // whether or not trading is blocked.
                AddAudit($"FOOTPRINT_BYPASS | no cluster data in C1-C5 | bar={bar}");
                if (_footprintFailOpen)
                    return;

                allowLong = false;
                allowShort = false;
                return;
            }

            var absLongAny = HasAnyLongAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c5Bar, out _);
            var absShortAny = HasAnyShortAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c5Bar, out _);

            var buyImbAny = HasAnyBuyImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c5Bar, out _, out _);
            var sellImbAny = HasAnySellImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, c5Bar, out _, out _);

            var deltaPos = c5.Delta > 0m;
            var deltaNeg = c5.Delta < 0m;

            var longFootprintOk = true;
            var shortFootprintOk = true;

            // In ImbalanceOrAbsorption, C5 delta sign alone can allow a side: a positive delta
            // allows longs and a negative one allows shorts. A delta of zero allows neither
            // through that path. An unrecognised mode returns without touching the flags.
            switch (_footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    longFootprintOk = buyImbAny;
                    shortFootprintOk = sellImbAny;
                    break;
                case FootprintFilterMode.AbsorptionOnly:
                    longFootprintOk = absLongAny;
                    shortFootprintOk = absShortAny;
                    break;
                case FootprintFilterMode.ImbalanceOrAbsorption:
                    longFootprintOk = buyImbAny || absLongAny || deltaPos;
                    shortFootprintOk = sellImbAny || absShortAny || deltaNeg;
                    break;
                case FootprintFilterMode.ImbalanceAndAbsorption:
                    longFootprintOk = buyImbAny && absLongAny;
                    shortFootprintOk = sellImbAny && absShortAny;
                    break;
                default:
                    return;
            }

            if (!longFootprintOk)
                allowLong = false;

            if (!shortFootprintOk)
                allowShort = false;
        }

        private bool IsWithinFootprintMarkerLookback(int bar)
        {
            // A lookback of zero or less disables the limit, so every bar qualifies.
            if (_footprintMarkerLookbackBars <= 0)
                return true;

            // Example: CurrentBar 500 with a lookback of 100 accepts bars 400 and later.
            return bar >= (base.CurrentBar - _footprintMarkerLookbackBars);
        }

        private void TrimFootprintMarkers()
        {
            if (_footprintMarkerLookbackBars <= 0)
                return;

            // Uses the same cutoff as IsWithinFootprintMarkerLookback, so trimming and drawing
            // agree on which bars keep markers.
            var minBar = base.CurrentBar - _footprintMarkerLookbackBars;
            _footprintMarkers.RemoveAll(m => m.Bar < minBar);
        }

        private bool UpdateFootprintMarkersForBar(int bar)
        {
            if (!_showFootprintMarkers)
                return false;

            if (!IsValidBarIndex(bar))
                return false;

            // The signature of the existing markers for this bar is taken first, so the result can
            // report whether the visible labels changed.
            var oldSignature = BuildFootprintMarkerSignature(_footprintMarkers.Where(m => m.Bar == bar));

            // Old markers for the bar are removed before recomputing, so repeated calls replace
            // labels instead of stacking duplicates.
            _footprintMarkers.RemoveAll(m => m.Bar == bar);

            if (!IsWithinFootprintMarkerLookback(bar))
                return oldSignature.Length > 0;

            var buyImbalance = HasBuyStackedImbalance(bar, out var buyStack);
            var sellImbalance = HasSellStackedImbalance(bar, out var sellStack);
            var hasLowAbs = HasSellAbsorptionAtLow(bar);
            var hasHighAbs = HasBuyAbsorptionAtHigh(bar);

            if (!buyImbalance && !sellImbalance && !hasLowAbs && !hasHighAbs)
                return oldSignature.Length > 0;

            // Imbalance-up and low-absorption labels are drawn below the bar (Top false).
            // Imbalance-down and high-absorption labels are drawn above it.
            var imbalanceUpColor = Color.FromArgb(230, 0, 230, 118);
            var imbalanceDownColor = Color.FromArgb(230, 255, 23, 68);
            var absorptionHighColor = Color.FromArgb(230, 64, 196, 255);
            var absorptionLowColor = Color.FromArgb(230, 255, 193, 7);

            if (buyImbalance)
            {
                _footprintMarkers.Add(new FootprintMarker
                {
                    Bar = bar,
                    Text = $"BIx{buyStack}",
                    Color = imbalanceUpColor,
                    Top = false
                });
            }

            if (sellImbalance)
            {
                _footprintMarkers.Add(new FootprintMarker
                {
                    Bar = bar,
                    Text = $"SIx{sellStack}",
                    Color = imbalanceDownColor,
                    Top = true
                });
            }

            if (hasLowAbs)
            {
                _footprintMarkers.Add(new FootprintMarker
                {
                    Bar = bar,
                    Text = "ABS-L",
                    Color = absorptionLowColor,
                    Top = false
                });
            }

            if (hasHighAbs)
            {
                _footprintMarkers.Add(new FootprintMarker
                {
                    Bar = bar,
                    Text = "ABS-H",
                    Color = absorptionHighColor,
                    Top = true
                });
            }

            var newSignature = BuildFootprintMarkerSignature(_footprintMarkers.Where(m => m.Bar == bar));
            // The return value is true only when the recomputed labels differ from the previous
            // ones, and callers use it to decide whether to redraw.
            return oldSignature != newSignature;
        }

        private static string BuildSignalId(int signalBar, TradeDirection direction)
        {
            // Example: bar 1234 long gives "1234_Long". The same key is used by
            // _processedSignalIds, _drawnFootprintMarkerIds and the pending queue.
            return $"{signalBar}_{direction}";
        }

        private void InvalidateFootprintCacheForPattern(int signalBar)
        {
            // Clears the cached levels of the five pattern bars so the next reads fetch fresh
            // data. Indices below zero are skipped.
            for (var i = signalBar - 4; i <= signalBar; i++)
            {
                if (i >= 0)
                    _footprintLevelsCache.Remove(i);
            }
        }

        private bool IsClusterDataReady(int bar, out string reason)
        {
            reason = "";

            // Checks run in a fixed order, and the first failure sets reason and returns. An empty
            // reason therefore means every check passed.
            if (!IsValidBarIndex(bar))
            {
                reason = "InvalidBar";
                return false;
            }

            if (GetCandleSafe(bar) == null)
            {
                reason = "CandleNull";
                return false;
            }

            var levels = GetFootprintLevels(bar);
            if (levels.Count == 0)
            {
                reason = "ClusterLevelsEmpty";
                return false;
            }

            decimal bidSum = 0m;
            decimal askSum = 0m;

            foreach (var lv in levels)
            {
                bidSum += lv.Bid;
                askSum += lv.Ask;
            }

            // Levels can exist while carrying no volume at all, and that case is reported as not
            // ready rather than as a failed pattern.
            if (bidSum + askSum <= 0m)
            {
                reason = "BidAskAllZero";
                return false;
            }

            // The last gate requires a heaviest level to be available, the same level the
            // absorption detectors rely on.
            var pocAvailable = levels
                .OrderByDescending(x => x.Bid + x.Ask)
                .FirstOrDefault();

            if (pocAvailable == null)
            {
                reason = "MaxVolumeLevelUnavailable";
                return false;
            }

            return true;
        }

        private void EvaluateFootprintPattern(
            int bar,
            IndicatorCandle c5,
            out bool longOk,
            out bool shortOk,
            out bool longAbsorption,
            out bool shortAbsorption,
            out bool longBuyImbalance,
            out bool shortSellImbalance,
            out bool longDeltaConfirm,
            out bool shortDeltaConfirm)
        {
            var c1Bar = bar - 4;
            var c2Bar = bar - 3;
            var c3Bar = bar - 2;
            var c4Bar = bar - 1;

            longAbsorption = HasAnyLongAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, bar, out _);
            shortAbsorption = HasAnyShortAbsorptionInPattern(c1Bar, c2Bar, c3Bar, c4Bar, bar, out _);

            longBuyImbalance = HasAnyBuyImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, bar, out _, out _);
            shortSellImbalance = HasAnySellImbalanceInPattern(c1Bar, c2Bar, c3Bar, c4Bar, bar, out _, out _);

            longDeltaConfirm = c5.Delta > 0m;
            shortDeltaConfirm = c5.Delta < 0m;

            longOk = true;
            shortOk = true;

            switch (_footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    longOk = longBuyImbalance;
                    shortOk = shortSellImbalance;
                    break;

                case FootprintFilterMode.AbsorptionOnly:
                    longOk = longAbsorption;
                    shortOk = shortAbsorption;
                    break;

                case FootprintFilterMode.ImbalanceOrAbsorption:
                    longOk = longBuyImbalance || longAbsorption || longDeltaConfirm;
                    shortOk = shortSellImbalance || shortAbsorption || shortDeltaConfirm;
                    break;

                case FootprintFilterMode.ImbalanceAndAbsorption:
                    longOk = longBuyImbalance && longAbsorption;
                    shortOk = shortSellImbalance && shortAbsorption;
                    break;
            }
        }

        private FootprintCheckResult CheckFootprint(int bar, TradeDirection direction, IndicatorCandle c5)
        {
            var result = new FootprintCheckResult { BarIndex = bar, Direction = direction };

            if (_footprintFilterMode == FootprintFilterMode.Off)
            {
                result.Status = FootprintCheckStatus.Pass;
                result.Reason = "FilterOff";
                return result;
            }

            var c1Bar = bar - 4;
            var c5Bar = bar;

            // Only the ends of the window are range-checked. The loop below then checks each bar
            // in between.
            if (!IsValidBarIndex(c1Bar) || !IsValidBarIndex(c5Bar))
            {
                result.Status = FootprintCheckStatus.DataNotReady;
                result.Reason = "InvalidBars";
                return result;
            }

            for (var i = c1Bar; i <= c5Bar; i++)
            {
                // Every one of the five bars must be ready. The reason names the first failing
                // bar, for example "Bar1230:ClusterLevelsEmpty".
                if (!IsClusterDataReady(i, out var reason))
                {
                    result.Status = FootprintCheckStatus.DataNotReady;
                    result.Reason = $"Bar{i}:{reason}";
                    return result;
                }
            }

            var hasAnyLevels = false;
            for (var i = c1Bar; i <= c5Bar; i++)
            {
                if (GetFootprintLevels(i).Count > 0)
                {
                    hasAnyLevels = true;
                    break;
                }
            }

            if (!hasAnyLevels)
            {
                // When no bar has levels, DataNotReady takes priority over fail-open. Fail-open
                // only applies when that setting is off.
                if (_treatEmptyClusterAsDataNotReady)
                {
                    result.Status = FootprintCheckStatus.DataNotReady;
                    result.Reason = "NoClusterData";
                    return result;
                }

                if (_footprintFailOpen)
                {
                    result.Status = FootprintCheckStatus.Pass;
                    result.Reason = "FailOpen";
                    return result;
                }

                result.Status = FootprintCheckStatus.Fail;
                result.Reason = "NoClusterData";
                return result;
            }

            // Uses the same mode rules as ApplyFootprintFiltersForPattern but also returns each
            // component, so the result records why a signal passed or failed.
            EvaluateFootprintPattern(bar, c5, out var longOk, out var shortOk,
                out var longAbsorption, out var shortAbsorption,
                out var longBuyImbalance, out var shortSellImbalance,
                out var longDeltaConfirm, out var shortDeltaConfirm);

            result.HasLowAbsorption = longAbsorption;
            result.HasHighAbsorption = shortAbsorption;
            result.HasBullishImbalance = longBuyImbalance;
            result.HasBearishImbalance = shortSellImbalance;
            // The direction-neutral fields follow the traded side. The low-absorption and
            // bullish-imbalance flags stay set for reference either way.
            result.HasAbsorption = direction == TradeDirection.Long ? longAbsorption : shortAbsorption;
            result.HasImbalance = direction == TradeDirection.Long ? longBuyImbalance : shortSellImbalance;

            var allowed = (direction == TradeDirection.Long) ? longOk : shortOk;
            result.Status = allowed ? FootprintCheckStatus.Pass : FootprintCheckStatus.Fail;
            result.Reason = allowed ? "Pass" : "ConditionsNotMet";

            return result;
        }

        private void DrawFootprintMarkersForSignal(int signalBar, TradeDirection direction, bool delayed)
        {
            if (!_showFootprintMarkers)
                return;

            var id = BuildSignalId(signalBar, direction);
            // A normal call draws once per signal id. A delayed call draws again even if the id is
            // already recorded, so markers reflect late cluster data.
            if (_drawnFootprintMarkerIds.Contains(id) && !delayed)
                return;

            // Cache entries are dropped first so the marker detectors read the current levels
            // rather than values captured before the data filled in.
            InvalidateFootprintCacheForPattern(signalBar);

            var changed = false;
            changed |= UpdateFootprintMarkersForBar(signalBar);

            // Example: signalBar 100 with _footprintRetryRecentBars 3 walks bars 98–100 and skips
            // 100, which was already updated. A setting of 1 or less refreshes no earlier bars.
            for (var i = Math.Max(0, signalBar - _footprintRetryRecentBars + 1); i <= signalBar; i++)
            {
                if (i == signalBar)
                    continue;

                if (IsValidBarIndex(i))
                    changed |= UpdateFootprintMarkersForBar(i);
            }

            // The chart is redrawn at most once per call, and only when at least one bar's markers
            // changed.
            if (changed)
                RequestChartRedrawSafe();

            _drawnFootprintMarkerIds.Add(id);
        }

        private void TryEnterAfterPattern(
            int bar, TradeDirection direction, decimal entry, decimal sl, decimal tp,
            IndicatorCandle c5, decimal arrowOffset)
        {
            var signalId = BuildSignalId(bar, direction);
            // Each bar and direction is decided once. After any terminal outcome, repeated calls
            // for the same pattern do nothing.
            if (_processedSignalIds.Contains(signalId))
                return;

            var fp = CheckFootprint(bar, direction, c5);

            if (fp.Status == FootprintCheckStatus.Pass)
            {
                ConfirmPatternEntry(bar, direction, entry, sl, tp, arrowOffset, fp, signalId);
            }
            else if (fp.Status == FootprintCheckStatus.Fail)
            {
                // A Fail is recorded as processed, so the same pattern is never re-evaluated even
                // if data later changes.
                _processedSignalIds.Add(signalId);
            }
            else if (fp.Status == FootprintCheckStatus.DataNotReady)
            {
                // LiveStrict never waits for data: a not-ready signal is dropped.
                if (GetEffectiveRunMode() == StrategyRunMode.LiveStrict)
                {
                    _processedSignalIds.Add(signalId);
                }
                else if (EffectiveEnableFastFootprintRetry && IsStrategyRunning())
                {
                    // The signal is queued for retry and its arrow is drawn at once, beyond C5's
                    // low or high by the offset, so the chart shows it while it waits. It is not
                    // added to the processed ids here.
                    AddPendingFootprintSignal(bar, direction, entry, sl, tp, arrowOffset, fp.Reason);

                    if (direction == TradeDirection.Long)
                        _arrowsUp[bar] = c5.Low - arrowOffset;
                    else
                        _arrowsDown[bar] = c5.High + arrowOffset;
                }
                else if (_footprintFailOpen)
                {
                    // With fail-open, missing data lets the entry proceed exactly as a Pass would.
                    ConfirmPatternEntry(bar, direction, entry, sl, tp, arrowOffset, fp, signalId);
                }
                else
                {
                    _processedSignalIds.Add(signalId);
                }
            }
        }

        private void ConfirmPatternEntry(int bar, TradeDirection direction,
            decimal entry, decimal sl, decimal tp, decimal arrowOffset,
            FootprintCheckResult fp, string signalId)
        {
            // The check is repeated here because pending retries can reach this method without
            // passing through TryEnterAfterPattern's check.
            if (_processedSignalIds.Contains(signalId))
                return;

            // The id is marked processed before the entry gate, so a signal blocked by
            // CanCreateNewEntryOrder is not retried under the same id.
            _processedSignalIds.Add(signalId);

            if (!CanCreateNewEntryOrder(bar, out var entryBlockReason))
            {
                // Blocks with a null reason or "MinBars" are not audited, and neither is anything
                // while the strategy is not running.
                if (entryBlockReason != null && entryBlockReason != "MinBars" && IsStrategyRunning())
                    AuditLiveEntryBlocked("ConfirmPattern", entryBlockReason);
                return;
            }

            // _lastEntryBar is set only after the gate passes and before EnterTrade runs.
            _lastEntryBar = bar;

            EnterTrade(bar, direction, entry, sl, tp, arrowOffset: arrowOffset);
            // Markers are drawn for a signal only after its entry has been placed.
            DrawFootprintMarkersForSignal(bar, direction, false);
        }

        private void AddPendingFootprintSignal(int signalBar, TradeDirection direction,
            decimal entry, decimal sl, decimal tp, decimal arrowOffset, string reason)
        {
            var id = BuildSignalId(signalBar, direction);
            // A signal already decided, or already waiting in the queue, is not queued twice.
            if (_processedSignalIds.Contains(id))
                return;

            if (_pendingFootprintSignals.Any(p => p.Id == id))
                return;

            // The retry state starts at zero retries with LastRetryTime at DateTime.MinValue, and
            // the creation time is stored in UTC.
            var pending = new PendingFootprintSignal
            {
                Id = id,
                SignalBar = signalBar,
                CreatedAtBar = base.CurrentBar,
                CreatedAtTime = DateTime.UtcNow,
                Direction = direction,
                PlannedEntryPrice = entry,
                StopLossPrice = sl,
                TakeProfitPrice = tp,
                RetryCount = 0,
                LastRetryTime = DateTime.MinValue,
                PatternConfirmed = true,
                Reason = reason,
                ArrowOffset = arrowOffset
            };

            _pendingFootprintSignals.Add(pending);
        }

        private decimal GetCurrentMarketPrice()
        {
            // Prefers the current bar's close, then the previous bar's close. It returns 0 when
            // neither candle is available.
            var lastBar = GetCandleSafe(base.CurrentBar);
            if (lastBar != null)
                return lastBar.Close;

            var prevBar = GetCandleSafe(base.CurrentBar - 1);
            return prevBar?.Close ?? 0m;
        }

        private bool CanEnterFromPending(PendingFootprintSignal pending, out string blockReason)
        {
            blockReason = "";

            // Gates are checked in order, and the first failure decides blockReason.
            // IsLiveEntryBlocked fills the reason itself.
            if (IsLiveEntryBlocked(out blockReason))
                return false;

            if (_dailyLimitHit)
            {
                blockReason = "DailyLimit";
                return false;
            }

            if (DateTime.UtcNow < _entryLockUntilUtc)
            {
                blockReason = "EntryLock";
                return false;
            }

            // Blocks by signal bar, whatever the direction, once an entry for that bar has been
            // submitted.
            if (_submittedEntryBars.Contains(pending.SignalBar))
            {
                blockReason = "AlreadySubmitted";
                return false;
            }

            var currentBar = GetCandleSafe(base.CurrentBar);
            // A missing current candle is also reported as OutOfSession, but only a known time is
            // written to the audit.
            if (currentBar == null || !IsWithinTradingSession(currentBar.Time))
            {
                blockReason = "OutOfSession";
                if (currentBar != null)
                    AddAudit("ENTRY_BLOCKED | OutOfSession | pending | " + DescribeSessionContext(currentBar.Time));
                return false;
            }

            var tickSize = GetTickSize();
            // The deviation gate is skipped when the tick size is unknown or the limit is zero or
            // less.
            if (tickSize > 0m && EffectiveMaxDelayedEntryDeviationTicks > 0)
            {
                var currentPrice = GetCurrentMarketPrice();
                // A price of 0 from GetCurrentMarketPrice means no candle was available, so the
                // deviation check is skipped.
                if (currentPrice > 0m)
                {
                    // Example: tick 0.25, planned entry 100.00 and current price 101.00 give 4
                    // ticks. With a limit of 3, the entry is blocked as "PriceDev4t".
                    var deviationTicks = Math.Abs(currentPrice - pending.PlannedEntryPrice) / tickSize;
                    if (deviationTicks > EffectiveMaxDelayedEntryDeviationTicks)
                    {
                        blockReason = $"PriceDev{deviationTicks:F0}t";
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
