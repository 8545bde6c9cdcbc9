/*
 * Runs the AI parameter search from its guards to its results window, and exports what it found.
 * The parameterless RunAiParamSearch checks the license, the strategy state and the bar count,
 * then opens the setup dialog. The overload builds or samples the search space and replays each
 * trial silently. It then scores and gates the trials, picks Top 1 and up to two alternatives,
 * writes a JSON file and passes a ParamSearchResultBundle to the search window. Window work goes
 * through the WPF dispatcher, and PumpUi lets queued UI work run inside the blocking trial loop.
 * Fields such as _paramSearchActive, _paramSearchCancelRequested, _lastParamSearchResultBundle and
 * _lastBestTrialResult carry state between the search, the window callbacks, tab applies and the
 * later report and CSV exports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ATAS.Indicators;
using ATAS.Indicators.Technical;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using OFT.Rendering.Settings;
using ATAS.Indicators.Validation;
using ATAS.DataFeedsCore;
namespace ATAS.Strategies
{
    public abstract partial class SollarexBotBase : Indicator
    {
        // ── AI search floating window + dispatcher helpers ──

        private static ParamSearchCandidateResult BuildUnavailableCandidate(
            ParamSearchPickRole role, string title, string reason)
        {
            // Sets only the role, title and reason and marks the slot unavailable, so the window
            // still gets a tab for it. ApplyParamSearchCandidate and ExportBacktestReportBundle
            // both refuse such a candidate.
            return new ParamSearchCandidateResult
            {
                Role = role,
                Title = title,
                SelectionReason = reason,
                IsAvailable = false,
            };
        }

        /// <summary>
        /// Always returns three candidates in a fixed order: Top 1 at index 0, then the net-profit
        /// alternative, then the balanced alternative. Index 1 and index 2 therefore mean the same
        /// thing to the window tabs and to ApplyParamSearchCandidate, whatever the search found.
        /// </summary>
        private ParamSearchResultBundle BuildParamSearchResultBundle(
            ParamSearchTrialResult best,
            List<ParamSearchTrialResult> allResults,
            List<DiverseAlternativePick> alternatives,
            int endBar,
            ScoreWeights weights,
            bool success,
            string detailLine)
        {
            // Top 1's radar is computed here against all results. The alternatives arrive with
            // radars the caller has already built.
            var bestRadar = BuildTrialRadarScores(best, allResults, weights);
            // Top 1 is passed an overlap of 0 rather than a comparison with itself.
            var candidates = new List<ParamSearchCandidateResult>
            {
                BuildCandidateResult(
                    best, ParamSearchPickRole.Top1, "综合最优", "综合得分最高",
                    0, allResults, endBar, weights, success, detailLine, bestRadar),
            };

            // The title and role arrays are parallel: index i of each belongs to alternatives[i].
            var altTitles = new[] { "净利最高", "能力均衡" };
            var altRoles = new[] { ParamSearchPickRole.AlternativeA, ParamSearchPickRole.AlternativeB };
            // The loop runs exactly twice, whatever alternatives.Count is. With one alternative,
            // i=0 uses it and i=1 adds a placeholder. With none, both slots become placeholders.
            for (var i = 0; i < 2; i++)
            {
                if (i < alternatives.Count)
                {
                    var alt = alternatives[i];
                    candidates.Add(BuildCandidateResult(
                        alt.Trial, altRoles[i], altTitles[i], alt.SelectionReason,
                        alt.OverlapWithTop1, allResults, endBar, weights, success, detailLine, alt.Radar));
                }
                else
                {
                    candidates.Add(BuildUnavailableCandidate(
                        altRoles[i], altTitles[i], "无可用备选（有效 trial 不足）"));
                }
            }

            return new ParamSearchResultBundle { Candidates = candidates.ToArray() };
        }

        /// <summary>
        /// Applies the candidate at a window tab index, taken from the last stored bundle. It
        /// returns without doing anything when there is no bundle, the index is out of range, the
        /// candidate is a placeholder, or its config is empty.
        /// </summary>
        private void ApplyParamSearchCandidate(int candidateIndex)
        {
            var bundle = _lastParamSearchResultBundle;
            if (bundle?.Candidates is not { Length: > 0 })
                return;
            if (candidateIndex < 0 || candidateIndex >= bundle.Candidates.Length)
                return;

            var c = bundle.Candidates[candidateIndex];
            if (!c.IsAvailable || c.Config.Count == 0)
                return;

            // Applies the whole config as one batch with a single recalculation, then rebuilds the
            // chart visuals before posting the alert with the summary and the net dollars.
            ApplyConfigBatchAndRecalculateOnce(c.Config);
            FinalizeParamSearchVisualState();
            AddAlert($"已应用 {c.Title} — {c.Summary.ConfigSummary} Net=${c.Summary.NetUsd:F0}");

            // Waits on the UI thread to mark the tab. The window may have closed in the meantime,
            // so usability is checked inside the callback.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!ParamSearchWindowIsUsable)
                    return;
                _paramSearchWindow.MarkAppliedTab(candidateIndex);
            });
        }

        /// <summary>
        /// Ends silent-backtest mode, resets the trial depth and redraws the chart from
        /// annotations. It runs after a search and after a candidate is applied.
        /// </summary>
        private void FinalizeParamSearchVisualState()
        {
            _silentBacktestMode = false;
            _paramSearchTrialDepth = 0;

            var closedAnnotations = _historicalAnnotations.Count(a => a.IsClosed);

            // When trades were counted but no closed annotation exists, and the strategy is not
            // live, one full recalculation runs before the arrows are rebuilt from annotations.
            if (_totalTrades > 0 && closedAnnotations == 0 && !IsStrategyRunning())
                RecalculateValues();

            RebuildSignalArrowsFromAnnotations();
            RequestChartRedrawSafe();

            // Only the floating stats mode gets a push here.
            if (_statsWindowMode == StatsWindowMode.Floating)
                PushToFloatWindow();

            AddAudit($"POST_SEARCH_VISUAL | trades={_totalTrades} annotations={_historicalAnnotations.Count}");
        }

        /// <summary>Close the 扫参进度 progress window and show 扫参结果.</summary>
        private void CloseParamSearchWindow(ParamSearchResultBundle bundle, string summary, bool success)
        {
            // Queued without waiting, so the caller goes on at once. There are three cases: no
            // window object, a window that is no longer usable, and a usable window. In the first
            // two a window is opened. Success with a bundle shows results, and failure shows the
            // summary. Success without a bundle shows nothing. Content is set both right away and
            // again on Loaded, so it appears whether or not the window had finished loading.
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_paramSearchWindow == null)
                {
                    if (success && bundle != null)
                    {
                        ShowParamSearchWindow();
                        if (_paramSearchWindow != null)
                        {
                            _paramSearchWindow.Loaded += (_, _) =>
                            {
                                if (ParamSearchWindowIsUsable)
                                    _paramSearchWindow.ShowResults(bundle);
                            };
                            if (ParamSearchWindowIsUsable)
                                _paramSearchWindow.ShowResults(bundle);
                        }
                    }
                    else if (!success)
                    {
                        ShowParamSearchWindow();
                        if (_paramSearchWindow != null)
                        {
                            _paramSearchWindow.Loaded += (_, _) =>
                            {
                                if (ParamSearchWindowIsUsable)
                                    _paramSearchWindow.SetCompleted(summary, false);
                            };
                            if (ParamSearchWindowIsUsable)
                                _paramSearchWindow.SetCompleted(summary, false);
                        }
                    }

                    return;
                }

                // Same handling as the no-window case, for a window object that exists but can no
                // longer be used.
                if (!ParamSearchWindowIsUsable)
                {
                    AgentDebugLog("H2", "close-skip-closed-window", new { success, hasBundle = bundle != null }, "pre-fix");
                    if (success && bundle != null)
                    {
                        ShowParamSearchWindow();
                        if (_paramSearchWindow != null)
                        {
                            _paramSearchWindow.Loaded += (_, _) =>
                            {
                                if (ParamSearchWindowIsUsable)
                                    _paramSearchWindow.ShowResults(bundle);
                            };
                            if (ParamSearchWindowIsUsable)
                                _paramSearchWindow.ShowResults(bundle);
                        }
                    }
                    else if (!success)
                    {
                        ShowParamSearchWindow();
                        if (_paramSearchWindow != null)
                        {
                            _paramSearchWindow.Loaded += (_, _) =>
                            {
                                if (ParamSearchWindowIsUsable)
                                    _paramSearchWindow.SetCompleted(summary, false);
                            };
                            if (ParamSearchWindowIsUsable)
                                _paramSearchWindow.SetCompleted(summary, false);
                        }
                    }

                    return;
                }

                // A usable window shows results when it has a successful bundle. Otherwise it
                // shows the summary together with the success flag as given.
                if (success && bundle != null)
                    _paramSearchWindow.ShowResults(bundle);
                else
                    _paramSearchWindow.SetCompleted(summary, success);
            }));
        }

        /// <summary>
        /// Passes no bundle. With success true, only an already usable window is updated, through
        /// SetCompleted. When there is no usable window, nothing is opened.
        /// </summary>
        private void CloseParamSearchWindow(string summary, bool success) =>
            CloseParamSearchWindow(null, summary, success);

        /// <summary>
        /// Waits for the UI thread to close the window. Any close error is swallowed, and the field
        /// is cleared in either case, so later code sees no window.
        /// </summary>
        private void HideParamSearchWindow()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    _paramSearchWindow?.Close();
                }
                catch
                {
                    // ignore
                }

                _paramSearchWindow = null;
            });
        }

        /// <summary>
        /// Lets the UI thread run pending work in the middle of the blocking trial loop, and only
        /// while a search is active. One counter throttles both modes. A normal call pumps on every
        /// 5th count (5, 10, 15…) and a throttleOnly call on every 20th (20, 40…).
        /// </summary>
        private void PumpUi(bool throttleOnly = false)
        {
            if (!_paramSearchActive) return;
            _pumpUiCounter++;
            if (throttleOnly)
            {
                if (_pumpUiCounter % 20 != 0) return;
            }
            else
            {
                if (_pumpUiCounter % 5 != 0) return;
            }

            var app = Application.Current;
            if (app?.Dispatcher == null) return;

            // A nested DispatcherFrame spins until a Background-priority callback clears Continue.
            // Because Background ranks below Normal and Input, the higher-priority queued work,
            // such as progress updates and user input, runs before the frame exits.
            var frame = new DispatcherFrame();
            app.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(_ =>
                {
                    frame.Continue = false;
                    return null;
                }), null);

            Dispatcher.PushFrame(frame);
            // After each pump, and only while the search is still active, the window is brought
            // back to the front.
            if (_paramSearchActive)
                KeepSearchWindowForeground();
        }

        /// <summary>
        /// Queued at Input priority. It re-shows a hidden window, makes it topmost and activates
        /// it. A window that has become unusable is skipped and logged.
        /// </summary>
        private void KeepSearchWindowForeground()
        {
            var app = Application.Current;
            if (app?.Dispatcher == null || _paramSearchWindow == null)
                return;

            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ParamSearchWindowIsUsable)
                {
                    AgentDebugLog("H1", "foreground-skip-closed", new { _paramSearchActive }, "pre-fix");
                    return;
                }

                if (!_paramSearchWindow.IsVisible)
                {
                    AgentDebugLog("H1", "foreground-show", null, "pre-fix");
                    _paramSearchWindow.Show();
                }

                _paramSearchWindow.Topmost = true;
                _paramSearchWindow.Activate();
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Registers one application-wide unhandled-exception handler per instance. The flag is set
        /// only once a dispatcher exists, so a call made without an Application can register later.
        /// </summary>
        private void EnsureDispatcherExceptionHook()
        {
            if (_dispatcherExceptionHookRegistered)
                return;
            var app = Application.Current;
            if (app?.Dispatcher == null)
                return;

            _dispatcherExceptionHookRegistered = true;
            app.DispatcherUnhandledException += (_, e) =>
            {
                var msg = e.Exception?.Message ?? "unknown";
                AiParamSearchLastResult = $"DISPATCHER: {msg}";
                AddAudit($"DISPATCHER_ERROR | {msg} | {e.Exception?.GetType().Name}");

                if (_paramSearchActive)
                    AddAlert("Param search UI error: " + msg);

                // The message always goes into AiParamSearchLastResult and the audit log. The
                // exception is marked handled only while a search is active; outside a search it
                // keeps its normal unhandled behaviour.
                e.Handled = _paramSearchActive;
            };
        }

        /// <summary>
        /// The end bar is never below 20: CurrentBar 12 gives 20, and CurrentBar 500 gives 500.
        /// </summary>
        private int ResolveAiSearchEndBar() => Math.Max(20, CurrentBar);

        /// <summary>0 = unlimited: replay from first bar to current bar. Positive N = last N bars only.</summary>
        private int ResolveEffectiveAiSearchMaxBars()
        {
            if (_aiSearchMaxBars > 0)
                return _aiSearchMaxBars;
            return 0;
        }

        /// <summary>
        /// With a limit, the window is the last maxBars bars up to and including endBar. For
        /// example, endBar 999 and maxBars 300 give a start of 700, and 700..999 is 300 bars. The
        /// start is clamped at 0 when the limit is longer than the history.
        /// </summary>
        private int ResolveAiSearchStartBar(int endBar)
        {
            var maxBars = ResolveEffectiveAiSearchMaxBars();
            if (maxBars <= 0)
                return 0;
            return Math.Max(0, endBar - maxBars + 1);
        }

        /// <summary>
        /// The AI search behind StartAiParamSearchNow: guards, then the setup dialog. Preview only
        /// opens the profile confirm dialog alone; start confirms the profile and searches the
        /// confirmed dimensions.
        /// </summary>
        private void RunAiParamSearch()
        {
            // Each guard writes a FAIL status and an alert, then returns before any search state
            // is touched.
            if (!IsLicenseActive)
            {
                AiParamSearchLastResult = "FAIL: License inactive";
                AddAlert("AI 扫参失败：License 无效");
                return;
            }

            if (IsStrategyRunning())
            {
                AiParamSearchLastResult = "FAIL: Strategy running";
                AddAlert("AI 扫参失败：请先停止策略");
                return;
            }

            // The same 20-bar floor as the profile preview and ResolveAiSearchEndBar.
            if (CurrentBar < 20)
            {
                AiParamSearchLastResult = "FAIL: Not enough bars";
                AddAlert("AI 扫参失败：K 线数量不足");
                return;
            }

            // A false return means the setup dialog was cancelled. previewOnly leads to the
            // profile preview, whose own setup step is skipped because the dialog has just run.
            if (!TryShowAiSearchSetupDialog(out var previewOnly))
                return;
            if (previewOnly)
            {
                RunProfilePreview(skipSetup: true);
                return;
            }
            // The search starts only when the profile is confirmed. Confirmation supplies the
            // dimensions and the note shown in the diagnostics.
            if (TryConfirmProfileForSearch(out var dims, out var profileNote))
                RunAiParamSearch(dims, profileNote);
        }

        /// <summary>
        /// The search over confirmed dimensions: search space and workload, silent trials with
        /// progress and cancel, scoring with the minimum-trade gate, Top 1 plus two diverse
        /// alternatives, the result JSON, the results window and Top 1 on the chart. Window calls
        /// are best-effort, so the sweep also runs where no window can be shown.
        /// </summary>
        private void RunAiParamSearch(ParamSearchDimensions dims, string profileNote)
        {
            // Wraps every window call, so an exception from one never reaches the outer catch,
            // which would end the whole search.
            void Ui(Action update)
            {
                try
                {
                    update();
                }
                catch
                {
                    /* window updates are best-effort; the search goes on without them */
                }
            }

            // Declared outside the try so the finally block can choose how to put the chart back.
            var parityChecked = false;
            Dictionary<string, string>? top1Config = null;
            try
            {
                var endBar = ResolveAiSearchEndBar();
                var startBar = ResolveAiSearchStartBar(endBar);
                List<ParamSearchTrialConfig> space;
                // Up to 2000 combinations, the full grid is enumerated.
                if (dims.GridSize <= 2000)
                    space = BuildSearchSpaceFromDimensions(dims);
                else
                {
                    // Grids past 2000 combinations are sampled, not enumerated: each trial draws
                    // one candidate index per dimension.
                    var rng = new Random(endBar);
                    // Indices are drawn independently, so sampled configs can repeat. The list has
                    // exactly _aiSearchMaxTrials entries, and a setting of 0 gives an empty space.
                    var counts = dims.DimensionCounts().ToArray();
                    space = Enumerable.Range(0, _aiSearchMaxTrials)
                        .Select(_ => BuildTrialConfigFromIndices(dims, counts.Select(c => rng.Next(c)).ToArray()))
                        .ToList();
                }

                // An empty space stops the search before any search state is set. The finally
                // block then has nothing to undo.
                if (space.Count == 0)
                {
                    AiParamSearchLastResult = "FAIL: Empty search space";
                    AddAlert("AI 扫参失败：参数空间为空");
                    return;
                }

                // Bars each trial replays; the minimum-trade gate scales with this share of endBar.
                var barLimit = endBar - startBar + 1;
                // For example, endBar 999 with startBar 700 gives barLimit 300. With no bar limit,
                // startBar is 0 and barLimit is endBar + 1.
                var workload = SearchWorkloadEstimate.Compute(dims.GridSize, _aiSearchMaxTrials, CurrentBar, useTwoStage: true, trialBarCount: barLimit);
                // Only a workload that needs confirmation opens the prompt, and only when the
                // profile confirm dialog has not acknowledged it; the others start at once.
                if (!workload.AllowsStartWithoutPrompt && !_profileConfirmWorkloadAcknowledged && !TryAcceptSearchWorkload(workload))
                    return;

                // The same weights are used for gating, for the radars and for the bundle, so they
                // are parsed once here.
                var weights = ParseScoreWeights();
                // Without a confirmed profile the search capital is what the confirm dialog offers.
                if (_aiSearchInitialCapital <= 0m)
                    _aiSearchInitialCapital = _initialCapital > 0m ? _initialCapital : 10000m;
                // Seeded by the end bar, so the same chart draws the same sample.
                var trials = SampleTrials(space, _aiSearchMaxTrials, endBar);

                // Resets the shared state before the window opens. The cancel flag from an earlier
                // run is cleared. _paramSearchActive turns on PumpUi and the dispatcher hook's
                // handling. The previous best result, bundle and file path are cleared so tab
                // applies and exports cannot use stale results.
                _paramSearchCancelRequested = false;
                _paramSearchActive = true;
                _paramSearchStartUtc = DateTime.UtcNow;
                _paramSearchGlobalTotal = trials.Count;
                _pendingBestFunnelConfig = null;
                _lastBestTrialResult = null;
                _lastParamSearchResultBundle = null;
                _lastParamSearchResultFilePath = null;

                Ui(ShowParamSearchWindow);
                Ui(() => UpdateParamSearchDiagnostics(
                    $"Grid={dims.GridSize} Trials={trials.Count} Dims=[{string.Join(",", GetDimensionSizesForLog(dims))}] " +
                    $"MinTrades={FormatMinTradesForLog()} {weights.FormatCompact()} Bars={startBar}-{endBar}\n{profileNote}"));
                Ui(() => UpdateParamSearchProgress(0, trials.Count, "初始化扫参引擎，请稍候…"));

                var results = new List<ParamSearchTrialResult>();
                ParamSearchTrialResult? leader = null;
                // The cancel flag is checked only between trials, so a trial already running
                // always finishes and its result is kept.
                for (var i = 0; i < trials.Count && !_paramSearchCancelRequested; i++)
                {
                    var r = RunSilentBacktestTrial(trials[i], endBar);
                    results.Add(r);
                    // Scores exist only for a whole batch, so while the sweep runs the leader is
                    // the highest net among trials that pass the trade minimum.
                    if (MeetsMinTradeThreshold(r, barLimit, endBar) && (leader == null || r.NetUsd > leader.NetUsd))
                    {
                        leader = r;
                        MaybeRefreshBestFunnel(leader, i);
                    }

                    // done and r are fresh on each iteration, so each progress text describes its
                    // own trial.
                    var done = i + 1;
                    Ui(() => UpdateParamSearchProgress(done, trials.Count, $"{r.Config.Summary()} · Trades={r.TotalTrades} Net=${r.NetUsd:F0}"));
                    // PumpUi applies its own counter, so not every trial actually yields to the
                    // UI.
                    Ui(() => PumpUi());
                }

                // Read once, so every later step agrees on whether the run was cancelled.
                var cancelled = _paramSearchCancelRequested;
                // The staged funnel preview runs once, after the loop, for the last pending
                // config, and only when the run was not cancelled.
                if (!cancelled && _pendingBestFunnelConfig != null)
                {
                    var funnelConfig = _pendingBestFunnelConfig;
                    var funnel = RunStagedFunnelPreview(funnelConfig, endBar);
                    Ui(() => UpdateParamSearchFunnel(funnel, funnelConfig.Summary(), endBar));
                }

                // No results means no trial finished, as when the cancel came before the first
                // trial.
                if (results.Count == 0)
                {
                    AiParamSearchLastResult = $"{DateTime.Now:HH:mm:ss} | CANCEL: no trial completed";
                    Ui(EnsureParamSearchWindowFinalized);
                    return;
                }

                // Scoring works on the whole batch. Trials left with a score of negative infinity
                // count as gated out and are dropped, and the rest are sorted from best to worst.
                ScoreAndGateTrials(results, weights, barLimit, endBar);
                var ranked = results
                    .Where(t => !double.IsNegativeInfinity(t.CompositeScore))
                    .OrderByDescending(t => t.CompositeScore)
                    .ToList();
                // A run with results but no qualifying trial fails here. A cancelled run only
                // finalizes the window and does not open the failure view.
                if (ranked.Count == 0)
                {
                    AiParamSearchLastResult = $"{DateTime.Now:HH:mm:ss} | FAIL: 无达标组合 (trials={results.Count} MinTrades={FormatMinTradesForLog()})";
                    if (cancelled)
                        Ui(EnsureParamSearchWindowFinalized);
                    else
                        Ui(() => CloseParamSearchWindow("无达标组合", false));
                    return;
                }

                // Confidence is computed only for the ranked trials, so gated-out trials keep no
                // label.
                foreach (var t in ranked)
                    ComputeConfidence(t);
                var best = ranked[0];
                // Compares Top 1's silent result with a full recalculation. A mismatch is only
                // logged and never stops the search.
                VerifySilentVsRecalculateParity(best.Config, best);
                parityChecked = true;

                // Alternative A has the highest net, B the most even radar; both differ from Top 1
                // and from each other. Overlap is the share of config values equal to Top 1's.
                var topConfig = best.Config.ToConfigDictionary();
                // Overlap is the share of keys with equal values. For example, 6 equal values out
                // of 8 keys gives 0.75. It looks up every key of the other trial in Top 1's
                // dictionary, so a key missing there would throw.
                double OverlapWithTop1(ParamSearchTrialResult t) =>
                    t.Config.ToConfigDictionary().Count(kv => topConfig[kv.Key] == kv.Value) / (double)topConfig.Count;
                var alternatives = new List<DiverseAlternativePick>();
                // The highest-net ranked trial other than Top 1. When Top 1 also leads on net,
                // this is the runner-up by net.
                var netPick = ranked.Where(t => !IsSameTrial(t, best)).OrderByDescending(t => t.NetUsd).FirstOrDefault();
                if (netPick != null)
                {
                    var netRadar = BuildTrialRadarScores(netPick, results, weights);
                    alternatives.Add(new DiverseAlternativePick
                    {
                        Trial = netPick,
                        Radar = netRadar,
                        OverlapWithTop1 = OverlapWithTop1(netPick),
                        SelectionReason = $"净利最高 · Net=${netPick.NetUsd:F0} · Score={netPick.CompositeScore:F1} · 均衡分={RadarBalanceScore(netRadar) * 100:F1}",
                    });
                    // Excludes both Top 1 and netPick and takes the highest radar balance. It is
                    // sought only when netPick exists, so B never appears without A.
                    var balPick = ranked
                        .Where(t => !IsSameTrial(t, best) && !IsSameTrial(t, netPick))
                        .Select(t => (Trial: t, Radar: BuildTrialRadarScores(t, results, weights)))
                        .OrderByDescending(p => RadarBalanceScore(p.Radar))
                        .FirstOrDefault();
                    // FirstOrDefault on an empty sequence of tuples returns a default tuple whose
                    // Trial is null, so this check means no third distinct trial was left.
                    if (balPick.Trial != null)
                    {
                        alternatives.Add(new DiverseAlternativePick
                        {
                            Trial = balPick.Trial,
                            Radar = balPick.Radar,
                            OverlapWithTop1 = OverlapWithTop1(balPick.Trial),
                            SelectionReason = $"能力最均衡 · 均衡分={RadarBalanceScore(balPick.Radar) * 100:F1} · Score={balPick.Trial.CompositeScore:F1} · Net=${balPick.Trial.NetUsd:F0}",
                        });
                    }
                }

                // A cancelled run that still has qualifying trials reaches this point, with
                // success false.
                var success = !cancelled;
                var detailLine = $"Trials={results.Count}/{trials.Count} Qualified={ranked.Count} MinTrades={FormatMinTradesForLog()} Bars={startBar}-{endBar}";
                // Stored so that tab applies, report exports and the Top 1 CSV all work from this
                // run.
                var bundle = BuildParamSearchResultBundle(best, results, alternatives, endBar, weights, success, detailLine);
                _lastReportAlternatives = alternatives;
                _lastBestTrialResult = best;
                _lastParamSearchResultBundle = bundle;

                // The bundle's JSON goes next to the other exports; stage-2 results are written
                // into it later.
                var jsonNote = "";
                // A failed JSON write is only reported as an alert. The search finishes without a
                // stored file path.
                try
                {
                    var folder = ResolveReconciliationExportFolder();
                    Directory.CreateDirectory(folder);
                    // The timestamp in the name has one-second resolution.
                    var path = Path.Combine(folder, $"ai_search_result_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    if (TryWriteParamSearchJsonFile(path, RenderParamSearchJson(bundle)))
                    {
                        _lastParamSearchResultFilePath = path;
                        jsonNote = "\nJSON: " + path;
                    }
                }
                catch (Exception ex)
                {
                    AddAlert($"导出失败: {ex.Message}");
                }

                var summary = $"{best.Config.Summary()} Score={best.CompositeScore:F1} Net=${best.NetUsd:F0} WR={best.WinRatePct:F1}% Trades={best.TotalTrades} {best.ConfidenceLabel}";
                AiParamSearchLastResult = $"{DateTime.Now:HH:mm:ss} | {(success ? "DONE" : "CANCELLED")} | {detailLine}\nTop1 {summary}{jsonNote}";
                // Only a successful run passes the bundle to the window and keeps Top 1's config
                // for the finally block.
                if (success)
                {
                    AddAlert($"AI 扫参完成 — {best.Config.Summary()} Net=${best.NetUsd:F0}");
                    Ui(() => CloseParamSearchWindow(bundle, summary, true));
                    // The results window shows Top 1 as already applied.
                    top1Config = bundle.Candidates[0].Config;
                }
                else
                {
                    // A stopped search shows its partial results under the stopped title.
                    Ui(EnsureParamSearchWindowFinalized);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends with an ERROR status and an attempt to show the message. The
                // finally block still runs its cleanup.
                AiParamSearchLastResult = $"{DateTime.Now:HH:mm:ss} | ERROR: {ex.Message}";
                AddAlert($"AI 扫参异常: {ex.Message}");
                Ui(() => CloseParamSearchWindow(ex.Message, false));
            }
            finally
            {
                // Cleanup runs only when the search set _paramSearchActive. Returns before that
                // point, such as an empty space or a declined workload, leave the chart untouched.
                if (_paramSearchActive)
                {
                    _paramSearchActive = false;
                    // A successful search puts Top 1 on the chart. Otherwise the parity check
                    // replayed the chart under the Top 1 config; one more replay under the
                    // restored settings puts the chart back.
                    if (top1Config != null)
                        ApplyConfigBatchAndRecalculateOnce(top1Config);
                    else if (parityChecked)
                        RecalculateValues();
                    Ui(FinalizeParamSearchVisualState);
                }
            }
        }

        /// <summary>
        /// Only the ConfirmRequired level shows the prompt; any other level returns true without
        /// asking. The message box runs synchronously on the UI thread. Without an Application,
        /// accept stays false and the search is declined with a CANCEL status.
        /// </summary>
        private bool TryAcceptSearchWorkload(SearchWorkloadEstimate workload)
        {
            if (workload.Level == SearchWorkloadLevel.ConfirmRequired)
            {
                var accept = false;
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    accept = MessageBox.Show(
                        $"{workload.Summary}\n\n{workload.DetailLine}\n\n建议：降低 MaxTrials（≤500）、缩小候选列表，或设置 AiSearchMaxBars 限制回测 K 线。",
                        "确认开始扫参",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes;
                });

                if (!accept)
                {
                    AiParamSearchLastResult = "CANCEL: Workload confirmation declined";
                    return false;
                }
            }

            return true;
        }

        /// <summary>Safety net: force window into completed state.</summary>
        private void EnsureParamSearchWindowFinalized()
        {
            // Checks the window first here, then again on the UI thread, because the window may
            // close while the call is queued.
            if (_paramSearchWindow == null || !ParamSearchWindowIsUsable)
                return;
            var app = Application.Current;
            if (app?.Dispatcher == null)
                return;
            // Runs synchronously at Background priority. The stored bundle's results are
            // preferred. Without candidates, the window is marked cancelled or done, and the
            // success flag is true only when an empty bundle exists.
            app.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    if (_paramSearchWindow == null || !ParamSearchWindowIsUsable)
                        return;

                    var bundle = _lastParamSearchResultBundle;
                    if (bundle != null && bundle.Candidates.Length != 0)
                        _paramSearchWindow.ShowResults(bundle);
                    else
                    {
                        var msg = _paramSearchCancelRequested ? "已取消" : "完成";
                        _paramSearchWindow.SetCompleted(msg, bundle != null);
                    }
                }
                catch
                {
                    // ignore
                }
            }));
        }

        /// <summary>
        /// Writes a three-column CSV of Top 1: two meta rows, then one config row per key. It needs
        /// a finished search, since _lastBestTrialResult is cleared at each start.
        /// </summary>
        private void ExportTopTrialParamsCsv()
        {
            if (_lastBestTrialResult == null)
            {
                AddAlert("无可用扫参结果 — 请先运行 AI 扫参");
                return;
            }

            var folder = ResolveReconciliationExportFolder();
            try
            {
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, $"ai_search_top1_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                var sb = new StringBuilder();
                sb.AppendLine("section,key,value");
                sb.AppendLine("meta,source,sollarexBot.ENG.AiSearch");
                sb.AppendLine($"meta,exported_at,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                foreach (var kv in _lastBestTrialResult.Config.ToConfigDictionary())
                    sb.AppendLine($"config,{kv.Key},{kv.Value}");

                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                AddAlert($"Top1 参数已导出: {path}");
            }
            catch (Exception ex)
            {
                AddAlert($"导出失败: {ex.Message}");
            }
        }

        /// <summary>Compute statistical confidence for a trial result based on sample size and win rate.</summary>
        private void ComputeConfidence(ParamSearchTrialResult result)
        {
            var n = result.TotalTrades;
            // With no trades there is nothing to estimate. The interval is set to the full 0 to
            // 100, reliability to 0 and the level to 1, and the drawdown range is the raw maximum
            // drawdown.
            if (n <= 0)
            {
                result.ConfidenceLevel = 1;
                result.ConfidenceLabel = "No Data";
                result.ScoreReliability = 0;
                result.WinRateLowerBound = 0;
                result.WinRateUpperBound = 100;
                result.ExpectedDrawdownRange = (double)result.MaxDrawdownUsd;
                return;
            }

            // For example, take n=100 and a 55% win rate. Then p is 0.55, spread is
            // √(0.2475/100)≈0.0497 and halfWidth≈0.0975, which gives bounds of 45.25% to 64.75%.
            var p = (double)result.WinRatePct / 100.0;

            // Normal-approximation 95% confidence interval for the win rate.
            var zAlpha = 1.96;
            double sampleCount = n;
            double spread = Math.Sqrt(p * (1.0 - p) / sampleCount);
            double halfWidth = zAlpha * spread;

            result.WinRateLowerBound = Math.Max(0, (p - halfWidth) * 100);
            result.WinRateUpperBound = Math.Min(100, (p + halfWidth) * 100);

            // Score reliability: narrower interval = higher reliability.
            result.ScoreReliability = Math.Min(1, 1.0 / (1.0 + halfWidth * 100));

            // Confidence level (1-5) — thresholds on ±% half-width (ME%).
            double mePct = halfWidth * 100;
            // The same example at 9.75% falls in the Low band, level 2. A win rate of exactly 0%
            // or 100% gives zero width, and therefore VeryHigh at any n.
            if (mePct <= 1.5)
                result.ConfidenceLabel = $"VeryHigh({mePct:F1}%)";
            else if (mePct <= 3.0)
                result.ConfidenceLabel = $"High({mePct:F1}%)";
            else if (mePct <= 7.0)
                result.ConfidenceLabel = $"Med({mePct:F1}%)";
            else if (mePct <= 15.0)
                result.ConfidenceLabel = $"Low({mePct:F1}%)";
            else
                result.ConfidenceLabel = $"Poor({mePct:F1}%)";

            result.ConfidenceLevel = mePct <= 1.5 ? 5 :
                                      mePct <= 3.0 ? 4 :
                                      mePct <= 7.0 ? 3 :
                                      mePct <= 15.0 ? 2 : 1;

            // Expected drawdown range — wider for small samples.
            var ddRangeMult = 1.0 + Math.Max(0, (500.0 - n) / 500.0);
            // The multiplier falls from just under 2 at n=1 to 1.8 at n=100, and is 1 at n=500 and
            // above. The cap of 3 bounds it.
            result.ExpectedDrawdownRange = (double)result.MaxDrawdownUsd * Math.Min(3.0, ddRangeMult);

            // Confidence text.
            result.ConfidenceText = string.Format(
                "WR {0:F1}% ME={1:F1}% (95%CI [{2:F1}%-{3:F1}%])\nn={4} SE={5:F2}% Reliability={6:F0}%",
                result.WinRatePct, mePct, result.WinRateLowerBound, result.WinRateUpperBound,
                n, spread * 100, result.ScoreReliability * 100);
        }

        /// <summary>Verify that the silent bypass produces the same metrics as RecalculateValues for a given config.</summary>
        private void VerifySilentVsRecalculateParity(ParamSearchTrialConfig cfg, ParamSearchTrialResult silentResult)
        {
            // Captures the runtime snapshot first. It is restored in finally, so the comparison
            // never leaves the trial config's runtime state behind.
            var saved = CaptureRuntimeSnapshot();
            try
            {
                // Applies the config under the suppression scope so that applying does not start
                // its own recalculation. Exactly one recalculation then follows.
                using (SuppressRecalculateScope())
                {
                    ApplyTrialConfigSilent(cfg);
                }
                RecalculateValues();

                var tradesMatch = _totalTrades == silentResult.TotalTrades;
                // Trade counts must match exactly, while net may differ by under one cent.
                var netMatch = Math.Abs(_netDollarPnL - silentResult.NetUsd) < 0.01m;

                if (!tradesMatch || !netMatch)
                {
                    LogStrategy(string.Format(
                        "[AI Search] Parity mismatch: silent trades={0} net={1:F2} recalc trades={2} net={3:F2}",
                        silentResult.TotalTrades, silentResult.NetUsd,
                        _totalTrades, _netDollarPnL));
                }
            }
            finally
            {
                RestoreRuntimeSnapshot(saved);
            }
        }

        private string ResolveBacktestReportExportFolder()
        {
            // A blank setting falls back to the reconciliation folder. Otherwise surrounding
            // whitespace and double quotes are removed, so a quoted pasted path works.
            var folder = string.IsNullOrWhiteSpace(_backtestReportExportFolder)
                ? ResolveReconciliationExportFolder()
                : _backtestReportExportFolder.Trim().Trim('"');
            // When the path cannot be made absolute, the cleaned string is returned as it is.
            try { return Path.GetFullPath(folder); }
            catch { return folder; }
        }

        /// <summary>
        /// Writes one timestamped folder per call for the candidate on the current tab and returns
        /// its path. It throws InvalidOperationException for a bad index or a placeholder, so
        /// callers must handle that.
        /// </summary>
        private string ExportBacktestReportBundle(ParamSearchResultBundle bundle, int candidateIndex)
        {
            if (bundle.Candidates == null || candidateIndex < 0 || candidateIndex >= bundle.Candidates.Length)
                throw new InvalidOperationException("Invalid candidate index.");

            var candidate = bundle.Candidates[candidateIndex];
            if (!candidate.IsAvailable)
                throw new InvalidOperationException("No plan on current tab.");

            // The symbol setting comes first, then the chart instrument, then "Unknown".
            var symbol = !string.IsNullOrWhiteSpace(_reconciliationSymbol)
                ? _reconciliationSymbol.Trim()
                : (InstrumentInfo?.Instrument ?? "Unknown");
            var fileStem = SanitizeReconciliationFileStem(symbol);
            var bundleDir = Path.Combine(
                ResolveBacktestReportExportFolder(),
                $"backtest_bundle_{fileStem}_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(bundleDir);

            // The fixed-lot curve falls back to the candidate's own equity. A null or empty curve
            // writes no file.
            WriteEquityCsv(bundleDir, "equity_fixlot.csv", candidate.FixLotPreview?.Equity ?? candidate.Equity);
            WriteEquityCsv(bundleDir, "equity_martingale_default.csv", candidate.MartingalePreview?.Equity);
            WriteEquityCsv(bundleDir, "equity_kelly_default.csv", candidate.KellyPreview?.Equity);

            if (candidate.MartingaleStage2 != null)
            {
                // When stage-2 exists, its optimized preview is read directly, together with its
                // best-parameter CSV.
                WriteEquityCsv(bundleDir, "equity_martingale_optimized.csv", candidate.MartingaleStage2.OptimizedPreview.Equity);
                WriteStage2ParamCsv(bundleDir, "stage2_martingale_best.csv", candidate.MartingaleStage2);
            }

            if (candidate.KellyStage2 != null)
            {
                WriteEquityCsv(bundleDir, "equity_kelly_optimized.csv", candidate.KellyStage2.OptimizedPreview.Equity);
                WriteStage2ParamCsv(bundleDir, "stage2_kelly_best.csv", candidate.KellyStage2);
            }

            var comparison = BuildComparisonSummary(candidate);
            File.WriteAllText(
                Path.Combine(bundleDir, "comparison_summary.json"),
                JsonSerializer.Serialize(comparison, new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);

            // Chart type and period days use the reconciliation settings when set, and otherwise
            // values detected from the chart and its annotations.
            var manifest = new Dictionary<string, object>
            {
                ["symbol"] = symbol,
                ["chart"] = !string.IsNullOrWhiteSpace(_reconciliationChartType)
                    ? _reconciliationChartType
                    : DetectChartTypeTagForExport(),
                ["period_days"] = _reconciliationPeriodDays > 0
                    ? _reconciliationPeriodDays
                    : InferPeriodDaysFromAnnotations(),
                ["candidate_title"] = candidate.Title,
                ["exported_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["tabs"] = bundle.Candidates.Select(c => c.Title).ToArray(),
                ["has_martingale_stage2"] = candidate.MartingaleStage2 != null,
                ["has_kelly_stage2"] = candidate.KellyStage2 != null,
            };
            File.WriteAllText(
                Path.Combine(bundleDir, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);

            var reportText = BuildReportText(bundle, candidate, comparison);
            File.WriteAllText(Path.Combine(bundleDir, "report.txt"), reportText, Encoding.UTF8);
            // The same text is written twice; its # headings read as Markdown in the .md copy.
            File.WriteAllText(Path.Combine(bundleDir, "report.md"), reportText, Encoding.UTF8);

            return bundleDir;
        }

        /// <summary>
        /// Writes nothing for null or empty points. The invariant format keeps decimal points as
        /// dots, whatever the machine culture.
        /// </summary>
        private static void WriteEquityCsv(string folder, string fileName, IReadOnlyList<EquityCurvePoint>? points)
        {
            if (points == null || points.Count == 0)
                return;

            var sb = new StringBuilder();
            sb.AppendLine("trade_index,equity");
            foreach (var p in points)
                sb.AppendLine(FormattableString.Invariant($"{p.TradeIndex},{p.Equity}"));
            File.WriteAllText(Path.Combine(folder, fileName), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes meta rows, stats only when a best result exists, then one config row per key.
        /// Summary, keys and values go through ParamCsv.
        /// </summary>
        private static void WriteStage2ParamCsv(string folder, string fileName, SizingStage2ResultBundle stage2)
        {
            var sb = new StringBuilder();
            sb.AppendLine("section,key,value");
            sb.AppendLine($"meta,stage,{stage2.Stage}");
            sb.AppendLine($"meta,mode,{stage2.Mode}");
            sb.AppendLine($"meta,summary,{ParamCsv(stage2.Summary)}");
            if (stage2.Best != null)
            {
                sb.AppendLine(FormattableString.Invariant($"stats,score,{stage2.Best.Score}"));
                sb.AppendLine(FormattableString.Invariant($"stats,net_usd,{stage2.Best.NetUsd}"));
                sb.AppendLine(FormattableString.Invariant($"stats,max_drawdown_usd,{stage2.Best.MaxDrawdownUsd}"));
            }

            foreach (var kv in stage2.BestConfig)
                sb.AppendLine($"config,{ParamCsv(kv.Key)},{ParamCsv(kv.Value)}");
            File.WriteAllText(Path.Combine(folder, fileName), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Builds up to three rows in FixLot, Martingale, Kelly order, skipping null previews. A
        /// row counts as optimized when its stage-2 result exists, and FixLot never does.
        /// </summary>
        private static List<Dictionary<string, object>> BuildComparisonSummary(ParamSearchCandidateResult c)
        {
            var list = new List<Dictionary<string, object>>();

            void Add(string label, SizingModePreview? preview, bool optimized)
            {
                if (preview == null) return;
                var item = new Dictionary<string, object>
                {
                    ["label"] = label,
                    ["optimized"] = optimized,
                    ["net_usd"] = preview.NetUsd,
                    ["max_drawdown_usd"] = preview.MaxDrawdownUsd,
                    ["win_rate_pct"] = preview.WinRatePct,
                    ["final_equity"] = preview.FinalEquity,
                };
                // The margin fields are added only when positive, so rows without them stay short.
                if (preview.PeakLots > 0)
                    item["peak_lots"] = preview.PeakLots;
                if (preview.PeakMarginUsd > 0m)
                    item["peak_margin_usd"] = preview.PeakMarginUsd;
                if (preview.MarginBlockedEntries > 0)
                    item["margin_blocked_entries"] = preview.MarginBlockedEntries;
                list.Add(item);
            }

            Add("FixLot", c.FixLotPreview, false);
            Add("Martingale", c.MartingalePreview, c.MartingaleStage2 != null);
            Add("Kelly", c.KellyPreview, c.KellyStage2 != null);
            return list;
        }

        private static string BuildReportText(
            ParamSearchResultBundle bundle,
            ParamSearchCandidateResult candidate,
            List<Dictionary<string, object>> comparison)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# sollarexBot Backtest Report Bundle");
            sb.AppendLine();
            sb.AppendLine($"## Current Tab: {candidate.Title}");
            sb.AppendLine($"Score={candidate.Summary.CompositeScore:F1} Net=${candidate.Summary.NetUsd:F0} WR={candidate.Summary.WinRatePct:F1}% Trades={candidate.Summary.TotalTrades}");
            sb.AppendLine();
            sb.AppendLine("## Stage-1 Candidate Summary");
            foreach (var item in bundle.Candidates)
            {
                if (item.IsAvailable)
                    sb.AppendLine($"- {item.Title}: Score={item.Summary.CompositeScore:F1} Net=${item.Summary.NetUsd:F0} WR={item.Summary.WinRatePct:F1}%");
            }

            sb.AppendLine();
            sb.AppendLine("## Three-Mode Equity Compare");
            foreach (var row in comparison)
            {
                // The margin text appears only for rows that have peak_lots. Missing margin values
                // print as 0.
                var margin = row.TryGetValue("peak_lots", out var pl)
                    ? $" Peak={pl}lots Margin=${row.GetValueOrDefault("peak_margin_usd", 0m)} Blocked={row.GetValueOrDefault("margin_blocked_entries", 0)}"
                    : "";
                sb.AppendLine($"- {row["label"]} (opt={row["optimized"]}): Net=${row["net_usd"]} DD=${row["max_drawdown_usd"]} WR={row["win_rate_pct"]}% Final=${row["final_equity"]}{margin}");
            }

            // Each stage-2 section appears only when it has a best result, and lists that result's
            // sizing config one key per line.
            if (candidate.MartingaleStage2?.Best != null)
            {
                sb.AppendLine();
                sb.AppendLine("## Best Martingale Stage 2");
                sb.AppendLine(candidate.MartingaleStage2.Summary);
                foreach (var kv in candidate.MartingaleStage2.Best.SizingConfig)
                    sb.AppendLine($"  {kv.Key}={kv.Value}");
            }

            if (candidate.KellyStage2?.Best != null)
            {
                sb.AppendLine();
                sb.AppendLine("## Best Kelly Stage 2");
                sb.AppendLine(candidate.KellyStage2.Summary);
                foreach (var kv in candidate.KellyStage2.Best.SizingConfig)
                    sb.AppendLine($"  {kv.Key}={kv.Value}");
            }

            return sb.ToString();
        }

        private bool IsLicenseActive => _license.IsValid;

        #region Parameters

        [Display(Name = "授权码", Description = "请在设置面板输入授权码", GroupName = "授权", Order = 0)]
        [Parameter]
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                // Null becomes an empty string. Setting the same key again returns early, with no
                // revalidation and no recalculation.
                var normalized = value ?? "";
                if (normalized == _licenseKey)
                    return;

                _licenseKey = normalized;
                // The license is revalidated and logged, then the whole chart is recalculated
                // under the new state.
                _license = SafeValidateLicense(_licenseKey);
                LogStrategy("[License setter] " + _license.Message);
                RecalculateValues();
            }
        }

        [Display(Name = "启用做多", GroupName = "信号", Order = 10)]
        [Parameter] public bool EnableLong
        {
            get => _enableLong;
            // A recalculation runs only when the value actually changes; the same rule holds for
            // EnableShort.
            set { if (value != _enableLong) { _enableLong = value; RecalculateValues(); } }
        }

        [Display(Name = "启用做空", GroupName = "信号", Order = 11)]
        [Parameter] public bool EnableShort
        {
            get => _enableShort;
            set { if (value != _enableShort) { _enableShort = value; RecalculateValues(); } }
        }

        [Display(Name = "盈亏比（止盈倍数）", GroupName = "信号", Order = 12)]
        [Parameter] public decimal RiskRewardRatio
        {
            get => _riskRewardRatio;
            set
            {
                // A zero or negative ratio is stored as 1.0. For example, setting -2 stores 1.0,
                // and setting 1.0 afterwards is then no change.
                var normalized = value <= 0 ? 1.0m : value;
                if (normalized != _riskRewardRatio) { _riskRewardRatio = normalized; RecalculateValues(); }
            }
        }

        #endregion
    }
}
