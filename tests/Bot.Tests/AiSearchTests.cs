/*
 * Drives the AI parameter search of SollaRex_CN on a synthetic chart through ChartHost and checks
 * what it leaves behind: the chart profile and its candidate grids, the three picked candidates,
 * the result JSON and top-1 CSV, the guards that stop a search, cancellation, and the stage-2
 * sizing grid. Most tests build a bot with Search, which licenses it and points exports at a
 * per-test temp folder. They then call Run, which goes through the confirmed search path by member
 * name through Harness. The scoring, gating, sampling and confidence tests instead build
 * non-public nested objects with New and Results and call one method directly. Dispose removes the
 * temp folder after each test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>
/// The AI parameter search (E2, E4, E6, F2): chart profile, the driver behind StartAiParamSearchNow,
/// its scoring, minimum-trade gate and confidence rules, the result JSON and the stage-2 route.
/// The search window cannot be shown here; the driver treats window calls as best-effort.
/// </summary>
public class AiSearchTests : IDisposable
{
    /// <summary>
    /// A new GUID per test-class instance, and xUnit creates one instance per test, so tests never
    /// read each other's exports.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aisearch_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A search stopped by a guard may write nothing, so the folder can be missing.
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    // One long 3+2 per block of eight bars: C1..C3 red, C4 green (low 96), C5 green closing 100.5
    // above C1's open; entry on C6's open 101 (stop 96). Two blocks in three then run to 111.5 (a
    // win at R:R 1 or 2), the third falls to 95.5 (a loss). Volume and delta vary per block, so
    // the profile and the volume/delta candidates have a spread.
    private static List<IndicatorCandle> Chart(int blocks)
    {
        var candles = new List<IndicatorCandle>();
        for (var k = 0; k < blocks; k++)
        {
            // Each row is open, high, low and close. The condition k % 3 != 2 makes blocks 0 and 1
            // of every three winners and block 2 the loser, so 30 blocks give 20 winning and 10
            // losing setups.
            var bars = new[]
            {
                new[] { 100m, 100.25m, 98.75m, 99m },
                new[] { 99m, 99.25m, 97.75m, 98m },
                new[] { 98m, 98.25m, 96.75m, 97m },
                new[] { 97m, 98.75m, 96m, 98.5m },
                new[] { 98.5m, 101m, 98.25m, 100.5m },
                new[] { 101m, 101.75m, 100.75m, 101.5m },
                k % 3 != 2 ? new[] { 101.5m, 111.5m, 101m, 111m } : new[] { 101.5m, 102m, 95.5m, 96m },
                new[] { 100m, 100.5m, 99.5m, 100m },
            };
            // The bar index is the running count, so bars stay in order across blocks. Volume is
            // 100 + 10k and delta is (k mod 5) × 20 − 30, so block 0 gets 100 and −30, and block 4
            // gets 140 and 50.
            foreach (var p in bars)
                candles.Add(Harness.Candle(candles.Count, p[0], p[1], p[2], p[3], 100m + 10m * k, (k % 5) * 20m - 30m));
        }
        return candles;
    }

    /// <summary>
    /// Builds a bot on an ES chart with tick 0.25 on M1, 30 blocks (240 bars) by default. The
    /// custom argument lets a subclass that overrides calculation hooks take part.
    /// </summary>
    private (SollaRex_CN Bot, ChartHost Host) Search(int blocks = 30, bool licensed = true, SollaRex_CN? custom = null)
    {
        var bot = custom ?? new SollaRex_CN();
        var host = new ChartHost(bot, Chart(blocks), "ES", 0.25m, "M1");
        // Unlicensed, the key goes through the licence client, which refuses it.
        if (licensed)
            Harness.Licensed(bot);
        else
            bot.LicenseKey = "not-a-licence";
        // Every file the search exports lands in the per-test folder that Dispose deletes.
        bot.CompareTradesExportFolder = _dir;
        bot.PricePerTick = 12.5m;
        // The chart profile pins side and lookahead to the chart's own settings.
        bot.EnableLong = bot.EnableShort = true;
        bot.MaxLookaheadBars = 50;
        bot.AiSearchRrList = "1,2";
        bot.AiSearchVwapModes = "VwapOff";
        bot.AiSearchFpModes = "Off";
        bot.AiSearchStackedLevelsList = "2";
        bot.AiSearchMinTotalTrades = 5;
        bot.AiSearchMaxTrials = 10;
        return (bot, host);
    }

    /// <summary>Manual lists with one value each except the R:R list, so the grid is rrList's size.</summary>
    private static void ManualGrid(SollaRex_CN bot, string rrList)
    {
        // ManualCartesian crosses the lists. With one value in every other list, the number of
        // configs equals the count of R:R values, e.g. "1,2,3" gives three.
        bot.AiSearchParameterSource = SollarexBotBase.AiSearchParameterSourceMode.ManualCartesian;
        bot.AiSearchRrList = rrList;
        bot.AiSearchLookaheadList = "50";
        bot.AiSearchVwapModes = "VwapOff";
        bot.AiSearchFpModes = "Off";
        bot.AiSearchStackedLevelsList = "2";
        bot.AiSearchImbalanceRatioList = "200";
        bot.AiSearchMinImbalanceVolumeList = "50";
        bot.AiSearchAbsorptionEdgePctList = "25";
        bot.AiSearchMinAbsorptionVolumeList = "100";
        bot.AiSearchAbsorptionCloseRejectPctList = "20";
        bot.AiSearchMinVolumeList = "0";
        bot.AiSearchDeltaLongList = "-1000";
        bot.AiSearchDeltaShortList = "1000";
    }

    /// <summary>
    /// StartAiParamSearchNow below its setup and profile confirm dialogs (WPF): the search over the
    /// profile that TryConfirmProfileForSearch shows, confirmed as it stands.
    /// </summary>
    private static void Run(SollarexBotBase bot)
    {
        // The profile carries Dimensions and Summary, and passing both on unchanged is the path of
        // a user who confirms without edits.
        var profile = Harness.Call(bot, "BuildProfileForConfirm")!;
        Harness.Call(bot, "RunAiParamSearch", Harness.Get<object>(profile, "Dimensions"), Harness.Get<string>(profile, "Summary"));
    }

    /// <summary>
    /// Null when a guard stops the search before any result is built.
    /// </summary>
    private static ParamSearchResultBundle Bundle(SollarexBotBase bot) =>
        Harness.Get<ParamSearchResultBundle>(bot, "_lastParamSearchResultBundle");

    private static readonly Type BaseType = typeof(SollarexBotBase);

    /// <summary>
    /// Creates one of SollarexBotBase's non-public nested types and sets the named members through
    /// Harness, so the scoring code can be fed hand-made trials.
    /// </summary>
    private static object New(string nestedType, params (string Name, object Value)[] fields)
    {
        var o = Activator.CreateInstance(BaseType.GetNestedType(nestedType, BindingFlags.NonPublic)!)!;
        foreach (var (name, value) in fields)
            Harness.Set(o, name, value);
        return o;
    }

    private static IList Results(params object[] trials)
    {
        // The list is typed by the first trial's runtime type, so the method under test receives a
        // List of its own nested type; at least one trial must be passed.
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(trials[0].GetType()))!;
        foreach (var t in trials)
            list.Add(t);
        return list;
    }

    [Theory]
    [InlineData(30)]
    [InlineData(10)]
    public void ChartProfileBuildsCandidateGridsFromSignalsOrFallsBackToManualLists(int blocks)
    {
        // The value 777 marks the manual list, so a grid made of it shows that the fallback was
        // taken.
        var (bot, _) = Search(blocks);
        bot.AiSearchMinVolumeList = "777";
        var profile = Harness.Call(bot, "BuildChartProfile", true)!;
        var dims = Harness.Get<object>(profile, "Dimensions");
        var volume = Harness.Get<List<decimal>>(dims, "MinTotalVolume");

        // The long 3+2 setup appears once in each eight-bar block, so the signal count equals the
        // block count.
        Assert.Equal(blocks, Harness.Get<IList>(profile, "Signals").Count);
        Assert.Equal(blocks < 20, Harness.Get<bool>(profile, "UsedManualFallback"));
        if (blocks < 20)
        {
            // Fewer than 20 raw signals: the manual lists are the grid.
            Assert.Equal(new[] { 777m }, volume);
            return;
        }

        // Each signal's five-bar volume is 5 x (100 + 10k), so 500..1950; the percentile candidates
        // lie in that range and start at the lowest sample.
        Assert.True(volume.Count > 3);
        Assert.Equal(500m, volume.Min());
        Assert.All(volume, v => Assert.InRange(v, 500m, 1950m));
        // Side and lookahead come from EnableLong/EnableShort and MaxLookaheadBars set in Search,
        // not from the signals.
        Assert.Equal(new[] { "LongShort" }, Harness.Get<List<string>>(dims, "SideModes"));
        Assert.Equal(new[] { 50 }, Harness.Get<List<int>>(dims, "MaxLookaheadBars"));
        Assert.Contains("Signals=30", Harness.Get<string>(profile, "Summary"));
    }

    [Fact]
    public void SearchRunsToTop1AndTwoAlternativesReportsItWritesJsonAndExportsTop1Csv()
    {
        var (bot, host) = Search();
        Run(bot);

        // The active flag is cleared once the search has finished.
        Assert.False(Harness.Get<bool>(bot, "_paramSearchActive"));
        var bundle = Bundle(bot);
        Assert.Equal(new[] { ParamSearchPickRole.Top1, ParamSearchPickRole.AlternativeA, ParamSearchPickRole.AlternativeB },
            bundle.Candidates.Select(c => c.Role));
        Assert.All(bundle.Candidates, c => Assert.True(c.IsAvailable && c.Summary.Success && c.Summary.TotalTrades >= 5));
        var top = bundle.Candidates[0];
        // Top1 holds the highest composite score. Alternative A is chosen for net profit, so its
        // net is at least Alternative B's, and each reason text starts with its own fixed prefix.
        Assert.True(top.Summary.CompositeScore >= bundle.Candidates.Max(c => c.Summary.CompositeScore));
        Assert.True(bundle.Candidates[1].Summary.NetUsd >= bundle.Candidates[2].Summary.NetUsd);
        Assert.StartsWith("净利最高", bundle.Candidates[1].SelectionReason);
        Assert.StartsWith("能力最均衡", bundle.Candidates[2].SelectionReason);
        // Joining each config's values shows that the three picks are distinct configs.
        Assert.Equal(3, bundle.Candidates.Select(c => string.Join("|", c.Config.Values)).Distinct().Count());
        Assert.False(string.IsNullOrEmpty(top.Summary.ConfidenceLabel));
        // The radar has six values, as many as the members of ScoreWeights.
        Assert.Equal(6, top.Radar.Length);
        Assert.NotNull(top.Funnel);
        Assert.NotNull(top.FixLotPreview);

        // The best trial the bot keeps must match Top1's config key by key.
        var best = Harness.Get<object>(bot, "_lastBestTrialResult");
        var bestConfig = (Dictionary<string, string>)Harness.Call(Harness.Get<object>(best, "Config"), "ToConfigDictionary")!;
        Assert.All(bestConfig, kv => Assert.Equal(kv.Value, top.Config[kv.Key]));

        var path = Harness.Get<string>(bot, "_lastParamSearchResultFilePath");
        Assert.Equal(_dir, Path.GetDirectoryName(path));
        Assert.Contains("DONE", bot.AiParamSearchLastResult);
        Assert.Contains(path, bot.AiParamSearchLastResult);
        Assert.Contains(host.Alerts, a => a.StartsWith("AI 扫参完成"));
        // Reading back the written JSON must give the same title, net and R:R for each candidate,
        // in order.
        var read = JsonSerializer.Deserialize<ParamSearchResultBundle>(File.ReadAllText(path))!;
        Assert.Equal(bundle.Candidates.Select(c => (c.Title, c.Summary.NetUsd, c.Config["RiskRewardRatio"])),
            read.Candidates.Select(c => (c.Title, c.Summary.NetUsd, c.Config["RiskRewardRatio"])));

        // Setting the flag writes the CSV at once. Its "config," rows hold the key in column 1 and
        // the value in column 2, one row per config entry.
        bot.AiParamSearchExportTopCsv = true;
        var csv = Directory.GetFiles(_dir, "ai_search_top1_*.csv").Single();
        var rows = File.ReadAllLines(csv).Where(l => l.StartsWith("config,")).Select(l => l.Split(',')).ToList();
        Assert.Equal(bestConfig.Count, rows.Count);
        Assert.All(rows, r => Assert.Equal(bestConfig[r[1]], r[2]));
    }

    [Fact]
    public void SuccessfulSearchLeavesTop1OnTheChart()
    {
        var (bot, _) = Search();
        // 1.5 is not in the R:R list "1,2", so the chart keeps this value only if Top1 is never
        // applied.
        bot.RiskRewardRatio = 1.5m;
        Run(bot);

        var top = Bundle(bot).Candidates[0];
        var chart = (Dictionary<string, string>)Harness.Call(Harness.Call(bot, "CaptureCurrentTrialConfig")!, "ToConfigDictionary")!;
        Assert.All(chart, kv => Assert.Equal(top.Config[kv.Key], kv.Value));
    }

    [Theory]
    [InlineData("1,2,3", 3)]
    [InlineData("1,2", 2)]
    [InlineData("2", 1)]
    public void GridsTooSmallForTwoAlternativesMarkTheMissingOnesUnavailable(string rrList, int available)
    {
        // R:R lists of three, two and one values give that many configs. A one-config grid
        // therefore fills only Top1, and the two missing picks carry the fixed unavailable reason.
        var (bot, _) = Search();
        ManualGrid(bot, rrList);
        Run(bot);

        var candidates = Bundle(bot).Candidates;
        Assert.Equal(3, candidates.Length);
        Assert.Equal(Enumerable.Range(0, 3).Select(i => i < available), candidates.Select(c => c.IsAvailable));
        Assert.All(candidates.Skip(available), c => Assert.Equal("无可用备选（有效 trial 不足）", c.SelectionReason));
        // The available candidates use each listed R:R exactly once, in any order.
        Assert.Equal(rrList.Split(',').Select(decimal.Parse).OrderBy(v => v),
            candidates.Take(available).Select(c => decimal.Parse(c.Config["RiskRewardRatio"])).OrderBy(v => v));
    }

    [Fact]
    public void ManualSearchTakesTheCurrentSettingForAnEmptyNumericList()
    {
        var (bot, _) = Search();
        ManualGrid(bot, "2");
        bot.AiSearchMinVolumeList = bot.AiSearchDeltaLongList = bot.AiSearchDeltaShortList = bot.AiSearchImbalanceRatioList = "";
        bot.AiSearchMinImbalanceVolumeList = bot.AiSearchAbsorptionEdgePctList = bot.AiSearchMinAbsorptionVolumeList = bot.AiSearchAbsorptionCloseRejectPctList = "";
        // The chart's settings are captured before the run, because the emptied lists must fall
        // back to exactly these values.
        var chart = (Dictionary<string, string>)Harness.Call(Harness.Call(bot, "CaptureCurrentTrialConfig")!, "ToConfigDictionary")!;
        Run(bot);

        var top = Bundle(bot).Candidates[0];
        Assert.All(new[] { "MinTotalVolume", "DeltaLongMinThreshold", "DeltaShortMaxThreshold", "ImbalanceRatioPct", "MinImbalanceVolume",
            "AbsorptionEdgePct", "MinAbsorptionVolume", "AbsorptionCloseRejectPct" }, k => Assert.Equal(chart[k], top.Config[k]));
    }

    [Theory]
    [InlineData("licence", "FAIL: License inactive", "AI 扫参失败：License 无效")]
    [InlineData("running", "FAIL: Strategy running", "AI 扫参失败：请先停止策略")]
    [InlineData("bars", "FAIL: Not enough bars", "AI 扫参失败：K 线数量不足")]
    [InlineData("space", "FAIL: Empty search space", "AI 扫参失败：参数空间为空")]
    [InlineData("trades", "FAIL: 无达标组合", null)]
    public void SearchStopsBeforeAResultWhenAGuardFails(string guard, string result, string? alert)
    {
        // The "bars" case uses two blocks (16 bars) to trip the bar-count guard. The "licence"
        // case leaves a key that the licence client refuses.
        var (bot, host) = Search(guard == "bars" ? 2 : 30, licensed: guard != "licence");
        // Attaching an account is how this case puts the chart into the running state.
        if (guard == "running")
            host.AttachAccount();
        if (guard == "space")
        {
            ManualGrid(bot, "2");
            // An empty side-mode list leaves the grid without any config.
            bot.AiSearchSideModes = "";
        }
        if (guard == "trades")
            bot.AiSearchMinTotalTrades = 1000;
        // The first three guards stop StartAiParamSearchNow before its dialogs.
        if (guard is "space" or "trades")
            Run(bot);
        else
            bot.StartAiParamSearchNow = true;

        // Only the text after the last " | " is compared with the expected result.
        Assert.StartsWith(result, bot.AiParamSearchLastResult.Split(" | ").Last());
        if (alert != null)
            Assert.Contains(alert, host.Alerts);
        // A stopped search leaves no bundle, no best trial and no result JSON.
        Assert.Null(Bundle(bot));
        Assert.Null(Harness.Get<object>(bot, "_lastBestTrialResult"));
        Assert.False(Directory.Exists(_dir) && Directory.GetFiles(_dir, "ai_search_result_*.json").Any());
    }

    /// <summary>Stands in for the window's cancel button: asks to cancel while the R:R 2 trial applies its config.</summary>
    private sealed class CancelDuringSearch : SollaRex_CN
    {
        /// <summary>
        /// Asks to cancel only inside a trial (depth above zero) and only while R:R 2 is applied.
        /// The base call still runs, so that trial completes.
        /// </summary>
        protected override void RecalculateValues()
        {
            if (Harness.Get<int>(this, "_paramSearchTrialDepth") > 0 && RiskRewardRatio == 2m)
                Harness.Set(this, "_paramSearchCancelRequested", true);
            base.RecalculateValues();
        }
    }

    [Fact]
    public void CancelledSearchKeepsTheTrialsDoneAsAStoppedResult()
    {
        var (bot, _) = Search(custom: new CancelDuringSearch());
        // Six configs run in list order. R:R 2 is the third, so the search stops after it:
        // Trials=3/6.
        ManualGrid(bot, "1,1.5,2,2.5,3,3.5");
        Run(bot);

        // The trials run in list order; the one that asked to cancel still finishes.
        Assert.Contains("CANCELLED | Trials=3/6", bot.AiParamSearchLastResult);
        // Candidates taken from a cancelled run are never marked successful.
        Assert.All(Bundle(bot).Candidates.Where(c => c.IsAvailable), c => Assert.False(c.Summary.Success));
        Assert.False(Harness.Get<bool>(bot, "_paramSearchActive"));
    }

    [Fact]
    public void SampledTrialsDifferInAnySettingNotOnlyInTheirSummary()
    {
        // Thirty configs that differ only in the long delta threshold, drawn ten at a time.
        var bot = new SollaRex_CN();
        ManualGrid(bot, "2");
        // Thirty configs differ only in DeltaLongMinThreshold 1..30. Ten distinct thresholds in a
        // sample of ten show that no config was drawn twice.
        bot.AiSearchDeltaLongList = string.Join(",", Enumerable.Range(1, 30));
        var dims = Harness.Get<object>(Harness.Call(bot, "BuildManualDimensions")!, "Dimensions");
        var space = Harness.Call(bot, "BuildSearchSpaceFromDimensions", dims)!;

        var sample = ((IList)Harness.Call(bot, "SampleTrials", space, 10, 7)!).Cast<object>().ToList();

        Assert.Equal(10, sample.Select(c => Harness.Get<decimal>(c, "DeltaLongMinThreshold")).Distinct().Count());
    }

    [Theory]
    [InlineData(20, 25, 92.5, 7.5)]
    [InlineData(0, 0, 1300, -300)]
    public void CompositeScoreScalesEachMetricAcrossTheBatchByItsWeight(int winRateWeight, int netWeight, double scoreA, double scoreB)
    {
        var bot = new SollaRex_CN();
        // Equal trade counts put both trials at the sweet spot's midpoint (0.5 of its 15 points).
        var a = New("ParamSearchTrialResult", ("WinRatePct", 60m), ("TotalTrades", 40), ("NetUsd", 1000m), ("MaxDrawdownUsd", 100m), ("EvAllTicks", 5m), ("StabilityScore", 0.8));
        var b = New("ParamSearchTrialResult", ("WinRatePct", 40m), ("TotalTrades", 40), ("NetUsd", -500m), ("MaxDrawdownUsd", 300m), ("EvAllTicks", -2m), ("StabilityScore", 0.2));
        var weights = New("ScoreWeights");
        if (winRateWeight == 0)
            foreach (var w in new[] { "WinRate", "TradeCount", "NetProfit", "Drawdown", "Ev", "Stability" })
                Harness.Set(weights, w, 0);
        // The default NetProfit weight is 25; it is 0 once every weight has been zeroed.
        Assert.Equal(netWeight, Harness.Get<int>(weights, "NetProfit"));

        // The last two arguments are the bar limit and the end bar. Equal values leave the trade
        // gate unscaled, as the gate test shows.
        Harness.Call(bot, "ScoreAndGateTrials", Results(a, b), weights, 1000, 1000);

        Assert.Equal(scoreA, Harness.Get<double>(a, "CompositeScore"), 6);
        Assert.Equal(scoreB, Harness.Get<double>(b, "CompositeScore"), 6);
    }

    [Theory]
    [InlineData(50, 1001, 1000, 50, false)]
    [InlineData(50, 1001, 1000, 49, true)]
    [InlineData(50, 400, 1000, 20, false)]
    [InlineData(50, 400, 1000, 19, true)]
    [InlineData(50, 5, 1000, 1, false)]
    [InlineData(50, 5, 1000, 0, true)]
    [InlineData(0, 1001, 1000, 0, false)]
    public void MinimumTradeGateScalesWithTheBarsTestedAndSinksTrialsBelowIt(int minTrades, int barLimit, int endBar, int trades, bool gated)
    {
        var bot = new SollaRex_CN();
        bot.AiSearchMinTotalTrades = minTrades;
        // Worked cases: 50 × 400/1000 = 20, so 20 trades pass and 19 sink. 50 × 5/1000 = 0.25
        // still needs one trade. A bar limit of 1001 over 1000 bars keeps 50. A minimum of 0 gates
        // nothing.
        var trial = New("ParamSearchTrialResult", ("TotalTrades", trades), ("NetUsd", 100m));

        Harness.Call(bot, "ScoreAndGateTrials", Results(trial), New("ScoreWeights"), barLimit, endBar);

        // A gated trial scores negative infinity, below any scored trial.
        Assert.Equal(gated, double.IsNegativeInfinity(Harness.Get<double>(trial, "CompositeScore")));
    }

    [Theory]
    [InlineData(0, 0, 1, "No Data", 0, 100, 1000)]
    [InlineData(100, 55, 2, "Low(9.8%)", 45.25, 64.75, 1800)]
    [InlineData(10000, 50, 5, "VeryHigh(1.0%)", 49.02, 50.98, 1000)]
    public void ConfidenceFollowsTheWinRateIntervalWidth(int n, int winRate, int level, string label, double lower, double upper, double ddRange)
    {
        var bot = new SollaRex_CN();
        // n=100 at 55%: 1.96 × sqrt(0.55 × 0.45 / 100) ≈ 9.75 points, giving 45.25..64.75 and
        // Low(9.8%). n=10000 at 50% gives 0.98 points and VeryHigh(1.0%). n=0 gives No Data and
        // the full 0..100 range.
        var trial = New("ParamSearchTrialResult", ("TotalTrades", n), ("WinRatePct", (decimal)winRate), ("MaxDrawdownUsd", 1000m));

        Harness.Call(bot, "ComputeConfidence", trial);

        Assert.Equal((level, label), (Harness.Get<int>(trial, "ConfidenceLevel"), Harness.Get<string>(trial, "ConfidenceLabel")));
        Assert.Equal(lower, Harness.Get<double>(trial, "WinRateLowerBound"), 2);
        Assert.Equal(upper, Harness.Get<double>(trial, "WinRateUpperBound"), 2);
        // The drawdown range is the 1000 max drawdown times 1.8 at Low, and 1000 unchanged in the
        // other two cases.
        Assert.Equal(ddRange, Harness.Get<double>(trial, "ExpectedDrawdownRange"), 6);
    }

    [Fact]
    public void Stage2MartingaleResultIsAttachedToItsCandidateInMemoryAndInTheJson()
    {
        var (bot, _) = Search();
        bot.MarginPerContract = 500m;
        Run(bot);
        var last = Bundle(bot);
        var path = Harness.Get<string>(bot, "_lastParamSearchResultFilePath");

        // StartStage2SearchFromUi below its dialog: the grid search, then the persistence route.
        var dims = new SizingStage2Dimensions { Mode = SizingMode.Martingale, MaxMartingaleDebtUsd = { 500m, 2000m }, MaxMartingaleLots = { 2, 4 } };
        // Stage 2 runs on Alternative A, at candidate index 1.
        var stage2 = (SizingStage2ResultBundle)Harness.Call(bot, "RunSizingStage2Search", last.Candidates[1], dims, null)!;
        var json = (string)Harness.Call(bot, "RenderParamSearchJson", last)!;
        // Writes the stage-2 result into candidate 1 of the saved JSON and attaches it in memory;
        // the other candidates keep what they had.
        Assert.True((bool)Harness.Call(bot, "TryUpdatePersistedParamSearchCandidateStage2", 1, stage2, json)!);

        Assert.Equal(4, stage2.TopTrials.Count);
        Assert.Equal("Martingale", stage2.BestConfig["SizingMode"]);
        Assert.Same(stage2, last.Candidates[1].MartingaleStage2);
        Assert.Null(last.Candidates[0].MartingaleStage2);
        var read = JsonSerializer.Deserialize<ParamSearchResultBundle>(File.ReadAllText(path))!;
        Assert.Null(read.Candidates[0].MartingaleStage2);
        Assert.Equal(stage2.BestConfig, read.Candidates[1].MartingaleStage2!.BestConfig);
        Assert.Equal(stage2.Best.NetUsd, read.Candidates[1].MartingaleStage2!.Best.NetUsd);
        Assert.Equal(last.Candidates[2].Summary.NetUsd, read.Candidates[2].Summary.NetUsd);
    }

    /// <summary>Counts the host's calculations of the chart.</summary>
    private sealed class CountRecalculations : SollaRex_CN
    {
        /// <summary>
        /// Counts host calculation passes, because ChartHost.Calculate calls OnRecalculate once per
        /// pass.
        /// </summary>
        public int Count;

        protected override void OnRecalculate()
        {
            Count++;
            base.OnRecalculate();
        }
    }

    [Fact]
    public void Stage2GridLeavesTheChartSettingsAndAsksForNoRecalculation()
    {
        var (bot, _) = Search(custom: new CountRecalculations());
        bot.MarginPerContract = 500m;
        Run(bot);
        var before = (bot.SizingMode, bot.MaxMartingaleLots, bot.MaxMartingaleDebtUsd);
        var counter = (CountRecalculations)bot;
        // Reset after Run, so only calls made by stage 2 are counted.
        counter.Count = 0;

        var dims = new SizingStage2Dimensions { Mode = SizingMode.Martingale, MaxMartingaleDebtUsd = { 200m, 5000m }, MaxMartingaleLots = { 1, 3 } };
        var stage2 = (SizingStage2ResultBundle)Harness.Call(bot, "RunSizingStage2Search", Bundle(bot).Candidates[0], dims, null)!;

        Assert.Equal(4, stage2.TopTrials.Count);
        Assert.Equal(before, (bot.SizingMode, bot.MaxMartingaleLots, bot.MaxMartingaleDebtUsd));
        // A count of zero means stage 2 never asked the host for a calculation; the sizing
        // settings also stay as they were.
        Assert.Equal(0, counter.Count);
    }
}
