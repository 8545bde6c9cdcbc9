/*
 * Runs the second-stage sizing search for one candidate of a finished parameter search. The
 * candidate's stored settings are turned back into a trial config, each Martingale or Kelly sizing
 * combination from a confirmation dialog is replayed as an equity preview, and a best combination
 * is picked by score. StartStage2SearchFromUi validates on the calling thread, shows the dialog
 * through the WPF dispatcher, then runs the grid on a pool thread and sends progress, alerts and
 * completion back to the UI thread. Results go into the shared _lastParamSearchResultBundle and
 * its JSON file, where ApplyStage2Result and SaveStage2ToVault later read the merged best config.
 * Thin TradingManager wrappers and lazily built session defaults sit alongside.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Color = System.Drawing.Color;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using NotifyCollectionChangedEventHandler = System.Collections.Specialized.NotifyCollectionChangedEventHandler;
using OFT.Rendering.Context;
using OFT.Rendering.Settings;
using ATAS.Strategies;

namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        /// <summary>
        /// Builds a preview with no trades whose equity curve is a single point at trade index 0
        /// equal to the starting capital, so a chart still has a flat starting value to draw.
        /// </summary>
        private static SizingModePreview EmptySizingPreview(SizingMode mode, decimal capital)
        {
            return new SizingModePreview
            {
                Mode = mode,
                Equity = new List<EquityCurvePoint> { new() { TradeIndex = 0, Equity = capital } },
                InitialCapital = capital,
                TotalTrades = 0,
            };
        }

        /// <summary>
        /// Rebuilds a typed trial config from a candidate's string-keyed settings. Every missing
        /// key or unparsable value falls back to a fixed default instead of throwing, so a partial
        /// or older config still yields a usable trial.
        /// </summary>
        private static ParamSearchTrialConfig ConfigDictToTrialConfig(IReadOnlyDictionary<string, string> cfg)
        {
            // Local lookup helper: returns the stored string for the key, or the given default
            // when the key is absent.
            string G(IReadOnlyDictionary<string, string> s, string k, string def)
                => s.TryGetValue(k, out var v) ? v : def;

            // Case-insensitive parse. On failure the discard hides the result, and the out value
            // is left at the enum's default value.
            _ = Enum.TryParse(G(cfg, nameof(FootprintFilterMode), nameof(FootprintFilterMode.Off)), true, out FootprintFilterMode ffm);
            // Decimals use NumberStyles.Any with the invariant culture, so "1.5" reads the same on
            // every machine. The Enable* flags use `!TryParse || value`: an unparsable string such
            // as "yes" gives true. UseDeltaConfirmForAbsorption uses `TryParse && value`, so the
            // same string gives false there. SideMode and VwapMode are passed through as raw
            // strings without validation.
            return new ParamSearchTrialConfig
            {
                RiskRewardRatio = decimal.TryParse(G(cfg, nameof(RiskRewardRatio), "1"), NumberStyles.Any, CultureInfo.InvariantCulture, out var rr) ? rr : 1m,
                MaxLookaheadBars = int.TryParse(G(cfg, nameof(MaxLookaheadBars), "500"), out var mx) ? mx : 500,
                SideMode = G(cfg, "SideMode", "LongShort"),
                VwapMode = G(cfg, "VwapMode", "VwapOff"),
                FootprintFilterMode = ffm,
                ImbalanceRatioPct = decimal.TryParse(G(cfg, nameof(ImbalanceRatioPct), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var imb) ? imb : 0m,
                MinImbalanceVolume = decimal.TryParse(G(cfg, nameof(MinImbalanceVolume), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var mimb) ? mimb : 0m,
                StackedImbalanceLevels = int.TryParse(G(cfg, nameof(StackedImbalanceLevels), "0"), out var stk) ? stk : 0,
                AbsorptionEdgePct = decimal.TryParse(G(cfg, nameof(AbsorptionEdgePct), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var ab) ? ab : 0m,
                MinAbsorptionVolume = decimal.TryParse(G(cfg, nameof(MinAbsorptionVolume), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var mab) ? mab : 0m,
                AbsorptionCloseRejectPct = decimal.TryParse(G(cfg, nameof(AbsorptionCloseRejectPct), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var rej) ? rej : 0m,
                UseDeltaConfirmForAbsorption = bool.TryParse(G(cfg, nameof(UseDeltaConfirmForAbsorption), "false"), out var ud) && ud,
                EnableVolumeFilter = !bool.TryParse(G(cfg, nameof(EnableVolumeFilter), "true"), out var ea) || ea,
                MinTotalVolume = decimal.TryParse(G(cfg, nameof(MinTotalVolume), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var mtv) ? mtv : 0m,
                EnableDeltaLongFilter = !bool.TryParse(G(cfg, nameof(EnableDeltaLongFilter), "true"), out var el) || el,
                DeltaLongMinThreshold = decimal.TryParse(G(cfg, nameof(DeltaLongMinThreshold), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var dl) ? dl : 0m,
                EnableDeltaShortFilter = !bool.TryParse(G(cfg, nameof(EnableDeltaShortFilter), "true"), out var es) || es,
                DeltaShortMaxThreshold = decimal.TryParse(G(cfg, nameof(DeltaShortMaxThreshold), "0"), NumberStyles.Any, CultureInfo.InvariantCulture, out var ds) ? ds : 0m,
                MinStopTicks = int.TryParse(G(cfg, nameof(MinStopTicks), "0"), out var mnt) ? mnt : 0,
                MaxStopTicks = int.TryParse(G(cfg, nameof(MaxStopTicks), "0"), out var mxt) ? mxt : 0,
            };
        }

        /// <summary>
        /// 一阶扫参 silent 回放：Fixed，仅收集交易序列。
        /// </summary>
        private IReadOnlyList<SilentTrialTrade> CollectPhase1SilentTrades(
            ParamSearchTrialConfig phase1Cfg,
            int endBar,
            decimal capital)
        {
            // Every field overwritten below is part of the snapshot. The finally block restores it
            // even if the replay throws, so the live strategy keeps its own capital, sizing mode
            // and filters.
            var snap = CaptureRuntimeSnapshot();
            try
            {
                _initialCapital = capital;
                // Fixed sizing keeps position size out of the replay, so only the order and
                // win/loss outcome of trades is collected.
                _sizingMode = SizingMode.Fixed;
                ApplyTrialConfigSilent(phase1Cfg);
                RunSilentBacktestTrial(phase1Cfg, endBar);
                // ToList copies the collected trades before the restore runs, so the caller keeps
                // them after runtime state is put back.
                return _silentTrialTrades.ToList();
            }
            finally
            {
                RestoreRuntimeSnapshot(snap);
            }
        }

        /// <summary>
        /// 仅用序列前 lookback 笔计算 Kelly 分数。
        /// </summary>
        private static decimal KellyFractionFromPrefix(
            IReadOnlyList<SilentTrialTrade> trades,
            int lookback,
            decimal rr)
        {
            // Fewer trades than the window, or a window under 2, yields 0. Callers treat 0 as a
            // non-positive fraction and drop that lookback.
            if (trades.Count < lookback || lookback < 2)
                return 0m;
            // Only the first `lookback` trades in replay order are counted, not the most recent
            // ones.
            var n = trades.Take(lookback).Count(t => t.IsWin);
            var win = n / (decimal)lookback;
            // A non-positive reward/risk ratio is treated as 1:1 to avoid dividing by zero.
            var effectiveRr = rr <= 0m ? 1m : rr;
            var lose = 1m - win;
            // Kelly fraction f = (R·p − q)/R. Example: 10 trades with 6 wins and R = 2 gives p =
            // 0.6, q = 0.4, f = (1.2 − 0.4)/2 = 0.4. With 3 wins and R = 1, f = (0.3 − 0.7)/1 =
            // −0.4, so that window is rejected.
            return (effectiveRr * win - lose) / effectiveRr;
        }

        /// <summary>
        /// 10%/30%/50% 以 (total × 比例四舍五入，至少 2)，仅保留期望分数为正者并去重排序。
        /// </summary>
        private static List<int> BuildKellyLookbackCandidates(
            int totalTrades,
            IReadOnlyList<SilentTrialTrade> trades,
            decimal rr)
        {
            var raw = new List<int>();
            foreach (var pct in new[] { 0.1d, 0.3d, 0.5d })
            {
                // Midpoint values round away from zero, with a floor of 2. For 25 trades: 2.5→3,
                // 7.5→8, 12.5→13. For 5 trades: 0.5→1 raised to 2, 1.5→2, 2.5→3.
                var lb = Math.Max(2, (int)Math.Round(totalTrades * pct, MidpointRounding.AwayFromZero));
                // Skips a window larger than the trade count, for example when there is a single
                // trade and the floor of 2 exceeds it.
                if (totalTrades < lb)
                    continue;
                if (KellyFractionFromPrefix(trades, lb, rr) <= 0m)
                    continue;
                raw.Add(lb);
            }
            // Small counts can give the same window twice (2 and 2 for 5 trades), so duplicates
            // are removed and the rest sorted ascending for the dialog.
            return raw.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Builds the human-readable note shown in the Kelly dialog. It lists all three ratios with
        /// their computed windows, including dropped ones, then the kept list, or a "none" marker
        /// when nothing survived.
        /// </summary>
        private static string BuildKellyLookbackNote(int totalTrades, IReadOnlyList<int> lookbacks)
        {
            var ratios = string.Join(", ", new[] { 0.1d, 0.3d, 0.5d }.Select(p =>
            {
                // Must use the same rounding and floor as BuildKellyLookbackCandidates so the note
                // matches the windows actually offered. For 25 trades it renders "10%→3, 30%→8,
                // 50%→13".
                var lb = Math.Max(2, (int)Math.Round(totalTrades * p, MidpointRounding.AwayFromZero));
                return $"{p * 100d:F0}%→{lb}";
            }));
            var kept = lookbacks.Count > 0 ? string.Join(",", lookbacks) : "无";
            return $"从 {totalTrades} 笔交易 ×10%/30%/50%（{ratios}）；移除负期望桶；保留：{kept}";
        }

        /// <summary>
        /// Builds the sizing keys one Martingale trial overlays on the candidate config. Values are
        /// written in the invariant culture so ConfigDictToTrialConfig-style parsing reads them
        /// back unchanged. The case-insensitive comparer matches how the overlay is merged later.
        /// </summary>
        private static Dictionary<string, string> BuildMartingaleOverrides(decimal debt, int maxLots)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [nameof(SizingMode)] = SizingMode.Martingale.ToString(),
                [nameof(MaxMartingaleDebtUsd)] = debt.ToString(CultureInfo.InvariantCulture),
                [nameof(MaxMartingaleLots)] = maxLots.ToString(CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Kelly counterpart of the Martingale overrides. bool.ToString yields "True"/"False",
        /// which bool.TryParse accepts back.
        /// </summary>
        private static Dictionary<string, string> BuildKellyOverrides(decimal maxRiskPct, int lookback, bool canSkip)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [nameof(SizingMode)] = SizingMode.Kelly.ToString(),
                [nameof(KellyMaxRiskPct)] = maxRiskPct.ToString(CultureInfo.InvariantCulture),
                [nameof(KellyLookbackTrades)] = lookback.ToString(CultureInfo.InvariantCulture),
                [nameof(KellyCanSkipTrade)] = canSkip.ToString(),
            };
        }

        /// <summary>
        /// Replays every combination in the grid and returns a bundle with the best trial, the top
        /// ten by score and the candidate config merged with the winning sizing keys. Returns null
        /// when the candidate has no trades, the grid exceeds MaxStage2Trials, or no trial ran.
        /// </summary>
        private SizingStage2ResultBundle RunSizingStage2Search(
            ParamSearchCandidateResult candidate,
            SizingStage2Dimensions dims,
            Action<int, int, string> onProgress = null)
        {
            if (!candidate.IsAvailable || candidate.Summary.TotalTrades <= 0)
                return null;

            var phase1Cfg = ConfigDictToTrialConfig(candidate.Config);
            var endBar = candidate.Summary.EndBar;
            var capital = candidate.Summary.InitialCapital;
            var trials = new List<SizingStage2TrialResult>();
            // Clears any earlier cancel request so a previous run's cancellation does not end this
            // one at once.
            _stage2CancelRequested = false;

            var total = dims.GridSize;
            // Checked again here even though the UI checks it, so a direct caller cannot start an
            // oversized grid.
            if (total > MaxStage2Trials)
                return null;

            var done = 0;

            if (dims.Mode == SizingMode.Martingale)
            {
                foreach (var debt in dims.MaxMartingaleDebtUsd)
                {
                    foreach (var lots in dims.MaxMartingaleLots)
                    {
                        // Checked before each trial. The break leaves only the innermost loop, but
                        // every later inner pass breaks at once, so no further trials run after a
                        // cancel request.
                        if (_stage2CancelRequested)
                            break;
                        var overrides = BuildMartingaleOverrides(debt, lots);
                        // Each trial replays the same phase-1 config and end bar with only the
                        // sizing overrides changed, so results differ only by sizing.
                        var preview = RunSizingEquityPreview(phase1Cfg, endBar, capital, SizingMode.Martingale, overrides);
                        trials.Add(new SizingStage2TrialResult
                        {
                            SizingConfig = overrides,
                            NetUsd = preview.NetUsd,
                            MaxDrawdownUsd = preview.MaxDrawdownUsd,
                            WinRatePct = preview.WinRatePct,
                            TotalTrades = preview.TotalTrades,
                            Equity = preview.Equity,
                            Halted = preview.TotalTrades == 0 && debt > 0m,
                        });
                        done++;
                        // Progress reports the running count against the full grid size; the UI
                        // throttles how often it is shown.
                        onProgress?.Invoke(done, total, $"Martingale Debt=${debt:F0} Lots={lots}");
                    }
                }
            }
            else if (dims.Mode == SizingMode.Kelly)
            {
                foreach (var riskPct in dims.KellyMaxRiskPct)
                {
                    foreach (var lookback in dims.KellyLookbackTrades)
                    {
                        foreach (var canSkip in dims.KellyCanSkipTrade)
                        {
                            if (_stage2CancelRequested)
                                break;
                            var overrides = BuildKellyOverrides(riskPct, lookback, canSkip);
                            var preview = RunSizingEquityPreview(phase1Cfg, endBar, capital, SizingMode.Kelly, overrides);
                            trials.Add(new SizingStage2TrialResult
                            {
                                SizingConfig = overrides,
                                NetUsd = preview.NetUsd,
                                MaxDrawdownUsd = preview.MaxDrawdownUsd,
                                WinRatePct = preview.WinRatePct,
                                TotalTrades = preview.TotalTrades,
                                Equity = preview.Equity,
                            });
                            done++;
                            // The label carries the risk percent to one decimal, the lookback
                            // window and the skip flag of the trial just finished.
                            onProgress?.Invoke(done, total, $"Kelly Risk={riskPct:F1}% LB={lookback} Skip={canSkip}");
                        }
                    }
                }
            }

            // Empty only when a cancel arrived before the first trial, or when the mode is neither
            // Martingale nor Kelly.
            if (trials.Count == 0)
                return null;

            SizingStage2TrialResult best;
            if (dims.Mode == SizingMode.Martingale)
            {
                // Martingale ranks by a weighted blend of net profit and drawdown, each normalized
                // over the range seen across all trials of this grid.
                var nets = trials.Select(t => (double)t.NetUsd).ToList();
                var dds = trials.Select(t => (double)t.MaxDrawdownUsd).ToList();
                // The floor of 1 avoids dividing by zero when both weights are 0. Every score is
                // then 0, and the tie-breakers decide.
                var wSum = Math.Max(1, dims.WeightNet + dims.WeightDrawdown);
                foreach (var t in trials)
                {
                    var netN = NormalizeMetric((double)t.NetUsd, nets.Min(), nets.Max(), true);
                    var ddN = NormalizeMetric((double)t.MaxDrawdownUsd, dds.Min(), dds.Max(), false);
                    // Weighted mean scaled to 0–100 when the normalized values are in 0–1.
                    // Example: weights 2 and 1, netN 0.5, ddN 1 gives (1 + 1)/3 × 100 ≈ 66.7.
                    t.Score = ((dims.WeightNet * netN) + (dims.WeightDrawdown * ddN)) / wSum * 100d;
                }

                // Ties on score go to higher net, then to lower drawdown.
                best = trials.OrderByDescending(t => t.Score).ThenByDescending(t => t.NetUsd).ThenBy(t => t.MaxDrawdownUsd).First();
            }
            else
            {
                // Kelly uses net profit as its score, so TopTrials below are ordered by net as
                // well.
                foreach (var t in trials)
                    t.Score = (double)t.NetUsd;

                // Ties on net go to higher win rate, then to more trades.
                best = trials.OrderByDescending(t => t.NetUsd).ThenByDescending(t => t.WinRatePct).ThenByDescending(t => t.TotalTrades).First();
            }

            // Copies the candidate config case-insensitively and overlays only the winning sizing
            // keys, so the non-sizing parameters from phase 1 stay as they were.
            var bestConfig = new Dictionary<string, string>(candidate.Config, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in best.SizingConfig)
                bestConfig[kv.Key] = kv.Value;

            // Wraps the winning trial as a preview flagged as optimized, reusing its equity curve
            // rather than replaying again.
            var optimizedPreview = new SizingModePreview
            {
                Mode = dims.Mode,
                Equity = best.Equity,
                NetUsd = best.NetUsd,
                MaxDrawdownUsd = best.MaxDrawdownUsd,
                WinRatePct = best.WinRatePct,
                TotalTrades = best.TotalTrades,
                InitialCapital = capital,
                IsOptimized = true,
            };
            var modeLabel = dims.Mode == SizingMode.Martingale ? "马丁" : "Kelly";
            return new SizingStage2ResultBundle
            {
                Stage = dims.Mode == SizingMode.Martingale ? ParamSearchStage.Phase2Martingale : ParamSearchStage.Phase2Kelly,
                Mode = dims.Mode,
                Best = best,
                TopTrials = trials.OrderByDescending(t => t.Score).Take(10).ToList(),
                BestConfig = bestConfig,
                OptimizedPreview = optimizedPreview,
                CompletedAtLocal = DateTime.Now,
                Summary = $"{modeLabel} Stage2 · Score={best.Score:F1} · Net=${best.NetUsd:F0} · DD=${best.MaxDrawdownUsd:F0}",
            };
        }

        /// <summary>
        /// Entry point from the results window. It checks the candidate and margin, for Kelly
        /// derives lookback windows from a Fixed-size replay, asks the user for grid dimensions,
        /// then runs the search off the UI thread.
        /// </summary>
        private void StartStage2SearchFromUi(int candidateIndex, SizingMode mode)
        {
            AgentDebugLog("H1", "StartStage2SearchFromUi-enter", new
            {
                candidateIndex,
                mode = mode.ToString(),
                threadId = Thread.CurrentThread.ManagedThreadId,
                hasLast = _lastParamSearchResultBundle != null
            }, "pre-fix");
            var last = _lastParamSearchResultBundle;
            // An index outside the current result bundle, or no bundle at all, returns silently.
            if (last?.Candidates == null || candidateIndex < 0 || candidateIndex >= last.Candidates.Length)
                return;

            var candidate = last.Candidates[candidateIndex];
            if (!candidate.IsAvailable || candidate.Summary.TotalTrades <= 0)
            {
                AddAlert("当前方案无交易，无法进行二阶扫参。");
                return;
            }

            // A positive margin per contract is required before any sizing grid starts; zero or
            // negative stops with an alert.
            if (MarginPerContract <= 0m)
            {
                AddAlert("请先设置 Margin per contract ($) 后再进行二阶扫参。");
                return;
            }

            var phase1Cfg = ConfigDictToTrialConfig(candidate.Config);
            var endBar = candidate.Summary.EndBar;
            var capital = candidate.Summary.InitialCapital;
            var totalTrades = candidate.Summary.TotalTrades;
            var rr = phase1Cfg.RiskRewardRatio;

            SizingStage2PresetContext preset;
            if (mode == SizingMode.Kelly)
            {
                // This replay runs synchronously on the calling thread before the dialog opens, so
                // the dialog can offer only lookback windows with a positive Kelly fraction.
                var sweepTrades = CollectPhase1SilentTrades(phase1Cfg, endBar, capital);
                var kellyLookbacks = BuildKellyLookbackCandidates(totalTrades, sweepTrades, rr);
                AgentDebugLog("H5", "Stage2-Kelly-lookbacks", new { totalTrades, sweepCount = sweepTrades.Count, kellyCount = kellyLookbacks.Count, kellyLookbacks }, "pre-fix");
                // If every window has a non-positive fraction, the user is alerted and no dialog
                // is shown.
                if (kellyLookbacks.Count == 0)
                {
                    AddAlert("无正期望 Kelly lookback，无法二阶扫参（前 L 笔 Kelly 分数 ≤ 0）。");
                    return;
                }

                preset = new SizingStage2PresetContext
                {
                    TotalTrades = totalTrades,
                    RiskRewardRatio = rr,
                    KellyLookbacks = kellyLookbacks,
                    KellyLookbackNote = BuildKellyLookbackNote(totalTrades, kellyLookbacks),
                };
            }
            else
            {
                preset = new SizingStage2PresetContext
                {
                    TotalTrades = totalTrades,
                    RiskRewardRatio = rr,
                };
            }

            var app = Application.Current;
            if (app?.Dispatcher == null)
                return;

            SizingStage2ConfirmResult dialogResult = null;
            // Invoke runs the modal dialog on the UI thread and blocks until it closes, so
            // dialogResult is set before the next line reads it.
            app.Dispatcher.Invoke(() =>
            {
                var dialog = new SizingStage2ConfirmFloatWindow(mode, preset);
                dialog.ShowDialog();
                dialogResult = dialog.Result;
            });

            // A closed or cancelled dialog ends here without starting a search.
            if (dialogResult == null || !dialogResult.Confirmed)
                return;

            if (dialogResult.Dimensions.GridSize > MaxStage2Trials)
            {
                AddAlert($"二阶网格过大（{dialogResult.Dimensions.GridSize}），请缩小至 {MaxStage2Trials} 以内。");
                return;
            }

            var dims = dialogResult.Dimensions;
            // The mode passed in here overrides anything the dialog's dimensions carry, so the
            // grid matches the button the user pressed.
            dims.Mode = mode;

            // The grid runs on a pool thread. Everything that touches windows or alerts is sent
            // through the dispatcher.
            Task.Run(() =>
            {
                try
                {
                    AgentDebugLog("H1", "Stage2-batch-enter", new { mode = (int)mode, candidateIndex, gridSize = dims.GridSize, kellyBuckets = candidate.Summary.TotalTrades });
                    var bundle = RunSizingStage2Search(candidate, dims, (done, total, label) =>
                    {
                        // Throttles UI updates to every tenth trial plus the last one. For a grid
                        // of 25 trials, updates appear at 10, 20 and 25.
                        if (done % 10 != 0 && done != total)
                            return;
                        app.Dispatcher.Invoke(() =>
                        {
                            // 搜索中只刷新 UI 进度，避免后台线程触发 BarsUpdate 导致 ATAS NullRef。
                            ParamSearchResultGuiNotify.NotifyStage2Progress(done, total, label);
                        });
                    });

                    // A null bundle (oversized grid, no trades, or cancelled before any trial)
                    // skips persistence and the finished notice. The finally block still clears
                    // progress.
                    if (bundle == null)
                        return;

                    // Rendered before the stage-2 result is attached, so this JSON holds the
                    // candidate without it. The persisted update inserts the result into the
                    // parsed document.
                    var json = RenderParamSearchJson(last);
#pragma warning disable CA1416
                    // Persistence tries three routes in turn: update the stored candidate,
                    // otherwise rewrite the last result file from the bundle, which now holds the
                    // result, otherwise attach the result in memory.
                    if (!TryUpdatePersistedParamSearchCandidateStage2(candidateIndex, bundle, json))
                    {
                        // Reached only when the update returned false. Its attach step has already
                        // put the result into the bundle.
                        if (!string.IsNullOrWhiteSpace(_lastParamSearchResultFilePath))
                            TryWriteParamSearchJsonFile(_lastParamSearchResultFilePath!, RenderParamSearchJson(last));
                        else
                            TryAttachParamSearchCandidateStage2(candidateIndex, bundle);
                    }
#pragma warning restore CA1416

                    // Refreshes the results windows for this candidate only after persistence has
                    // been attempted.
                    app.Dispatcher.Invoke(() =>
                    {
                        if (mode == SizingMode.Martingale)
                            ParamSearchResultGuiNotify.NotifyMartingaleStage2Finished(candidateIndex, bundle);
                        else
                            ParamSearchResultGuiNotify.NotifyKellyStage2Finished(candidateIndex, bundle);
                    });
                }
                catch (Exception ex)
                {
                    // The exception message is shown as an alert on the UI thread instead of
                    // escaping the pool task.
                    app.Dispatcher.Invoke(() => AddAlert("二阶扫参失败: " + ex.Message));
                }
                finally
                {
                    // Runs after success, an early null return or a failure alike, so the progress
                    // line is always cleared.
                    app.Dispatcher.Invoke(ParamSearchResultGuiNotify.NotifyStage2Ended);
                }
            });
        }

        /// <summary>
        /// Applies the saved best config of the chosen stage in one batch with a single
        /// recalculation. It stops with an alert if that stage has not produced a non-empty config.
        /// </summary>
        private void ApplyStage2Result(int candidateIndex, SizingMode mode)
        {
            var last = _lastParamSearchResultBundle;
            if (last?.Candidates == null || candidateIndex < 0 || candidateIndex >= last.Candidates.Length)
                return;

            var candidate = last.Candidates[candidateIndex];
            var stage2 = mode == SizingMode.Martingale ? candidate.MartingaleStage2 : candidate.KellyStage2;
            if (stage2?.BestConfig == null || stage2.BestConfig.Count == 0)
            {
                AddAlert("请先完成二阶扫参。");
                return;
            }

            ApplyConfigBatchAndRecalculateOnce(stage2.BestConfig);
            // The floating stats window is pushed only when it is the active display mode.
            if (_statsWindowMode == StatsWindowMode.Floating)
                PushToFloatWindow();

            var label = mode == SizingMode.Martingale ? "马丁二阶" : "凯利二阶";
            AddAlert($"已应用 {label} — {stage2.Summary}");
        }

        /// <summary>
        /// Uses the same guards as ApplyStage2Result, then hands the candidate and its stage-2
        /// result to the vault save.
        /// </summary>
        private void SaveStage2ToVault(int candidateIndex, SizingMode mode)
        {
            var last = _lastParamSearchResultBundle;
            if (last?.Candidates == null || candidateIndex < 0 || candidateIndex >= last.Candidates.Length)
                return;

            var candidate = last.Candidates[candidateIndex];
            var stage2 = mode == SizingMode.Martingale ? candidate.MartingaleStage2 : candidate.KellyStage2;
            if (stage2?.BestConfig == null || stage2.BestConfig.Count == 0)
            {
                AddAlert("请先完成二阶扫参。");
                return;
            }

            SaveParamVaultFromStage2(candidate, stage2, mode);
        }

        /// <summary>
        /// Exports the report bundle for one candidate. Any exception becomes an alert, and
        /// BacktestReportLastExport changes only after a successful export.
        /// </summary>
        private void ExportBacktestBundleFromUi(int candidateIndex)
        {
            var last = _lastParamSearchResultBundle;
            if (last?.Candidates == null || candidateIndex < 0 || candidateIndex >= last.Candidates.Length)
                return;

            try
            {
                var path = ExportBacktestReportBundle(last, candidateIndex);
                AddAlert($"回测报告已导出：{path}");
                BacktestReportLastExport = path;
            }
            catch (Exception ex)
            {
                AddAlert($"导出失败: {ex.Message}");
            }
        }

        /// <summary>
        /// With no trading manager the call does nothing.
        /// </summary>
        private void OpenOrder(Order order)
        {
            TradingManager?.OpenOrder(order);
        }

        private void CancelOrder(Order order)
        {
            TradingManager?.CancelOrder(order);
        }

        /// <summary>
        /// The trading wrappers yield null, an empty sequence or zero when there is no trading
        /// manager, so callers need no null check on the manager itself.
        /// </summary>
        private Portfolio Portfolio => TradingManager?.Portfolio;

        private Security Security => TradingManager?.Security;

        private System.Collections.Generic.IEnumerable<Order> Orders => TradingManager?.Orders ?? System.Array.Empty<Order>();

        private decimal CurrentPosition => TradingManager?.Position.Volume ?? 0m;

        /// <summary>
        /// True only for the newest bar while the strategy is in the Regular state, so historical
        /// bars never reach order logic.
        /// </summary>
        private bool CanProcess(int bar) => bar == CurrentBar && State == StrategyStates.Regular;

        private StrategyStates State => HostState;

        /// <summary>
        /// Snaps a price to the instrument's tick grid.
        /// </summary>
        private decimal ShrinkPrice(decimal price) => AlignPriceToTick(price, GetTickSize());

        /// <summary>
        /// Built once, on first access, with a UTC+8 offset, then shared by every instance.
        /// </summary>
        private static readonly Lazy<(string s1Start, string s1End, string s2Start, string s2End, string s3Start, string s3End)> DefaultEsSessions =
            new(() => TradingSessionPresets.ApplyEsPresets(SessionUtcOffsetHours.UtcPlus8));

        private static readonly Lazy<(string Start, string End)> DefaultVwapWindow =
            new(() => TradingSessionPresets.ApplyFullDayVwapWindow(SessionUtcOffsetHours.UtcPlus8));

        /// <summary>
        /// A single list shared by every instance. Anything added to it would be seen by all of
        /// them.
        /// </summary>
        private static readonly List<FootprintLevel> EmptyFootprintLevelList = new();

        // ======================= 扫参结果 JSON 持久化 =======================

        /// <summary>Path of the JSON file the last search wrote; null until one is written.</summary>
        private string? _lastParamSearchResultFilePath;

        /// <summary>
        /// Serializes the whole result bundle indented, with default property naming, so the
        /// property names of ParamSearchCandidateResult appear as JSON keys.
        /// </summary>
        private static string RenderParamSearchJson(ParamSearchResultBundle bundle)
            => JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true });

        /// <summary>
        /// Overwrites the file in UTF-8. Any I/O or access exception is swallowed and reported as
        /// false.
        /// </summary>
        private static bool TryWriteParamSearchJsonFile(string path, string json)
        {
            try
            {
                System.IO.File.WriteAllText(path, json, System.Text.Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attaches the stage-2 result to the candidate in memory and writes it into the candidate
        /// of the persisted result document. False when no result file path is known or the
        /// document does not hold that candidate.
        /// </summary>
        private bool TryUpdatePersistedParamSearchCandidateStage2(int candidateIndex, SizingStage2ResultBundle stage2, string json)
        {
            // Attaching comes before the path check, so the in-memory candidate holds the result
            // even when this returns false.
            TryAttachParamSearchCandidateStage2(candidateIndex, stage2);
            var path = _lastParamSearchResultFilePath;
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                var doc = System.Text.Json.Nodes.JsonNode.Parse(json);
                // The document must have a "Candidates" array long enough for the index; otherwise
                // false is returned and nothing is written.
                if (doc?["Candidates"] is not System.Text.Json.Nodes.JsonArray candidates || candidateIndex < 0 || candidateIndex >= candidates.Count)
                    return false;
                // Picks the Martingale or Kelly slot by the bundle's mode. The key is the property
                // name, so it matches the default serializer output.
                var key = stage2.Mode == SizingMode.Martingale ? nameof(ParamSearchCandidateResult.MartingaleStage2) : nameof(ParamSearchCandidateResult.KellyStage2);
                // Replaces only that one candidate's stage-2 node. The rest of the document is
                // written back as it was parsed.
                candidates[candidateIndex]![key] = JsonSerializer.SerializeToNode(stage2);
                return TryWriteParamSearchJsonFile(path, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the result on the live candidate by mode. An out-of-range index or a missing
        /// bundle is ignored.
        /// </summary>
        private void TryAttachParamSearchCandidateStage2(int candidateIndex, SizingStage2ResultBundle stage2)
        {
            var last = _lastParamSearchResultBundle;
            if (last?.Candidates == null || candidateIndex < 0 || candidateIndex >= last.Candidates.Length)
                return;
            if (stage2.Mode == SizingMode.Martingale)
                last.Candidates[candidateIndex].MartingaleStage2 = stage2;
            else
                last.Candidates[candidateIndex].KellyStage2 = stage2;
        }
    }

    /// <summary>
    /// Tells the open results windows that a candidate's stage-2 result is ready. Called on the UI
    /// thread.
    /// </summary>
    internal static class ParamSearchResultGuiNotify
    {
        /// <summary>
        /// Both finished notices only refresh the sizing cards of that candidate in each open
        /// results window.
        /// </summary>
        public static void NotifyMartingaleStage2Finished(int candidateIndex, SizingStage2ResultBundle result)
            => RefreshOpenWindows(candidateIndex);

        public static void NotifyKellyStage2Finished(int candidateIndex, SizingStage2ResultBundle result)
            => RefreshOpenWindows(candidateIndex);

        /// <summary>Shows a stage-2 grid's progress on the results windows' stage-2 line.</summary>
        public static void NotifyStage2Progress(int completed, int total, string detail)
        {
            foreach (var window in OpenWindows())
                window.SetStage2Progress(completed, total, detail);
        }

        /// <summary>Clears the stage-2 line when the grid ends, however it ends.</summary>
        public static void NotifyStage2Ended()
        {
            foreach (var window in OpenWindows())
                window.ClearStage2Progress();
        }

        private static void RefreshOpenWindows(int candidateIndex)
        {
            foreach (var window in OpenWindows())
                window.RefreshSizingCards(candidateIndex);
        }

        /// <summary>
        /// Without a running WPF application this yields nothing, so every notice becomes a no-op.
        /// </summary>
        private static IEnumerable<ParamSearchFloatWindow> OpenWindows()
            => Application.Current?.Windows.OfType<ParamSearchFloatWindow>() ?? Enumerable.Empty<ParamSearchFloatWindow>();
    }
}
