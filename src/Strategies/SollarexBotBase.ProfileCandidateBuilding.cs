/*
 * Finds five-candle reversal patterns on the chart and turns them into candidate filter thresholds
 * for a backtest search. ScanRawSignalFeatures walks the bars and builds one feature per pattern
 * match: five-bar volume and delta sums, footprint measures across the pattern, and a stop
 * distance in ticks. ComputeStats summarises one dimension's values. AssignDimensionCandidates
 * then builds thresholds in one of two ways: sigma steps from the min or max, or percentiles of a
 * trimmed pool. It merges candidates that all give the same pass rate and writes "value→pass N%"
 * notes. Throughout, strictHigher = true means a value passes at or above the threshold, and false
 * means it passes at or below it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;

namespace ATAS.Strategies;

public abstract partial class SollarexBotBase : Indicator
{
    // ── BacktestFilterSearch: 不平衡比候选 ───────────────────────────────────

    private string ComputeImbalanceRatioPassNotes(List<RawSignalFeature> fpSignals, List<decimal> candidates, int stackedLevels)
    {
        // Empty signals or candidates give an empty note rather than a division by zero.
        if (fpSignals.Count == 0 || candidates.Count == 0)
            return "";
        // For each candidate ratio, every signal is re-tested at its SignalBar with the minimum
        // imbalance volume set to 0, so only the ratio is being varied.
        IEnumerable<string> parts = candidates.Select(c =>
        {
            int pass = fpSignals.Count(s =>
            {
                bool isLong = s.Direction == RawSignalDirection.Long;
                return ProfilePatternPassesImbalanceRatio(s.SignalBar, isLong, c, stackedLevels, 0m);
            });
            // Share of signals that pass, e.g. 7 of 20 gives 35, printed with no decimals.
            double pct = 100d * pass / fpSignals.Count;
            // The numeric format here follows the current culture, while FormatPassRateNotes
            // formats the value with the invariant culture.
            return $"{c:F0}→pass {pct:F0}%";
        });
        return string.Join(" | ", parts);
    }

    // ── BacktestFilterSearch: 最低不平衡量候选 ───────────────────────────────

    private string ComputeMinImbalanceVolPassNotes(List<RawSignalFeature> fpSignals, List<decimal> candidates, decimal anchorRatioPct, int stackedLevels)
    {
        // Same guard as the ratio notes: nothing to report without signals or candidates.
        if (fpSignals.Count == 0 || candidates.Count == 0)
            return "";
        IEnumerable<string> parts = candidates.Select(c =>
        {
            int pass = fpSignals.Count(s =>
            {
                bool isLong = s.Direction == RawSignalDirection.Long;
                // Here the ratio stays fixed at anchorRatioPct, and the candidate is passed as the
                // minimum imbalance volume.
                return ProfilePatternPassesImbalanceRatio(s.SignalBar, isLong, anchorRatioPct, stackedLevels, c);
            });
            double pct = 100d * pass / fpSignals.Count;
            return $"{c:F0}→pass {pct:F0}%";
        });
        return string.Join(" | ", parts);
    }

    // ── BacktestFilterSearch: 吸收区量候选 ───────────────────────────────────

    /// <summary>
    /// Compute the maximum absorption zone volume over the pattern range [startBar, endBar].
    /// Delegates to ProfileMeasureAbsorptionZoneVolume for each bar in the range.
    /// </summary>
    private decimal ProfileMaxAbsorptionZoneVolumeForSignal(RawSignalFeature s, decimal edgePct)
    {
        TradeDirection dir = s.Direction == RawSignalDirection.Long ? TradeDirection.Long : TradeDirection.Short;
        decimal maxVol = 0m;
        // If PatternStartBar is not positive, the start falls back to four bars before SignalBar.
        // Since scanned signals set SignalBar to c5, this is the same c1 bar, e.g. when c1 is bar
        // 0.
        int startBar = s.PatternStartBar > 0 ? s.PatternStartBar : s.SignalBar - 4;
        int endBar = s.PatternEndBar > 0 ? s.PatternEndBar : s.SignalBar;
        // The range is inclusive at both ends. The result is the largest zone volume of any single
        // bar, not a sum over the bars.
        for (int bar = startBar; bar <= endBar; bar++)
        {
            decimal vol = ProfileMeasureAbsorptionZoneVolume(bar, dir, edgePct);
            if (vol > maxVol)
                maxVol = vol;
        }
        return maxVol;
    }

    /// <summary>
    /// For each edge-width candidate, a signal passes when its largest absorption zone volume over
    /// the pattern reaches minAbsVolThreshold.
    /// </summary>
    private string ComputeAbsorptionEdgePassNotes(List<RawSignalFeature> fpSignals, List<decimal> edgeCandidates, decimal minAbsVolThreshold)
    {
        if (fpSignals.Count == 0 || edgeCandidates.Count == 0)
            return "";
        IEnumerable<string> parts = edgeCandidates.Select(edge =>
        {
            int pass = fpSignals.Count(s =>
            {
                decimal vol = ProfileMaxAbsorptionZoneVolumeForSignal(s, edge);
                return vol >= minAbsVolThreshold;
            });
            double pct = 100d * pass / fpSignals.Count;
            return $"{edge:F0}→pass {pct:F0}%";
        });
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Flags close-reject values too uniform to give useful thresholds: fewer than three values, at
    /// most two distinct whole numbers, or an interquartile spread under 5 points.
    /// </summary>
    private static bool IsCloseRejectDistributionDegenerate(List<decimal> values)
    {
        if (values.Count < 3)
            return true;
        List<decimal> sorted = values.OrderBy(v => v).ToList();
        decimal p25 = PercentileSorted(sorted, 25);
        decimal p75 = PercentileSorted(sorted, 75);
        // Rounding to whole numbers first means 40.2 and 39.8 count as one distinct value (40).
        int distinctRounded = values.Select(v => Math.Round(v, 0)).Distinct().Count();
        if (distinctRounded <= 2)
            return true;
        // Example: 40, 41, 42, 43 gives p25 40.75 and p75 42.25. The spread of 1.5 is under 5, so
        // the set is degenerate even though it has four distinct values.
        return p75 - p25 < 5m;
    }

    /// <summary>
    /// Sums bid plus ask volume of the footprint levels that lie in the candle's edge zone: the
    /// lower edge for longs, the upper edge for shorts.
    /// </summary>
    private decimal ProfileMeasureAbsorptionZoneVolume(int bar, TradeDirection direction, decimal edgePct)
    {
        var candle = GetCandle(bar);
        List<FootprintLevel> levels = GetFootprintLevels(bar);
        // A bar with no footprint levels, or a flat bar whose range is zero or less, contributes
        // 0.
        if (levels.Count == 0)
            return 0;
        decimal range = candle.High - candle.Low;
        if (range <= 0)
            return 0;
        // edgePct is a percent of the candle range, e.g. High 110, Low 100, edge 20 gives a
        // 2-point zone.
        decimal edgeZone = range * (edgePct / 100m);
        decimal zoneVol = 0;
        if (direction == TradeDirection.Long)
        {
            // Continuing the example, the long boundary is 102, and levels at or below it are
            // summed, boundary included.
            decimal boundary = candle.Low + edgeZone;
            foreach (FootprintLevel l in levels)
            {
                if (l.Price <= boundary)
                    zoneVol += l.Bid + l.Ask;
            }
        }
        else
        {
            // For shorts the boundary is 108, and levels at or above it are summed.
            decimal boundary = candle.High - edgeZone;
            foreach (FootprintLevel l in levels)
            {
                if (l.Price >= boundary)
                    zoneVol += l.Bid + l.Ask;
            }
        }

        return zoneVol;
    }

    /// <summary>
    /// Where the close sits within the range, measured from the side opposite the trade. Example:
    /// High 110, Low 100, Close 108 gives 80 for a long and 20 for a short. A flat bar gives 0.
    /// </summary>
    private static decimal ProfileMeasureCloseRejectPct(IndicatorCandle candle, TradeDirection direction)
    {
        decimal range = candle.High - candle.Low;
        if (range <= 0)
            return 0m;
        return direction == TradeDirection.Long
            ? (candle.Close - candle.Low) / range * 100m
            : (candle.High - candle.Close) / range * 100m;
    }

    private void ProfileCollectFootprintForPattern(int c1Bar, int c5Bar, TradeDirection direction, RawSignalFeature feat)
    {
        // Without footprint data for the pattern, only the flag is set, and the footprint fields
        // keep whatever values they already had.
        if (!PatternHasFootprintData(c1Bar, c5Bar))
        {
            feat.HasFootprintData = false;
            return;
        }

        feat.HasFootprintData = true;
        bool isLong = direction == TradeDirection.Long;
        // Starts at 100 and takes the minimum over the bars. The stored value is therefore the
        // lowest per-bar ratio across the pattern, capped at 100.
        decimal maxRatio = 100m;
        // MaxValue is a sentinel meaning no bar had a positive minimum imbalance volume. Bars that
        // return 0 are skipped so they cannot pull the minimum down.
        decimal minImbVol = decimal.MaxValue;
        decimal maxAbsZone = 0m;
        decimal maxReject = 0m;
        for (int bar = c1Bar; bar <= c5Bar; bar++)
        {
            maxRatio = Math.Min(maxRatio, ProfileMeasureMaxImbalanceRatioPct(bar, isLong));
            decimal barMinImb = ProfileMeasureMinImbalanceVolume(bar, isLong);
            if (barMinImb > 0)
                minImbVol = Math.Min(minImbVol, barMinImb);
            // The zone width comes from the _absorptionEdgePct field, not from a search candidate.
            decimal barAbsZone = ProfileMeasureAbsorptionZoneVolume(bar, direction, _absorptionEdgePct);
            if (barAbsZone > maxAbsZone)
                maxAbsZone = barAbsZone;
            decimal barReject = ProfileMeasureCloseRejectPct(GetCandle(bar), direction);
            maxReject = Math.Max(maxReject, barReject);
        }
        feat.MaxImbalanceRatioPct = maxRatio;
        // If no bar produced a positive value, the sentinel is stored as 0.
        feat.MinImbalanceVolAtSignal = minImbVol == decimal.MaxValue ? 0m : minImbVol;
        feat.AbsorptionZoneVolume = maxAbsZone;
        feat.CloseRejectPct = maxReject;
    }


    /// <summary>
    /// Starts at 5 so that c1 (signalBar − 5) is bar 0. The pattern candles are the five bars
    /// before signalBar.
    /// </summary>
    private List<RawSignalFeature> ScanRawSignalFeatures()
    {
        List<RawSignalFeature> list = new List<RawSignalFeature>();
        for (int signalBar = 5; signalBar <= CurrentBar; signalBar++)
        {
            int c5Bar = signalBar - 1;
            IndicatorCandle c1 = GetCandle(signalBar - 5);
            IndicatorCandle c2 = GetCandle(signalBar - 4);
            IndicatorCandle c3 = GetCandle(signalBar - 3);
            IndicatorCandle c4 = GetCandle(signalBar - 2);
            IndicatorCandle c5 = GetCandle(c5Bar);
            int c1Bar = signalBar - 5;
            // Both sums cover the five pattern candles and are stored unchanged on whichever
            // feature is created.
            decimal sumVol = c1.Volume + c2.Volume + c3.Volume + c4.Volume + c5.Volume;
            decimal sumDelta = c1.Delta + c2.Delta + c3.Delta + c4.Delta + c5.Delta;
            // Long: three down candles, then two up candles, and c5 closes above c1's open. The
            // short test mirrors this, and the two can never both hold because c1 cannot be both
            // up and down.
            bool longSig = c1.Close < c1.Open
                && c2.Close < c2.Open
                && c3.Close < c3.Open
                && c4.Close > c4.Open
                && c5.Close > c5.Open
                && c5.Close > c1.Open;
            bool shortSig = c1.Close > c1.Open
                && c2.Close > c2.Open
                && c3.Close > c3.Open
                && c4.Close < c4.Open
                && c5.Close < c5.Open
                && c5.Close < c1.Open;
            if (longSig)
            {
                // SignalBar is the fifth pattern candle (c5Bar), not the loop's signalBar. The
                // stop and entry references below are measured from it.
                RawSignalFeature longFeat = new RawSignalFeature
                {
                    SignalBar = c5Bar,
                    PatternStartBar = c1Bar,
                    PatternEndBar = c5Bar,
                    Direction = RawSignalDirection.Long,
                    SumVolume5 = sumVol,
                    SumDelta5 = sumDelta
                };
                // Footprint measures and the stop distance are filled in before the feature is
                // added, so every listed feature has them set (or flagged as missing).
                ProfileCollectFootprintForPattern(c1Bar, c5Bar, TradeDirection.Long, longFeat);
                ProfileAssignStopLossTicks(longFeat, c5Bar, isLong: true);
                list.Add(longFeat);
            }

            if (shortSig)
            {
                RawSignalFeature shortFeat = new RawSignalFeature
                {
                    SignalBar = c5Bar,
                    PatternStartBar = c1Bar,
                    PatternEndBar = c5Bar,
                    Direction = RawSignalDirection.Short,
                    SumVolume5 = sumVol,
                    SumDelta5 = sumDelta
                };
                ProfileCollectFootprintForPattern(c1Bar, c5Bar, TradeDirection.Short, shortFeat);
                ProfileAssignStopLossTicks(shortFeat, c5Bar, isLong: false);
                list.Add(shortFeat);
            }
        }
        return list;
    }

    /// <summary>
    /// Entry reference is the open of the bar after signalBar. Stop reference is the low (long) or
    /// high (short) of the bar before it, which is c4 when called with c5Bar.
    /// </summary>
    private void ProfileAssignStopLossTicks(RawSignalFeature feat, int signalBar, bool isLong)
    {
        int execBar = signalBar + 1;
        // If the entry bar does not exist yet, or a candle or the tick size is unavailable, the
        // stop is left at 0 ticks.
        if (execBar > CurrentBar)
        {
            feat.StopLossTicks = 0;
            return;
        }
        IndicatorCandle? execCandle = GetCandleSafe(execBar);
        IndicatorCandle? stopCandle = GetCandleSafe(signalBar - 1);
        if (execCandle is null || stopCandle is null)
        {
            feat.StopLossTicks = 0;
            return;
        }
        decimal entryRef = execCandle.Open;
        decimal stopRef = isLong ? stopCandle.Low : stopCandle.High;
        decimal tickSize = GetTickSize();
        if (tickSize <= 0m)
        {
            feat.StopLossTicks = 0;
            return;
        }
        // Absolute distance converted to ticks, e.g. entry 100.50, stop 99.75, tick 0.25 gives a
        // 0.75 distance, which ToTicks receives with the 0.25 tick size.
        feat.StopLossTicks = ToTicks(Math.Abs(entryRef - stopRef), tickSize);
    }
    /// <summary>
    /// Reads comma-separated sigma multipliers using invariant culture, silently dropping entries
    /// that do not parse. Order and duplicates are kept as written.
    /// </summary>
    private static double[] ParseSigmaSteps(string text)
    {
        List<double> list = new List<double>();
        foreach (string s in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                list.Add(result);
            }
        }
        // If nothing parsed, or the text was null or empty, the default steps 0 to 3 in halves are
        // used.
        if (list.Count == 0)
        {
            list.AddRange(new double[7] { 0.0, 0.5, 1.0, 1.5, 2.0, 2.5, 3.0 });
        }
        return list.ToArray();
    }

    private static DimensionStats ComputeStats(string name, List<decimal> values)
    {
        DimensionStats dimensionStats = new DimensionStats
        {
            Name = name,
            Count = values.Count
        };
        if (values.Count == 0)
        {
            // An empty dimension is marked as skipped for footprint reasons only when its name
            // starts with "Imb" or "Abs", ignoring case.
            dimensionStats.FootprintSkipped = name.StartsWith("Imb", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Abs", StringComparison.OrdinalIgnoreCase);
            return dimensionStats;
        }
        dimensionStats.Min = values.Min();
        dimensionStats.Max = values.Max();
        dimensionStats.Mean = values.Average();
        if (values.Count > 1)
        {
            double mean = (double)dimensionStats.Mean;
            // Sample variance with an n − 1 divisor. With a single value this is not computed and
            // StdDev stays 0.
            double variance = values.Sum((decimal v) => Math.Pow((double)v - mean, 2.0)) / (values.Count - 1);
            dimensionStats.StdDev = (decimal)Math.Sqrt(variance);
        }
        if (dimensionStats.StdDev <= 0m)
        {
            // A zero spread would make every sigma step collapse onto one value. The fallback is
            // the larger of 1 and a quarter of the range, e.g. values all 50 give 1.
            dimensionStats.StdDev = Math.Max(1m, (dimensionStats.Max - dimensionStats.Min) / 4m);
        }
        if (values.Count > 0)
        {
            List<decimal> sorted = values.OrderBy(v => v).ToList();
            dimensionStats.P25 = PercentileSorted(sorted, 25);
            dimensionStats.P50 = PercentileSorted(sorted, 50);
            dimensionStats.P75 = PercentileSorted(sorted, 75);
        }
        return dimensionStats;
    }

    /// <summary>
    /// Like ParseSigmaSteps, but each value is clamped to 0..100 and the result is deduplicated and
    /// sorted ascending.
    /// </summary>
    private static double[] ParsePercentileSteps(string text)
    {
        List<double> list = new List<double>();
        foreach (string s in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                list.Add(Math.Max(0.0, Math.Min(100.0, result)));
            }
        }
        if (list.Count == 0)
        {
            list.AddRange(new double[10] { 0.0, 10.0, 20.0, 30.0, 40.0, 50.0, 60.0, 70.0, 80.0, 90.0 });
        }
        return list.Distinct().OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Linear interpolation between neighbouring ranks. Example: [10, 20, 30, 40] at 25 gives
    /// position 0.75, so 10 + 0.75 × 10 = 17.5. The input must already be sorted ascending.
    /// </summary>
    private static decimal PercentileSorted(IReadOnlyList<decimal> sorted, double percentile)
    {
        if (sorted.Count == 0)
        {
            return 0m;
        }
        if (sorted.Count == 1)
        {
            return sorted[0];
        }
        double position = (sorted.Count - 1) * percentile / 100.0;
        int lowerIndex = (int)Math.Floor(position);
        int upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
        {
            return sorted[lowerIndex];
        }
        double fraction = position - lowerIndex;
        return sorted[lowerIndex] + (decimal)fraction * (sorted[upperIndex] - sorted[lowerIndex]);
    }

    /// <summary>
    /// Drops trimPercent of a sorted pool from the end that would make thresholds least selective.
    /// strictHigher drops the largest values, otherwise the smallest are dropped. At least one
    /// value is always kept.
    /// </summary>
    private static List<decimal> TrimPool(List<decimal> sorted, bool strictHigher, int trimPercent)
    {
        if (sorted.Count == 0)
        {
            return sorted;
        }
        int count = sorted.Count;
        // Example: 10 values at 15 percent gives 1.5, which rounds away from zero to 2.
        // strictHigher keeps the first 8, otherwise the last 8.
        int trimCount = (int)Math.Round((double)count * trimPercent / 100.0, MidpointRounding.AwayFromZero);
        trimCount = Math.Max(0, Math.Min(count - 1, trimCount));
        if (strictHigher)
        {
            return sorted.Take(Math.Max(1, count - trimCount)).ToList();
        }
        return sorted.Skip(trimCount).Take(Math.Max(1, count - trimCount)).ToList();
    }

    private static double PassRatePct(IReadOnlyList<decimal> values, decimal threshold, bool strictHigher)
    {
        if (values.Count == 0)
        {
            return 0.0;
        }
        // strictHigher counts values at or above the threshold, otherwise at or below it, with
        // equality passing either way.
        int passCount = ((!strictHigher) ? values.Count((decimal v) => v <= threshold) : values.Count((decimal v) => v >= threshold));
        return 100.0 * passCount / values.Count;
    }

    private static string FormatPassRateNotes(IReadOnlyList<decimal> sourceValues, IReadOnlyList<decimal> candidates, bool strictHigher)
    {
        if (candidates.Count == 0)
        {
            return "";
        }

        // Each part reads like "120→pass 45%", joined with " | ". The value is formatted with
        // invariant culture and no decimals.
        IEnumerable<string> parts = candidates.Select(c =>
            $"{c.ToString("F0", CultureInfo.InvariantCulture)}\u2192pass {PassRatePct(sourceValues, c, strictHigher):F0}%");
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// When a filter pool is bimodal (e.g. ~50% at 100 and ~50% at 230), percentile steps often map to
    /// just the lower and upper cluster values. Several candidates then describe the same hit-rate split
    /// while only one lands between modes — collapse those to a single boundary value.
    /// </summary>
    private static List<decimal> CollapseUniformPassRateCandidates(IReadOnlyList<decimal> candidates, IReadOnlyList<decimal> sourceValues, bool strictHigher)
    {
        if (candidates.Count <= 1 || sourceValues.Count == 0)
        {
            return candidates.ToList();
        }

        // Pass rates are rounded to whole percents before comparing, so 49.6 and 50.4 both count
        // as 50.
        List<double> rounded = candidates.Select(c => Math.Round(PassRatePct(sourceValues, c, strictHigher), 0, MidpointRounding.AwayFromZero)).Distinct().ToList();
        if (rounded.Count != 1)
        {
            return candidates.ToList();
        }

        // For at-or-above filters the lowest candidate is kept, otherwise the highest. Either way
        // it is the loosest value that still gives the shared pass rate.
        decimal keep = strictHigher ? candidates.Min() : candidates.Max();
        return new List<decimal> { keep };
    }

    /// <summary>
    /// Same collapse, but the caller supplies the pass rate per candidate, e.g. one re-measured
    /// from footprint data instead of counted from a value list.
    /// </summary>
    private static List<decimal> CollapseUniformPassRateCandidatesByFn(
        IReadOnlyList<decimal> candidates,
        Func<decimal, double> passRateForCandidate,
        bool strictHigher)
    {
        if (candidates.Count <= 1)
        {
            return candidates.ToList();
        }

        List<double> rounded = candidates.Select(c => Math.Round(passRateForCandidate(c), 0, MidpointRounding.AwayFromZero)).Distinct().ToList();
        if (rounded.Count != 1)
        {
            return candidates.ToList();
        }

        decimal keep = strictHigher ? candidates.Min() : candidates.Max();
        return new List<decimal> { keep };
    }

    /// <summary>
    /// Percentiles are taken from the trimmed pool. Results are rounded to 2 decimals and
    /// deduplicated by the SortedSet, so fewer candidates than steps can come back, in ascending
    /// order.
    /// </summary>
    private static List<decimal> BuildPercentileCandidates(List<decimal> values, bool strictHigher, int trimPercent, double[] percentileSteps, decimal? floor = 0m, decimal? cap = null)
    {
        SortedSet<decimal> data = new SortedSet<decimal>();
        if (values.Count == 0)
        {
            return data.ToList();
        }
        List<decimal> pool = TrimPool(values.OrderBy(v => v).ToList(), strictHigher, trimPercent);
        foreach (double step in percentileSteps)
        {
            decimal raw = PercentileSorted(pool, step);
            if (cap.HasValue)
            {
                // For strictHigher, cap is an upper limit. Otherwise it acts as a lower limit
                // through Math.Max.
                raw = (strictHigher ? Math.Min(cap.Value, raw) : Math.Max(cap.Value, raw));
            }
            // floor is applied only to at-or-above filters.
            if (floor.HasValue && strictHigher)
            {
                raw = Math.Max(floor.Value, raw);
            }
            data.Add(Math.Round(raw, 2));
        }
        return data.ToList();
    }

    private void AssignDimensionCandidates(
        DimensionStats stats,
        List<decimal> values,
        bool strictHigher,
        double[] sigmaSteps,
        double[] percentileSteps,
        decimal? floor = 0m,
        decimal? cap = null)
    {
        stats.StrictHigher = strictHigher;
        // Sigma mode builds from the summary stats, so it runs even when values is empty.
        // Percentile mode builds from the raw values and returns nothing for an empty list.
        if (_aiSearchCandidateMode == AiSearchCandidateMode.Sigma)
        {
            stats.Candidates = strictHigher
                ? BuildSigmaCandidatesStrictHigher(stats, sigmaSteps, floor, cap)
                : BuildSigmaCandidatesStrictLower(stats, sigmaSteps, cap);
        }
        else
        {
            stats.Candidates = BuildPercentileCandidates(values, strictHigher, _aiSearchTrimPercent, percentileSteps, floor, cap);
        }

        // The collapse and the notes need source values, so an empty dimension keeps its unmerged
        // candidates and gets no pass-rate notes.
        if (values.Count > 0)
        {
            stats.Candidates = CollapseUniformPassRateCandidates(stats.Candidates, values, strictHigher);
            stats.PassRateNotes = FormatPassRateNotes(values, stats.Candidates, strictHigher);
        }
    }

    /// <summary>
    /// Fixed edge widths in percent of the candle range, from 0 to 50 in steps of 10.
    /// </summary>
    private static List<decimal> BuildAbsorptionEdgeFallbackCandidates()
    {
        return new List<decimal> { 0m, 10m, 20m, 30m, 40m, 50m };
    }

    /// <summary>
    /// Steps upward from the minimum, e.g. Min 10, std 5, steps 0 and 1 give 10 and 15. Max and
    /// mean + 3σ are then added as extra upper candidates.
    /// </summary>
    private static List<decimal> BuildSigmaCandidatesStrictHigher(DimensionStats stats, double[] sigmaSteps, decimal? floor = 0m, decimal? cap = null)
    {
        SortedSet<decimal> data = new SortedSet<decimal>();
        decimal baseMin = stats.Min;
        decimal std = stats.StdDev;
        foreach (double step in sigmaSteps)
        {
            decimal raw = baseMin + (decimal)step * std;
            if (cap.HasValue)
            {
                raw = Math.Min(cap.Value, raw);
            }
            if (floor.HasValue)
            {
                raw = Math.Max(floor.Value, raw);
            }
            data.Add(Math.Round(raw, 2));
        }
        if (floor.HasValue)
        {
            // Max is added without rounding to 2 decimals or capping, unlike the stepped values.
            data.Add(Math.Max(floor.Value, stats.Max));
        }
        else
        {
            data.Add(stats.Max);
        }
        decimal meanPlus3Std = stats.Mean + 3m * std;
        if (cap.HasValue)
        {
            meanPlus3Std = Math.Min(cap.Value, meanPlus3Std);
        }
        data.Add(floor.HasValue ? Math.Max(floor.Value, Math.Round(meanPlus3Std, 2)) : Math.Round(meanPlus3Std, 2));
        return data.ToList();
    }

    /// <summary>
    /// Mirror of the strict-higher builder: steps down from the maximum, adds Min and mean − 3σ,
    /// and here cap acts as a lower limit.
    /// </summary>
    private static List<decimal> BuildSigmaCandidatesStrictLower(DimensionStats stats, double[] sigmaSteps, decimal? cap = null)
    {
        SortedSet<decimal> data = new SortedSet<decimal>();
        decimal baseMax = stats.Max;
        decimal std = stats.StdDev;
        foreach (double step in sigmaSteps)
        {
            decimal raw = baseMax - (decimal)step * std;
            if (cap.HasValue)
            {
                raw = Math.Max(cap.Value, raw);
            }
            data.Add(Math.Round(raw, 2));
        }
        data.Add(stats.Min);
        decimal meanMinus3Std = stats.Mean - 3m * std;
        if (cap.HasValue)
        {
            meanMinus3Std = Math.Max(cap.Value, meanMinus3Std);
        }
        data.Add(Math.Round(meanMinus3Std, 2));
        // Returned in descending order, from the loosest threshold to the tightest, whereas the
        // strict-higher list is ascending.
        return data.OrderByDescending(x => x).ToList();
    }
}
