/*
 * Replays a two-trade chart through the bot's silent backtest path and checks what rendering draws
 * from it: the HUD line, stats table, trade cards, footprint imbalance markers, equity strip and
 * DOM strength chart. Each is read back from the host's recorded draw calls by kind, text, bounds
 * and colour. The DOM tests fill the host's depth book with fixed ladders and call the filter,
 * snapshot and strength methods directly, checking their decisions, sorting, depth weights and
 * history cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATAS.Indicators;
using ATAS.Strategies;
using OFT.Rendering.Context;
using Xunit;

namespace Bot.Tests;

/// <summary>
/// Chart drawing (OnRender through the host's recording context) and the DOM jobs. OnCalculate names
/// a WPF member, so the replay enters each bar at ProcessSilentBacktestBar with silent mode off:
/// the same bar path OnCalculate takes for a chart backtest, annotations included.
/// </summary>
public class RenderDomTests
{
    /// <summary>Bars 3-7 make a bear 3+2 (short at 98, SL 100.50, stopped on bar 10); bars 6-10 a bull one (long at 100.50, SL 96.50, TP 104.50 hit on bar 12).</summary>
    private static List<IndicatorCandle> TwoTrades()
    {
        var c = new List<IndicatorCandle>();
        // Six identical bars give the patterns a flat lead-in; bars 13 to 17 hold above the long's
        // target after it fills.
        for (int i = 0; i < 6; i++) c.Add(Harness.Candle(i, 100, 100.5m, 99.5m, 100.25m));
        c.Add(Harness.Candle(6, 100, 100.5m, 98.5m, 99));
        c.Add(Harness.Candle(7, 99, 99.25m, 97.75m, 98));
        c.Add(Harness.Candle(8, 98, 98.25m, 96.75m, 97));
        c.Add(Harness.Candle(9, 97, 98.75m, 96.5m, 98.5m));
        c.Add(Harness.Candle(10, 98.5m, 100.75m, 98.25m, 100.5m));
        c.Add(Harness.Candle(11, 100.5m, 101, 100.25m, 100.75m));
        c.Add(Harness.Candle(12, 101, 105, 100.75m, 104.8m));
        for (int i = 13; i < 18; i++) c.Add(Harness.Candle(i, 104.8m, 105m, 104.5m, 104.75m));
        return c;
    }

    private static (SollaRex_CN Bot, ChartHost Host) Chart(Action<SollaRex_CN, ChartHost>? setup = null, List<IndicatorCandle>? candles = null)
    {
        var (bot, host) = Harness.Create(candles ?? TwoTrades());
        Harness.Licensed(bot);
        bot.EnableLong = bot.EnableShort = true;
        bot.RiskRewardRatio = 1m;
        bot.MaxLookaheadBars = 50;
        bot.PricePerTick = 12.5m;
        bot.InitialCapital = 10000m;
        bot.LabelSize = 10;
        bot.ShowTradeLabels = bot.ShowHistoricalTradeCards = bot.ShowClosedTradeCards = true;
        // Setup runs before Calculate, so settings and any depth book are in place for the whole
        // replay.
        setup?.Invoke(bot, host);
        host.Calculate();
        Harness.Call(bot, "DetectChartType"); // OnCalculate runs it on the first bar
        var equity = Harness.Get<ValueDataSeries>(bot, "_equityPlot");
        for (int bar = 0; bar < host.Candles.Count; bar++)
        {
            Harness.Call(bot, "ProcessSilentBacktestBar", bar);
            // What OnCalculate's finally block writes for the equity series.
            equity[bar] = bot.InitialCapital + Harness.Get<decimal>(bot, "_netDollarPnL");
        }
        // Faults from the replay are dropped, so each test sees only those raised by rendering.
        host.Exceptions.Clear();
        return (bot, host);
    }

    private static List<string> Texts(RenderContext ctx) => ctx.Records.Where(r => r.Kind == "text").Select(r => r.Text!).ToList();

    /// <summary>The stats-table value drawn on the same line as its caption.</summary>
    private static string? Cell(RenderContext ctx, string caption)
    {
        var label = ctx.Records.First(r => r.Text == caption);
        // The value is the first text to the right of the caption at the same Y. A caption with
        // nothing beside it, such as a heading, gives null.
        return ctx.Records.FirstOrDefault(r => r.Kind == "text" && r.Bounds.Y == label.Bounds.Y && r.Bounds.X > label.Bounds.X)?.Text;
    }

    [Fact]
    public void HudLineAndStatsTableShowTheReplayedTrades()
    {
        var (_, host) = Chart((b, _) => b.StatsDisplayMode = StatsDisplayMode.Full);
        var ctx = host.Render();

        Assert.Empty(host.Exceptions);
        // Short -10t and long +16t at $12.50 a tick, each less the fixed $5 commission and one tick of fees.
        Assert.Equal("3+2 [Time]  Trades:2  W:1  L:1  BE:0  SimNet$:40  ○ Flat", ctx.Records[0].Text);
        Assert.Equal("2", Cell(ctx, "Trades"));
        Assert.Equal("1 / 1 / 0", Cell(ctx, "W / L / BE"));
        Assert.Equal("50.0%", Cell(ctx, "Win Rate"));
        // 40 over the 10,000 capital is 0.40%.
        Assert.Equal("+0.40%", Cell(ctx, "Profit %"));
        Assert.Null(Cell(ctx, "── Stats ──"));
    }

    [Fact]
    public void AnIndicatorWithNoSettingsTradesBothSidesAndShowsThemReadably()
    {
        var (bot, host) = Harness.Create(TwoTrades());
        Harness.Licensed(bot);
        host.Calculate();
        for (int bar = 0; bar < host.Candles.Count; bar++)
            Harness.Call(bot, "ProcessSilentBacktestBar", bar);

        var hud = host.Render().Records[0];
        // No chart-type tag follows 3+2 here, because only the Chart helper runs DetectChartType.
        Assert.StartsWith("3+2  Trades:2  W:1  L:1", hud.Text);
        Assert.True(hud.Bounds.Height > 0);
        // Alpha 255 means the default HUD text is fully opaque.
        Assert.Equal(255, hud.Color.A);
    }

    /// <summary>
    /// The 1.43% drawdown is the short's 142.50 loss on the 10,000 peak, 1.425%. With no capital
    /// there is no percentage, so the drawdown shows a dash and the Profit % row is left out.
    /// </summary>
    [Theory]
    [InlineData(StatsDisplayMode.Compact, 10000, "Trades", "2 / WR 50.0%")]
    [InlineData(StatsDisplayMode.Compact, 10000, "Profit %", null)]
    [InlineData(StatsDisplayMode.Full, 10000, "Max DD%", "1.43%")]
    [InlineData(StatsDisplayMode.Full, 0, "Max DD%", "—")]
    [InlineData(StatsDisplayMode.Full, 0, "Profit %", null)]
    [InlineData(StatsDisplayMode.Full, 10000, "1", "100.0%")]
    public void StatsTableRowsFollowModeAndCapital(StatsDisplayMode mode, int capital, string caption, string? expected)
    {
        var (bot, _) = Chart((b, _) => { b.StatsDisplayMode = mode; b.InitialCapital = capital; });

        // BuildTableRows returns caption and value pairs, so the rows can be checked without
        // rendering.
        var rows = (List<(string Caption, string Value)>)Harness.Call(bot, "BuildTableRows")!;

        Assert.Equal(expected, rows.Where(r => r.Caption == caption).Select(r => r.Value).FirstOrDefault());
    }

    [Fact]
    public void TradeCardsShowEachClosedTradeInFull()
    {
        var (_, host) = Chart((b, _) => b.TradeCardDetail = AnnotationDetailMode.Full);
        var texts = Texts(host.Render());

        // Ten ticks of 0.25 put the short's stop at 100.50 and its planned target at 95.50 at
        // ratio 1, while the long risks 16 ticks down to 96.50 with a 104.50 target. Dollars are
        // 125 or 200 less 17.50 in costs, -142.50 and 182.50, shown as -143 and +183. The HUD line
        // and the WR text are filtered out.
        Assert.Equal(new[]
        {
            "MODEL SHORT x1 Model  SL", "Fill  98.00  Pred 98.00", "SL    100.50  -10t", "PreTP 95.50  +10t", "PnL   -10t SL / $-143",
            "MODEL LONG x1 Model  TP", "Fill  100.50  Pred 100.50", "SL    96.50  -16t", "PreTP 104.50  +16t", "PnL   +16t / $+183",
        }, texts.Where(t => !t.StartsWith("WR") && !t.StartsWith("3+2")));
    }

    /// <summary>
    /// A cap of 0 shows both cards, which reach a threshold of 2 and turn compact. Raising the
    /// threshold to 3 keeps both full, and hiding closed cards leaves none.
    /// </summary>
    [Theory]
    [InlineData(0, true, false, "#1 S SL -10t|#2 L TP +16t")]
    [InlineData(1, true, false, "MODEL SHORT x1 Model  SL")] // crowding is judged on the capped count
    [InlineData(0, false, false, "")]
    [InlineData(0, true, true, "MODEL SHORT x1 Model  SL|MODEL LONG x1 Model  TP")]
    public void TradeCardsHonourCapVisibilityAndCrowding(int maxCards, bool showClosed, bool fullUnlessCrowded, string expected)
    {
        var (_, host) = Chart((b, _) =>
        {
            b.MaxVisibleTradeCards = maxCards;
            b.ShowClosedTradeCards = showClosed;
            // Full cards turn compact once AutoCompactThreshold cards are on the chart.
            b.TradeCardDetail = AnnotationDetailMode.Full;
            b.AutoCompactWhenCrowded = true;
            b.AutoCompactThreshold = fullUnlessCrowded ? 3 : 2;
        });

        // Compact headers start with # and full ones with MODEL.
        var headers = Texts(host.Render()).Where(t => t.StartsWith("#") || t.StartsWith("MODEL"));

        Assert.Equal(expected, string.Join("|", headers));
    }

    [Fact]
    public void FootprintMarkersStackAboveTheHighAndBelowTheLow()
    {
        // Bar 16 spans 104.50 to 105.00. The asks at 104.75 and 105.00 are 4x and 40x the bids a
        // level below, and the bids at 105.25 and 105.50 are 40x the asks a level above: two
        // stacked levels each way, each with at least 20 contracts.
        var candles = TwoTrades();
        // Ask over the bid one level down (3x, >= 20) twice: BIx2; bid over the ask one level up twice: SIx2.
        candles[16].Levels = new()
        {
            new() { Price = 104.50m, Bid = 10, Ask = 1 }, new() { Price = 104.75m, Bid = 1, Ask = 40 }, new() { Price = 105.00m, Bid = 1, Ask = 40 },
            new() { Price = 105.25m, Bid = 40, Ask = 1 }, new() { Price = 105.50m, Bid = 40, Ask = 1 }, new() { Price = 105.75m, Bid = 1, Ask = 1 },
        };
        var (bot, host) = Chart((b, _) =>
        {
            b.ShowTradeLabels = false;
            b.ShowFootprintMarkers = true;
            // 300 percent is the 3x ratio.
            b.ImbalanceRatioPct = 300m;
            b.MinImbalanceVolume = 20m;
            b.StackedImbalanceLevels = 2;
        }, candles);
        // The markers for bar 16 are built directly, and rendering reads them back.
        Harness.Call(bot, "UpdateFootprintMarkersForBar", 16);

        var ctx = host.Render();
        var pcc = host.ChartInfo.PriceChartContainer;
        var buy = ctx.Records.Single(r => r.Text == "BIx2").Bounds;
        var sell = ctx.Records.Single(r => r.Text == "SIx2").Bounds;

        // Each marker must clear its extreme by at least half a point (two ticks), and the buy
        // marker must sit within 4 px of the bar's x.
        Assert.True(sell.Bottom <= pcc.GetYByPrice(105m + 0.5m, snap: false), "sell marker above the high");
        Assert.True(buy.Top >= pcc.GetYByPrice(104.5m - 0.5m, snap: false), "buy marker below the low");
        Assert.InRange(buy.X + buy.Width / 2, pcc.GetXByBar(16) - 4, pcc.GetXByBar(16) + 4);
    }

    [Fact]
    public void EquityStripSpansTheEquityRangeAlongTheChartBottom()
    {
        var (bot, host) = Chart((b, _) => { b.ShowTradeLabels = false; b.EquityCurveDisplay = EquityCurveDisplayMode.EmbeddedBelow; });
        var ctx = host.Render();

        var lines = ctx.Records.Where(r => r.Kind == "line").Select(r => r.Bounds).ToList();
        // One segment joins each pair of the 18 equity points, 17 in all.
        Assert.Equal(host.Candles.Count - 1, lines.Count);
        // Lowest equity (after the stop) on the base 6 px above the bottom; the last, highest, 40 px above it.
        int baseY = 600 - 6;
        Assert.Equal(baseY, lines.Max(l => Math.Max(l.Top, l.Bottom)));
        Assert.Equal(baseY - 40, lines[^1].Bottom);
        // The label shows the final equity, 10,000 plus the 40 net.
        Assert.Contains("Equity $10040", Texts(ctx));
    }

    /// <summary>
    /// Bids step down a tick from 99.75 and asks up a tick from 100.00, each array listed best
    /// level first.
    /// </summary>
    private static void Book(ChartHost host, decimal[] bids, decimal[] asks) =>
        host.MarketDepthInfo.Levels = bids.Select((v, i) => new MarketDataArg { Price = 99.75m - 0.25m * i, Volume = v, IsBid = true })
            .Concat(asks.Select((v, i) => new MarketDataArg { Price = 100m + 0.25m * i, Volume = v })).ToList();

    private static void Book(ChartHost host, string kind)
    {
        // The bid and ask books stack 100s on the top three levels of one side against 10s, even
        // puts 60s on both sides, and deep puts its 100s beyond the third bid level. Any other
        // kind empties the book.
        decimal[] big = { 100, 100, 100, 5, 5 }, small = { 10, 10, 10, 10, 10 }, even = { 60, 60, 60, 60, 60 }, deep = { 10, 10, 10, 100, 100 };
        if (kind == "bid") Book(host, big, small);
        else if (kind == "ask") Book(host, small, big);
        else if (kind == "even") Book(host, even, even);
        else if (kind == "deep") Book(host, deep, small);
        else host.MarketDepthInfo.Levels.Clear();
    }

    [Fact]
    public void DomFilterRequiringConfirmationTradesOnlyWithTheStackedSide()
    {
        // The bid-heavy book is set before the replay, so of the two trades only the long passes
        // confirmation.
        var (bot, _) = Chart((b, h) => { b.DomDepthLevels = 5; b.DomFilterModeParam = DomFilterMode.RequireConfirm; Book(h, "bid"); });

        var trades = ((System.Collections.IEnumerable)Harness.Get<object>(bot, "_historicalAnnotations")).Cast<object>();
        Assert.Equal(TradeDirection.Long, Harness.Get<TradeDirection>(Assert.Single(trades), "Direction"));
    }

    /// <summary>
    /// Blocking refuses only the side against the stack and lets everything through on an empty
    /// book, while confirmation refuses on empty, even or deep-only books.
    /// </summary>
    [Theory]
    [InlineData(DomFilterMode.BlockOpposite, "bid", TradeDirection.Short, false, 0)]
    [InlineData(DomFilterMode.BlockOpposite, "bid", TradeDirection.Long, true, 0)]
    [InlineData(DomFilterMode.BlockOpposite, "ask", TradeDirection.Long, false, 0)]
    [InlineData(DomFilterMode.BlockOpposite, "none", TradeDirection.Long, true, 0)]
    [InlineData(DomFilterMode.RequireConfirm, "none", TradeDirection.Long, false, 0)]
    [InlineData(DomFilterMode.RequireConfirm, "even", TradeDirection.Long, false, 0)]
    [InlineData(DomFilterMode.RequireConfirm, "deep", TradeDirection.Long, false, 0)]
    [InlineData(DomFilterMode.RequireConfirm, "ask", TradeDirection.Short, true, 0)]
    [InlineData(DomFilterMode.RequireConfirm, "bid", TradeDirection.Short, false, 0)]
    [InlineData(DomFilterMode.BonusScore, "bid", TradeDirection.Long, true, 2)]
    [InlineData(DomFilterMode.BonusScore, "bid", TradeDirection.Short, true, -1)]
    [InlineData(DomFilterMode.BonusScore, "even", TradeDirection.Long, true, 0)]
    public void DomFilterModesJudgeTheStackedSide(DomFilterMode mode, string book, TradeDirection dir, bool allow, int bonus)
    {
        var (bot, host) = Harness.Create(TwoTrades());
        bot.DomDepthLevels = 5;
        bot.DomFilterModeParam = mode;
        Book(host, book);

        // MethodInfo.Invoke writes the method's two out values, the allow flag and the block
        // reason, back into this array.
        var args = new object?[] { dir, null, null };
        Harness.Call(bot, "ApplyDomFilter", args);

        Assert.Equal(allow, (bool)args[1]!);
        // A reason is given exactly when the side is refused.
        Assert.Equal(allow, ((string)args[2]!).Length == 0);
        // The bonus is +2 with the stacked side, -1 against it, and 0 on an even book.
        Assert.Equal(bonus, Harness.Get<int>(bot, "_domBonusScore"));
    }

    [Fact]
    public void DomSnapshotKeepsTheBestLevelsOfEachSideUpToTheDepth()
    {
        var (bot, host) = Harness.Create(TwoTrades());
        host.MarketDepthInfo.Levels = new()
        {
            new() { Price = 99.25m, Volume = 7, IsBid = true }, new() { Price = 100.50m, Volume = 3 }, new() { Price = 99.75m, Volume = 5, IsBid = true },
            new() { Price = 99.00m, Volume = 9, IsBid = true }, new() { Price = 100.00m, Volume = 0 }, new() { Price = 100.25m, Volume = 4 },
            new() { Price = 99.50m, Volume = 6, IsBid = true }, new() { Price = 100.75m, Volume = 2 }, new() { Price = 101.00m, Volume = 1 },
        };

        // Bids come back best first, descending, and asks ascending. The zero-volume ask at 100.00
        // is dropped and three levels are kept per side, so the mid is (99.75 + 100.25) / 2 =
        // 100.00.
        var snap = Harness.Call(bot, "CaptureDomSnapshot")!;

        decimal[] Prices(string side) => ((System.Collections.IEnumerable)Harness.Get<object>(snap, side)).Cast<object>().Select(l => Harness.Get<decimal>(l, "Price")).ToArray();
        Assert.Equal(new[] { 99.75m, 99.50m, 99.25m }, Prices("Bids"));
        Assert.Equal(new[] { 100.25m, 100.50m, 100.75m }, Prices("Asks"));
        Assert.Equal(100.00m, Harness.Get<decimal>(snap, "MidPrice"));

        host.MarketDepthInfo.Levels.RemoveAll(l => !l.IsBid);
        // With no asks left, no snapshot is made and the book is marked unavailable.
        Assert.Null(Harness.Call(bot, "CaptureDomSnapshot"));
        Assert.False(Harness.Get<bool>(bot, "_domDataAvailable"));
    }

    [Fact]
    public void DomStrengthWeighsTheSharedDepthAndKeepsTheNewest500Points()
    {
        var (bot, host) = Harness.Create(TwoTrades());
        // Two bid levels against three asks: two levels weigh 1.0 and 1 - 1/2*0.8 = 0.6.
        Book(host, new decimal[] { 100, 50 }, new decimal[] { 10, 10, 10 });

        // 501 captures for bars 0 to 500 overflow the 500-point history, so bar 0 is dropped.
        for (int bar = 0; bar <= 500; bar++)
            Harness.Call(bot, "CaptureAndRecordDomStrength", bar);

        var history = ((System.Collections.IEnumerable)Harness.Get<object>(bot, "_domStrengthHistory")).Cast<object>().ToList();
        Assert.Equal(500, history.Count);
        Assert.Equal(1, Harness.Get<int>(history[0], "BarIndex"));
        // Bids give 100 x 1 + 50 x 0.6 = 130; asks use only the two shared levels, 10 + 6 = 16;
        // net is 114.
        Assert.Equal(130m, Harness.Get<decimal>(history[^1], "BidStrength"));
        Assert.Equal(16m, Harness.Get<decimal>(history[^1], "AskStrength"));
        Assert.Equal(114m, Harness.Get<decimal>(history[^1], "NetStrength"));
    }

    [Fact]
    public void RecalculatingStartsTheVwapAndDomHistoryAfresh()
    {
        var (bot, host) = Harness.Create(TwoTrades());
        Harness.Licensed(bot);
        bot.ShowVwap = true;
        Book(host, "even");
        var vwap = Harness.Get<ValueDataSeries>(bot, "_vwapPlot");
        List<decimal> Pass()
        {
            host.Calculate();
            for (int bar = 0; bar < host.Candles.Count; bar++)
            {
                Harness.Call(bot, "ProcessSilentBacktestBar", bar);
                Harness.Call(bot, "CaptureAndRecordDomStrength", bar);
            }
            return Enumerable.Range(0, host.Candles.Count).Select(b => vwap[b]).ToList();
        }

        var first = Pass();
        // A second pass must reproduce the VWAP exactly and leave one DOM point per bar, so
        // recalculating clears both accumulated states.
        Assert.Equal(first, Pass());
        Assert.Equal(Enumerable.Range(0, host.Candles.Count),
            ((System.Collections.IEnumerable)Harness.Get<object>(bot, "_domStrengthHistory")).Cast<object>().Select(p => Harness.Get<int>(p, "BarIndex")));
    }

    [Fact]
    public void DomStrengthChartDrawsTheRecordedHistory()
    {
        var (bot, host) = Chart((b, _) => { b.ShowTradeLabels = false; b.ShowDomStrengthChart = true; });
        // The book the capture in OnCalculate's finally block reads on each bar: asks grow past the bids.
        for (int bar = 0; bar < host.Candles.Count; bar++)
        {
            // The top ask grows by 10 per bar, so the net falls from 98 at bar 0 to -72 at bar 17.
            Book(host, new decimal[] { 50, 50, 50 }, new decimal[] { 10 * bar, 10, 10 });
            Harness.Call(bot, "CaptureAndRecordDomStrength", bar);
        }

        var ctx = host.Render();
        var texts = Texts(ctx);

        Assert.Contains("DOM Strength", texts);
        // Last bar: weights 1, 0.73 and 0.47 give 50 x 2.2 = 110 against 170 + 10 x 1.2 = 182.
        Assert.Contains("BID:110", texts);
        Assert.Contains("ASK:182", texts);
        Assert.Contains("NET:-72", texts);
        // Bid, ask and net lines between the 18 points, plus the zero line.
        Assert.Equal(3 * 17 + 1, ctx.Records.Count(r => r.Kind == "line"));
        // NET is 98 - 10 x bar, so on the net line's scale the zero line lies between bars 9 and 10.
        var zeroY = ctx.Records.Single(r => r.Kind == "line" && r.Color == System.Drawing.Color.FromArgb(80, 128, 128, 128)).Bounds.Y;
        var net9To10 = ctx.Records.Where(r => r.Kind == "line" && r.Color == System.Drawing.Color.FromArgb(160, 160, 160, 170)).ElementAt(9).Bounds;
        Assert.InRange(zeroY, net9To10.Top, net9To10.Bottom + 1); // + 1 for the pixel rounding
    }
}
