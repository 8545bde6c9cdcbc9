/*
 * Tests what acting on a search candidate does to a bot built on an empty chart. It covers four
 * actions: applying the candidate's config to the bot's parameters, turning side and VWAP mode
 * strings into flags, exporting a report folder, and applying a stage-2 sizing result. Each test
 * seeds `_lastParamSearchResultBundle` through `Bot`, calls private members by name through
 * `Harness`, and then checks properties, private flag fields, the host's alerts and exceptions,
 * and the files written under this instance's temp folder. Candidate configs come either from
 * plain dictionaries or from `TrialConfig`, which fills the nested `ParamSearchTrialConfig` and
 * converts it to strings the way a trial does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>What the results window does with a search candidate: apply it (E5), export its report (E7), apply its stage-2 sizing (F3).</summary>
public class CandidateActionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, made unique by a 32-hex-digit GUID suffix, so
    /// parallel tests cannot collide. Nothing creates the folder here; the export writes its
    /// subfolder beneath this path.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "candidate_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Tests that never export leave no folder, so the existence check stops `Delete` from
        // throwing. The recursive flag also removes the export subfolders.
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    [Fact]
    public void ApplyingACandidateSetsItsSearchedParametersAndRecalculates()
    {
        // Eleven searched fields go through the trial config. `SideMode` `LongOnly` and `VwapMode`
        // `VwapTrend` are strings that the apply step turns into `EnableLong` true, `EnableShort`
        // false and `EnableVwapFilter` true.
        var cand = Candidate(TrialConfig(("RiskRewardRatio", 2.75m), ("MaxLookaheadBars", 40), ("SideMode", "LongOnly"), ("VwapMode", "VwapTrend"),
            ("FootprintFilterMode", FootprintFilterMode.ImbalanceOnly), ("ImbalanceRatioPct", 300m), ("StackedImbalanceLevels", 3),
            ("EnableVolumeFilter", true), ("MinTotalVolume", 500m), ("MinStopTicks", 4), ("MaxStopTicks", 24)));
        var (bot, host) = Bot(cand);
        // A nonzero trade count is seeded so that the assertion after the apply can show that the
        // replay reset the statistics.
        Harness.Set(bot, "_totalTrades", 3);

        // ApplyParamSearchCandidate names Application.Current (WPF); these are its two steps on the stored bundle.
        var stored = Harness.Get<ParamSearchResultBundle>(bot, "_lastParamSearchResultBundle").Candidates[0];
        Harness.Call(bot, "ApplyConfigBatchAndRecalculateOnce", stored.Config);
        Assert.Equal(0, Harness.Get<int>(bot, "_totalTrades")); // the replay reset the statistics
        Harness.Call(bot, "FinalizeParamSearchVisualState");

        // The tuple compares all eleven applied values in one assertion. The two stop bounds are
        // grouped to match the source order `MinStopTicks`, `MaxStopTicks`.
        Assert.Equal((2.75m, 40, true, false, true, FootprintFilterMode.ImbalanceOnly, 300m, 3, true, 500m, (4, 24)),
            (bot.RiskRewardRatio, bot.MaxLookaheadBars, bot.EnableLong, bot.EnableShort, bot.EnableVwapFilter, bot.FootprintFilterMode,
                bot.ImbalanceRatioPct, bot.StackedImbalanceLevels, bot.EnableVolumeFilter, bot.MinTotalVolume, (bot.MinStopTicks, bot.MaxStopTicks)));
        // An empty exception list shows that the replay and the visual finalize reported no error
        // to the chart host.
        Assert.Empty(host.Exceptions);
    }

    /// <summary>Flags after the key: EnableLong, EnableShort | VWAP filter on, inner +L +S -L -S, +1/2σ L S, -beyond L.</summary>
    [Theory]
    [InlineData("SideMode", "LongOnly", "10|11111000")]
    [InlineData("SideMode", "ShortOnly", "01|11111000")]
    [InlineData("SideMode", "LongShort", "11|11111000")]
    [InlineData("VwapMode", "VwapOff", "11|01111111")]
    [InlineData("VwapMode", "VwapAllAllowed", "11|11111111")]
    [InlineData("VwapMode", "VwapTrend", "11|11001100")]
    [InlineData("VwapMode", "VwapMeanReversion", "11|10000011")]
    [InlineData("VwapMode", "Custom", "11|11111000")]
    [InlineData("VwapMode", "Unknown", "11|11111111")]
    public void SideAndVwapModesSetTheirFlags(string key, string value, string expected)
    {
        // With no arguments the stored bundle has an empty `Candidates` array, which is enough
        // because this test uses only the silent dictionary apply.
        var (bot, _) = Bot();
        // Starting from `VwapInnerOnly` gives every case the same flags: filter on, the four inner
        // flags on, and the other three off (`11111000`). The `SideMode` rows and the `Custom` row
        // leave that part unchanged.
        Harness.Call(bot, "ApplyConfigDictionarySilent", new Dictionary<string, string> { ["VwapMode"] = "VwapInnerOnly" });

        // The return value counts applied keys. Each case passes one key, so the count is 1, even
        // for the `Unknown` value, which turns every VWAP flag on.
        var applied = Harness.Call(bot, "ApplyConfigDictionarySilent", new Dictionary<string, string> { [key] = value });

        // The order must match the summary above: the two side flags, then the filter switch, then
        // seven per-zone flags read from private fields.
        var flags = new[]
        {
            bot.EnableLong, bot.EnableShort, bot.EnableVwapFilter, F(bot, "_vwapPlusInnerLong"), F(bot, "_vwapPlusInnerShort"),
            F(bot, "_vwapMinusInnerLong"), F(bot, "_vwapMinusInnerShort"), F(bot, "_vwapPlus12Long"), F(bot, "_vwapPlus12Short"),
            F(bot, "_vwapMinusBeyondLong")
        }.Select(b => b ? '1' : '0').ToArray();
        // Inserting the bar after index 2 separates the sides from the VWAP flags. For example,
        // `LongOnly` gives "10" plus "11111000", which reads "10|11111000".
        Assert.Equal(expected, new string(flags).Insert(2, "|"));
        Assert.Equal(1, applied);
    }

    [Fact]
    public void ExportWritesTheReportBundle()
    {
        var cand = Candidate(new() { ["RiskRewardRatio"] = "2" });
        cand.Summary = new ParamSearchResultSummary { CompositeScore = 3.7, NetUsd = 1250m, WinRatePct = 55m, TotalTrades = 20 };
        // Three points give trade indexes 0 to 2. The 10250.5 value checks that the CSV keeps the
        // decimal without padding it.
        cand.FixLotPreview = new SizingModePreview { NetUsd = 1250m, Equity = Curve(10000m, 10250.5m, 11250m), PeakLots = 1 };
        // A sized preview with lots and margin but no blocked entry, as RunSizingEquityPreview reports one.
        cand.MartingalePreview = new SizingModePreview { Mode = SizingMode.Martingale, NetUsd = 1800m, Equity = Curve(10000m, 11800m), PeakLots = 4, PeakMarginUsd = 2000m };
        // Kelly has a preview but no stage-2 bundle, so its comparison row is not optimized and
        // `has_kelly_stage2` stays false.
        cand.KellyPreview = new SizingModePreview { Mode = SizingMode.Kelly, NetUsd = 400m, Equity = Curve(10000m, 10400m) };
        // This bundle is what adds `equity_martingale_optimized.csv` and
        // `stage2_martingale_best.csv` and marks the Martingale comparison row as optimized.
        cand.MartingaleStage2 = new SizingStage2ResultBundle
        {
            Stage = ParamSearchStage.Phase2Martingale, Mode = SizingMode.Martingale, Summary = "马丁 Stage2 · Score=80.0",
            Best = new SizingStage2TrialResult { Score = 80, NetUsd = 2100m, MaxDrawdownUsd = 700m, SizingConfig = new() { ["MaxMartingaleLots"] = "3" } },
            BestConfig = new() { ["SizingMode"] = "Martingale", ["MaxMartingaleLots"] = "3" },
            OptimizedPreview = new SizingModePreview { Equity = Curve(10000m, 12100m) }
        };
        // The second candidate adds only its title, which appears in the manifest's tabs list. The
        // report for tab 0 leaves it out, as the last assertion checks.
        var (bot, host) = Bot(cand, new ParamSearchCandidateResult { Title = "净利最高" });
        bot.BacktestReportExportFolder = _dir;

        // Index 0 selects the first candidate's tab.
        Harness.Call(bot, "ExportBacktestBundleFromUi", 0);

        // The export stores its folder path here, and the success alert quotes the same path.
        var folder = bot.BacktestReportLastExport;
        Assert.Equal(new[] { "回测报告已导出：" + folder }, host.Alerts);
        // The folder name starts with the prefix and the symbol ES. The rest of the name is not
        // pinned by this test.
        Assert.StartsWith(Path.Combine(_dir, "backtest_bundle_ES_"), folder);
        // Ordinal sorting makes the comparison independent of the order `GetFiles` returns and of
        // culture collation.
        Assert.Equal(new[]
        {
            "comparison_summary.json", "equity_fixlot.csv", "equity_kelly_default.csv", "equity_martingale_default.csv",
            "equity_martingale_optimized.csv", "manifest.json", "report.md", "report.txt", "stage2_martingale_best.csv"
        }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // The CSV has a header, then one row per curve point, giving trade index and equity in
        // invariant format.
        Assert.Equal(new[] { "trade_index,equity", "0,10000", "1,10250.5", "2,11250" }, File.ReadAllLines(Path.Combine(folder, "equity_fixlot.csv")));
        Assert.Contains("config,MaxMartingaleLots,3", File.ReadAllLines(Path.Combine(folder, "stage2_martingale_best.csv")));
        var rows = Json(folder, "comparison_summary.json").EnumerateArray().ToList();
        // Rows come in the order FixLot, Martingale, Kelly. Only Martingale has a stage-2 bundle,
        // so only it reads True.
        Assert.Equal(new[] { "FixLot:False", "Martingale:True", "Kelly:False" },
            rows.Select(r => r.GetProperty("label").GetString() + ":" + r.GetProperty("optimized").GetBoolean()));
        // `final_equity` is 11800, the last point of the default Martingale preview curve, not the
        // 12100 that ends the optimized preview.
        Assert.Equal(11800m, rows[1].GetProperty("final_equity").GetDecimal());
        var manifest = Json(folder, "manifest.json");
        // Tabs list both candidate titles in bundle order. `candidate_title` is the title of the
        // exported tab 0.
        Assert.Equal(("ES", "综合最优", true, false, "综合最优,净利最高"),
            (manifest.GetProperty("symbol").GetString(), manifest.GetProperty("candidate_title").GetString(),
                manifest.GetProperty("has_martingale_stage2").GetBoolean(), manifest.GetProperty("has_kelly_stage2").GetBoolean(),
                string.Join(",", manifest.GetProperty("tabs").EnumerateArray().Select(t => t.GetString()))));
        var report = File.ReadAllText(Path.Combine(folder, "report.txt"));
        // The text and markdown reports hold identical content.
        Assert.Equal(report, File.ReadAllText(Path.Combine(folder, "report.md")));
        // Worked values: Score 3.7, Net $1250, and win rate 55 printed with one decimal as 55.0%.
        // Blocked is 0 because the preview sets no blocked entry.
        foreach (var line in new[]
                 {
                     "## Current Tab: 综合最优", "- 综合最优: Score=3.7 Net=$1250 WR=55.0%",
                     "- Martingale (opt=True): Net=$1800", "Peak=4lots Margin=$2000 Blocked=0", "## Best Martingale Stage 2", "  MaxMartingaleLots=3"
                 })
            Assert.Contains(line, report);
        Assert.DoesNotContain("- 净利最高", report);
    }

    [Fact]
    public void ExportFallsBackToTheCandidateCurveAndRefusesAnEmptyTab()
    {
        var cand = Candidate(new() { ["RiskRewardRatio"] = "2" });
        // There are no sizing previews, so `equity_fixlot.csv` falls back to this two-point
        // candidate curve.
        cand.Equity = Curve(10000m, 10100m);
        var (bot, host) = Bot(cand, new ParamSearchCandidateResult { Title = "净利最高" });
        bot.BacktestReportExportFolder = _dir;

        // Tab 1 is a candidate with only a title, and tab 2 lies past the two-entry array. Only
        // one alert results from these two calls, so one of them returns silently, and neither
        // sets the last-export path.
        Harness.Call(bot, "ExportBacktestBundleFromUi", 1);
        Harness.Call(bot, "ExportBacktestBundleFromUi", 2);
        Assert.Equal(new[] { "导出失败: No plan on current tab." }, host.Alerts);
        Assert.True(string.IsNullOrEmpty(bot.BacktestReportLastExport));
        Harness.Call(bot, "ExportBacktestBundleFromUi", 0);

        var folder = bot.BacktestReportLastExport;
        Assert.Equal(new[] { "trade_index,equity", "0,10000", "1,10100" }, File.ReadAllLines(Path.Combine(folder, "equity_fixlot.csv")));
        // With no Martingale preview, no default Martingale curve is written.
        Assert.False(File.Exists(Path.Combine(folder, "equity_martingale_default.csv")));
        // With no previews, the comparison summary is an empty JSON array.
        Assert.Empty(Json(folder, "comparison_summary.json").EnumerateArray());
    }

    [Fact]
    public void ApplyingAStageTwoResultSetsTheSizingParameters()
    {
        var cand = Candidate(TrialConfig(("RiskRewardRatio", 2.75m), ("SideMode", "ShortOnly")));
        // These summary fields are what the stage-2 search receives with the candidate, here with
        // a starting capital of 10000.
        cand.Summary = new ParamSearchResultSummary { TotalTrades = 1, EndBar = -1, InitialCapital = 10000m };
        var (bot, host) = Bot(cand);
        // The stage-2 search of the first commit over this candidate: one Kelly grid cell.
        var dims = new SizingStage2Dimensions { Mode = SizingMode.Kelly, KellyMaxRiskPct = { 3.5m }, KellyLookbackTrades = { 17 }, KellyCanSkipTrade = { true } };
        cand.KellyStage2 = (SizingStage2ResultBundle)Harness.Call(bot, "RunSizingStage2Search", cand, dims, null)!;

        // Applying candidate 0's Kelly result sets the sizing parameters and also the candidate's
        // base config, as `RiskRewardRatio` 2.75 and `EnableLong` false (from `ShortOnly`) show.
        Harness.Call(bot, "ApplyStage2Result", 0, SizingMode.Kelly);

        Assert.Equal((SizingMode.Kelly, 3.5m, 17, true, 2.75m, false),
            (bot.SizingMode, bot.KellyMaxRiskPct, bot.KellyLookbackTrades, bot.KellyCanSkipTrade, bot.RiskRewardRatio, bot.EnableLong));
        // The alert ends with the bundle's own `Summary`.
        Assert.Equal(new[] { "已应用 凯利二阶 — " + cand.KellyStage2.Summary }, host.Alerts);
    }

    [Fact]
    public void ApplyingAStageTwoResultOfAnotherModeOnlyAlerts()
    {
        var cand = Candidate(new() { ["RiskRewardRatio"] = "2" });
        // The bundle sits in the Kelly slot, but its best config names Martingale.
        var other = new SizingStage2ResultBundle { BestConfig = new() { ["SizingMode"] = "Martingale", ["KellyMaxRiskPct"] = "3.5" } };
        cand.KellyStage2 = other;
        var (bot, host) = Bot(cand);

        // This candidate has no `MartingaleStage2` set, so asking for Martingale only raises the
        // alert, and nothing from the Kelly slot is applied.
        Harness.Call(bot, "ApplyStage2Result", 0, SizingMode.Martingale);

        Assert.Equal(new[] { "请先完成二阶扫参。" }, host.Alerts);
        // The sizing defaults, `Fixed` mode and 0.1, stay unchanged.
        Assert.Equal((SizingMode.Fixed, 0.1m), (bot.SizingMode, bot.KellyMaxRiskPct));
    }

    private static (SollaRex_CN Bot, ChartHost Host) Bot(params ParamSearchCandidateResult[] candidates)
    {
        // An empty candle list is enough for these tests; the only replay any of them checks
        // starts from this empty chart.
        var (bot, host) = Harness.Create(Array.Empty<IndicatorCandle>());
        Harness.Licensed(bot);
        // Storing the bundle directly stands in for a finished search, so tab indexes map to
        // positions in `candidates`.
        Harness.Set(bot, "_lastParamSearchResultBundle", new ParamSearchResultBundle { Candidates = candidates });
        return (bot, host);
    }

    /// <summary>
    /// The default title is the one the manifest and report use as the current tab.
    /// </summary>
    private static ParamSearchCandidateResult Candidate(Dictionary<string, string> config) =>
        new() { Title = "综合最优", IsAvailable = true, Config = config };

    /// <summary>The config a search trial hands its candidate: ParamSearchTrialConfig.ToConfigDictionary.</summary>
    private static Dictionary<string, string> TrialConfig(params (string Field, object Value)[] fields)
    {
        // The trial config type is a private nested type of the base class, so it is looked up
        // with `NonPublic` binding.
        var type = typeof(SollarexBotBase).GetNestedType("ParamSearchTrialConfig", BindingFlags.NonPublic)!;
        // Passing `true` allows a non-public parameterless constructor.
        var cfg = Activator.CreateInstance(type, true)!;
        foreach (var (field, value) in fields)
            type.GetField(field)!.SetValue(cfg, value);
        return (Dictionary<string, string>)Harness.Call(cfg, "ToConfigDictionary")!;
    }

    /// <summary>
    /// Each point's trade index is its position in the argument list.
    /// </summary>
    private static List<EquityCurvePoint> Curve(params decimal[] equity) =>
        equity.Select((e, i) => new EquityCurvePoint { TradeIndex = i, Equity = e }).ToList();

    private static bool F(SollaRex_CN bot, string field) => Harness.Get<bool>(bot, field);

    private static JsonElement Json(string folder, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file))).RootElement;
}
