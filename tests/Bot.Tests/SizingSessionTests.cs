/*
 * Tests position sizing, trading sessions, the session VWAP, chart-type detection and tick-value
 * detection. Each test builds a licensed bot through the harness and sets public settings in a
 * setup callback. Some tests then replay trade outcomes or bars before reading results back.
 * Results come back as return values of private methods or as private fields and plot series.
 * Every private member is reached by its name as a string, so renaming one breaks these tests when
 * they run, not when they build.
 */
using System;
using System.Globalization;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>Position sizing, trading sessions, the session VWAP with its bands, chart-type and tick-value detection.</summary>
public class SizingSessionTests
{
    /// <summary>
    /// Builds a bot on the given instrument and uses one flat bar when no candles are passed. It
    /// marks the bot licensed before running the setup callback, so anything set in setup overrides
    /// what creation or licensing set.
    /// </summary>
    private static SollaRex_CN Bot(Action<SollaRex_CN>? setup = null, string instrument = "ES", params IndicatorCandle[] candles)
    {
        var (bot, _) = Harness.Create(candles.Length > 0 ? candles : new[] { Harness.Candle(0, 100, 101, 99, 100) }, instrument);
        Harness.Licensed(bot);
        setup?.Invoke(bot);
        return bot;
    }

    /// <summary>
    /// Calls the private session check by name and unboxes its result; the callers always pass
    /// instants of kind UTC.
    /// </summary>
    private static bool InSession(SollaRex_CN bot, DateTime utc) => (bool)Harness.Call(bot, "IsWithinTradingSession", utc)!;

    // A stop of 12 ticks ($150 a lot at $12.50) and a target of 24 ticks, on $20,000, base lot 2.
    // History: W = a $600 target win, L = a $450 stop loss, booked as SimClose books them.
    [Theory]
    [InlineData(SizingMode.Fixed, "", 2, 0, 0, false, 2)]
    [InlineData(SizingMode.Fixed, "LL", 2, 0, 1, false, 1)]
    [InlineData(SizingMode.Kelly, "", 2, 1500, 0, false, 2)]
    [InlineData(SizingMode.Kelly, "", 2, 0, 0, false, 0)]
    [InlineData(SizingMode.Kelly, "", 2, 12000, 0, false, 1)]
    [InlineData(SizingMode.Kelly, "", 0.5, 1500, 0, false, 0)]
    [InlineData(SizingMode.Kelly, "WL", 50, 100, 0, false, 33)]
    [InlineData(SizingMode.Kelly, "WL", 50, 500, 0, false, 30)]
    [InlineData(SizingMode.Kelly, "WL", 50, 100, 10, false, 10)]
    [InlineData(SizingMode.Kelly, "LL", 50, 100, 0, true, 0)]
    [InlineData(SizingMode.Kelly, "LL", 50, 100, 0, false, 2)]
    [InlineData(SizingMode.Martingale, "", 2, 1500, 0, false, 2)]
    [InlineData(SizingMode.Martingale, "LL", 2, 1500, 0, false, 3)]
    [InlineData(SizingMode.Martingale, "LLW", 2, 1500, 0, false, 2)]
    [InlineData(SizingMode.Martingale, "LLLLLLL", 2, 1500, 0, false, 5)]
    [InlineData(SizingMode.Martingale, "LL", 2, 0, 0, false, 0)]
    public void LotsFollowTheSizingModeThenTheMarginAndMaxLotCaps(SizingMode mode, string history, double maxRiskPct, double margin, int maxLots, bool canSkip, int lots)
    {
        // MaxMartingaleLots is 5 in every row. Two straight losses expect 3 lots, a win after them
        // expects the base 2 again, and seven straight losses stop at 5.
        var bot = Bot(b =>
        {
            b.PricePerTick = 12.5m;
            b.InitialCapital = 20000m;
            b.LotSize = 2;
            b.RiskRewardRatio = 2m;
            b.SizingMode = mode;
            // A risk cap of 0.5 with $1,500 margin expects 0 lots where a cap of 2 expects 2.
            // After one win and one loss at a cap of 50, margin $100 expects 33 lots and $500
            // expects 30.
            b.KellyMaxRiskPct = (decimal)maxRiskPct;
            // With two losses and no wins, Kelly expects 0 lots when skipping is on and the base 2
            // when it is off.
            b.KellyCanSkipTrade = canSkip;
            // A margin of 0 expects 0 lots under Kelly and Martingale but still the base 2 under
            // Fixed. Under Kelly, $12,000 margin on $20,000 expects 1 lot where $1,500 expects 2.
            b.MarginPerContract = (decimal)margin;
            // Rows with 0 show no cap on the result. A cap of 1 cuts two-loss Fixed sizing to 1,
            // and a cap of 10 cuts a Kelly result that is otherwise 33.
            b.MaxPositionLots = maxLots;
            b.MaxMartingaleLots = 5;
        });
        // Each character books one closed trade in order, so "LLW" is two losses followed by a
        // win.
        foreach (var r in history)
            Harness.Call(bot, "UpdateKellyAndMartingale", r == 'W' ? TradeExit.TakeProfit : TradeExit.StopLoss, r == 'W' ? 600m : -450m, r == 'W' ? 24 : -12);

        Assert.Equal(lots, (int)Harness.Call(bot, "CalculatePositionLots", 12, 24)!);
    }

