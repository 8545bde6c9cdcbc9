/*
 * Turns profiled signal features into editable rows, one per parameter-search dimension, and turns
 * edited rows back into ParamSearchDimensions candidate lists. From the same dialog rows and mode
 * choices it also builds one preview trial config and a grid size. Both start from a fresh
 * ParamSearchDimensions, while ApplyDialogModesToDimensions writes mode choices into an existing
 * one. The AI search setup fields are captured into a state object, edited in a modal WPF window,
 * and written back with clamping. Row keys are plain strings and must match between the row
 * builders and the switch in TryApplyRowCandidates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Clouds.Shared.Experimental;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Localization;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using ATAS.Strategies.Chart;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Rectangle = System.Drawing.Rectangle;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Rows come out in a fixed order: volume, delta long, delta short, then five
        /// footprint-based rows, then Risk Reward and Stacked Levels. AddProfileDimensionRow may
        /// skip any of the first eight, but the last two are always appended.
        /// </summary>
        private List<ProfileDimensionRowModel> BuildProfileDimensionRows(
            List<RawSignalFeature> signals,
            ParamSearchDimensions dims)
        {
            var rows = new List<ProfileDimensionRowModel>();

            // A missing key leaves volumeStats null, and AddProfileDimensionRow still adds the row
            // when the dimension has candidates.
            dims.Stats.TryGetValue("MinTotalVolume", out var volumeStats);
            AddProfileDimensionRow(rows, "MinTotalVolume", "Min Total Volume", volumeStats,
                s => s.SumVolume5, signals, FormatVolumeSample, dims.MinTotalVolume, true, true);

            dims.Stats.TryGetValue("DeltaLongMin", out var deltaLongStats);
            // Extremes and source values for the long threshold come from long signals only. If
            // there are none, every signal is used so the row still has samples.
            var longSignals = signals.Where(s => s.Direction == RawSignalDirection.Long).ToList();
            AddProfileDimensionRow(rows, "DeltaLongMin", "Delta Long Min", deltaLongStats,
                s => s.SumDelta5, longSignals.Count > 0 ? longSignals : signals, FormatDeltaSample, dims.DeltaLongMin, true, true);

            dims.Stats.TryGetValue("DeltaShortMax", out var deltaShortStats);
            var shortSignals = signals.Where(s => s.Direction == RawSignalDirection.Short).ToList();
            // This is the only AddProfileDimensionRow call with strictHigher false, because
            // DeltaShortMax is an upper bound compared in the opposite direction from the other
            // thresholds.
            AddProfileDimensionRow(rows, "DeltaShortMax", "Delta Short Max", deltaShortStats,
                s => s.SumDelta5, shortSignals.Count > 0 ? shortSignals : signals, FormatDeltaSample, dims.DeltaShortMax, true, false);

            // Unlike the delta rows, the footprint rows do not fall back to all signals, so they
            // can end up with no samples at all.
            var footprintSignals = signals.Where(s => s.HasFootprintData).ToList();

            dims.Stats.TryGetValue("ImbalanceRatioPct", out var imbRatioStats);
            AddProfileDimensionRow(rows, "ImbalanceRatioPct", "Imbalance Ratio %", imbRatioStats,
                s => s.MaxImbalanceRatioPct, footprintSignals, FormatImbRatioSample, dims.ImbalanceRatioPct, true, true);
            // Checking the last row's key is needed because AddProfileDimensionRow may have
            // skipped this dimension, and the note would otherwise land on the previous row. The
            // row's source values are emptied, but its PassRateNotes were already computed when
            // the row was added.
            if (rows.Count > 0 && rows[rows.Count - 1].Key == "ImbalanceRatioPct")
            {
                rows[rows.Count - 1].AnchorNote = $"Fixed tiers 100–500%; pass=stacked@{_stackedImbalanceLevels}";
                rows[rows.Count - 1].SourceValues.Clear();
            }

            dims.Stats.TryGetValue("MinImbalanceVolume", out var imbVolStats);
            // VolAtAnchorRatio is used when it is positive and MinImbalanceVolAtSignal otherwise.
            // For example, a signal with VolAtAnchorRatio 0 and MinImbalanceVolAtSignal 40
            // contributes 40.
            AddProfileDimensionRow(rows, "MinImbalanceVolume", "Min Imbalance Vol", imbVolStats,
                s => s.VolAtAnchorRatio > 0m ? s.VolAtAnchorRatio : s.MinImbalanceVolAtSignal,
                footprintSignals, FormatImbVolSample, dims.MinImbalanceVolume, true, true);
            // Same last-row guard as for the imbalance ratio row, so the anchor note is never
            // attached to a different dimension.
            if (rows.Count > 0 && rows[rows.Count - 1].Key == "MinImbalanceVolume")
                rows[rows.Count - 1].AnchorNote = $"@{_aiSearchImbalanceVolumeAnchorRatio}% anchor min vol + percentile; 0 = most permissive";

            dims.Stats.TryGetValue("AbsorptionEdgePct", out var absEdgeStats);
            // This row samples zone volume, the same value as the Min Absorption Vol row, and
            // shares its formatter. Its percent candidates are therefore shown against volume
            // samples.
            AddProfileDimensionRow(rows, "AbsorptionEdgePct", "Absorption Edge %", absEdgeStats,
                GetAbsorptionEdgeSampleValue, footprintSignals, FormatAbsVolSample, dims.AbsorptionEdgePct, true, true);
            if (rows.Count > 0 && rows[rows.Count - 1].Key == "AbsorptionEdgePct")
            {
                // The note shows the smallest MinAbsorptionVolume candidate, or the chart field
                // when that list is empty. For example, candidates 200, 150 and 300 give "= 150".
                var minAbsVol = dims.MinAbsorptionVolume.Count > 0 ? dims.MinAbsorptionVolume.Min() : _minAbsorptionVolume;
                rows[rows.Count - 1].AnchorNote = $"pass vs MinAbsVol candidate min = {minAbsVol:F0}";
            }

            dims.Stats.TryGetValue("MinAbsorptionVolume", out var absVolStats);
            AddProfileDimensionRow(rows, "MinAbsorptionVolume", "Min Absorption Vol", absVolStats,
                s => s.AbsorptionZoneVolume, footprintSignals, FormatAbsVolSample, dims.MinAbsorptionVolume, true, true);

            dims.Stats.TryGetValue("AbsorptionCloseRejectPct", out var closeRejStats);
            AddProfileDimensionRow(rows, "AbsorptionCloseRejectPct", "Close Reject %", closeRejStats,
                s => s.CloseRejectPct, footprintSignals, FormatCloseRejSample, dims.AbsorptionCloseRejectPct, true, true);

            // The Risk Reward and Stacked Levels rows carry no source values or pass-rate notes,
            // and they keep the default StrictHigher. They are added even when no stats exist.
            rows.Add(new ProfileDimensionRowModel
            {
                Key = "RiskReward",
                DisplayName = "Risk Reward",
                StatsLine = $"RR chart={_riskRewardRatio}",
                AnchorNote = "Comma-separated; includes current chart value by default",
                MinSampleText = "—",
                MaxSampleText = "—",
                CandidatesText = JoinCandidates(dims.RiskRewardRatio),
                Editable = true
            });
            rows.Add(new ProfileDimensionRowModel
            {
                Key = "StackedLevels",
                DisplayName = "Stacked Levels",
                StatsLine = $"Stacked chart={_stackedImbalanceLevels}",
                AnchorNote = "Comma-separated integers",
                MinSampleText = "—",
                MaxSampleText = "—",
                CandidatesText = JoinCandidates(dims.StackedImbalanceLevels),
                Editable = true
            });
            return rows;
        }

        /// <summary>
        /// One row per profiled dimension: its stats, the signals with the smallest and largest
        /// sample, the candidates and their pass rates. No row is added when the dimension has
        /// neither stats nor candidates.
        /// </summary>
        private void AddProfileDimensionRow(
            List<ProfileDimensionRowModel> rows,
            string key,
            string displayName,
            DimensionStats? stats,
            Func<RawSignalFeature, decimal> sample,
            List<RawSignalFeature> signals,
            Func<RawSignalFeature?, string> formatSample,
            List<decimal> candidates,
            bool editable,
            bool strictHigher)
        {
            if (stats == null && candidates.Count == 0)
                return;

            // Source values keep the order of the given signals. The candidate text is computed
            // once, so the row and the fallback pass-rate calculation use the same string.
            // Pass-rate notes already present in the stats take priority over computing them here.
            var (minSignal, maxSignal) = SignalExtremes(signals, sample);
            var sourceValues = signals.Select(sample).ToList();
            var candidatesText = JoinCandidates(candidates);
            rows.Add(new ProfileDimensionRowModel
            {
                Key = key,
                DisplayName = displayName,
                StatsLine = stats?.FormatStatsLine() ?? "—",
                AnchorNote = BuildAnchorNote(stats),
                MinSampleText = formatSample(minSignal),
                MaxSampleText = formatSample(maxSignal),
                CandidatesText = candidatesText,
                PassRateNotes = !string.IsNullOrEmpty(stats?.PassRateNotes)
                    ? stats!.PassRateNotes
                    : ProfileDimensionRowModel.ComputePassRateNotes(candidatesText, sourceValues, strictHigher),
                StrictHigher = strictHigher,
                SourceValues = sourceValues,
                Editable = editable
            });
        }

        /// <summary>The absorption edge is judged by the zone volume it captures.</summary>
        private static decimal GetAbsorptionEdgeSampleValue(RawSignalFeature s) => s.AbsorptionZoneVolume;

        /// <summary>
        /// Each candidate list is copied into a new list, so adding to or removing from the clone's
        /// lists leaves src unchanged. The three nullable search-enable flags are copied by value.
        /// </summary>
        private static ParamSearchDimensions CloneDimensions(ParamSearchDimensions src)
        {
            var d = new ParamSearchDimensions
            {
                RiskRewardRatio = new List<decimal>(src.RiskRewardRatio),
                MaxLookaheadBars = new List<int>(src.MaxLookaheadBars),
                SideModes = new List<string>(src.SideModes),
                VwapModes = new List<string>(src.VwapModes),
                FootprintModes = new List<FootprintFilterMode>(src.FootprintModes),
                ImbalanceRatioPct = new List<decimal>(src.ImbalanceRatioPct),
                MinImbalanceVolume = new List<decimal>(src.MinImbalanceVolume),
                StackedImbalanceLevels = new List<int>(src.StackedImbalanceLevels),
                AbsorptionEdgePct = new List<decimal>(src.AbsorptionEdgePct),
                MinAbsorptionVolume = new List<decimal>(src.MinAbsorptionVolume),
                AbsorptionCloseRejectPct = new List<decimal>(src.AbsorptionCloseRejectPct),
                UseDeltaConfirm = new List<bool>(src.UseDeltaConfirm),
                MinTotalVolume = new List<decimal>(src.MinTotalVolume),
                DeltaLongMin = new List<decimal>(src.DeltaLongMin),
                DeltaShortMax = new List<decimal>(src.DeltaShortMax),
                SearchEnableVolumeFilter = src.SearchEnableVolumeFilter,
                SearchEnableDeltaLongFilter = src.SearchEnableDeltaLongFilter,
                SearchEnableDeltaShortFilter = src.SearchEnableDeltaShortFilter
            };
            // Stats entries are written key by key into the clone's own dictionary, and each value
            // is assigned as it is.
            foreach (var kv in src.Stats)
                d.Stats[kv.Key] = kv.Value;
            return d;
        }

        /// <summary>
        /// Writes one row's edited candidate text into the matching dims list. A row with Editable
        /// false counts as success and changes nothing, and so does an unknown key, which falls
        /// through the switch. Five threshold keys go through CollapseUniformPassRateCandidates
        /// with the row's source values and direction. Imbalance ratio, imbalance volume,
        /// absorption edge and risk reward take the parsed list as it is.
        /// </summary>
        private static bool TryApplyRowCandidates(ProfileDimensionRowModel row, ParamSearchDimensions dims, out string error)
        {
            error = "";
            if (!row.Editable) return true;
            // Every editable row, Stacked Levels included, must first yield at least one decimal,
            // otherwise the row fails with "empty candidate list".
            var parts = ParseDecimalList(row.CandidatesText);
            if (parts.Count == 0)
            {
                error = row.DisplayName + ": empty candidate list";
                return false;
            }

            switch (row.Key)
            {
                case "MinTotalVolume":
                    // These reductions use the SourceValues and StrictHigher stored on the row
                    // when it was built, so a row restored without its samples has nothing to
                    // compare the candidates against.
                    dims.MinTotalVolume = CollapseUniformPassRateCandidates(parts, row.SourceValues, row.StrictHigher);
                    break;
                case "DeltaLongMin":
                    dims.DeltaLongMin = CollapseUniformPassRateCandidates(parts, row.SourceValues, row.StrictHigher);
                    break;
                case "DeltaShortMax":
                    dims.DeltaShortMax = CollapseUniformPassRateCandidates(parts, row.SourceValues, row.StrictHigher);
                    break;
                case "ImbalanceRatioPct":
                    dims.ImbalanceRatioPct = parts;
                    break;
                case "MinImbalanceVolume":
                    dims.MinImbalanceVolume = parts;
                    break;
                case "AbsorptionEdgePct":
                    dims.AbsorptionEdgePct = parts;
                    break;
                case "MinAbsorptionVolume":
                    dims.MinAbsorptionVolume = CollapseUniformPassRateCandidates(parts, row.SourceValues, row.StrictHigher);
                    break;
                case "AbsorptionCloseRejectPct":
                    dims.AbsorptionCloseRejectPct = CollapseUniformPassRateCandidates(parts, row.SourceValues, row.StrictHigher);
                    break;
                case "RiskReward":
                    dims.RiskRewardRatio = parts;
                    break;
                case "StackedLevels":
                    // Stacked levels are parsed a second time as integers, and this parse can come
                    // back empty even after the decimal parse succeeded.
                    var intParts = ParseIntList(row.CandidatesText);
                    if (intParts.Count == 0)
                    {
                        error = row.DisplayName + ": empty candidate list";
                        return false;
                    }
                    dims.StackedImbalanceLevels = intParts;
                    break;
            }
            return true;
        }

        private void ApplyChartStopTicksToTrialConfig(ParamSearchTrialConfig cfg)
        {
            // Overwrites any stop-tick bounds already in cfg with the chart's current values.
            cfg.MinStopTicks = _minStopTicks;
            cfg.MaxStopTicks = _maxStopTicks;
        }

        /// <summary>
        /// Returns the element at index Count/2 in the list's own order, without sorting; an empty
        /// list gives 0. For example, [1.5, 2, 3] gives 2, and [3, 1, 2, 4] gives index 2, which is
        /// 2.
        /// </summary>
        private static decimal MedianCandidate(IReadOnlyList<decimal> candidates)
        {
            if (candidates.Count == 0) return 0m;
            return candidates[candidates.Count / 2];
        }

        /// <summary>
        /// Errors from TryApplyRowCandidates are discarded here. A row that fails to parse leaves
        /// its list empty, and the chart's current field then fills it below.
        /// </summary>
        private ParamSearchTrialConfig BuildPreviewConfigFromDialog(ProfileConfirmPreviewRequest req)
        {
            var dims = new ParamSearchDimensions();
            foreach (var row in req.Rows)
                TryApplyRowCandidates(row, dims, out _);
            var modes = req.Modes;
            // When no VWAP mode is selected, every offered mode is used, and the first one becomes
            // the preview's mode.
            dims.VwapModes = modes.SelectedVwapModes.Count > 0
                ? modes.SelectedVwapModes.ToList()
                : modes.AllVwapModes.ToList();
            dims.FootprintModes = new List<FootprintFilterMode>();
            foreach (var s in modes.SelectedFootprintModes)
            {
                // Mode names are matched case-insensitively and unknown names are skipped. If none
                // parse, the chart's own footprint mode is used.
                if (Enum.TryParse<FootprintFilterMode>(s, ignoreCase: true, out var f))
                    dims.FootprintModes.Add(f);
            }
            if (dims.FootprintModes.Count == 0)
                dims.FootprintModes.Add(_footprintFilterMode);
            dims.UseDeltaConfirm = new List<bool> { modes.UseDeltaConfirm };
            if (dims.RiskRewardRatio.Count == 0) dims.RiskRewardRatio.Add(_riskRewardRatio);
            if (dims.MinTotalVolume.Count == 0) dims.MinTotalVolume.Add(_minTotalVolume);
            if (dims.DeltaLongMin.Count == 0) dims.DeltaLongMin.Add(_deltaLongMinThreshold);
            if (dims.DeltaShortMax.Count == 0) dims.DeltaShortMax.Add(_deltaShortMaxThreshold);
            if (dims.ImbalanceRatioPct.Count == 0) dims.ImbalanceRatioPct.Add(_imbalanceRatioPct);
            if (dims.MinImbalanceVolume.Count == 0) dims.MinImbalanceVolume.Add(_minImbalanceVolume);
            if (dims.StackedImbalanceLevels.Count == 0) dims.StackedImbalanceLevels.Add(_stackedImbalanceLevels);
            if (dims.AbsorptionEdgePct.Count == 0) dims.AbsorptionEdgePct.Add(_absorptionEdgePct);
            if (dims.MinAbsorptionVolume.Count == 0) dims.MinAbsorptionVolume.Add(_minAbsorptionVolume);
            if (dims.AbsorptionCloseRejectPct.Count == 0) dims.AbsorptionCloseRejectPct.Add(_absorptionCloseRejectPct);
            // Lookahead and side mode always come from the chart's current settings here, whatever
            // candidate lists the setup held.
            dims.MaxLookaheadBars = new List<int> { _maxLookaheadBars };
            dims.SideModes = new List<string> { CaptureCurrentTrialConfig().SideMode };

            // The preview is a single trial: the middle candidate of each numeric list, the first
            // entry of each mode list, the dialog's filter switches and the chart's stop-tick
            // bounds. For stacked levels, the same Count/2 rule is applied inline.
            return new ParamSearchTrialConfig
            {
                RiskRewardRatio = MedianCandidate(dims.RiskRewardRatio),
                MaxLookaheadBars = dims.MaxLookaheadBars[0],
                SideMode = dims.SideModes[0],
                VwapMode = dims.VwapModes[0],
                FootprintFilterMode = dims.FootprintModes[0],
                ImbalanceRatioPct = MedianCandidate(dims.ImbalanceRatioPct),
                MinImbalanceVolume = MedianCandidate(dims.MinImbalanceVolume),
                StackedImbalanceLevels = dims.StackedImbalanceLevels[dims.StackedImbalanceLevels.Count / 2],
                AbsorptionEdgePct = MedianCandidate(dims.AbsorptionEdgePct),
                MinAbsorptionVolume = MedianCandidate(dims.MinAbsorptionVolume),
                AbsorptionCloseRejectPct = MedianCandidate(dims.AbsorptionCloseRejectPct),
                UseDeltaConfirmForAbsorption = modes.UseDeltaConfirm,
                EnableVolumeFilter = modes.EnableVolumeFilter,
                EnableDeltaLongFilter = modes.EnableDeltaLongFilter,
                EnableDeltaShortFilter = modes.EnableDeltaShortFilter,
                MinTotalVolume = MedianCandidate(dims.MinTotalVolume),
                DeltaLongMinThreshold = MedianCandidate(dims.DeltaLongMin),
                DeltaShortMaxThreshold = MedianCandidate(dims.DeltaShortMax),
                MinStopTicks = _minStopTicks,
                MaxStopTicks = _maxStopTicks
            };
        }

        /// <summary>
        /// Applies the rows and modes the same way as the preview, but it is static and adds no
        /// chart fallbacks. Lookahead and side mode are pinned to one entry each.
        /// </summary>
        private static long ComputeGridSizeFromDialog(ProfileConfirmPreviewRequest req)
        {
            var dims = new ParamSearchDimensions();
            foreach (var row in req.Rows)
                TryApplyRowCandidates(row, dims, out _);
            var modes = req.Modes;
            dims.VwapModes = modes.SelectedVwapModes.Count > 0
                ? modes.SelectedVwapModes.ToList()
                : modes.AllVwapModes.ToList();
            dims.FootprintModes = new List<FootprintFilterMode>();
            foreach (var s in modes.SelectedFootprintModes)
            {
                if (Enum.TryParse<FootprintFilterMode>(s, ignoreCase: true, out var f))
                    dims.FootprintModes.Add(f);
            }
            dims.UseDeltaConfirm = new List<bool> { modes.UseDeltaConfirm };
            dims.MaxLookaheadBars = new List<int> { 1 };
            dims.SideModes = new List<string> { "LongShort" };
            // Returns 0 when risk reward, stacked levels, VWAP or footprint modes are empty. This
            // happens, for example, when the RR row fails to parse or no selected footprint name
            // matches the enum.
            if (dims.RiskRewardRatio.Count == 0) return 0;
            if (dims.StackedImbalanceLevels.Count == 0) return 0;
            if (dims.VwapModes.Count == 0 || dims.FootprintModes.Count == 0) return 0;
            return dims.GridSize;
        }

        /// <summary>
        /// Copies only the dialog's mode choices and filter switches into an existing dims and
        /// leaves its numeric candidate lists untouched. Unlike the preview, it adds no fallback
        /// footprint mode, so the list can stay empty when no name parses.
        /// </summary>
        private static void ApplyDialogModesToDimensions(ProfileConfirmDialogResult dialog, ParamSearchDimensions dims)
        {
            var modes = dialog.Modes;
            dims.VwapModes = modes.SelectedVwapModes.Count > 0
                ? modes.SelectedVwapModes.ToList()
                : modes.AllVwapModes.ToList();
            dims.FootprintModes = new List<FootprintFilterMode>();
            foreach (var s in modes.SelectedFootprintModes)
            {
                if (Enum.TryParse<FootprintFilterMode>(s, ignoreCase: true, out var f))
                    dims.FootprintModes.Add(f);
            }
            dims.UseDeltaConfirm = new List<bool> { modes.UseDeltaConfirm };
            dims.SearchEnableVolumeFilter = modes.EnableVolumeFilter;
            dims.SearchEnableDeltaLongFilter = modes.EnableDeltaLongFilter;
            dims.SearchEnableDeltaShortFilter = modes.EnableDeltaShortFilter;
        }

        /// <summary>
        /// Builds the dialog's initial mode state. Footprint and VWAP modes come from dims when
        /// present and otherwise from the setup strings. Every offered mode starts selected, and
        /// the selected lists are separate copies from the offered ones.
        /// </summary>
        private ProfileModeSelectionModel BuildDefaultModeSelection(ParamSearchDimensions dims)
        {
            var fp = dims.FootprintModes.Select(f => f.ToString()).ToList();
            if (fp.Count == 0) fp = ParseStrList(_aiSearchFpModes);
            return new ProfileModeSelectionModel
            {
                AllVwapModes = dims.VwapModes.Count > 0 ? dims.VwapModes.ToList() : ParseStrList(_aiSearchVwapModes),
                SelectedVwapModes = dims.VwapModes.Count > 0 ? dims.VwapModes.ToList() : ParseStrList(_aiSearchVwapModes),
                AllFootprintModes = fp,
                SelectedFootprintModes = fp.ToList(),
                UseDeltaConfirm = dims.UseDeltaConfirm.FirstOrDefault(_useDeltaConfirmForAbsorption),
                EnableVolumeFilter = dims.SearchEnableVolumeFilter ?? _enableVolumeFilterForSearch,
                EnableDeltaLongFilter = dims.SearchEnableDeltaLongFilter ?? _enableDeltaLongFilterForSearch,
                EnableDeltaShortFilter = dims.SearchEnableDeltaShortFilter ?? _enableDeltaShortFilterForSearch
            };
        }

        private ChartProfileResult BuildProfileForConfirm()
        {
            // The chart is profiled only in AutoFromChart mode, and there it may fall back to
            // manual dimensions. Every other source goes straight to the manual dimensions.
            if (_aiSearchParameterSource != AiSearchParameterSourceMode.AutoFromChart)
                return BuildManualDimensions();
            return BuildChartProfile(allowManualFallback: true);
        }

        /// <summary>
        /// Snapshots every AI search setup field so the setup window starts from the current
        /// values. ApplyAiSearchSetupState writes the edited values back.
        /// </summary>
        private AiSearchSetupState CaptureAiSearchSetupState()
        {
            return new AiSearchSetupState
            {
                MaxTrials = _aiSearchMaxTrials,
                MinTotalTrades = _aiSearchMinTotalTrades,
                ParameterSource = _aiSearchParameterSource,
                Optimizer = _aiSearchOptimizer,
                CandidateMode = _aiSearchCandidateMode,
                TrimPercent = _aiSearchTrimPercent,
                PercentileSteps = _aiSearchPercentileSteps,
                SigmaSteps = _aiSearchSigmaSteps,
                ImbalanceRatioGrid = _aiSearchImbalanceRatioGrid,
                ImbalanceVolumeAnchorRatio = _aiSearchImbalanceVolumeAnchorRatio,
                CloseRejectFallbackGrid = _aiSearchCloseRejectFallbackGrid,
                ExplorationRatio = _aiSearchExplorationRatio,
                RrList = _aiSearchRrList,
                LookaheadList = _aiSearchLookaheadList,
                SideModes = _aiSearchSideModes,
                VwapModes = _aiSearchVwapModes,
                FpModes = _aiSearchFpModes,
                ImbalanceRatioList = _aiSearchImbalanceRatioList,
                MinImbalanceVolumeList = _aiSearchMinImbalanceVolumeList,
                StackedLevelsList = _aiSearchStackedLevelsList,
                AbsorptionEdgePctList = _aiSearchAbsorptionEdgePctList,
                MinAbsorptionVolumeList = _aiSearchMinAbsorptionVolumeList,
                AbsorptionCloseRejectPctList = _aiSearchAbsorptionCloseRejectPctList,
                UseDeltaConfirmList = _aiSearchUseDeltaConfirmList,
                MinVolumeList = _aiSearchMinVolumeList,
                DeltaLongList = _aiSearchDeltaLongList,
                DeltaShortList = _aiSearchDeltaShortList,
                EnableVolumeFilter = _enableVolumeFilterForSearch,
                EnableDeltaLongFilter = _enableDeltaLongFilterForSearch,
                EnableDeltaShortFilter = _enableDeltaShortFilterForSearch,
                ScoreWeightsJson = _aiSearchScoreWeightsJson
            };
        }

        private void ApplyAiSearchSetupState(AiSearchSetupState s)
        {
            // Out-of-range values are clamped rather than rejected. For example, 3 trials become
            // 10, 9000 become 5000, and an exploration ratio of 0.8 becomes 0.5.
            _aiSearchMaxTrials = Math.Max(10, Math.Min(5000, s.MaxTrials));
            _aiSearchMinTotalTrades = Math.Max(0, Math.Min(MaxAiSearchMinTotalTrades, s.MinTotalTrades));
            _aiSearchParameterSource = s.ParameterSource;
            _aiSearchOptimizer = s.Optimizer;
            _aiSearchCandidateMode = s.CandidateMode;
            _aiSearchTrimPercent = Math.Max(0, Math.Min(40, s.TrimPercent));
            // A null list string is stored as an empty string, so the fields read later are never
            // null.
            _aiSearchPercentileSteps = s.PercentileSteps ?? "";
            _aiSearchSigmaSteps = s.SigmaSteps ?? "";
            _aiSearchImbalanceRatioGrid = s.ImbalanceRatioGrid ?? "";
            _aiSearchImbalanceVolumeAnchorRatio = Math.Max(100, Math.Min(500, s.ImbalanceVolumeAnchorRatio));
            _aiSearchCloseRejectFallbackGrid = s.CloseRejectFallbackGrid ?? "";
            _aiSearchExplorationRatio = Math.Max(0.1, Math.Min(0.5, s.ExplorationRatio));
            _aiSearchRrList = s.RrList ?? "";
            _aiSearchLookaheadList = s.LookaheadList ?? "";
            _aiSearchSideModes = s.SideModes ?? "";
            _aiSearchVwapModes = s.VwapModes ?? "";
            _aiSearchFpModes = s.FpModes ?? "";
            _aiSearchImbalanceRatioList = s.ImbalanceRatioList ?? "";
            _aiSearchMinImbalanceVolumeList = s.MinImbalanceVolumeList ?? "";
            _aiSearchStackedLevelsList = s.StackedLevelsList ?? "";
            _aiSearchAbsorptionEdgePctList = s.AbsorptionEdgePctList ?? "";
            _aiSearchMinAbsorptionVolumeList = s.MinAbsorptionVolumeList ?? "";
            _aiSearchAbsorptionCloseRejectPctList = s.AbsorptionCloseRejectPctList ?? "";
            _aiSearchUseDeltaConfirmList = s.UseDeltaConfirmList ?? "";
            _aiSearchMinVolumeList = s.MinVolumeList ?? "";
            _aiSearchDeltaLongList = s.DeltaLongList ?? "";
            _aiSearchDeltaShortList = s.DeltaShortList ?? "";
            _enableVolumeFilterForSearch = s.EnableVolumeFilter;
            _enableDeltaLongFilterForSearch = s.EnableDeltaLongFilter;
            _enableDeltaShortFilterForSearch = s.EnableDeltaShortFilter;
            _aiSearchScoreWeightsJson = s.ScoreWeightsJson ?? "";
        }

        /// <summary>
        /// Returns false and leaves the setup unchanged when there is no WPF Application or
        /// dispatcher, or when the window is cancelled.
        /// </summary>
        private bool TryShowAiSearchSetupDialog(out bool previewOnly)
        {
            previewOnly = false;
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null) return false;

            AiSearchSetupDialogResult? dialogResult = null;
            var initial = CaptureAiSearchSetupState();
            // Invoke runs the window on the UI thread and waits for it, so dialogResult has been
            // set before it is checked below.
            app.Dispatcher.Invoke(() =>
            {
                var win = new AiSearchSetupFloatWindow(initial);
                // ShowDialog returns a nullable bool, and only true keeps the window's result;
                // false or null counts as cancelled.
                dialogResult = win.ShowDialog() == true ? win.Result : null;
            });

            if (dialogResult == null || !dialogResult.Confirmed)
                return false;

            // The edited state is applied before previewOnly is set, so a preview-only run also
            // changes the stored setup, and the method returns true in both cases.
            ApplyAiSearchSetupState(dialogResult.State);
            previewOnly = dialogResult.PreviewOnly;
            return true;
        }
    }
}
