/*
 * Each test builds a licensed long-only bot on a six-bar 3+2 chart, fires the C6 entry for bar 5
 * by reflection, then feeds live bars or calls the exit-management methods directly. Orders are
 * picked out of the paper account by the role tag in their comment. Results are read from the
 * account's position and order states, the bot's counters and trade cards, and the host's alerts
 * and log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>
/// Live order lifecycle (JOBS.md B1-B6) against the host's paper account. OnCalculate cannot run
/// here (WPF), so entries and per-bar exit management are driven through the methods below it;
/// live bars (ChartHost.AddBar) fill the paper account, which reports back through
/// OnOrderChanged/OnPositionChanged.
/// </summary>
public class LiveTradingTests
{
    // Bars 0-4: three red, two green, C5 closes above C1's open (3+2 long); bar 5 is C6, entry at its open 100.50.
    // SL = C4 low 97.25, risk 3.25.
    private static List<IndicatorCandle> BullPattern() => new()
    {
        Harness.Candle(0, 100m, 100.5m, 98.75m, 99m),
        Harness.Candle(1, 99m, 99.25m, 98m, 98.25m),
        Harness.Candle(2, 98.25m, 98.5m, 97.25m, 97.5m),
        Harness.Candle(3, 97.5m, 99m, 97.25m, 98.75m),
        Harness.Candle(4, 98.75m, 101m, 98.5m, 100.5m),
        Harness.Candle(5, 100.5m, 100.5m, 100.5m, 100.5m),
    };

    /// <summary>A licensed long-only bot on the pattern chart; settings are applied before the host attaches, as a template load does.</summary>
    private static (SollaRex_CN Bot, ChartHost Host, TradingManager? Account) Live(bool attach = true, Action<SollaRex_CN>? settings = null)
    {
        // EnableShort is off, so only the bullish pattern can trade.
        var bot = new SollaRex_CN { EnableShort = false };
        settings?.Invoke(bot);
        var host = new ChartHost(bot, BullPattern(), "ES", 0.25m, "M1");
        Harness.Licensed(bot);
        // Without attach there is no paper account, so the bot must simulate its trades.
        return (bot, host, attach ? host.AttachAccount() : null);
    }

    /// <summary>
    /// Bar 5 is C6, whose open the entry uses.
    /// </summary>
    private static void Signal(SollaRex_CN bot) => Harness.Call(bot, "TryProcessC6OpenEntry", 5);

    /// <summary>
    /// Roles are matched together with their surrounding pipes, so |SL| does not match a BE-SL or
    /// TR-SL order. Single requires exactly one order of that role in that state.
    /// </summary>
    private static Order Role(TradingManager account, string role, OrderStates state) =>
        account.Orders.Single(o => o.State == state && (o.Comment ?? "").Contains("|" + role + "|"));

    private static object Card(SollaRex_CN bot, string list) => Harness.Get<IList>(bot, list).Cast<object>().Single();

    [Fact]
    public void EntrySignalSendsMarketOrderThenBracketAndTpFillGoesFlatAndBooksTheTrade()
    {
        var (bot, host, account) = Live(settings: b => b.RiskRewardRatio = 1.5m);

        Signal(bot);

        var entry = Role(account!, "ENTRY", OrderStates.Done);
        // With the default settings the entry is a one-contract market buy.
        Assert.Equal((OrderTypes.Market, OrderDirections.Buy, 1m), (entry.Type, entry.Direction, entry.QuantityToFill));
        Assert.Same(account!.Portfolio, entry.Portfolio);
        var sl = Role(account, "SL", OrderStates.Active);
        var tp = Role(account, "TP", OrderStates.Active);
        Assert.Equal((OrderTypes.Stop, OrderDirections.Sell, 97.25m), (sl.Type, sl.Direction, sl.TriggerPrice));
        // 100.50 + 3.25 x 1.5 = 105.375, rounded to the instrument's tick.
        Assert.Equal((OrderTypes.Limit, OrderDirections.Sell, 105.5m), (tp.Type, tp.Direction, tp.Price));
        Assert.Equal(1m, account.Position.Volume);

        // High 105.75 reaches the 105.50 target while low 100.25 stays above the 97.25 stop, so
        // the target fills and the stop is cancelled.
        host.AddBar(Harness.Candle(6, 100.5m, 105.75m, 100.25m, 105m));

        Assert.Equal(OrderStates.Done, tp.State);
        Assert.Equal(OrderStates.Canceled, sl.State);
        Assert.Equal(0m, account.Position.Volume);
        Assert.Equal(1, Harness.Get<int>(bot, "_wins"));
        var card = Card(bot, "_liveAnnotations");
        Assert.True(Harness.Get<bool>(card, "IsClosed"));
        Assert.Equal(TradeExit.TakeProfit, Harness.Get<TradeExit?>(card, "ExitType"));
        Assert.Contains("Flat confirmed — ready for next signal.", host.Alerts);
        Assert.Contains(host.Log, l => l.Contains("| EXIT_FILLED | TP | qty=1 | avg=105.5"));
        // The only fault the host caught is the live bar's OnCalculate, which cannot load WPF here.
        Assert.All(host.Exceptions, e => Assert.IsType<System.IO.FileNotFoundException>(e));
    }

    [Fact]
    public void CalculatedHistoryNeverTradesLiveOnlyTheNewestLiveBarMay()
    {
        var (bot, host, _) = Live();
        bool CanProcess(int bar) => (bool)Harness.Call(bot, "CanProcess", bar)!;

        host.Calculate();
        // Bars loaded as history are refused, even the newest of them.
        Assert.DoesNotContain(Enumerable.Range(0, 6), CanProcess);

        host.AddBar(Harness.Candle(6, 100.5m, 101m, 100.25m, 100.75m));
        host.Calculate();
        // Once a live bar arrives, only that bar may trade; the earlier bars stay refused after
        // recalculating.
        Assert.Equal(new[] { 6 }, Enumerable.Range(0, 7).Where(CanProcess));
    }

    [Fact]
    public void TrailingStopModeSendsOneStopAndNoTargetPerFill()
    {
        var (bot, _, account) = Live(settings: b => b.ExitMode = ExitMode.TrailingStop);

        Signal(bot);

        Assert.Equal(1m, account!.Position.Volume);
        Assert.Single(account.Orders, o => (o.Comment ?? "").Contains("|SL|"));
        // Trailing mode protects with a stop only, so no target order exists.
        Assert.DoesNotContain(account.Orders, o => (o.Comment ?? "").Contains("|TP|"));
    }

    [Fact]
    public void WithoutAccountNothingIsSentAndTheTradeIsSimulated()
    {
        var (bot, host, _) = Live(attach: false);

        Signal(bot);
        host.AddBar(Harness.Candle(6, 100.5m, 104m, 100.25m, 103.5m));
        // High 104 passes the 103.75 target (the 100.50 entry plus one 3.25 risk at the default
        // ratio), and the simulated close books it.
        Harness.Call(bot, "TrySimCloseOnBar", 6);

        // With no account, no OPEN_ORDER line is logged, and the trade lands in the historical
        // list rather than the live one.
        Assert.Null(host.TradingManager);
        Assert.DoesNotContain(host.Log, l => l.Contains("OPEN_ORDER"));
        var card = Card(bot, "_historicalAnnotations");
        Assert.Equal(TradeExit.TakeProfit, Harness.Get<TradeExit?>(card, "ExitType"));
        Assert.Equal(1, Harness.Get<int>(bot, "_wins"));
    }

    [Fact]
    public void BreakEvenMovesTheStopAndItsFillIsBookedAsBreakEven()
    {
        var (bot, host, account) = Live(settings: b => { b.BreakEvenTicks = 4; b.BreakEvenTicksAddition = 1; });
        Signal(bot);
        var firstSl = Role(account!, "SL", OrderStates.Active);
        var tp = Role(account!, "TP", OrderStates.Active);

        // High 102 is 6 ticks above the 100.50 entry: past the 4-tick trigger, short of the TP.
        host.AddBar(Harness.Candle(6, 100.5m, 102m, 100.25m, 101.5m));
        Harness.Call(bot, "TryUpdateBreakEven", 6);

        Assert.Equal(OrderStates.Canceled, firstSl.State);
        var beSl = Role(account!, "BE-SL", OrderStates.Active);
        // The new stop is the 100.50 entry plus one added tick, 100.75, and the first stop is
        // cancelled rather than modified.
        Assert.Equal((OrderTypes.Stop, OrderDirections.Sell, 100.75m), (beSl.Type, beSl.Direction, beSl.TriggerPrice));

        // Bar 7 trades down to 100.50, through the 100.75 stop, so the stop fills and the target
        // is cancelled.
        host.AddBar(Harness.Candle(7, 101.25m, 101.5m, 100.5m, 100.75m));

        Assert.Equal(OrderStates.Done, beSl.State);
        Assert.Equal(OrderStates.Canceled, tp.State);
        Assert.Equal(0m, account!.Position.Volume);
        Assert.Equal(TradeExit.BreakEven, Harness.Get<TradeExit?>(Card(bot, "_liveAnnotations"), "ExitType"));
    }

    [Theory]
    [InlineData(ExitMode.FixedTpSl, "TryUpdateBreakEven", "BE-SL")]
    [InlineData(ExitMode.TrailingStop, "TryUpdateTrailingStop", "TR-SL")]
    public void MovedStopIsSizedToTheHeldPositionNotThePlannedLots(ExitMode mode, string update, string role)
    {
        var (bot, host, account) = Live(settings: b => { b.LotSize = 2; b.ExitMode = mode; b.BreakEvenTicks = 4; b.TrailingStopTicks = 4; });
        Signal(bot);
        // Past the 15-second grace, the user closes one of the two lots by hand and the
        // protection is reconciled to the one lot left.
        Harness.Set(bot, "_protectionSubmittedUtc", DateTime.UtcNow.AddSeconds(-20));
        // The manual sell leaves one lot of the two, and its plain comment carries no role tag.
        account!.OpenOrder(new Order { Type = OrderTypes.Market, Direction = OrderDirections.Sell, QuantityToFill = 1m, Comment = "manual" });

        host.AddBar(Harness.Candle(6, 100.5m, 102m, 100.25m, 101.5m));
        // Both the break-even and the trailing update trigger at four ticks, 101.50, which the
        // bar's 102 high passes.
        Harness.Call(bot, update, 6);

        Assert.Equal(1m, Role(account, role, OrderStates.Active).QuantityToFill);
    }

    [Fact]
    public void RejectedEntryResetsAndSendsNoProtection()
    {
        var (bot, host, account) = Live();
        account!.RejectNext = true;

        Signal(bot);

        // Only the rejected entry exists, so no stop or target was sent after it.
        Assert.Equal(OrderStates.Rejected, account.Orders.Single().State);
        Assert.Equal(0m, account.Position.Volume);
        Assert.Contains("⚠️ Entry order Rejected; strategy reset.", host.Alerts);
        // The live trade record is dropped, so the next signal starts from flat.
        Assert.Null(Harness.Get<object>(bot, "_liveTrade"));
    }

    /// <summary>
    /// The stop is the C4 low, 97.25, and the target is 100.50 + 3.25 at the default ratio of 1,
    /// giving 103.75.
    /// </summary>
    [Theory]
    [InlineData("SL", 97.25)]
    [InlineData("TP", 103.75)]
    public void CancelledProtectiveLegIsRestoredByTheHealthCheck(string role, decimal price)
    {
        var (bot, _, account) = Live(settings: b => b.EnableHealthCheck = true);
        Signal(bot);
        account!.CancelOrder(Role(account, role, OrderStates.Active));

        // The check leaves fresh protection alone for 15 seconds; this one was placed 20 seconds ago.
        Harness.Set(bot, "_protectionSubmittedUtc", DateTime.UtcNow.AddSeconds(-20));
        // Bar 5 is the entry bar; the check re-sends the cancelled leg at its planned price.
        Harness.Call(bot, "MaybeHealthCheck", 5);

        var restored = Role(account, role, OrderStates.Active);
        Assert.Equal(price, restored.Type == OrderTypes.Limit ? restored.Price : restored.TriggerPrice);
        // Two active orders show that the surviving leg was left alone and not duplicated.
        Assert.Equal(2, account.Orders.Count(o => o.State == OrderStates.Active));
    }

    [Fact]
    public void StartupWithExistingPositionCancelsLegacyOrdersAndBlocksEntriesUntilFlat()
    {
        var (bot, host, account) = Live();
        account!.Position.Volume = 2m;
        // This stop carries a 3+2 comment and the limit a manual one; only the first is expected
        // to be cancelled.
        var legacy = new Order { Type = OrderTypes.Stop, Direction = OrderDirections.Sell, TriggerPrice = 95m, Price = 95m, QuantityToFill = 2m, Comment = "3+2 SL" };
        var manual = new Order { Type = OrderTypes.Limit, Direction = OrderDirections.Sell, Price = 110m, QuantityToFill = 2m, Comment = "manual" };
        account.OpenOrder(legacy);
        account.OpenOrder(manual);

        Harness.Call(bot, "SyncStartupState");
        // With two lots already held, the signal must send no entry.
        Signal(bot);

        Assert.Equal(OrderStates.Canceled, legacy.State);
        Assert.Equal(OrderStates.Active, manual.State);
        Assert.Contains(host.Alerts, a => a.Contains("existing position: 2 lots"));
        Assert.DoesNotContain(account.Orders, o => (o.Comment ?? "").Contains("|ENTRY|"));

        account.OpenOrder(new Order { Type = OrderTypes.Market, Direction = OrderDirections.Sell, QuantityToFill = 2m, Comment = "manual" });
        // Once the manual sell brings the position to flat, the same signal enters one lot, and
        // the manual limit stays active.
        Signal(bot);

        Assert.Equal(1m, account.Position.Volume);
        Assert.Equal(OrderStates.Active, manual.State);
    }
}
