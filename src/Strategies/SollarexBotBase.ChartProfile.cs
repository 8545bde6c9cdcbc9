/*
 * Builds the candidate grid for the strategy's parameter search from signals scanned off the
 * chart. BuildChartProfile scans the raw signals and splits their features into sample lists. It
 * fills each dimension's candidates in one of three ways: from the sample distribution, from a
 * fixed grid collapsed by how many signals pass each value, or from a configured text list that
 * falls back to the single current setting. With fewer than 20 signals under the auto-from-chart
 * source, it returns BuildManualDimensions instead. The remaining helpers format one signal, find
 * extreme signals, join candidates and read a pass rate back out of a notes string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Profile the raw signals on the chart and build the parameter search grid from them.
        /// Falls back to the manual lists when too few signals are found.
        /// </summary>
        private ChartProfileResult BuildChartProfile(bool allowManualFallback)
        {
            // The fallback path scans again inside BuildManualDimensions, and that result's
            // Signals is then replaced by this list. The rows and summary therefore describe this
            // scan.
            var rawSignals = ScanRawSignalFeatures();
            var sigmaSteps = ParseSigmaSteps(_aiSearchSigmaSteps);
            var percentileSteps = ParsePercentileSteps(_aiSearchPercentileSteps);
            // This is true only when at least one signal exists and none carries footprint data.
            // An empty scan gives false.
            bool footprintSkipped = rawSignals.Count > 0 && rawSignals.All(s => !s.HasFootprintData);

            // All three conditions must hold. For example, 19 signals with the source set to
            // AutoFromChart takes the manual grid, while 20 signals goes on to the chart-derived
            // grid. When fallback is disallowed, even a very small sample is profiled below, and
            // each dimension falls back to its configured list or current value as needed.
            if (rawSignals.Count < 20 && allowManualFallback &&
                _aiSearchParameterSource == AiSearchParameterSourceMode.AutoFromChart)
            {
                var manual = BuildManualDimensions();
                // BuildManualDimensions leaves these fields and the summary unset, so they are
                // filled here. The manual result is also cached in _lastChartProfile, just like
                // the chart-derived one.
                manual.UsedManualFallback = true;
                manual.Signals = rawSignals;
                manual.FootprintProfileSkipped = footprintSkipped;
                manual.Rows = BuildProfileDimensionRows(rawSignals, manual.Dimensions);
                manual.Summary = FormatProfileSummary(rawSignals, manual.Dimensions, footprintSkipped, true);
                _lastChartProfile = manual;
                return manual;
            }

            // There is one entry per signal, so this list is empty exactly when the scan found
            // nothing.
            var volumeSamples = rawSignals.Select(s => s.SumVolume5).ToList();
            var deltaLongSamples = rawSignals
                .Where(s => s.Direction == RawSignalDirection.Long)
                .Select(s => s.SumDelta5)
                .ToList();
            var deltaShortSamples = rawSignals
                .Where(s => s.Direction == RawSignalDirection.Short)
                .Select(s => s.SumDelta5)
                .ToList();
            // Without any long signals, the long delta dimension uses every signal's delta, so it
            // stays chart-derived whenever any signal exists. The short side below does the same.
            if (deltaLongSamples.Count == 0)
                deltaLongSamples = rawSignals.Select(s => s.SumDelta5).ToList();
            if (deltaShortSamples.Count == 0)
                deltaShortSamples = rawSignals.Select(s => s.SumDelta5).ToList();

            // The imbalance and absorption samples drop values at or below zero. The close-reject
            // samples keep every value, including zero.
            var fpSignals = rawSignals.Where(s =>
                                s.HasFootprintData).ToList();
            var imbalanceRatioSamples = fpSignals
                .Select(s => s.MaxImbalanceRatioPct)
                .Where(v => v > 0)
                .ToList();
            var imbalanceVolumeSamples = fpSignals
                .Select(s => s.MinImbalanceVolAtSignal)
                .Where(v => v > 0)
                .ToList();
            var absorptionVolumeSamples = fpSignals
                .Select(s => s.AbsorptionZoneVolume)
                .Where(v => v > 0)
                .ToList();
            var closeRejectSamples = fpSignals
                .Select(s => s.CloseRejectPct)
                .ToList();

            // The names given here match the keys used for dimensions.Stats further down.
            // Absorption edge gets no sample-based stats: its candidates come from a fixed grid
            // later.
            var volumeStats = ComputeStats("MinTotalVolume", volumeSamples);
            var deltaLongStats = ComputeStats("DeltaLongMin", deltaLongSamples);
            var deltaShortStats = ComputeStats("DeltaShortMax", deltaShortSamples);
            var imbalanceRatioStats = ComputeStats("ImbalanceRatioPct", imbalanceRatioSamples);
            var imbalanceVolumeStats = ComputeStats("MinImbalanceVolume", imbalanceVolumeSamples);
            var absorptionEdgeStats = new DimensionStats { Name = "AbsorptionEdgePct", StrictHigher = true };
            var absorptionVolumeStats = ComputeStats("MinAbsorptionVolume", absorptionVolumeSamples);
            var absorptionCloseRejectStats = ComputeStats("AbsorptionCloseRejectPct", closeRejectSamples);

            // Each sample-based dimension follows the same order: distribution candidates if there
            // are samples, otherwise the parsed text list, and if that is still empty, the current
            // single setting.
            if (volumeSamples.Count > 0)
                AssignDimensionCandidates(
                    volumeStats,
                    volumeSamples,
                    strictHigher: true,
                    sigmaSteps,
                    percentileSteps,
                    floor: 0m,
                    cap: null);
            else
                volumeStats.Candidates = ParseDecimalList(_aiSearchMinVolumeList);
            if (volumeStats.Candidates.Count == 0)
                volumeStats.Candidates = new List<decimal> { _minTotalVolume };

            // Unlike volume, the long delta minimum is passed no floor.
            if (deltaLongSamples.Count > 0)
                AssignDimensionCandidates(
                    deltaLongStats,
                    deltaLongSamples,
                    strictHigher: true,
                    sigmaSteps,
                    percentileSteps,
                    floor: null,
                    cap: null);
            else
                deltaLongStats.Candidates = ParseDecimalList(_aiSearchDeltaLongList);
            if (deltaLongStats.Candidates.Count == 0)
                deltaLongStats.Candidates = new List<decimal> { _deltaLongMinThreshold };

            // The short delta is a maximum, so strictHigher is false here, unlike every other
            // dimension in this method. A floor of 0 is passed.
            if (deltaShortSamples.Count > 0)
                AssignDimensionCandidates(
                    deltaShortStats,
                    deltaShortSamples,
                    strictHigher: false,
                    sigmaSteps,
                    percentileSteps,
                    floor: 0m,
                    cap: null);
            else
                deltaShortStats.Candidates = ParseDecimalList(_aiSearchDeltaShortList);
            if (deltaShortStats.Candidates.Count == 0)
                deltaShortStats.Candidates = new List<decimal> { _deltaShortMaxThreshold };

            // With no footprint data, the four footprint-sampled dimensions are flagged as
            // skipped. Absorption edge is not flagged. Every footprint dimension then takes its
            // parsed list, or the current setting if the list is empty.
            if (fpSignals.Count == 0)
            {
                imbalanceRatioStats.FootprintSkipped = imbalanceVolumeStats.FootprintSkipped =
                    absorptionVolumeStats.FootprintSkipped = absorptionCloseRejectStats.FootprintSkipped = true;
                imbalanceRatioStats.Candidates = ParseDecimalList(_aiSearchImbalanceRatioList);
                if (imbalanceRatioStats.Candidates.Count == 0)
                    imbalanceRatioStats.Candidates = new List<decimal> { _imbalanceRatioPct };
                imbalanceVolumeStats.Candidates = ParseDecimalList(_aiSearchMinImbalanceVolumeList);
                if (imbalanceVolumeStats.Candidates.Count == 0)
                    imbalanceVolumeStats.Candidates = new List<decimal> { _minImbalanceVolume };
                absorptionEdgeStats.Candidates = ParseDecimalList(_aiSearchAbsorptionEdgePctList);
                if (absorptionEdgeStats.Candidates.Count == 0)
                    absorptionEdgeStats.Candidates = new List<decimal> { _absorptionEdgePct };
                absorptionVolumeStats.Candidates = ParseDecimalList(_aiSearchMinAbsorptionVolumeList);
                if (absorptionVolumeStats.Candidates.Count == 0)
                    absorptionVolumeStats.Candidates = new List<decimal> { _minAbsorptionVolume };
                absorptionCloseRejectStats.Candidates = ParseDecimalList(_aiSearchAbsorptionCloseRejectPctList);
                if (absorptionCloseRejectStats.Candidates.Count == 0)
                    absorptionCloseRejectStats.Candidates = new List<decimal> { _absorptionCloseRejectPct };
            }
            else
            {
                // This writes VolAtAnchorRatio onto the signal objects that are shared with
                // rawSignals, so the value also appears in result.Signals. It must run before
                // imbalanceVolumeGridValues is read below.
                foreach (var s in fpSignals)
                {
                    var isLong = s.Direction == RawSignalDirection.Long;
                    s.VolAtAnchorRatio = ProfilePatternMinVolumeAtRatio(
                        s.SignalBar,
                        isLong,
                        _aiSearchImbalanceVolumeAnchorRatio);
                }

                // Imbalance Ratio grid: fixed candidate grid, collapsed by pass rate.
                imbalanceRatioStats.Candidates = BuildImbalanceRatioGridCandidates(
                    _aiSearchImbalanceRatioGrid);
                // The pass rate is the percentage of footprint signals whose bar passes the ratio
                // check at candidate c, using the current stacked levels and a volume minimum of
                // 0. For example, 30 of 40 passing gives 75.0.
                imbalanceRatioStats.Candidates = CollapseUniformPassRateCandidatesByFn(
                    imbalanceRatioStats.Candidates,
                    c =>
                    {
                        var passed = fpSignals.Count(s =>
                        {
                            var isLong = s.Direction == RawSignalDirection.Long;
                            return ProfilePatternPassesImbalanceRatio(
                                s.SignalBar,
                                isLong,
                                c,
                                _stackedImbalanceLevels,
                                0m);
                        });
                        return fpSignals.Count == 0 ? 0 : 100.0 * passed / fpSignals.Count;
                    },
                    strictHigher: true);
                // The notes are computed from the collapsed list, so they describe only the
                // candidates that survive.
                imbalanceRatioStats.PassRateNotes = ComputeImbalanceRatioPassNotes(
                    fpSignals,
                    imbalanceRatioStats.Candidates,
                    _stackedImbalanceLevels);
                // This marks the ratio dimension as getting stricter as its value rises.
                imbalanceRatioStats.StrictHigher = true;

                // Imbalance Vol grid: volume distribution at the anchor ratio of each signal bar.
                var imbalanceVolumeGridValues = fpSignals
                    .Select(s => s.VolAtAnchorRatio)
                    .ToList();
                // When at least one anchor volume is positive, the distribution sets the
                // candidates and 0 is prepended unless already present, so a no-minimum candidate
                // is kept. Otherwise the grid is just 0 and the current setting.
                if (imbalanceVolumeGridValues.Any(v => v > 0))
                {
                    AssignDimensionCandidates(
                        imbalanceVolumeStats,
                        imbalanceVolumeGridValues,
                        strictHigher: true,
                        sigmaSteps,
                        percentileSteps,
                        floor: 0m,
                        cap: null);
                    if (!imbalanceVolumeStats.Candidates.Contains(0))
                        imbalanceVolumeStats.Candidates.Insert(0, 0);
                }
                else
                {
                    imbalanceVolumeStats.Candidates = new List<decimal> { 0, _minImbalanceVolume };
                }
                // Here the ratio is held at the anchor ratio and only the volume minimum c varies,
                // so each candidate's pass rate reflects volume alone.
                imbalanceVolumeStats.Candidates = CollapseUniformPassRateCandidatesByFn(
                    imbalanceVolumeStats.Candidates,
                    c =>
                    {
                        var passed = fpSignals.Count(s =>
                        {
                            var isLong = s.Direction == RawSignalDirection.Long;
                            return ProfilePatternPassesImbalanceRatio(
                                s.SignalBar,
                                isLong,
                                _aiSearchImbalanceVolumeAnchorRatio,
                                _stackedImbalanceLevels,
                                c);
                        });
                        return fpSignals.Count == 0 ? 0 : 100.0 * passed / fpSignals.Count;
                    },
                    strictHigher: true);
                imbalanceVolumeStats.PassRateNotes = ComputeMinImbalanceVolPassNotes(
                    fpSignals,
                    imbalanceVolumeStats.Candidates,
                    _aiSearchImbalanceVolumeAnchorRatio,
                    _stackedImbalanceLevels);

                // Unlike the other footprint dimensions, this falls back straight to the current
                // setting and never to a parsed list.
                if (absorptionVolumeSamples.Count > 0)
                    AssignDimensionCandidates(
                        absorptionVolumeStats,
                        absorptionVolumeSamples,
                        strictHigher: true,
                        sigmaSteps,
                        percentileSteps,
                        floor: 0m,
                        cap: null);
                else
                    absorptionVolumeStats.Candidates = new List<decimal> { _minAbsorptionVolume };

                // The smallest surviving volume candidate becomes the bar for the edge grid. For
                // example, candidates 150, 300 and 600 give 150.
                decimal minAbsThreshold = absorptionVolumeStats.Candidates.Count > 0
                    ? absorptionVolumeStats.Candidates.Min()
                    : _minAbsorptionVolume;

                // Absorption Edge grid: fallback candidates, collapsed by how many signals reach
                // the smallest absorption volume candidate.
                absorptionEdgeStats.Candidates = BuildAbsorptionEdgeFallbackCandidates();
                // A signal passes an edge candidate when its largest absorption zone volume at
                // that edge is at least minAbsThreshold. Equality counts as a pass.
                absorptionEdgeStats.Candidates = CollapseUniformPassRateCandidatesByFn(
                    absorptionEdgeStats.Candidates,
                    edge =>
                    {
                        var passed = fpSignals.Count(s =>
                            ProfileMaxAbsorptionZoneVolumeForSignal(s, edge) >= minAbsThreshold);
                        return fpSignals.Count == 0 ? 0 : 100.0 * passed / fpSignals.Count;
                    },
                    strictHigher: true);
                absorptionEdgeStats.PassRateNotes = ComputeAbsorptionEdgePassNotes(
                    fpSignals,
                    absorptionEdgeStats.Candidates,
                    minAbsThreshold);
                // Min on the edge stats holds the volume threshold used above, not an edge
                // percentage.
                absorptionEdgeStats.Min = minAbsThreshold;

                // Close reject is a percentage, so the distribution is passed a cap of 100 as well
                // as a floor of 0. A degenerate sample skips straight to the fixed grid.
                if (closeRejectSamples.Count > 0 && !IsCloseRejectDistributionDegenerate(closeRejectSamples))
                {
                    AssignDimensionCandidates(
                        absorptionCloseRejectStats,
                        closeRejectSamples,
                        strictHigher: true,
                        sigmaSteps,
                        percentileSteps,
                        floor: 0m,
                        cap: 100m);
                }
                else
                {
                    absorptionCloseRejectStats.Candidates = ParseDecimalList(_aiSearchCloseRejectFallbackGrid);
                    // If the configured fallback grid parses to nothing, the built-in 0 to 100
                    // grid in steps of 20 is used.
                    if (absorptionCloseRejectStats.Candidates.Count == 0)
                        absorptionCloseRejectStats.Candidates = new List<decimal>
                        {
                            0, 20, 40, 60, 80, 100,
                        };
                    // Collapsing and pass notes need samples. Without samples, the full fixed grid
                    // is kept with no notes.
                    if (closeRejectSamples.Count > 0)
                    {
                        absorptionCloseRejectStats.Candidates = CollapseUniformPassRateCandidates(
                            absorptionCloseRejectStats.Candidates,
                            closeRejectSamples,
                            strictHigher: true);
                        absorptionCloseRejectStats.PassRateNotes = FormatPassRateNotes(
                            closeRejectSamples,
                            absorptionCloseRejectStats.Candidates,
                            strictHigher: true);
                    }
                }
            }

            // FootprintModes starts empty and is filled from the parsed mode list below.
            var dimensions = new ParamSearchDimensions
            {
                RiskRewardRatio = ParseDecimalList(_aiSearchRrList),
                VwapModes = ParseStrList(_aiSearchVwapModes),
                FootprintModes = new List<FootprintFilterMode>(),
                ImbalanceRatioPct = imbalanceRatioStats.Candidates,
                MinImbalanceVolume = imbalanceVolumeStats.Candidates,
                StackedImbalanceLevels = ParseIntList(_aiSearchStackedLevelsList),
                AbsorptionEdgePct = absorptionEdgeStats.Candidates,
                MinAbsorptionVolume = absorptionVolumeStats.Candidates,
                AbsorptionCloseRejectPct = absorptionCloseRejectStats.Candidates,
                UseDeltaConfirm = ParseBoolList(_aiSearchUseDeltaConfirmList),
                MinTotalVolume = volumeStats.Candidates,
                DeltaLongMin = deltaLongStats.Candidates,
                DeltaShortMax = deltaShortStats.Candidates,
            };

            // On this path, lookahead is always the single current value, and the side mode is
            // taken from the current trial config rather than parsed lists. The manual path parses
            // both from their lists.
            if (dimensions.RiskRewardRatio.Count == 0) dimensions.RiskRewardRatio.Add(_riskRewardRatio);
            if (dimensions.StackedImbalanceLevels.Count == 0) dimensions.StackedImbalanceLevels.Add(_stackedImbalanceLevels);
            dimensions.MaxLookaheadBars = new List<int> { _maxLookaheadBars };
            dimensions.SideModes = new List<string> { CaptureCurrentTrialConfig().SideMode };
            if (dimensions.VwapModes.Count == 0) dimensions.VwapModes = new List<string> { GetCurrentVwapModeName() };
            // Mode names are matched case-insensitively. Names that do not parse are dropped, and
            // the current mode is used if none remain.
            foreach (var m in ParseStrList(_aiSearchFpModes))
                if (Enum.TryParse<FootprintFilterMode>(m, true, out var fp))
                    dimensions.FootprintModes.Add(fp);
            if (dimensions.FootprintModes.Count == 0) dimensions.FootprintModes.Add(_footprintFilterMode);
            if (dimensions.UseDeltaConfirm.Count == 0) dimensions.UseDeltaConfirm.Add(_useDeltaConfirmForAbsorption);
            // The keys repeat the names given to ComputeStats, so the stats can be looked up by
            // dimension name.
            dimensions.Stats["MinTotalVolume"] = volumeStats;
            dimensions.Stats["DeltaLongMin"] = deltaLongStats;
            dimensions.Stats["DeltaShortMax"] = deltaShortStats;
            dimensions.Stats["ImbalanceRatioPct"] = imbalanceRatioStats;
            dimensions.Stats["MinImbalanceVolume"] = imbalanceVolumeStats;
            dimensions.Stats["AbsorptionEdgePct"] = absorptionEdgeStats;
            dimensions.Stats["MinAbsorptionVolume"] = absorptionVolumeStats;
            dimensions.Stats["AbsorptionCloseRejectPct"] = absorptionCloseRejectStats;

            // Only the chart-derived path copies these search filter switches. The manual result
            // leaves them at their defaults.
            dimensions.SearchEnableVolumeFilter = _enableVolumeFilterForSearch;
            dimensions.SearchEnableDeltaLongFilter = _enableDeltaLongFilterForSearch;
            dimensions.SearchEnableDeltaShortFilter = _enableDeltaShortFilterForSearch;

            var result = new ChartProfileResult
            {
                Signals = rawSignals,
                Dimensions = dimensions,
                FootprintProfileSkipped = footprintSkipped,
                Rows = BuildProfileDimensionRows(rawSignals, dimensions),
            };
            // The false flag tells the summary that this grid was not a manual fallback.
            result.Summary = FormatProfileSummary(rawSignals, dimensions, footprintSkipped, false);
            _lastChartProfile = result;
            return result;
        }

        /// <summary>
        /// Builds every dimension from its configured text list and falls back to one current
        /// setting wherever a list parses empty, so no dimension is left without a candidate. It
        /// sets no stats, summary, fallback flag or search filter switches; BuildChartProfile fills
        /// in what it needs.
        /// </summary>
        private ChartProfileResult BuildManualDimensions()
        {
            var dimensions = new ParamSearchDimensions
            {
                RiskRewardRatio = ParseDecimalList(_aiSearchRrList),
                MaxLookaheadBars = ParseIntList(_aiSearchLookaheadList),
                SideModes = ParseStrList(_aiSearchSideModes),
                VwapModes = ParseStrList(_aiSearchVwapModes),
                ImbalanceRatioPct = ParseDecimalList(_aiSearchImbalanceRatioList),
                MinImbalanceVolume = ParseDecimalList(_aiSearchMinImbalanceVolumeList),
                StackedImbalanceLevels = ParseIntList(_aiSearchStackedLevelsList),
                AbsorptionEdgePct = ParseDecimalList(_aiSearchAbsorptionEdgePctList),
                MinAbsorptionVolume = ParseDecimalList(_aiSearchMinAbsorptionVolumeList),
                AbsorptionCloseRejectPct = ParseDecimalList(_aiSearchAbsorptionCloseRejectPctList),
                UseDeltaConfirm = ParseBoolList(_aiSearchUseDeltaConfirmList),
                MinTotalVolume = ParseDecimalList(_aiSearchMinVolumeList),
                DeltaLongMin = ParseDecimalList(_aiSearchDeltaLongList),
                DeltaShortMax = ParseDecimalList(_aiSearchDeltaShortList),
            };

            if (dimensions.RiskRewardRatio.Count == 0) dimensions.RiskRewardRatio.Add(_riskRewardRatio);
            if (dimensions.MaxLookaheadBars.Count == 0) dimensions.MaxLookaheadBars.Add(_maxLookaheadBars);
            if (dimensions.StackedImbalanceLevels.Count == 0) dimensions.StackedImbalanceLevels.Add(_stackedImbalanceLevels);
            if (dimensions.ImbalanceRatioPct.Count == 0) dimensions.ImbalanceRatioPct.Add(_imbalanceRatioPct);
            if (dimensions.MinImbalanceVolume.Count == 0) dimensions.MinImbalanceVolume.Add(_minImbalanceVolume);
            if (dimensions.AbsorptionEdgePct.Count == 0) dimensions.AbsorptionEdgePct.Add(_absorptionEdgePct);
            if (dimensions.MinAbsorptionVolume.Count == 0) dimensions.MinAbsorptionVolume.Add(_minAbsorptionVolume);
            if (dimensions.AbsorptionCloseRejectPct.Count == 0) dimensions.AbsorptionCloseRejectPct.Add(_absorptionCloseRejectPct);
            if (dimensions.MinTotalVolume.Count == 0) dimensions.MinTotalVolume.Add(_minTotalVolume);
            if (dimensions.DeltaLongMin.Count == 0) dimensions.DeltaLongMin.Add(_deltaLongMinThreshold);
            if (dimensions.DeltaShortMax.Count == 0) dimensions.DeltaShortMax.Add(_deltaShortMaxThreshold);
            foreach (var m in ParseStrList(_aiSearchFpModes))
                if (Enum.TryParse<FootprintFilterMode>(m, true, out var fp))
                    dimensions.FootprintModes.Add(fp);
            if (dimensions.FootprintModes.Count == 0) dimensions.FootprintModes.Add(_footprintFilterMode);
            if (dimensions.UseDeltaConfirm.Count == 0) dimensions.UseDeltaConfirm.Add(_useDeltaConfirmForAbsorption);

            // This performs its own scan, so the rows are built from signals even when the caller
            // supplies a different list afterwards.
            var rawSignals = ScanRawSignalFeatures();
            return new ChartProfileResult
            {
                Dimensions = dimensions,
                Signals = rawSignals,
                Rows = BuildProfileDimensionRows(rawSignals, dimensions),
            };
        }

        /// <summary>
        /// Any direction other than Long is shown as Short.
        /// </summary>
        private static string FormatSignalDir(RawSignalDirection d) => d == RawSignalDirection.Long ? "Long" : "Short";

        /// <summary>
        /// Each sample formatter shows a dash for a missing signal, such as the empty result of
        /// SignalExtremes, and otherwise prints the bar index, direction and one feature value.
        /// </summary>
        private static string FormatVolumeSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} vol5={s.SumVolume5:F0}";

        private static string FormatDeltaSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} delta5={s.SumDelta5:F0}";

        private static string FormatImbRatioSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} imb%={s.MaxImbalanceRatioPct:F0}";

        private static string FormatImbVolSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} minImbVol={s.MinImbalanceVolAtSignal:F0}";

        private static string FormatAbsVolSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} absZoneVol={s.AbsorptionZoneVolume:F0}";

        /// <summary>
        /// Close reject keeps one decimal place, while volumes and deltas are rounded to whole
        /// numbers.
        /// </summary>
        private static string FormatCloseRejSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} closeRej%={s.CloseRejectPct:F1}";

        /// <summary>
        /// Stop ticks are printed without a format specifier.
        /// </summary>
        private static string FormatStopTicksSample(RawSignalFeature? s)
            => s == null ? "—" : $"bar={s.SignalBar} {FormatSignalDir(s.Direction)} slTicks={s.StopLossTicks}";

        /// <summary>
        /// Returns the signals holding the lowest and highest selected value, or a pair of nulls
        /// when there are none.
        /// </summary>
        private static (RawSignalFeature? Min, RawSignalFeature? Max) SignalExtremes(
            IEnumerable<RawSignalFeature> signals,
            Func<RawSignalFeature, decimal> selector)
        {
            // The input is materialized once so that both sorts read the same sequence.
            var list = signals.ToList();
            if (list.Count == 0) return (null, null);
            // Both sorts are stable, so ties resolve to the earliest signal in the list. For
            // values 5, 9, 9, the minimum is the first entry and the maximum is the second.
            var min = list.OrderBy(selector).First();
            var max = list.OrderByDescending(selector).First();
            return (min, max);
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal mark on any locale, and values are
        /// joined by commas without spaces. For example, 1.5 and 2 give "1.5,2".
        /// </summary>
        private static string JoinCandidates<T>(IEnumerable<T> values)
            => string.Join(",", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)!));

        /// <summary>
        /// Returns one of three texts. Sigma mode gives a fixed sigma note. Without stats, it gives
        /// the trim percent and percentile range. With stats, it adds the P50 value and the pass
        /// rate read back from its notes.
        /// </summary>
        private string BuildAnchorNote(DimensionStats? stats)
        {
            if (_aiSearchCandidateMode == AiSearchCandidateMode.Sigma)
                return "legacy σ: anchor ± k·σ";

            if (stats == null)
                return $"trim {_aiSearchTrimPercent}% + P0–P90";

            return $"trim {_aiSearchTrimPercent}% + P0–P90; P50={stats.P50:F0} pass≈{ExtractP50Pass(stats):F0}%";
        }

        /// <summary>Pass % recorded for the P50 candidate in a hard-min PassRateNotes string.</summary>
        private static double ExtractP50Pass(DimensionStats stats)
        {
            // Empty notes give 0, while notes that contain no readable P50 entry give 50, so the
            // two cases can be told apart.
            if (string.IsNullOrWhiteSpace(stats.PassRateNotes)) return 0;
            var p50 = stats.P50;
            // Parts are split on the pipe character and trimmed. A part is matched when it begins
            // with P50 rounded to a whole number in invariant format, so P50 = 120.4 looks for
            // parts starting with "120".
            foreach (var part in stats.PassRateNotes.Split('|', StringSplitOptions.TrimEntries))
            {
                if (!part.StartsWith(p50.ToString("F0", CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    continue;
                var pos = part.IndexOf("pass", StringComparison.OrdinalIgnoreCase);
                if (pos < 0) continue;
                // Only digits and dots directly after "pass" are read. For example, "pass62.5%"
                // yields 62.5, but any other character right after the word ends the read empty,
                // and the part is skipped.
                var rest = new string(part.Skip(pos + 4).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
                if (double.TryParse(rest, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    return v;
            }
            // The loop ends here only when no matching part held a readable number.
            return 50;
        }

    }
}