    [Fact]
    public void MartingaleDebtAboveItsCapHaltsTrading()
    {
        // The $500 cap sits between one $450 loss and two. After the first loss, sizing stays at 2
        // lots and trading is not halted. After the second, the losses total $900, sizing drops to
        // 0 and the daily-limit flag is set.
        var bot = Bot(b => { b.PricePerTick = 12.5m; b.InitialCapital = 20000m; b.MarginPerContract = 1500m; b.SizingMode = SizingMode.Martingale; b.MaxMartingaleLots = 5; b.MaxMartingaleDebtUsd = 500m; });
        Harness.Call(bot, "UpdateKellyAndMartingale", TradeExit.StopLoss, -450m, -12);
        Assert.Equal(2, (int)Harness.Call(bot, "CalculatePositionLots", 12, 24)!);
        Assert.False(Harness.Get<bool>(bot, "_dailyLimitHit"));

        Harness.Call(bot, "UpdateKellyAndMartingale", TradeExit.StopLoss, -450m, -12);
        Assert.Equal(0, (int)Harness.Call(bot, "CalculatePositionLots", 12, 24)!);
        Assert.True(Harness.Get<bool>(bot, "_dailyLimitHit"));
    }

    /// <summary>
    /// At UTC+8 the 21:30-04:00 window is 13:30-20:00 UTC, so 13:30 and 19:59 are inside and 13:29
    /// and 20:00 are outside. Session 2 covers 01:30-08:00 UTC, which holds 02:00. At UTC-5 its
    /// 09:30 start is 14:30 UTC, which is inside only while that session is enabled.
    /// </summary>
    [Theory]
    [InlineData(8, "21:30", "04:00", false, "13:30", true)]
    [InlineData(8, "21:30", "04:00", false, "13:29", false)]
    [InlineData(8, "21:30", "04:00", false, "19:59", true)]
    [InlineData(8, "21:30", "04:00", false, "20:00", false)]
    [InlineData(8, "21:30", "04:00", true, "02:00", true)]
    [InlineData(-5, "21:30", "04:00", true, "14:30", true)]
    [InlineData(-5, "21:30", "04:00", false, "14:30", false)]
    [InlineData(0, "bad", "04:00", false, "12:00", true)]
    public void SessionWindowsApplyAtTheChosenUtcOffset(int offset, string s1Start, string s1End, bool s2On, string utc, bool inside)
    {
        // Session 2 keeps its default 09:30-16:00.
        var bot = Bot(b =>
        {
            // An unparseable start such as "bad" is expected to leave 12:00 UTC inside, not to
            // reject the time.
            b.Session1Start = s1Start;
            b.Session1End = s1End;
            b.Session1Enabled = true;
            b.Session2Enabled = s2On;
        });
        var t = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc) + TimeSpan.Parse(utc, CultureInfo.InvariantCulture);
        // Read once at the default UTC+8, so the new offset has to replace the zone already in use.
        InSession(bot, t);
        bot.SessionWallUtcOffset = (SessionUtcOffsetHours)offset;
        Assert.Equal(inside, InSession(bot, t));
    }

    [Fact]
    public void EsPresetButtonFillsAndEnablesTheThreeSessionsAndTheVwapWindow()
    {
        var bot = Bot(b => b.SessionWallUtcOffset = SessionUtcOffsetHours.UtcPlus8);
        // The preset switch behaves like a button: setting it writes all presets, and the switch
        // reads false again afterwards.
        bot.ApplyEsSessionPresets = true;

        // The expected times come from the same preset helper at UTC+8, so this test pins the
        // wiring, not the clock values themselves.
        var (s1S, s1E, s2S, s2E, s3S, s3E) = TradingSessionPresets.ApplyEsPresets(SessionUtcOffsetHours.UtcPlus8);
        Assert.Equal((s1S, s1E, s2S, s2E, s3S, s3E), (bot.Session1Start, bot.Session1End, bot.Session2Start, bot.Session2End, bot.Session3Start, bot.Session3End));
        Assert.True(bot.Session1Enabled && bot.Session2Enabled && bot.Session3Enabled);
        Assert.Equal(TradingSessionPresets.ApplyFullDayVwapWindow(SessionUtcOffsetHours.UtcPlus8), (bot.VwapSessionStart, bot.VwapSessionEnd));
        Assert.False(bot.ApplyEsSessionPresets);
        // The session list is rebuilt: US RTH opens at its start and the close leaves every session.
        var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc).AddHours(-8);
        // Midnight UTC minus 8 hours is midnight on a UTC+8 wall clock, so adding a preset time
        // string gives the matching UTC instant.
        Assert.True(InSession(bot, day + TimeSpan.Parse(s3S, CultureInfo.InvariantCulture)));
        Assert.False(InSession(bot, day + TimeSpan.Parse(s3E, CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void VwapAndItsBandsRunOverTheSessionWindowAndRestartEachSession()
    {
        // Window 22:30-22:33 at UTC+8, i.e. bars 0-2; typical prices 10, 12 (volume 1 each), then a
        // bar without volume, a bar at the window's end, and the next day's first bar at 20.
        IndicatorCandle Bar(int minute, decimal price, decimal volume) => Harness.Candle(minute, price, price, price, price, volume);
        var bot = Bot(b =>
        {
            b.ShowVwap = true;
            b.VwapSessionStart = "22:30";
            b.VwapSessionEnd = "22:33";
            // Out of order on purpose: the bands use them sorted as 1, 2, 3.
            b.VwapStdLevel1 = 3m;
            b.VwapStdLevel2 = 1m;
            b.VwapStdLevel3 = 2m;
        }, "ES", Bar(0, 10, 1), Bar(1, 12, 1), Bar(2, 30, 0), Bar(3, 40, 5), Bar(1440, 20, 3));
        // Bar 1 is calculated twice, as a live tick does; its volume still counts once.
        foreach (var bar in new[] { 0, 1, 1, 2, 3, 4 })
            Harness.Call(bot, "UpdateVwapForBar", bar);

        // Reads one bar of a private plot series by its field name.
        decimal S(string name, int bar) => Harness.Get<ValueDataSeries>(bot, name)[bar];
        // If the repeated bar 1 counted twice, VWAP would be (10 + 12 + 12) / 3 ≈ 11.33 instead of
        // 11. The deviation of 1 is the square root of ((10 - 11)² + (12 - 11)²) / 2, so sorted
        // levels 1, 2 and 3 put the bands at 12/13/14 and 10/9/8.
        Assert.Equal((11m, 1m), (S("_vwapPlot", 1), S("_vwapSdPlot", 1)));
        Assert.Equal((12m, 13m, 14m), (S("_vwapUpper1", 1), S("_vwapUpper2", 1), S("_vwapUpper3", 1)));
        Assert.Equal((10m, 9m, 8m), (S("_vwapLower1", 1), S("_vwapLower2", 1), S("_vwapLower3", 1)));
        // The zero-volume bar 2 adds nothing, so VWAP stays at 11.
        Assert.Equal(11m, S("_vwapPlot", 2));
        // Bar 3 falls at 22:33, the window's end, and gets 0, so the end time itself is outside
        // the window.
        Assert.Equal((0m, 0m), (S("_vwapPlot", 3), S("_vwapUpper1", 3)));
        // Minute 1440 is 22:30 on the next day, which starts a new session. VWAP restarts at that
        // bar's price of 20 with deviation 0, so even the widest lower band equals 20.
        Assert.Equal((20m, 0m, 20m), (S("_vwapPlot", 4), S("_vwapSdPlot", 4), S("_vwapLower3", 4)));
    }

    [Theory]
    [InlineData("M1", false, 0)]
    [InlineData("10 Range", true, 10)]
    [InlineData("Renko", true, 0)]
    [InlineData(null, true, 12)]
    public void ChartTypeComesFromTheTimeFrameTextOrItsProperties(string? timeFrame, bool range, int size)
    {
        var bot = Bot();
        // A null row substitutes an object with Type and Value members, so detection has to read
        // properties as well as text. "Renko" counts as a range chart with size 0.
        bot.Host!.ChartInfo.TimeFrame = timeFrame ?? (object)new { Type = "Range", Value = 12 };
        Harness.Call(bot, "DetectChartType");
        Assert.Equal((range, size), (Harness.Get<bool>(bot, "_isRangeChart"), Harness.Get<int>(bot, "_rangeSize")));
    }

    /// <summary>
    /// Lower-case "mnq" still matches, and a margin already set to 1000 survives detection. An
    /// unknown symbol like "XYZ" expects a 0.01 tick value with margin left at 0.
    /// </summary>
    [Theory]
    [InlineData("MESM6", 0, 1.25, 40)]
    [InlineData("ESM6", 0, 12.5, 400)]
    [InlineData("ESM6", 1000, 12.5, 1000)]
    [InlineData("mnq", 0, 0.5, 50)]
    [InlineData("GCZ5", 0, 10, 0)]
    [InlineData("XYZ", 0, 0.01, 0)]
    public void TickValueAndMarginAreDetectedFromTheInstrument(string instrument, double margin, double tickValue, double detectedMargin)
    {
        var bot = Bot(b => b.MarginPerContract = (decimal)margin, instrument);
        Harness.Call(bot, "TryAutoDetectTickValue"); // detection is on by default; OnCalculate runs it once the instrument is known
        Assert.Equal(((decimal)tickValue, (decimal)detectedMargin), (bot.PricePerTick, bot.MarginPerContract));
    }
}
