/*
 * Drives the bot's chart backtest bar by bar and its silent trial engine, reading private fields,
 * series and annotation cards by reflection through the Harness helpers. Bot builds a bot over the
 * candles with both sides on, R:R 2, 50 lookahead bars and $12.50 a tick. Pattern and Trades lay
 * out 3+2 patterns, alone or in seven-bar blocks, which the tests bend into near misses, filter
 * edges and exit cases. Replay always starts at bar 0, so a second Replay re-runs the earlier
 * bars; the single card the tests then find shows that a re-seen pattern adds no trade. Silent
 * trials take a config built by TrialConfig and are checked for their returned statistics and for
 * leaving the chart state as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>
/// The chart backtest (3+2 signals, filters, simulated exits, statistics) and the silent trial engine.
/// OnCalculate names WPF, so bars are replayed through ProcessSilentBacktestBar, the per-bar engine
/// that runs the same VWAP, daily-loss, session-flat, exit and entry calls as OnCalculate.
/// </summary>
public class SignalBacktestTests
{
    // Long 3+2 on a 0.25 tick: C1..C3 red, C4 green with low 96, C5 green closing 100.5 above C1's
    // open 100; C6 (bar 5) opens at 101. Risk 101 - 96 = 5 (20 ticks); R:R 2 puts the target at 111.
    private static readonly decimal[][] Bull =
    {
        new[] { 100m, 100.25m, 98.75m, 99m },
        new[] { 99m, 99.25m, 97.75m, 98m },
        new[] { 98m, 98.25m, 96.75m, 97m },
        new[] { 97m, 98.75m, 96m, 98.5m },
        new[] { 98.5m, 101m, 98.25m, 100.5m },
        new[] { 101m, 101.75m, 100.75m, 101.5m },
    };

    /// <summary>
    /// Builds the six Bull bars plus any bars after them, stamped at consecutive minutes from
    /// minute, so Trades can chain blocks by passing the running candle count. Mirroring sets high
    /// to 200 - low and low to 200 - high, so each bar keeps a valid range and red bars turn green.
    /// </summary>
    private static List<IndicatorCandle> Pattern(bool shortSide = false, int minute = 0, params decimal[][] after)
    {
        var list = Bull.Concat(after).Select((p, i) => Harness.Candle(minute + i, p[0], p[1], p[2], p[3])).ToList();
        // The short pattern mirrors every price, the bars after it too, around 100: entry 99, stop
        // 104, target 89.
        if (shortSide)
            foreach (var c in list)
                (c.Open, c.High, c.Low, c.Close) = (200 - c.Open, 200 - c.Low, 200 - c.High, 200 - c.Close);
        return list;
    }

    /// <summary>
    /// The shared defaults are applied before setup, so a test's setup overrides them; both sides
    /// start enabled, so a test that wants one side must switch the other off itself.
    /// </summary>
    private static SollaRex_CN Bot(List<IndicatorCandle> candles, Action<SollaRex_CN>? setup = null)
    {
        var (bot, _) = Harness.Create(candles);
        Harness.Licensed(bot);
        bot.EnableLong = bot.EnableShort = true;
        bot.RiskRewardRatio = 2m;
        bot.MaxLookaheadBars = 50;
        bot.PricePerTick = 12.5m;
        setup?.Invoke(bot);
        return bot;
    }

    /// <summary>
    /// Feeds bars 0 to count - 1 to the per-bar engine in order; a second call restarts at bar 0
    /// rather than continuing.
    /// </summary>
    private static void Replay(SollaRex_CN bot, int count)
    {
        for (var bar = 0; bar < count; bar++)
            Harness.Call(bot, "ProcessSilentBacktestBar", bar);
    }

    /// <summary>
    /// Each annotation card is one chart trade, read by field name through reflection.
    /// </summary>
    private static List<object> Cards(SollaRex_CN bot) =>
        Harness.Get<IList>(bot, "_historicalAnnotations").Cast<object>().ToList();

    private static T F<T>(object o, string name) => Harness.Get<T>(o, name);

    /// <summary>
    /// The .Value calls throw on a card whose exit fields are still null, so a trade left open
    /// fails the test rather than comparing as zero.
    /// </summary>
    private static (TradeExit Exit, int Bar, int Ticks) Closed(object card) =>
        (F<TradeExit?>(card, "ExitType")!.Value, F<int?>(card, "ExitBar")!.Value, F<int?>(card, "ProfitLossTicksPerLot")!.Value);

    [Theory]
    [InlineData(false, 101, 96, 111)]
    [InlineData(true, 99, 104, 89)]
    public void PatternBecomesAChartTradeThatHitsItsTarget(bool shortSide, int entry, int stop, int target)
    {
        // The bar after the entry reaches 111.5, over the 111 target, or, mirrored, 88.5, under
        // the 89 target.
        var candles = Pattern(shortSide, 0, new[] { 101m, 111.5m, 100.5m, 111m });
        var bot = Bot(candles, b => b.ShowTradeLines = true);
        // Six bars reach only the entry bar 5, so the trade is open and its card not yet closed.
        Replay(bot, 6);

        var trade = Harness.Get<object>(bot, "_liveTrade");
        Assert.Equal(shortSide ? TradeDirection.Short : TradeDirection.Long, F<TradeDirection>(trade, "Direction"));
        Assert.Equal(((decimal)entry, (decimal)stop, (decimal)target), (F<decimal>(trade, "EntryPrice"), F<decimal>(trade, "StopLoss"), F<decimal>(trade, "TakeProfit")));
        var card = Assert.Single(Cards(bot));
        // Entry 101 to stop 96 is 5 points, 20 ticks of 0.25; twice that gives the 40-tick target.
        Assert.Equal((5, 20, 40), (F<int>(card, "EntryBar"), F<int>(card, "StopLossTicks"), F<int>(card, "TakeProfitTicks")));
        var (entryLine, slLine, arrows) = shortSide ? ("_shortEntry", "_slShort", "_arrowsDown") : ("_longEntry", "_slLong", "_arrowsUp");
        Assert.Equal(entry, Harness.Get<ValueDataSeries>(bot, entryLine)[5]);
        Assert.Equal(stop, Harness.Get<ValueDataSeries>(bot, slLine)[5]);
        // The arrow sits 40% of C5's range (2.75) beyond the entry bar's extreme.
        Assert.Equal(shortSide ? 200m - 100.75m + 1.1m : 100.75m - 1.1m, Harness.Get<ValueDataSeries>(bot, arrows)[5]);

        // Re-running bars 0 to 6 leaves one card, and bar 6 closes it at the target.
        Replay(bot, 7);
        Assert.Null(Harness.Get<object>(bot, "_liveTrade"));
        Assert.Equal((TradeExit.TakeProfit, 6, 40), Closed(card));
        // 40 ticks at $12.50, less 2 x $2.50 commission and one tick of fees.
        Assert.Equal((1, 0, 482.5m), (Harness.Get<int>(bot, "_wins"), Harness.Get<int>(bot, "_losses"), Harness.Get<decimal>(bot, "_netDollarPnL")));
    }

    [Theory]
    [InlineData("c3Doji")]
    [InlineData("c4Red")]
    [InlineData("c5NotAboveC1Open")]
    [InlineData("longDisabled")]
    public void NearMissPatternsMakeNoTrade(string miss)
    {
        var candles = Pattern();
        switch (miss)
        {
            // C3's close 98 now equals its open, so it is no longer red.
            case "c3Doji": candles[2].Close = candles[2].Open; break;
            // C4's close 96.5 falls below its open 97, making it red.
            case "c4Red": candles[3].Close = 96.5m; break;
            // C5's close 100 only equals C1's open; the rule needs a strictly higher close.
            case "c5NotAboveC1Open": candles[4].Close = 100m; break;
        }
        // Only the longDisabled case turns the long side off; its candles are unchanged and would
        // otherwise trade.
        var bot = Bot(candles, b => b.EnableLong = miss != "longDisabled");
        Replay(bot, 6);
        Assert.Null(Harness.Get<object>(bot, "_liveTrade"));
    }

    [Theory]
    [InlineData(false, "volume", 499, true)]
    [InlineData(false, "volume", 500, false)]
    [InlineData(false, "delta", 150, true)]
    [InlineData(false, "delta", 151, false)]
    [InlineData(true, "delta", 150, true)]
    [InlineData(true, "delta", 149, false)]
    [InlineData(false, "minStop", 20, true)]
    [InlineData(false, "minStop", 21, false)]
    [InlineData(false, "maxStop", 20, true)]
    [InlineData(false, "maxStop", 19, false)]
    public void VolumeDeltaAndStopBandFiltersGateThePattern(bool shortSide, string filter, int threshold, bool trades)
    {
        // Deltas are set after Pattern and not mirrored, so the short pattern sums to 150 as well.
        var candles = Pattern(shortSide);
        // Five-bar volume 500 and delta sum 150.
        var deltas = new[] { 100m, -20m, 30m, 0m, 40m };
        for (var i = 0; i < 5; i++)
            candles[i].Delta = deltas[i];
        var bot = Bot(candles, b =>
        {
            switch (filter)
            {
                // 499 trades and 500 does not, so the five-bar volume must exceed MinTotalVolume.
                case "volume": b.EnableVolumeFilter = true; b.MinTotalVolume = threshold; break;
                // Short trades at 150 but not at 149: the delta sum may not exceed the maximum.
                case "delta" when shortSide: b.EnableDeltaShortFilter = true; b.DeltaShortMaxThreshold = threshold; break;
                // Long trades at 150 but not at 151: the delta sum must reach the minimum.
                case "delta": b.EnableDeltaLongFilter = true; b.DeltaLongMinThreshold = threshold; break;
                // The 20-tick stop passes a minimum of 20 and a maximum of 20, so both band edges
                // are inclusive.
                case "minStop": b.MinStopTicks = threshold; break;
                case "maxStop": b.MaxStopTicks = threshold; break;
            }
        });
        Replay(bot, 6);
        Assert.Equal(trades, Harness.Get<object>(bot, "_liveTrade") != null);
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("VwapPlus23Long", true)]
    [InlineData("VwapPlus23Short", false)]
    [InlineData("VwapPlusBeyondLong", false)]
    public void VwapZoneFilterLetsThroughOnlyTheZoneAndSideAllowed(string? allowed, bool trades)
    {
        // With the default σ levels (1, 2, 3) C5's close, above the session VWAP, lies in the
        // zone between +2σ and +3σ.
        var bot = Bot(Pattern(), b =>
        {
            b.EnableVwapFilter = true;
            // Only the named zone flag is switched on. With none, the enabled filter blocks the
            // trade; the short flag for that zone and the long flag beyond +3σ do not admit this
            // long.
            if (allowed != null)
                typeof(SollarexBotBase).GetProperty(allowed)!.SetValue(b, true);
        });
        Replay(bot, 6);
        // Bar 4's VWAP plot is set, so the filter had a VWAP to test the close against.
        Assert.True(Harness.Get<ValueDataSeries>(bot, "_vwapPlot")[4] > 0m);
        Assert.Equal(trades, Harness.Get<object>(bot, "_liveTrade") != null);
    }

    [Theory]
    [InlineData(FootprintFilterMode.ImbalanceOnly, "none", false)]
    [InlineData(FootprintFilterMode.ImbalanceOnly, "imbalance", true)]
    [InlineData(FootprintFilterMode.ImbalanceOnly, "weak", false)]
    [InlineData(FootprintFilterMode.ImbalanceOnly, "absorption", false)]
    [InlineData(FootprintFilterMode.AbsorptionOnly, "absorption", true)]
    [InlineData(FootprintFilterMode.AbsorptionOnly, "imbalance", false)]
    [InlineData(FootprintFilterMode.ImbalanceAndAbsorption, "imbalance", false)]
    [InlineData(FootprintFilterMode.ImbalanceAndAbsorption, "both", true)]
    public void FootprintFilterNeedsTheImbalanceOrAbsorptionItsModeAsks(FootprintFilterMode mode, string footprint, bool trades)
    {
        var candles = Pattern();
        // Balanced levels in the middle of each pattern candle: no imbalance, no absorption.
        foreach (var c in candles)
        {
            // Snaps the candle midpoint to the 0.25 tick; for C1, (100.25 + 98.75) / 2 = 99.5
            // stays 99.5.
            var mid = Math.Round((c.High + c.Low) / 2m * 4m) / 4m;
            c.Levels = new() { new() { Price = mid, Bid = 10, Ask = 10 }, new() { Price = mid + 0.25m, Bid = 10, Ask = 10 } };
        }
        // C4 (low 96, high 98.75): asks stacked over the bids one level below (buy imbalance x2),
        // or heavy passive bids at its low with the close rejecting it (absorption at the low).
        // A weak run (asks only twice the bids) stays under the 300% ratio.
        var ask = footprint == "weak" ? 10m : 40m;
        // On the diagonal, the 40 ask at 96.75 against the 5 bid at 96.5 is 800%, and 97 against
        // 96.75 is the same: two stacked levels over 300%. The weak 10 ask gives only 200%.
        if (footprint is "imbalance" or "both" or "weak")
            candles[3].Levels.AddRange(new PriceVolumeInfo[] { new() { Price = 96.5m, Bid = 5, Ask = 5 }, new() { Price = 96.75m, Bid = 5, Ask = ask }, new() { Price = 97m, Bid = 5, Ask = ask } });
        // Bid 90 against ask 10 at the 96 low. C4 closes at 98.5, and (98.5 - 96) / 2.75 is about
        // 91% of its range off the low, past the 60% rejection.
        if (footprint is "absorption" or "both")
            candles[3].Levels.Add(new() { Price = 96m, Bid = 90, Ask = 10 });
        var bot = Bot(candles, b =>
        {
            b.FootprintFilterMode = mode;
            b.ImbalanceRatioPct = 300m;
            b.StackedImbalanceLevels = 2;
            b.AbsorptionCloseRejectPct = 60m;
        });
        Replay(bot, 6);
        Assert.Equal(trades, Harness.Get<object>(bot, "_liveTrade") != null);

        // A silent trial takes the entry filters' footprint verdict without a second check.
        var trial = Harness.Call(bot, "RunSilentBacktestTrial", TrialConfig(c =>
        {
            // The trial config repeats the bot's footprint settings and adds AbsorptionEdgePct; 5,
            // the entry bar's index, is passed as the bar argument.
            Harness.Set(c, "FootprintFilterMode", mode);
            Harness.Set(c, "ImbalanceRatioPct", 300m);
            Harness.Set(c, "StackedImbalanceLevels", 2);
            Harness.Set(c, "AbsorptionEdgePct", 25m);
            Harness.Set(c, "AbsorptionCloseRejectPct", 60m);
        }), 5)!;
        // The trial's funnel counts the same one trade, or none, that the chart engine made.
        Assert.Equal(trades ? 1 : 0, F<int>(F<object>(trial, "Funnel"), "TradesTaken"));
    }

    [Theory]
    [InlineData("target", TradeExit.TakeProfit, 6, 40)]
    [InlineData("stop", TradeExit.StopLoss, 6, -20)]
    [InlineData("sameBarConservative", TradeExit.StopLoss, 6, -20)]
    [InlineData("sameBarTargetFirst", TradeExit.TakeProfit, 6, 40)]
    [InlineData("sameBarIgnored", TradeExit.TakeProfit, 7, 40)]
    [InlineData("breakEven", TradeExit.BreakEven, 6, 0)]
    [InlineData("trailing", TradeExit.TrailingStop, 7, 8)]
    [InlineData("candleCount", TradeExit.CandleExit, 7, -3)]
    [InlineData("candleAndTrail", TradeExit.CandleExit, 7, -3)]
    [InlineData("timeout", TradeExit.Timeout, 8, 4)]
    [InlineData("sessionEnd", TradeExit.SessionEnd, 7, 5)]
    [InlineData("sessionGap", TradeExit.SessionEnd, 7, 6)]
    public void OpenTradeLeavesByTheRuleThatFiresFirst(string rule, TradeExit exit, int exitBar, int ticks)
    {
        // both reaches 111.5 and 95.5 in one bar, hitting target and stop together; quiet stays
        // between them; hitTarget reaches only the target.
        decimal[] both = { 101.5m, 111.5m, 95.5m, 101m }, quiet = { 101.5m, 102m, 101m, 101.75m }, hitTarget = { 101.5m, 111.5m, 101m, 111m };
        // Traces: the stop bar's 95.5 low crosses 96, -20 ticks. Trailing's bar 6 closes at 104,
        // so a 4-tick (1.0) trail sits at 103 and bar 7's 102.5 low hits it, +8 ticks. Red bars 6
        // and 7 end candleCount at bar 7's close 100.25, -3 ticks. Timeout closes at bar 8's 102,
        // +4 ticks. sessionEnd leaves at bar 7's close 102.25, +5 ticks.
        var after = rule switch
        {
            "target" => new[] { hitTarget },
            "stop" => new[] { new[] { 101.5m, 102m, 95.5m, 96m } },
            "sameBarIgnored" => new[] { both, hitTarget },
            "sameBarConservative" or "sameBarTargetFirst" => new[] { both },
            "breakEven" => new[] { new[] { 101.5m, 102m, 100.75m, 101m } },
            "trailing" => new[] { new[] { 103.5m, 104.5m, 103.25m, 104m }, new[] { 104m, 104.25m, 102.5m, 102.75m } },
            "candleCount" or "candleAndTrail" => new[] { new[] { 101.5m, 101.75m, 100.5m, 100.75m }, new[] { 100.75m, 101m, 100m, 100.25m } },
            "timeout" => new[] { quiet, quiet, new[] { 101.5m, 102.25m, 101.25m, 102m } },
            // Session 22:00-22:37 at UTC+8: bar 7 (14:37 UTC) is the first bar outside.
            _ => new[] { new[] { 101.5m, 102.75m, 101.25m, 102.5m }, new[] { 102.5m, 102.75m, 101.75m, 102.25m } },
        };
        var candles = Pattern(false, 0, after);
        if (rule == "sessionGap")
            candles[7].Time = candles[7].Time.AddMinutes(28);
        var bot = Bot(candles, b =>
        {
            // Conservative books the stop when one bar reaches both levels, OptimisticTargetFirst
            // books the target, and IgnoreAmbiguous passes over that bar and exits on bar 7's
            // target.
            b.SameBarFillPolicy = rule == "sameBarTargetFirst" ? SameBarFillPolicy.OptimisticTargetFirst
                : rule == "sameBarIgnored" ? SameBarFillPolicy.IgnoreAmbiguous : SameBarFillPolicy.Conservative;
            if (rule == "trailing") { b.ExitMode = ExitMode.TrailingStop; b.TrailingStopTicks = 4; }
            if (rule == "candleCount") { b.ExitMode = ExitMode.CandleCount; b.ReversalCandlesRequired = 2; }
            // A trail 40 ticks behind the close stays under the 96 stop and never moves.
            if (rule == "candleAndTrail") { b.ExitMode = ExitMode.CandleAndTrail; b.ReversalCandlesRequired = 2; b.TrailingStopTicks = 40; }
            // Bars 6 and 7 are quiet, so only the lookahead limit ends the trade, at bar 8.
            if (rule == "timeout") b.MaxLookaheadBars = 2;
            if (rule.StartsWith("session"))
            {
                b.Session1Start = "22:00";
                // Without the gap, the 22:37 end excludes bar 7; with it, S1 runs to 22:40, so bar
                // 6 at 22:36 still lies inside.
                b.Session1End = rule == "sessionGap" ? "22:40" : "22:37";
                b.Session1Enabled = true;
                // The gap case jumps from 22:36 to 23:05 (S2), over the closed 22:40-23:00.
                b.Session2Start = "23:00";
                b.Session2End = "23:59";
                b.Session2Enabled = rule == "sessionGap";
            }
        });
        Replay(bot, 6);
        if (rule == "breakEven")
        {
            // The state a break-even move leaves: stop at entry, flagged as applied.
            var trade = Harness.Get<object>(bot, "_liveTrade");
            // With the stop moved to the 101 entry, bar 6's 100.75 low reaches it for a 0-tick
            // exit, counted as a break-even and as neither a win nor a loss.
            Harness.Set(trade, "StopLoss", 101m);
            Harness.Set(trade, "BreakEvenApplied", true);
        }
        // Restarts from bar 0 over every bar; the single card asserted next shows that the
        // replayed pattern did not open a second trade.
        Replay(bot, candles.Count);

        var card = Assert.Single(Cards(bot));
        Assert.Equal((exit, exitBar, ticks), Closed(card));
        Assert.Null(Harness.Get<object>(bot, "_liveTrade"));
        // A positive-tick exit counts one win and a negative one counts one loss; zero ticks
        // counts as neither.
        Assert.Equal(ticks > 0, Harness.Get<int>(bot, "_wins") == 1);
        Assert.Equal(ticks < 0, Harness.Get<int>(bot, "_losses") == 1);
        Assert.Equal(rule == "breakEven", Harness.Get<int>(bot, "_breakEvens") == 1);
    }

    [Fact]
    public void PredictiveBuyStopTouchedOnItsExpiryBarFills()
    {
        // C4 is bar 3; with one expiry bar, bar 4 is the last that may fill the buy stop at C4's
        // close 98.5, and its high 101 reaches it.
        var candles = Pattern();
        var bot = Bot(candles);
        // Sets up a long buy stop from C4 (bar 3); ProcessPredictivePending then checks bar 4
        // against it.
        Harness.Call(bot, "SetupPredictiveEntry", 3, TradeDirection.Long, candles[3]);
        Harness.Call(bot, "ProcessPredictivePending", 4);
        Assert.Equal(4, F<int>(Harness.Get<object>(bot, "_liveTrade"), "EntryBar"));
    }

    // One block a trade: the five pattern bars, the entry bar, then a red bar that hits the target
    // (+40 ticks, +$482.50 net) or the stop (-20 ticks, -$267.50 net); red, so that no block
    // boundary reads as a pattern.
    private static List<IndicatorCandle> Trades(string outcomes)
    {
        var candles = new List<IndicatorCandle>();
        // Each block's minutes start at the current count, so bar times rise without gaps across
        // blocks. A loss is 20 ticks: -250, less $5 commission and $12.50 in fees.
        foreach (var o in outcomes)
            candles.AddRange(Pattern(false, candles.Count, o == 'W' ? new[] { 101.5m, 111.5m, 101m, 101.25m } : new[] { 101.5m, 102m, 95.5m, 96m }));
        return candles;
    }

    [Fact]
    public void ChartStatisticsCountWinsLossesNetStreaksAndLossStreakDrawdown()
    {
        // Net is 3 x 482.5 - 4 x 267.5 = 377.5; the longest runs are W W (2) and L L L (3).
        var candles = Trades("LWWLLLW");
        var bot = Bot(candles, b => b.InitialCapital = 10000m);
        Replay(bot, candles.Count);

        Assert.Equal(7, Cards(bot).Count);
        Assert.Equal((7, 3, 4), (Harness.Get<int>(bot, "_totalTrades"), Harness.Get<int>(bot, "_wins"), Harness.Get<int>(bot, "_losses")));
        Assert.Equal(3 * 482.5m - 4 * 267.5m, Harness.Get<decimal>(bot, "_netDollarPnL"));
        // Per-lot ticks: 3 x 40 for the wins and 4 x -20 for the losses.
        Assert.Equal((120L, -80L), (Harness.Get<long>(bot, "_sumWinTicks"), Harness.Get<long>(bot, "_sumLossTicks")));
        Assert.Equal((2, 3), (Harness.Get<int>(bot, "_maxConsecWins"), Harness.Get<int>(bot, "_maxConsecLosses")));
        // The three-loss streak began at 10000 - 267.5 + 2 x 482.5 and lost 3 x 267.5.
        Assert.Equal(100m * 802.5m / 10697.5m, Harness.Get<decimal>(bot, "_maxLossStreakDrawdownPct"));
    }

    [Fact]
    public void MartingaleTradesCarryTheLotsThatRecoverTheDebtUpToTheirCap()
    {
        // R:R 0.5: a 10-tick target, $125 a lot. Debt 267.5 -> 3 lots; then 267.5 + 802.5 -> 9,
        // capped at 5; the win clears it -> 1.
        var candles = Trades("LLWW");
        var bot = Bot(candles, b =>
        {
            b.RiskRewardRatio = 0.5m;
            b.SizingMode = SizingMode.Martingale;
            b.MaxMartingaleLots = 5;
            b.InitialCapital = 100000m;
            b.MarginPerContract = 500m;
        });
        Replay(bot, candles.Count);
        // The second loss at 3 lots is -750 - 15 - 37.5 = -802.5; the 5-lot win is 625 - 25 - 62.5
        // = 537.5; the final single lot is 125 - 5 - 12.5 = 107.5.
        Assert.Equal(new[] { 1, 3, 5, 1 }, Cards(bot).Select(c => F<int>(c, "Lots")));
        // Commission and fees grow with the lots: -267.5 - 802.5 + 537.5 + 107.5.
        Assert.Equal(-425m, Harness.Get<decimal>(bot, "_netDollarPnL"));
    }

    [Fact]
    public void DailyMaxLossHaltsEntriesUntilTheNextWallClockDay()
    {
        // Blocks are seven bars long, so Skip(14) moves the third block, whose entry is bar 19, to
        // the next day.
        var candles = Trades("LWW");
        // The third trade comes on the next day.
        foreach (var c in candles.Skip(14))
            c.Time = c.Time.AddDays(1);
        var bot = Bot(candles, b => b.DailyMaxLoss = 250m);
        Replay(bot, candles.Count);

        // The first loss of 267.5 is over the 250 limit, so the second block's entry at bar 12 is
        // skipped. The date change lets bar 19 trade, and the halt flag is clear at the end.
        Assert.Equal(new[] { 5, 19 }, Cards(bot).Select(c => F<int>(c, "EntryBar")));
        Assert.False(Harness.Get<bool>(bot, "_dailyLimitHit"));
    }

    private static object TrialConfig(Action<object>? setup = null)
    {
        // The config type is nested and non-public, so it is found by name and built with its
        // parameterless constructor; only R:R and lookahead are set before setup runs.
        var type = typeof(SollarexBotBase).GetNestedType("ParamSearchTrialConfig", BindingFlags.NonPublic)!;
        var cfg = Activator.CreateInstance(type)!;
        Harness.Set(cfg, "RiskRewardRatio", 2m);
        Harness.Set(cfg, "MaxLookaheadBars", 50);
        setup?.Invoke(cfg);
        return cfg;
    }

    [Fact]
    public void SilentTrialReturnsTheStatisticsOfItsTradesAndLeavesTheChartAsItWas()
    {
        var candles = Trades("WLLW");
        var bot = Bot(candles, b => b.InitialCapital = 10000m);
        // The bar argument is the last index, 27 for four seven-bar blocks.
        var result = Harness.Call(bot, "RunSilentBacktestTrial", TrialConfig(), candles.Count - 1)!;

        Assert.Equal((4, 2, 2), (F<int>(result, "TotalTrades"), F<int>(result, "Wins"), F<int>(result, "Losses")));
        Assert.Equal(2 * 482.5m - 2 * 267.5m, F<decimal>(result, "NetUsd"));
        // 50% is 2 of 4. The factor 2 matches both 80 winning against 40 losing ticks and $1000
        // against $500 gross. EV is (80 - 40) / 4 = 10 ticks.
        Assert.Equal((50m, 2m, 10m), (F<decimal>(result, "WinRatePct"), F<decimal>(result, "ProfitFactor"), F<decimal>(result, "EvAllTicks")));
        // Peak after the first win, then two losses.
        Assert.Equal(2 * 267.5m, F<decimal>(result, "MaxDrawdownUsd"));
        var funnel = F<object>(result, "Funnel");
        // Every raw pattern became a trade; none was filtered out.
        Assert.Equal((4, 4), (F<int>(funnel, "TotalRawSignals"), F<int>(funnel, "TradesTaken")));

        // Cards, totals and net keep their starting values, and the silent-mode flag is off again
        // after the run.
        Assert.Empty(Cards(bot));
        Assert.Equal((0, 0m), (Harness.Get<int>(bot, "_totalTrades"), Harness.Get<decimal>(bot, "_netDollarPnL")));
        Assert.False(Harness.Get<bool>(bot, "_silentBacktestMode"));
        Assert.Equal(2m, bot.RiskRewardRatio);
    }

    [Theory]
    [InlineData("LongOnly", 1)]
    [InlineData("ShortOnly", 1)]
    [InlineData("LongShort", 2)]
    public void SilentTrialTakesOnlyTheSidesItsConfigAllows(string sideMode, int trades)
    {
        var candles = Trades("W");
        // Mirrored, the bar after the short entry at 99 reaches 88.5, under the 89 target, so the
        // short also wins.
        candles.AddRange(Pattern(true, candles.Count, new[] { 101m, 111.5m, 100.5m, 111m }));
        var bot = Bot(candles);
        // The bot's short side is off, yet the trial's ShortOnly and LongShort runs still take the
        // short; the side comes from SideMode, and the bot's flag is still off afterward.
        bot.EnableShort = false;
        var result = Harness.Call(bot, "RunSilentBacktestTrial", TrialConfig(c => Harness.Set(c, "SideMode", sideMode)), candles.Count - 1)!;

        // Each side the mode allows adds one winning trade.
        Assert.Equal((trades, trades), (F<int>(result, "TotalTrades"), F<int>(result, "Wins")));
        Assert.False(bot.EnableShort);
    }
}
