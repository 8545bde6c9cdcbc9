/*
 * Confirms a parameter profile built from the chart in a modal WPF dialog, turns the confirmed
 * dimensions into trial configurations, exposes the stored AI-search settings as hidden
 * parameters, and resets trading and statistics state for silent trials.
 * TryConfirmProfileForSearch and RunProfilePreview keep building a profile and reopening the
 * dialog for as long as the user asks to reprofile. ShowProfileConfirmDialog writes accepted
 * dimensions, weights and the bar index into shared fields, and ResolveSearchDimensions reuses
 * them only while CurrentBar still equals that bar. Trial configs come either from a full
 * Cartesian product of the dimension lists or from an index vector through dims.TryBuildConfig.
 * RecalculateValues is skipped while the suppression depth counter is above zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Strategies.Chart;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Settings;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;
using ATAS.Strategies;

#nullable enable
namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Shows the confirm dialog and checks its result. Accepted is set true only at the end,
        /// and only then are the shared confirmed fields written. Cancel, a reprofile request, a
        /// row error or a bad weight total return early and leave those fields untouched.
        /// </summary>
        private ProfileConfirmOutcome ShowProfileConfirmDialog(ChartProfileResult profile, ProfileConfirmEntryMode mode)
        {
            var outcome = new ProfileConfirmOutcome();
            var app = Application.Current;
            // With no WPF application or dispatcher the dialog cannot be shown, so the outcome is
            // reported as not accepted.
            if (app?.Dispatcher == null)
            {
                outcome.Accepted = false;
                return outcome;
            }

            // Every signal that is not Long counts as short, so 30 signals with 18 Long give a
            // short count of 12.
            int longCount = profile.Signals.Count(s => s.Direction == RawSignalDirection.Long);
            int shortCount = profile.Signals.Count - longCount;
            // Each flag adds a leading space, and the string is trimmed when passed on, so both
            // flags become "FALLBACK_MANUAL FP_PROFILE_SKIPPED".
            string flags = "";
            if (profile.UsedManualFallback) flags += " FALLBACK_MANUAL";
            if (profile.FootprintProfileSkipped) flags += " FP_PROFILE_SKIPPED";
            // Weights from an earlier confirmation take priority; the result of ParseScoreWeights
            // is used only when none have been confirmed.
            var weights = ToProfileWeights(_confirmedScoreWeights ?? ParseScoreWeights());
            ProfileConfirmDialogResult? dialogResult = null;
            var modeSelection = BuildDefaultModeSelection(profile.Dimensions);
            // Dispatcher.Invoke runs the lambda synchronously on the UI thread and blocks this
            // thread until the dialog closes, so dialogResult is already set when it is read
            // below.
            app.Dispatcher.Invoke(() =>
            {
                string candMode = _aiSearchCandidateMode == AiSearchCandidateMode.Percentile ? "Percentile" : "Sigma";
                // The capital shown defaults to 10000 when _initialCapital is not positive. The
                // last argument lets the dialog ask for a recomputed grid size while it is open.
                var floatWin = new ProfileConfirmFloatWindow(
                    profile.Signals.Count,
                    longCount,
                    shortCount,
                    flags.Trim(),
                    profile.Rows,
                    weights,
                    mode == ProfileConfirmEntryMode.Search,
                    candMode,
                    _aiSearchTrimPercent,
                    modeSelection,
                    profile.Dimensions.GridSize,
                    _aiSearchMaxTrials,
                    CurrentBar,
                    _initialCapital > 0m ? _initialCapital : 10000m,
                    req => ComputeGridSizeFromDialog(req));
                // Only a ShowDialog result of true keeps floatWin.Result; closing or cancelling
                // leaves dialogResult null.
                dialogResult = floatWin.ShowDialog() == true ? floatWin.Result : null;
            });

            if (dialogResult == null) return outcome;
            // The reprofile check comes before Confirmed, so a reprofile request wins even if the
            // dialog also marked the result confirmed; callers loop on Reprofile.
            if (dialogResult.ReprofileRequested)
            {
                outcome.Reprofile = true;
                return outcome;
            }

            if (!dialogResult.Confirmed) return outcome;

            // Row edits go into a clone, so a failing row leaves profile.Dimensions unchanged. The
            // first failing row raises an alert and returns without saving anything.
            var confirmed = CloneDimensions(profile.Dimensions);
            foreach (var row in dialogResult.Rows)
            {
                if (!TryApplyRowCandidates(row, confirmed, out string rowError))
                {
                    AddAlert($"画像确认失败: {rowError}");
                    return outcome;
                }
            }
            // The weights must total exactly 100, for example 30+20+20+10+10+10. The rows are
            // checked first, so a row error is reported before a weight error.
            if (dialogResult.Weights.Sum != 100)
            {
                AddAlert("画像确认失败: 权重合计须为 100");
                return outcome;
            }

            // Mode choices from the dialog are applied only after every row and the weight total
            // have passed their checks.
            ApplyDialogModesToDimensions(dialogResult, confirmed);

            outcome.Accepted = true;
            outcome.StartSearch = dialogResult.StartSearch;
            outcome.WorkloadAcknowledged = dialogResult.WorkloadAcknowledged;
            outcome.Dimensions = confirmed;
            outcome.Weights = FromProfileWeights(dialogResult.Weights);
            // A capital that is not positive falls back to 10000. The value is also stored in
            // _aiSearchInitialCapital for the search run.
            outcome.InitialCapital = dialogResult.InitialCapital > 0m ? dialogResult.InitialCapital : 10000m;
            _aiSearchInitialCapital = outcome.InitialCapital;
            _confirmedDimensions = confirmed;
            _confirmedScoreWeights = outcome.Weights;
            // Recording the bar ties this confirmation to the current CurrentBar;
            // ResolveSearchDimensions ignores it once a new bar has arrived.
            _confirmedAtBar = CurrentBar;
            return outcome;
        }

        /// <summary>
        /// Copies all six weight fields field by field into the dialog's model; FromProfileWeights
        /// below does the reverse.
        /// </summary>
        private static ProfileScoreWeightsModel ToProfileWeights(ScoreWeights w) =>
            new ProfileScoreWeightsModel
            {
                WinRate = w.WinRate,
                TradeCount = w.TradeCount,
                NetProfit = w.NetProfit,
                Drawdown = w.Drawdown,
                Ev = w.Ev,
                Stability = w.Stability
            };

        private static ScoreWeights FromProfileWeights(ProfileScoreWeightsModel w) =>
            new ScoreWeights
            {
                WinRate = w.WinRate,
                TradeCount = w.TradeCount,
                NetProfit = w.NetProfit,
                Drawdown = w.Drawdown,
                Ev = w.Ev,
                Stability = w.Stability
            };

        /// <summary>
        /// Returns true only when the user accepts and chooses to start the search. profileNote
        /// always holds the summary of the last profile shown, even after a cancel. On rejection
        /// dims stays a new empty instance.
        /// </summary>
        private bool TryConfirmProfileForSearch(out ParamSearchDimensions dims, out string profileNote)
        {
            profileNote = "";
            dims = new ParamSearchDimensions();

            ChartProfileResult profile;
            ProfileConfirmOutcome outcome;
            do
            {
                // Each reprofile request builds a fresh profile, so the dialog always shows
                // current chart data.
                profile = BuildProfileForConfirm();
                profileNote = profile.Summary;
                outcome = ShowProfileConfirmDialog(profile, ProfileConfirmEntryMode.Search);
            }
            while (outcome.Reprofile);

            if (!outcome.Accepted || outcome.Dimensions == null) return false;
            // The workload acknowledgement is stored as soon as the profile is accepted, even when
            // the user only saves and no search starts.
            _profileConfirmWorkloadAcknowledged = outcome.WorkloadAcknowledged;
            dims = outcome.Dimensions;
            // 确认并保存 keeps the confirmed profile; only 确认并开始扫参 starts the search.
            return outcome.StartSearch;
        }

        /// <summary>
        /// Builds a header line (signal count, candidate mode, trim percent only in Percentile
        /// mode, and flags) followed by one line per dimension stat, giving the compact stats and
        /// then its candidates.
        /// </summary>
        private string FormatProfileSummary(
            List<RawSignalFeature> signals,
            ParamSearchDimensions dims,
            bool fpSkipped,
            bool manualFallback)
        {
            var sb = new StringBuilder();
            sb.Append($"Signals={signals.Count} | CANDIDATE_MODE={_aiSearchCandidateMode}");
            if (_aiSearchCandidateMode == AiSearchCandidateMode.Percentile)
                sb.Append($" trim={_aiSearchTrimPercent}%");
            if (manualFallback) sb.Append(" | FALLBACK_MANUAL (<20 signals)");
            if (fpSkipped) sb.Append(" | FP_PROFILE_SKIPPED");
            sb.AppendLine();
            foreach (var kv in dims.Stats)
            {
                sb.Append(kv.Value.FormatCompact());
                sb.Append(" => [");
                // At most 8 candidates are printed. With 10 candidates the first 8 appear followed
                // by ",...", and with exactly 8 there is no ellipsis.
                sb.Append(string.Join(",", kv.Value.Candidates.Take(8)));
                if (kv.Value.Candidates.Count > 8) sb.Append(",...");
                sb.Append(']');
                if (!string.IsNullOrWhiteSpace(kv.Value.PassRateNotes))
                {
                    sb.Append(" | ");
                    sb.Append(kv.Value.PassRateNotes);
                }
                sb.AppendLine();
            }
            // Trim removes the trailing newline added after the last stat line.
            return sb.ToString().Trim();
        }


        /// <summary>
        /// Runs the confirm dialog in PreviewOnly mode. An accepted result is saved to the shared
        /// confirmed fields by ShowProfileConfirmDialog, but StartSearch is ignored here, so no
        /// search starts.
        /// </summary>
        private void RunProfilePreview(bool skipSetup = false)
        {
            if (!IsLicenseActive)
            {
                AiParamSearchLastResult = "FAIL: License inactive";
                return;
            }

            // At least 20 bars are needed; at CurrentBar 19 the preview fails with a status
            // message.
            if (CurrentBar < 20)
            {
                AiParamSearchLastResult = "FAIL: Not enough bars";
                return;
            }

            // The setup dialog is skipped only when skipSetup is true; if it is declined, nothing
            // else runs.
            if (!skipSetup && !TryShowAiSearchSetupDialog(out _)) return;

            ChartProfileResult profile;
            ProfileConfirmOutcome outcome;
            do
            {
                profile = BuildProfileForConfirm();
                outcome = ShowProfileConfirmDialog(profile, ProfileConfirmEntryMode.PreviewOnly);
            }
            while (outcome.Reprofile);

            if (outcome.Accepted)
            {
                // The saved status uses the summary of the last profile built in the loop, which
                // is the one the user accepted.
                AiParamSearchLastResult = $"{DateTime.Now:HH:mm:ss} | PROFILE_CONFIRMED\n{profile.Summary}";
                AddAlert("画像已确认并保存");
            }
        }

        /// <summary>
        /// Checks three sources in order. First is the confirmed dimensions, used only if they were
        /// confirmed on the current bar: confirmed at bar 500 with CurrentBar at 501 falls through.
        /// Next is the manual Cartesian lists, which leave profileNote empty. Last is a freshly
        /// built chart profile.
        /// </summary>
        private ParamSearchDimensions ResolveSearchDimensions(out string profileNote)
        {
            profileNote = "";
            if (_confirmedDimensions != null && _confirmedAtBar == CurrentBar)
            {
                profileNote = _lastChartProfile?.Summary ?? "Confirmed profile";
                return _confirmedDimensions;
            }

            if (_aiSearchParameterSource == AiSearchParameterSourceMode.ManualCartesian)
            {
                return BuildManualDimensions().Dimensions;
            }

            var prof = BuildChartProfile(true);
            profileNote = prof.Summary;
            if (prof.UsedManualFallback)
                AddAlert("原始信号 < 20，已回退到手填参数列表");
            return prof.Dimensions;
        }

        /// <summary>
        /// Resolves one trial from an index vector through dims.TryBuildConfig and returns null
        /// when the vector does not fit the dimensions. The three filter switches use the dims
        /// override when it is set and the indicator-level default otherwise. Chart stop ticks are
        /// applied last.
        /// </summary>
        private ParamSearchTrialConfig? TryBuildTrialConfigFromIndices(ParamSearchDimensions dims, int[] idx)
        {
            if (!dims.TryBuildConfig(idx, out var cfg))
                return null;
            cfg.EnableVolumeFilter = dims.SearchEnableVolumeFilter ?? _enableVolumeFilterForSearch;
            cfg.EnableDeltaLongFilter = dims.SearchEnableDeltaLongFilter ?? _enableDeltaLongFilterForSearch;
            cfg.EnableDeltaShortFilter = dims.SearchEnableDeltaShortFilter ?? _enableDeltaShortFilterForSearch;
            ApplyChartStopTicksToTrialConfig(cfg);
            return cfg;
        }

        /// <summary>
        /// Wraps the Try variant for callers that treat a bad index vector as a programming error.
        /// </summary>
        private ParamSearchTrialConfig BuildTrialConfigFromIndices(ParamSearchDimensions dims, int[] idx)
        {
            var cfg = TryBuildTrialConfigFromIndices(dims, idx);
            if (cfg == null)
                throw new ArgumentOutOfRangeException(nameof(idx), "Invalid optimizer index vector for current dimensions.");
            return cfg;
        }

        /// <summary>
        /// Enumerates the full Cartesian product of 15 lists, so the count is the product of their
        /// lengths. Three RR values, two lookahead values and single values elsewhere give 6
        /// configs. Any empty list gives zero configs, and the count grows multiplicatively with
        /// each list.
        /// </summary>
        private List<ParamSearchTrialConfig> BuildSearchSpaceFromDimensions(ParamSearchDimensions dims)
        {
            var configs = new List<ParamSearchTrialConfig>();

            foreach (var rr in dims.RiskRewardRatio)
            foreach (var lookahead in dims.MaxLookaheadBars)
            foreach (var side in dims.SideModes)
            foreach (var vwap in dims.VwapModes)
            foreach (var fp in dims.FootprintModes)
            foreach (var imbRatio in dims.ImbalanceRatioPct)
            foreach (var minImbVol in dims.MinImbalanceVolume)
            foreach (var stackedLevels in dims.StackedImbalanceLevels)
            foreach (var absEdge in dims.AbsorptionEdgePct)
            foreach (var minAbsVol in dims.MinAbsorptionVolume)
            foreach (var absCloseRej in dims.AbsorptionCloseRejectPct)
            foreach (var useDelta in dims.UseDeltaConfirm)
            foreach (var vol in dims.MinTotalVolume)
            foreach (var dlMin in dims.DeltaLongMin)
            foreach (var dsMax in dims.DeltaShortMax)
            {
                configs.Add(new ParamSearchTrialConfig
                {
                    RiskRewardRatio = rr,
                    MaxLookaheadBars = lookahead,
                    SideMode = side,
                    VwapMode = vwap,
                    FootprintFilterMode = fp,
                    ImbalanceRatioPct = imbRatio,
                    MinImbalanceVolume = minImbVol,
                    StackedImbalanceLevels = stackedLevels,
                    AbsorptionEdgePct = absEdge,
                    MinAbsorptionVolume = minAbsVol,
                    AbsorptionCloseRejectPct = absCloseRej,
                    UseDeltaConfirmForAbsorption = useDelta,
                    EnableVolumeFilter = dims.SearchEnableVolumeFilter ?? _enableVolumeFilterForSearch,
                    MinTotalVolume = vol,
                    EnableDeltaLongFilter = dims.SearchEnableDeltaLongFilter ?? _enableDeltaLongFilterForSearch,
                    DeltaLongMinThreshold = dlMin,
                    EnableDeltaShortFilter = dims.SearchEnableDeltaShortFilter ?? _enableDeltaShortFilterForSearch,
                    DeltaShortMaxThreshold = dsMax,
                    MinStopTicks = _minStopTicks,
                    MaxStopTicks = _maxStopTicks,
                });
            }
            return configs;
        }

        /// <summary>
        /// A zero or negative value on either side skips the ordering check. So (0, 5) is valid,
        /// (3, 8) is valid and (8, 5) is not.
        /// </summary>
        private static bool IsValidStopTickCombo(int minStop, int maxStop)
        {
            if (minStop <= 0 || maxStop <= 0) return true;
            return minStop <= maxStop;
        }

        /// <summary>
        /// Acts as a one-shot button. Setting it true runs RunAiParamSearch synchronously and then
        /// resets it to false, so it reads true only during the run. Setting it false does nothing
        /// but store false.
        /// </summary>
        [Browsable(false)]
        [Display(Name = "立即开始 AI 扫参", GroupName = "AI扫参", Order = 1,
            Description = "在当前图表上一键扫参（须先停止策略）。")]
        [Parameter]
        public bool StartAiParamSearchNow
        {
            get => _startAiParamSearchNow;
            set
            {
                if (!value)
                {
                    _startAiParamSearchNow = false;
                    return;
                }

                _startAiParamSearchNow = true;
                RunAiParamSearch();
                _startAiParamSearchNow = false;
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public int AiSearchMaxTrials
        {
            get => _aiSearchMaxTrials;
            // Clamps to 10–5000, so 3 becomes 10 and 20000 becomes 5000.
            set => _aiSearchMaxTrials = Math.Max(10, Math.Min(5000, value));
        }

        [Browsable(false)]
        [Display(Name = "扫参最大K线数", GroupName = "AI扫参", Order = 3,
            Description = "0=使用全部历史K线；>0 时 silent trial 仅回测最近 N 根（画像仍用全量信号）。")]
        [Parameter]
        public int AiSearchMaxBars
        {
            get => _aiSearchMaxBars;
            // Clamps to 0–200000; 0 keeps the whole history, as the description states.
            set => _aiSearchMaxBars = Math.Max(0, Math.Min(200000, value));
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public int AiSearchMinTotalTrades
        {
            get => _aiSearchMinTotalTrades;
            // Clamped between zero and MaxAiSearchMinTotalTrades.
            set => _aiSearchMinTotalTrades = Math.Max(0, Math.Min(MaxAiSearchMinTotalTrades, value));
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchRrList
        {
            get => _aiSearchRrList;
            // The list-valued settings below normalise null to an empty string, so readers never
            // see null.
            set => _aiSearchRrList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchLookaheadList
        {
            get => _aiSearchLookaheadList;
            set => _aiSearchLookaheadList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchSideModes
        {
            get => _aiSearchSideModes;
            set => _aiSearchSideModes = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchVwapModes
        {
            get => _aiSearchVwapModes;
            set => _aiSearchVwapModes = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchFpModes
        {
            get => _aiSearchFpModes;
            set => _aiSearchFpModes = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchImbalanceRatioList
        {
            get => _aiSearchImbalanceRatioList;
            set => _aiSearchImbalanceRatioList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchMinImbalanceVolumeList
        {
            get => _aiSearchMinImbalanceVolumeList;
            set => _aiSearchMinImbalanceVolumeList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchStackedLevelsList
        {
            get => _aiSearchStackedLevelsList;
            set => _aiSearchStackedLevelsList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchAbsorptionEdgePctList
        {
            get => _aiSearchAbsorptionEdgePctList;
            set => _aiSearchAbsorptionEdgePctList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchMinAbsorptionVolumeList
        {
            get => _aiSearchMinAbsorptionVolumeList;
            set => _aiSearchMinAbsorptionVolumeList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchAbsorptionCloseRejectPctList
        {
            get => _aiSearchAbsorptionCloseRejectPctList;
            set => _aiSearchAbsorptionCloseRejectPctList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchUseDeltaConfirmList
        {
            get => _aiSearchUseDeltaConfirmList;
            set => _aiSearchUseDeltaConfirmList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchMinVolumeList
        {
            get => _aiSearchMinVolumeList;
            set => _aiSearchMinVolumeList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchDeltaLongList
        {
            get => _aiSearchDeltaLongList;
            set => _aiSearchDeltaLongList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchDeltaShortList
        {
            get => _aiSearchDeltaShortList;
            set => _aiSearchDeltaShortList = value ?? "";
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool AiSearchEnableVolumeFilter
        {
            // These three switches are the defaults used whenever the matching nullable override
            // on the search dimensions is null.
            get => _enableVolumeFilterForSearch;
            set => _enableVolumeFilterForSearch = value;
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool AiSearchEnableDeltaLongFilter
        {
            get => _enableDeltaLongFilterForSearch;
            set => _enableDeltaLongFilterForSearch = value;
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public bool AiSearchEnableDeltaShortFilter
        {
            get => _enableDeltaShortFilterForSearch;
            set => _enableDeltaShortFilterForSearch = value;
        }
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Parameter]
        public string AiSearchScoreWeightsJson
        {
            get => _aiSearchScoreWeightsJson;
            // Raw weights JSON, null normalised to empty.
            set => _aiSearchScoreWeightsJson = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string AiParamSearchLastResult
        {
            get => _aiParamSearchLastResult;
            // Only this class can set the status text; null becomes empty.
            private set => _aiParamSearchLastResult = value ?? "";
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool AiParamSearchExportTopCsv
        {
            // Same one-shot pattern as StartAiParamSearchNow: true runs ExportTopTrialParamsCsv
            // and then resets to false. Without [Parameter] it is not saved with the other
            // settings.
            get => _aiParamSearchExportTopCsv;
            set
            {
                if (!value)
                {
                    _aiParamSearchExportTopCsv = false;
                    return;
                }

                _aiParamSearchExportTopCsv = true;
                ExportTopTrialParamsCsv();
                _aiParamSearchExportTopCsv = false;
            }
        }

        /// <summary>
        /// While any suppression scope is open, platform recalculation requests are dropped rather
        /// than deferred.
        /// </summary>
        protected override void RecalculateValues()
        {
            if (_suppressRecalculateDepth > 0) return;
            base.RecalculateValues();
        }

        /// <summary>
        /// Scopes can nest because the counter is a depth. Recalculation stays suppressed until the
        /// depth returns to zero, so the returned token should be disposed, for example with a
        /// using block.
        /// </summary>
        private IDisposable SuppressRecalculateScope()
        {
            _suppressRecalculateDepth++;
            return new RecalculateSuppressToken(this);
        }

        /// <summary>
        /// Returns the live trade, orders, runtime state, counters, sizing, loss-limit, Kelly and
        /// footprint caches to their starting values, so a silent trial begins flat with no
        /// statistics carried over from an earlier run.
        /// </summary>
        private void ResetSilentBacktestCoreState()
        {
            _liveTrade = null;
            _activeSlOrder = null;
            _activeTpOrder = null;
            _liveOrderPending = false;
            _lastEntryBar = -1;
            // force is passed so the state becomes Flat no matter what state it was in before.
            SetRuntimeState(TradeRuntimeState.Flat, "silent-reset", force: true);
            _currentTradeId = null;
            _entryLockUntilUtc = DateTime.MinValue;
            _sessionFlattenBar = -1;
            _lastHealthCheckUtc = DateTime.MinValue;
            _healthStatus = "OK";
            _healthAction = "";
            _flattenRetryCount = 0;
            _currentOcoGroupId = null;
            _lastSubmittedEntryBar = -1;
            _submittedEntryBars.Clear();
            _submittedEntryBarQueue.Clear();
            _chartTypeDetected = false;
            // Chained assignment sets all six trade counters to zero in one statement.
            _totalTrades = _wins = _losses = _breakEvens = _timeouts = _sessionEndExits = 0;
            _netTicks = _sumWinTicks = _sumLossTicks = 0L;
            _netDollarPnL = default;
            _fillDollarPnL = default;
            _slippageDollarPnL = default;
            _commissionDollarPnL = default;
            _allModelTicks = 0L;
            _allModelTrades = 0;
            _fillEvDollarSum = default;
            _fillEvTrades = 0;
            _exAmbiguousTicks = 0L;
            _exAmbiguousTrades = 0;
            _ambiguousOnlyTicks = 0L;
            _ambiguousOnlyTrades = 0;
            _sumMfeTicks = 0L;
            _sumMaeTicks = 0L;
            _sumGivebackTicks = 0L;
            _mfeMaeTrades = 0;
            _maxConsecWins = _maxConsecLosses = 0;
            _curConsecWins = _curConsecLosses = 0;
            _totalLotsTraded = 0L;
            _peakLotsUsed = 0;
            _sizingMarginBlockedEntries = 0;
            _ambiguousFillCount = 0;
            // Martingale debt, loss-streak tracking and the doubling count are cleared so a
            // trial's sizing does not inherit a streak from an earlier run.
            _martingaleDebtUsd = 0m;
            _maxLossStreakDrawdownPct = 0m;
            _curLossStreakStartEquity = _curLossStreakLossUsd = 0m;
            _lastClosedLossStreakLength = 0;
            _lossStreakLenCounts.Clear();
            _totalLossStreaks = 0;
            _doublingCount = 0;
            // Both the Kelly window and its win count are cleared, keeping the two consistent.
            _kellyWindow.Clear();
            _kellyWindowWins = 0;
            _kellyFractionForNextTrade = 0m;
            _lastKellyLots = 0;
            _dailyLossResetBar = -1;
            _dailyLossAccum = 0m;
            _dailyLimitHit = false;
            _dailyFlattenSubmitted = false;
            _nextTradeNo = 0;
            _vwapWarmedFromHistory = false;
            _startupStateSynced = false;
            _longWins = 0;
            _longLosses = 0;
            _shortWins = 0;
            _shortLosses = 0;
            _longSumWinTicks = _longSumLossTicks = 0L;
            _shortSumWinTicks = _shortSumLossTicks = 0L;
            _lastSizingSkipReason = "";
            // Footprint data starts as available, with zero read errors and both bar markers at
            // -1; the level cache and pending and processed signal sets are emptied.
            _footprintDataAvailable = true;
            _footprintReadErrors = 0;
            _footprintLastOkBar = -1;
            _footprintLastErrorBar = -1;
            _lastFootprintStatus = "Not checked";
            _footprintLevelsCache.Clear();
            _pendingFootprintSignals.Clear();
            _processedSignalIds.Clear();
            _drawnFootprintMarkerIds.Clear();
            _pendingPredictiveEntry = null;
            _lastActualFillBar = -1;
            _runModeLogged = false;
            // The reconciliation-export and run-mode-logged flags are cleared so those one-time
            // actions can happen again in the next run.
            _reconciliationExportDone = false;
        }
    }
}
#nullable disable
