/*
 * Tests the reconciliation export and the parameter-document import of a bot whose chart holds two
 * closed model trades. `ChartWithClosedTrades` replays the entry and sim-close steps bar by bar.
 * Tests then trigger export either through `RunReconciliationExport(false)` as the automatic path
 * or by setting `ExportReconciliationNow` as the button, and they read the files back with the
 * bot's own `SplitCsvLine`. The automatic path writes at most once per run, and `host.Calculate`
 * starts a new run. The apply tests set `ApplyParameterDocumentCsvNow` on a file or folder and
 * check both the parameters and the one-line result text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

public class ExportImportTests : IDisposable
{
    /// <summary>
    /// The folder is unique per test instance. The exporter creates it, so its absence proves
    /// nothing was written.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "recon_tests_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void ExportSwitchWritesTradesAndBundleOncePerRunAndTheButtonAgainOnDemand()
    {
        var (bot, host) = ChartWithClosedTrades();
        bot.CompareTradesExportFolder = _dir;
        bot.ReconciliationBatchId = "B1";

        // The call OnCalculate makes on the last bar (OnCalculate itself names WPF and cannot run here).
        AutoExport(bot);
        // With the export switch off, the automatic call writes nothing, not even the folder.
        Assert.False(Directory.Exists(_dir));

        bot.ExportCompareTradesCsv = true;
        AutoExport(bot);
        const string stem = "ES M1 1D BackTest Result";
        Assert.Equal(new[] { stem + "_atas_compare_trades.csv", "last_reconciliation_export_status.txt" },
            Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // The status text begins with a time field; splitting once on " | " drops that field so
        // the check starts at OK.
        Assert.StartsWith("OK | trades=2", File.ReadAllText(Path.Combine(_dir, "last_reconciliation_export_status.txt")).Split(" | ", 2)[1]);
        var trades = ReadCsv(Path.Combine(_dir, stem + "_atas_compare_trades.csv"));
        // The file has 50 columns and 3 rows: a header plus the two trades.
        Assert.Equal(50, trades[0].Count);
        Assert.Equal(3, trades.Count);
        Assert.All(trades, r => Assert.Equal(trades[0].Count, r.Count));
        // Each data row is zipped with the header into a dictionary keyed by column name.
        var t = trades.Skip(1).Select(r => trades[0].Zip(r).ToDictionary(p => p.First, p => p.Second)).ToList();
        Assert.Equal(new[] { "1", "2" }, t.Select(r => r["TradeId"]));
        Assert.Equal(new[] { "Long", "Short" }, t.Select(r => r["Direction"]));
        Assert.Equal(new[] { "Target", "Stop" }, t.Select(r => r["ExitReason"]));
        // Times are in GMT+8 with bar i at minute 30+i. Entries at minutes 35 and 42 are bars 5
        // and 12, entered at those bars' opens of 100.5 and 108.5.
        Assert.Equal(new[] { "2026-03-02 22:35:00", "2026-03-02 22:42:00" }, t.Select(r => r["EntryBarTime"]));
        Assert.Equal(new[] { "2026-03-02 22:36:00", "2026-03-02 22:43:00" }, t.Select(r => r["ExitBarTime"]));
        Assert.Equal(new[] { 100.5m, 108.5m }, t.Select(r => Dec(r["EntryPrice"])));
        // With `RiskRewardRatio` 1.0 each level sits 4 points from entry. NetTicks ±16 for a
        // 4-point move implies a tick of 0.25.
        Assert.Equal(new[] { 96.5m, 112.5m }, t.Select(r => Dec(r["StopPrice"])));
        Assert.Equal(new[] { 104.5m, 104.5m }, t.Select(r => Dec(r["TakeProfitPrice"])));
        Assert.Equal(new[] { "16", "-16" }, t.Select(r => r["NetTicks"]));
        Assert.All(t, r => Assert.Equal(("B1", "ES", "M1"), (r["BatchId"], r["Symbol"], r["ChartType"])));

        // Once per run: the automatic export does not write again; the button does, here with the bundle.
        Directory.Delete(_dir, true);
        // A second automatic call in the same run writes nothing, because the deleted folder is
        // not recreated.
        AutoExport(bot);
        Assert.False(Directory.Exists(_dir));
        bot.ExportReconciliationDataBundle = true;
        // Setting the button runs the export at once and resets itself to false.
        bot.ExportReconciliationNow = true;
        Assert.False(bot.ExportReconciliationNow);
        Assert.Equal(trades, ReadCsv(Path.Combine(_dir, stem + "_atas_compare_trades.csv")));
        Assert.Contains("| OK | trades=2 |", bot.ReconciliationExportLastResult);

        // Bundle: parameters, bars up to the last completed bar, footprint levels and the manifest naming them.
        var prm = ReadCsv(Path.Combine(_dir, stem + "__top1_params.csv"));
        Assert.Equal(new[] { "section", "key", "value" }, prm[0]);
        // The config value is written with one decimal place, and the stats section carries the
        // trade count.
        Assert.Contains(prm, r => r.SequenceEqual(new[] { "config", "RiskRewardRatio", "1.0" }));
        Assert.Contains(prm, r => r.SequenceEqual(new[] { "stats", "TotalTrades", "2" }));
        var bars = ReadCsv(Path.Combine(_dir, stem + "_bars.csv"));
        Assert.Equal(Harness.Get<string>(bot, "BARS_HDR").Split(','), bars[0]);
        // The row count equals the candle count: 15 candles give a header plus 14 data rows,
        // ending at the last completed bar.
        Assert.Equal(host.Candles.Count, bars.Count);
        Assert.All(bars, r => Assert.Equal(bars[0].Count, r.Count));
        // `bars[2]` is bar index 1, because `bars[1]` is bar 0.
        var b1 = bars[0].Zip(bars[2]).ToDictionary(p => p.First, p => p.Second);
        // From bar 1's levels: Volume 65 = 30+10+20+5, and Delta -35 = asks 15 minus bids 50. The
        // candle has no delta of its own, so the footprint source is named.
        Assert.Equal(new[] { "1", "2026-03-02 14:31:00.000", "2026-03-02 22:31:00.000", "99", "65", "-35", "CandleWithFootprintVolDelta", "2" },
            new[] { "BarIndex", "DateTimeUtc", "DateTimeGMT8", "Open", "Volume", "Delta", "OhlcSource", "FootprintLevelCount" }.Select(k => b1[k]));
        var fp = ReadCsv(Path.Combine(_dir, stem + "_footprint_levels.csv"));
        Assert.Equal(Harness.Get<string>(bot, "FP_HDR").Split(','), fp[0]);
        // Each row holds bar index, GMT+8 time, price, bid and ask. Rows are sorted because the
        // file's order is not pinned.
        Assert.Equal(new[] { "1,2026-03-02 22:31:00.000,98.5,20,5", "1,2026-03-02 22:31:00.000,99,30,10" },
            fp.Skip(1).Select(r => string.Join(",", r)).OrderBy(r => r));
        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, stem + "_export_manifest.json"))))
        {
            var m = manifest.RootElement;
            // `barCount` excludes the CSV header.
            Assert.Equal(bars.Count - 1, m.GetProperty("barCount").GetInt32());
            Assert.Equal(2, m.GetProperty("footprintLevelRows").GetInt32());
            // The manifest's file entries are names relative to the export folder.
            foreach (var f in new[] { "paramsFile", "barsFile", "footprintLevelsFile" })
                Assert.True(File.Exists(Path.Combine(_dir, m.GetProperty(f).GetString()!)));
        }

        // A new run (recalculation) allows one automatic export again.
        Directory.Delete(_dir, true);
        // Recalculating starts a new run, which re-enables one automatic export.
        host.Calculate();
        AutoExport(bot);
        Assert.True(File.Exists(Path.Combine(_dir, stem + "_atas_compare_trades.csv")));
    }

    [Fact]
    public void ApplyButtonAppliesTheConfigRowsOfAnExportedParameterDocument()
    {
        var (bot, _) = ChartWithClosedTrades();
        bot.CompareTradesExportFolder = _dir;
        bot.ExportReconciliationDataBundle = true;
        bot.RiskRewardRatio = 2.5m;
        bot.LotSize = 3;
        bot.Session1Start = "22:00";
        bot.ExportReconciliationNow = true;
        // Exactly one params file must exist after the export.
        var document = Directory.GetFiles(_dir, "*__top1_params.csv").Single();

        bot.RiskRewardRatio = 1m;
        bot.LotSize = 1;
        bot.Session1Start = "23:00";
        // Surrounding quotes are stripped; the result text ends with the unquoted path.
        bot.ParameterDocumentCsvPath = "\"" + document + "\"";
        bot.ApplyParameterDocumentCsvNow = true;

        Assert.False(bot.ApplyParameterDocumentCsvNow);
        Assert.Equal((2.5m, 3, "22:00"), (bot.RiskRewardRatio, bot.LotSize, bot.Session1Start));
        Assert.Matches(@"^\d\d:\d\d:\d\d \| OK \| Loaded config rows=\d+, applied=\d+, path=", bot.ParameterDocumentCsvLastResult);
        Assert.EndsWith("path=" + document, bot.ParameterDocumentCsvLastResult);
    }

    [Fact]
    public void ApplyFromAFolderTakesTheNewestParamsFileAndOnlyItsConfigRows()
    {
        var (bot, _) = ChartWithClosedTrades();
        Directory.CreateDirectory(_dir);
        var chosen = Path.Combine(_dir, "a_params.csv");
        // Section and key match case-insensitively and quoted fields are unquoted. Meta and stats
        // rows are ignored, giving 2 rows applied: `RiskRewardRatio` 2.0 and `LotSize` 4.
        File.WriteAllText(chosen, "section,key,value\n\"config\",\"riskrewardratio\",\"2.0\"\nCONFIG,LotSize,4\nmeta,LotSize,9\nstats,RiskRewardRatio,9\n");
        File.SetLastWriteTimeUtc(chosen, DateTime.UtcNow.AddMinutes(-5));
        File.WriteAllText(Path.Combine(_dir, "old_params.csv"), "section,key,value\nconfig,RiskRewardRatio,7\n");
        File.SetLastWriteTimeUtc(Path.Combine(_dir, "old_params.csv"), DateTime.UtcNow.AddMinutes(-10));
        // `newer.csv` is the newest file but lacks "params" in its name and is passed over.
        // Between the two params files, the later write time (5 minutes ago) wins.
        File.WriteAllText(Path.Combine(_dir, "newer.csv"), "section,key,value\nconfig,RiskRewardRatio,3\n");

        bot.ParameterDocumentCsvPath = _dir;
        bot.ApplyParameterDocumentCsvNow = true;

        Assert.Equal((2.0m, 4), (bot.RiskRewardRatio, bot.LotSize));
        Assert.EndsWith("Loaded config rows=2, applied=2, path=" + chosen, bot.ParameterDocumentCsvLastResult);
    }

    [Theory]
    [InlineData("missing", "FAIL | File not found: ")]
    [InlineData("empty", "FAIL | CSV path is empty.")]
    [InlineData("folder", "FAIL | No CSV file found in directory: ")]
    [InlineData("noconfig", "FAIL | No config rows found.")]
    public void ApplyButtonReportsWhyNothingWasAppliedAndChangesNothing(string kind, string message)
    {
        var (bot, _) = ChartWithClosedTrades();
        Directory.CreateDirectory(_dir);
        // This file has a config row but no `.csv` extension, so the folder case finds no CSV.
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "config,RiskRewardRatio,3");
        var noConfig = Path.Combine(_dir, "p.csv");
        // The meta row is ignored, and the config row lacks a value field, so no config row
        // counts.
        if (kind == "noconfig") File.WriteAllText(noConfig, "section,key,value\nmeta,RiskRewardRatio,3\nconfig,RiskRewardRatio\n");
        bot.RiskRewardRatio = 1.5m;
        // Whitespace alone counts as an empty path.
        bot.ParameterDocumentCsvPath = kind switch
        {
            "missing" => Path.Combine(_dir, "gone.csv"),
            "empty" => "  ",
            "folder" => _dir,
            _ => noConfig,
        };

        bot.ApplyParameterDocumentCsvNow = true;

        // No failure case changes the parameter, and the button still resets.
        Assert.Equal(1.5m, bot.RiskRewardRatio);
        Assert.Contains(" | " + message, bot.ParameterDocumentCsvLastResult);
        Assert.False(bot.ApplyParameterDocumentCsvNow);
    }

    /// <summary>
    /// `false` selects the automatic path, which honours the export switch and the once-per-run
    /// rule.
    /// </summary>
    private static void AutoExport(SollaRex_CN bot) => Harness.Call(bot, "RunReconciliationExport", false);

    private static decimal Dec(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank lines are dropped, and the bot's own splitter parses each line so quoting is read the
    /// same way it was written.
    /// </summary>
    private static List<List<string>> ReadCsv(string path) =>
        File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => (List<string>)Harness.Call(typeof(SollarexBotBase), "SplitCsvLine", l)!).ToList();

    /// <summary>
    /// A licensed chart whose model trades the first commit's C6 entry and sim close produce bar by bar,
    /// as OnCalculate orders them: a long 3+2 pattern closed at its target, then a short one closed at its stop.
    /// Bar 1 carries footprint levels with no candle delta.
    /// </summary>
    private static (SollaRex_CN Bot, ChartHost Host) ChartWithClosedTrades()
    {
        // Fifteen one-minute bars: a long setup entered at bar 5 whose target is hit at bar 6,
        // then a short setup entered at bar 12 whose stop is hit at bar 13.
        var candles = new List<IndicatorCandle>
        {
            Harness.Candle(0, 100m, 100.25m, 98.75m, 99m),
            Harness.Candle(1, 99m, 99.25m, 97.75m, 98m),
            Harness.Candle(2, 98m, 98.25m, 96.75m, 97m),
            Harness.Candle(3, 97m, 98.75m, 96.5m, 98.5m),
            Harness.Candle(4, 98.5m, 100.75m, 98.25m, 100.5m),
            Harness.Candle(5, 100.5m, 101m, 100m, 100.75m),
            Harness.Candle(6, 100.75m, 110m, 100.5m, 109m),
            Harness.Candle(7, 109m, 110.25m, 108.75m, 110m),
            Harness.Candle(8, 110m, 111.25m, 109.75m, 111m),
            Harness.Candle(9, 111m, 112.25m, 110.75m, 112m),
            Harness.Candle(10, 112m, 112.5m, 110.25m, 110.5m),
            Harness.Candle(11, 110.5m, 110.75m, 108.25m, 108.5m),
            Harness.Candle(12, 108.5m, 109m, 108m, 108.75m),
            Harness.Candle(13, 108.75m, 113m, 108.5m, 112.5m),
            Harness.Candle(14, 112.5m, 113m, 112.25m, 112.75m),
        };
        // Bar 1's footprint: bid 30 / ask 10 at 99 and bid 20 / ask 5 at 98.5, which yield the
        // bars file's volume and delta.
        candles[1].Levels.Add(new PriceVolumeInfo { Price = 99m, Bid = 30m, Ask = 10m });
        candles[1].Levels.Add(new PriceVolumeInfo { Price = 98.5m, Bid = 20m, Ask = 5m });
        var (bot, host) = Harness.Create(candles);
        Harness.Licensed(bot);
        bot.EnableLong = true;
        bot.EnableShort = true;
        // On each bar an open, monitored trade is only tried for a close; otherwise an entry is
        // tried, so no bar both closes and opens.
        for (var bar = 0; bar < candles.Count; bar++)
        {
            // `ShouldMonitorTrade` is consulted only while `_liveTrade` is set, because `&&`
            // short-circuits.
            if (Harness.Get<object>(bot, "_liveTrade") != null && (bool)Harness.Call(bot, "ShouldMonitorTrade", bar)!)
                Harness.Call(bot, "TrySimCloseOnBar", bar);
            else
                Harness.Call(bot, "TryProcessC6OpenEntry", bar);
        }
        return (bot, host);
    }
}
