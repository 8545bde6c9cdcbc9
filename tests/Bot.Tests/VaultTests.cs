/*
 * Drives the parameter vault through the bot's private methods against a temporary folder. A fake
 * last search result is planted in the bot, and presets are saved from its candidates. The tests
 * then read back the JSON index and preset CSV files, and query, apply, rename and delete the
 * entries. Messages and result strings are compared verbatim, so their exact text is part of what
 * these tests pin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>Parameter vault (G1-G3): presets saved from a search, listed, applied, renamed and deleted.</summary>
public class VaultTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit creates one instance per test, so each test starts with a
    /// folder that does not exist yet.
    /// </summary>
    private readonly string _vault = Path.Combine(Path.GetTempPath(), "vault_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Removes the folder and everything in it, but only when the test created it.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_vault))
            Directory.Delete(_vault, true);
    }

    [Fact]
    public void SavingACandidateWritesItsPresetCsvAndIndexEntry()
    {
        var (bot, _) = Vault(Candidate("净利最高", ("RiskRewardRatio", "2.5"), ("SideMode", "LongOnly")));

        // A repeated display name keeps its text but gets the next free file stem, "Plan,
        // A_2.csv", which leaves the first file untouched.
        Save(bot, "Plan, A");
        Save(bot, "Plan, A");
        Save(bot, "   ");

        var index = Index(bot);
        Assert.Equal(new[] { "presets/Plan, A.csv", "presets/Plan, A_2.csv" }, index.Take(2).Select(e => e.FileName));
        // A blank name falls back to the generated one: symbol, chart, period, rounded stats, pick, stamp.
        Assert.Matches(@"^MESM6 M1 1D WR58 Net1240 Score3\.7 净利最高 \d{8}_\d{4}$", index[2].DisplayName);
        var e = index[0];
        // The entry records both the full symbol MESM6 and the bucket MES, plus chart, period,
        // pick, stage, sizing label and trade count taken from the candidate and the current
        // chart.
        Assert.Equal(("Plan, A", "MESM6", "MES", "time chart", "M1", 1, "净利最高", 1, "Fixed", 40),
            (e.DisplayName, e.Symbol, e.SymbolBucket, e.ChartTypeBucket, e.ChartParameter, e.PeriodDays, e.PickCategory,
                e.SearchStage, e.SizingModeLabel, e.TotalTrades));
        var lines = File.ReadAllLines(Path.Combine(_vault, "presets", "Plan, A.csv"));
        Assert.Equal("section,key,value", lines[0]);
        // The comma in "Plan, A" forces quotes in the CSV, while plain values are written bare.
        // file_id matches the index entry's Id. The win rate is written unrounded as 58.4 even
        // though names round it to WR58.
        foreach (var row in new[]
                 {
                     "meta,display_name,\"Plan, A\"", "meta,symbol_bucket,MES", "meta,search_stage,1", "meta,file_id," + e.Id,
                     "stats,win_rate_pct,58.4", "stats,initial_capital,25000", "config,RiskRewardRatio,2.5", "config,SideMode,LongOnly"
                 })
            Assert.Contains(row, lines);
        // The last result reflects the third save, the blank-named one, which is why it shows the
        // generated MESM6 M1 prefix.
        Assert.StartsWith("已保存：MESM6 M1", bot.ParamVaultLastResult);
    }

    /// <summary>
    /// All three rows expect the same failure text, raised once as an alert, and no index file on
    /// disk.
    /// </summary>
    [Theory]
    [InlineData(1, true, true)] // index past the last candidate
    [InlineData(0, false, true)] // unavailable placeholder
    [InlineData(0, true, false)] // no config
    public void SavingWithoutAUsablePlanWritesNothing(int index, bool available, bool withConfig)
    {
        var cand = withConfig ? Candidate("综合最优", ("RiskRewardRatio", "2")) : Candidate("综合最优");
        cand.IsAvailable = available;
        var (bot, host) = Vault(cand);

        Save(bot, "X", index);

        Assert.Equal("保存失败：无可用搜索方案。", bot.ParamVaultLastResult);
        Assert.Equal(new[] { bot.ParamVaultLastResult }, host.Alerts);
        Assert.False(File.Exists(Path.Combine(_vault, "vault_index.json")));
    }

    [Fact]
    public void AnUnreadableIndexIsReplacedByTheNextSave()
    {
        var (bot, _) = Vault(Candidate("综合最优", ("RiskRewardRatio", "2")));
        Directory.CreateDirectory(_vault);
        // Malformed JSON sits where the index lives. The next save is expected to start a new
        // index instead of failing, so its entry is the only one.
        File.WriteAllText(Path.Combine(_vault, "vault_index.json"), "{ not json");

        Save(bot, "Fresh");

        Assert.Equal("Fresh", Assert.Single(Index(bot)).DisplayName);
    }

    [Fact]
    public void SavingAStageTwoResultWritesAStageTwoPreset()
    {
        var cand = Candidate("能力均衡", ("RiskRewardRatio", "2"));
        // The stage-two bundle carries its own score, stats, completion time and config. The saved
        // preset is expected to use these instead of the parent candidate's summary.
        var stage2 = new SizingStage2ResultBundle
        {
            Mode = SizingMode.Martingale,
            Best = new SizingStage2TrialResult { Score = 71.5, NetUsd = 3200m, WinRatePct = 55m, MaxDrawdownUsd = 900m, TotalTrades = 38 },
            BestConfig = new() { ["RiskRewardRatio"] = "2", ["SizingMode"] = "Martingale", ["MaxMartingaleLots"] = "3" },
            CompletedAtLocal = new DateTime(2026, 3, 4, 9, 15, 0)
        };
        cand.MartingaleStage2 = stage2;
        var (bot, host) = Vault(cand);

        // Requesting the Kelly stage two when only a Martingale result exists writes nothing and
        // raises an alert asking for the second stage to be run first.
        Harness.Call(bot, "SaveStage2ToVault", 0, SizingMode.Kelly);
        Assert.Empty(Index(bot));
        Assert.Equal(new[] { "请先完成二阶扫参。" }, host.Alerts);

        Harness.Call(bot, "SaveStage2ToVault", 0, SizingMode.Martingale);

        // TestedAtLocal is the bundle's completion time, not the moment of saving.
        var e = Assert.Single(Query(bot, new ParamVaultListFilter { SearchStageFilter = "二阶马丁" }));
        Assert.Equal((2, "Martingale", "马丁二阶", "能力均衡", 71.5, 3200m, 38, new DateTime(2026, 3, 4, 9, 15, 0)),
            (e.SearchStage, e.SizingModeLabel, e.Stage2ModeLabel, e.ParentPickCategory, e.CompositeScore, e.NetUsd, e.TotalTrades,
                e.TestedAtLocal));
        // The display name still uses the parent's rounded summary (WR58, Net1240, Score3.7) plus
        // the stage-two label. The entry's score, net and trade count come from the stage-two
        // result.
        Assert.Matches($@"^MESM6 M1 1D WR58 Net1240 Score3\.7 能力均衡 \d{{8}}_\d{{4}} 马丁二阶$", e.DisplayName);
        // The meta rows name the stage, sizing mode, label and parent pick, and tested_at is
        // written as yyyy-MM-dd HH:mm:ss.
        var lines = File.ReadAllLines(Path.Combine(_vault, e.FileName));
        foreach (var row in new[]
                 {
                     "meta,search_stage,2", "meta,sizing_mode,Martingale", "meta,stage2_mode_label,马丁二阶",
                     "meta,parent_pick_category,能力均衡", "meta,tested_at,2026-03-04 09:15:00", "stats,composite_score,71.5",
                     "stats,max_drawdown_usd,900", "config,SizingMode,Martingale", "config,MaxMartingaleLots,3"
                 })
            Assert.Contains(row, lines);
    }

    /// <summary>
    /// ScoreDesc ranks a(5), b(3), c(1), and PeriodDesc ranks c(60), a(30), b(10). Text search
    /// trims and ignores case across name, symbol, chart parameter and pick. "All" in any bucket
    /// filter, in any case, keeps everything. The 三阶 stage filter is expected to return all three.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, null, ParamVaultSortMode.ScoreDesc, "abc")]
    [InlineData(null, null, null, null, null, ParamVaultSortMode.ScoreAsc, "cba")]
    [InlineData(null, null, null, null, null, ParamVaultSortMode.PeriodDesc, "cab")]
    [InlineData(null, null, null, null, null, ParamVaultSortMode.PeriodAsc, "bac")]
    [InlineData(" alpha ", null, null, null, null, ParamVaultSortMode.ScoreDesc, "a")] // display name
    [InlineData("nqm", null, null, null, null, ParamVaultSortMode.ScoreDesc, "b")] // symbol
    [InlineData("RANGE", null, null, null, null, ParamVaultSortMode.ScoreDesc, "c")] // chart parameter
    [InlineData("能力", null, null, null, null, ParamVaultSortMode.ScoreDesc, "c")] // pick category
    [InlineData(null, "es", null, null, null, ParamVaultSortMode.ScoreDesc, "a")]
    [InlineData(null, "All", "all", "ALL", "All", ParamVaultSortMode.ScoreDesc, "abc")]
    [InlineData(null, null, "volume chart", null, null, ParamVaultSortMode.ScoreDesc, "b")]
    [InlineData(null, null, null, "净利最高", null, ParamVaultSortMode.ScoreDesc, "b")]
    [InlineData(null, null, null, null, "一阶", ParamVaultSortMode.ScoreDesc, "a")]
    [InlineData(null, null, null, null, "二阶马丁", ParamVaultSortMode.ScoreDesc, "b")]
    [InlineData(null, null, null, null, "二阶凯利", ParamVaultSortMode.ScoreDesc, "c")]
    [InlineData(null, null, null, null, "三阶", ParamVaultSortMode.ScoreDesc, "abc")]
    public void QueryFiltersAndSortsTheIndexWithoutEntriesWhoseFileIsGone(
        string? search, string? symbol, string? chart, string? pick, string? stage, ParamVaultSortMode sort, string expected)
    {
        var (bot, _) = Vault();
        // "d" matches every filter that "a" does and leads every sort, but its CSV is missing.
        var entries = new[]
        {
            Entry("a", "Alpha", "ESM6", "ES", "time chart", "5 Min", "综合最优", 1, "Fixed", 5, 30),
            Entry("b", "Beta", "NQM6", "NQ", "volume chart", "Vol 1000", "净利最高", 2, "Martingale", 3, 10),
            Entry("c", "Gamma", "CLN6", "CL", "range US chart", "Range 10", "能力均衡", 2, "Kelly", 1, 60),
            Entry("d", "Alpha ghost", "ESM6", "ES", "time chart", "5 Min", "综合最优", 1, "Fixed", 9, 90)
        };
        // The index is written directly, and CSV files are created for a, b and c only, so d
        // exists only as an index entry.
        Harness.Call(bot, "SaveVaultIndex", new ParamVaultIndex { Entries = entries.ToList() });
        Directory.CreateDirectory(Path.Combine(_vault, "presets"));
        foreach (var e in entries.Take(3))
            File.WriteAllText(Path.Combine(_vault, "presets", e.Id + ".csv"), "section,key,value");

        var found = Query(bot, new ParamVaultListFilter
        {
            SearchText = search, SymbolBucket = symbol, ChartTypeBucket = chart, PickCategory = pick, SearchStageFilter = stage, Sort = sort
        });

        // Joining the ids turns the result order into a short string such as "cab".
        Assert.Equal(expected, string.Concat(found.Select(e => e.Id)));
    }

    [Fact]
    public void ApplyingAPresetLoadsItsConfigIntoTheSettings()
    {
        // SideMode ShortOnly is expected to set EnableLong off and EnableShort on, and the apply
        // message counts 3 rows read and 3 applied.
        var (bot, host) = Vault(Candidate("综合最优", ("RiskRewardRatio", "3.5"), ("MaxLookaheadBars", "12"), ("SideMode", "ShortOnly")));
        Save(bot, "Trend, fast");
        var entry = Assert.Single(Query(bot, new ParamVaultListFilter()));

        var (ok, message) = Out(bot, "ApplyVaultEntry", entry);

        Assert.True(ok, message);
        Assert.StartsWith("Loaded config rows=3, applied=3", message);
        Assert.Equal((3.5m, 12, false, true), (bot.RiskRewardRatio, bot.MaxLookaheadBars, bot.EnableLong, bot.EnableShort));
        Assert.Equal("已应用：Trend, fast", bot.ParamVaultLastResult);
        Assert.Contains("已应用参数档案：Trend, fast", host.Alerts);
    }

    [Fact]
    public void ApplyingAnInvalidOrVanishedPresetFails()
    {
        var (bot, _) = Vault(Candidate("综合最优", ("RiskRewardRatio", "3.5")));
        Save(bot, "Gone");
        var entry = Assert.Single(Index(bot));
        // Deleting the CSV behind a listed entry leaves the index pointing at a missing file.
        File.Delete(Path.Combine(_vault, "presets", "Gone.csv"));

        // A null entry is rejected with its own message, which comes back through the out
        // argument.
        Assert.Equal((false, "无效的参数库条目。"), Out(bot, "ApplyVaultEntry", (object?)null));
        var (ok, message) = Out(bot, "ApplyVaultEntry", entry);

        Assert.False(ok);
        Assert.StartsWith("File not found: ", message);
        Assert.Equal("应用失败：" + message, bot.ParamVaultLastResult);
        // RiskRewardRatio stays at 1 rather than the saved 3.5, so a failed apply changes no
        // setting.
        Assert.Equal(1m, bot.RiskRewardRatio);
    }

    [Fact]
    public void RenamingMovesTheFileAndRewritesItsDisplayName()
    {
        var (bot, _) = Vault(Candidate("综合最优", ("RiskRewardRatio", "2")));
        Save(bot, "A");
        Save(bot, "B");
        var index = Index(bot);

        // "A" is taken, so the renamed file gets the next free stem.
        Assert.Equal((true, "已重命名为：A"), Out(bot, "RenameVaultEntry", index[1].Id, " A "));
        // A change of case only keeps the file.
        Assert.True(Out(bot, "RenameVaultEntry", index[0].Id, "a").Ok);

        var after = Index(bot);
        Assert.Equal(new[] { ("a", "presets/A.csv"), ("A", "presets/A_2.csv") }, after.Select(e => (e.DisplayName, e.FileName)));
        Assert.False(File.Exists(Path.Combine(_vault, "presets", "B.csv")));
        var lines = File.ReadAllLines(Path.Combine(_vault, "presets", "A_2.csv"));
        // Exactly one display_name row remains after the rewrite, and the config rows survive it.
        Assert.Equal("meta,display_name,A", Assert.Single(lines, l => l.StartsWith("meta,display_name,")));
        Assert.Contains("config,RiskRewardRatio,2", lines);
        Assert.Contains("meta,display_name,a", File.ReadAllLines(Path.Combine(_vault, "presets", "A.csv")));
    }

    [Fact]
    public void DeletingRemovesTheFileAndTheEntry()
    {
        var (bot, _) = Vault(Candidate("综合最优", ("RiskRewardRatio", "2")));
        Save(bot, "A");
        Save(bot, "B");
        var a = Index(bot)[0];

        Assert.Equal((true, "已删除：A"), Out(bot, "DeleteVaultEntry", a.Id));

        Assert.False(File.Exists(Path.Combine(_vault, "presets", "A.csv")));
        Assert.Equal("B", Assert.Single(Index(bot)).DisplayName);
        // Once the entry is deleted, both delete and rename by its old id report that it is not
        // found. A blank new name for a present entry is rejected.
        Assert.Equal((false, "未找到档案。"), Out(bot, "DeleteVaultEntry", a.Id));
        Assert.Equal((false, "名称不能为空。"), Out(bot, "RenameVaultEntry", Index(bot)[0].Id, "  "));
        Assert.Equal((false, "未找到档案。"), Out(bot, "RenameVaultEntry", a.Id, "C"));
    }

    /// <summary>
    /// Creates a bot on MESM6 with no candles and points the vault at this test's folder. It plants
    /// the candidates as the last search result, which the save methods pick from by index.
    /// </summary>
    private (SollaRex_CN Bot, ChartHost Host) Vault(params ParamSearchCandidateResult[] candidates)
    {
        var (bot, host) = Harness.Create(Array.Empty<IndicatorCandle>(), "MESM6");
        Harness.Licensed(bot);
        bot.ParamVaultFolder = _vault;
        Harness.Set(bot, "_lastParamSearchResultBundle", new ParamSearchResultBundle { Candidates = candidates });
        return (bot, host);
    }

    /// <summary>
    /// Every candidate shares one summary, which is why generated names show WR58 Net1240 Score3.7.
    /// Config keys are matched ignoring case.
    /// </summary>
    private static ParamSearchCandidateResult Candidate(string title, params (string Key, string Value)[] config) => new()
    {
        Title = title,
        IsAvailable = true,
        Config = config.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
        Summary = new ParamSearchResultSummary { CompositeScore = 3.7, NetUsd = 1240m, WinRatePct = 58.4m, TotalTrades = 40, InitialCapital = 25000m }
    };

    /// <summary>
    /// Builds index entries directly, deriving FileName from the id so each test can create or omit
    /// the matching CSV.
    /// </summary>
    private static ParamVaultEntry Entry(string id, string name, string symbol, string symbolBucket, string chartBucket, string chartParameter,
        string pick, int stage, string sizing, double score, int days) => new()
    {
        Id = id, FileName = $"presets/{id}.csv", DisplayName = name, Symbol = symbol, SymbolBucket = symbolBucket, ChartTypeBucket = chartBucket,
        ChartParameter = chartParameter, PickCategory = pick, SearchStage = stage, SizingModeLabel = sizing, CompositeScore = score, PeriodDays = days
    };

    private static void Save(SollaRex_CN bot, string name, int index = 0) => Harness.Call(bot, "SaveParamVaultFromCandidate", index, name);

    private static List<ParamVaultEntry> Index(SollaRex_CN bot) => ((ParamVaultIndex)Harness.Call(bot, "LoadVaultIndex")!).Entries;

    private static IReadOnlyList<ParamVaultEntry> Query(SollaRex_CN bot, ParamVaultListFilter filter) =>
        (IReadOnlyList<ParamVaultEntry>)Harness.Call(bot, "QueryVaultEntries", filter)!;

    /// <summary>Calls a vault method whose last parameter is <c>out string message</c>.</summary>
    private static (bool Ok, string Message) Out(SollaRex_CN bot, string method, params object?[] args)
    {
        // Appends a slot for the out argument. The call is expected to write the message back into
        // that same array, so it is read from the last element afterwards.
        var all = args.Append(null).ToArray();
        var ok = (bool)Harness.Call(bot, method, all)!;
        return (ok, (string)all[^1]!);
    }
}
