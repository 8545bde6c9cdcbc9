/*
 * Checks the pure helpers the bot's jobs depend on by calling each one directly with table-driven
 * inputs. The helpers are the search workload estimate, the funnel bottleneck message, session
 * time conversion and timezone parsing, session-window lookup and boundary detection, the trade
 * state machine and the VWAP accumulator. None of them needs a chart host.
 */
using System;
using System.Linq;
using ATAS.Indicators;
using ATAS.Strategies;
using Xunit;

namespace Bot.Tests;

/// <summary>Pure helpers of src/Indicators and src/Strategies that the jobs rest on.</summary>
public class HelperTests
{
    [Theory]
    [InlineData(100, 200, 999, SearchWorkloadLevel.Ok, 221_000)] // 200 x 1000 + 60 x 350 for the second stage
    [InlineData(500, 200, 999, SearchWorkloadLevel.Warn, 221_000)] // grid beyond the trial budget
    [InlineData(5, 5, 99, SearchWorkloadLevel.Ok, 1_000)] // at least 10 trials are counted
    [InlineData(5, 3001, 999, SearchWorkloadLevel.ConfirmRequired, 3_316_000)]
    [InlineData(5, 10, 30000, SearchWorkloadLevel.Ok, 300_010)] // the bar limit is tested on the index
    [InlineData(5, 10, 30001, SearchWorkloadLevel.ConfirmRequired, 300_020)]
    [InlineData(5000, 3000, 5999, SearchWorkloadLevel.ConfirmRequired, 19_890_000)]
    public void SearchWorkloadEstimateCountsBarPassesAndAsksAboveTheLimits(long grid, int trials, int bar, SearchWorkloadLevel level, long passes)
    {
        // Passes are trials times (bar + 1) plus a second stage. 10 trials over 30,001 bars give
        // exactly 300,010, so nothing is added there, while 3000 trials over 6000 bars give
        // 18,000,000 of the 19,890,000.
        var e = SearchWorkloadEstimate.Compute(grid, trials, bar);

        Assert.Equal(level, e.Level);
        Assert.Equal(passes, e.BarPasses);
        // Minutes are passes over two million with a half-minute floor: 221,000 passes give 0.11,
        // raised to 0.5, and 19,890,000 give 9.945.
        Assert.Equal(Math.Max(0.5, passes / 2_000_000.0), e.EstimatedMinutes);
        // Only ConfirmRequired asks before starting; Warn still starts without a prompt.
        Assert.Equal(level != SearchWorkloadLevel.ConfirmRequired, e.AllowsStartWithoutPrompt);
    }

    [Theory]
    [InlineData("200 90", "Largest drop: Volume (MinTotalVolume / EnableVolumeFilter) — 200 → 90 trades")]
    [InlineData("200 120", null)] // a drop under half is not reported
    [InlineData("200 100 50", "Largest drop: Volume (MinTotalVolume / EnableVolumeFilter) — 200 → 100 trades")] // ties keep the earliest
    [InlineData("200 150 0/100 0", "Blocked at: Delta (DeltaLongMin / DeltaShortMax) — prior layer 150 → 0 trades")]
    public void FunnelBottleneckReportsTheZeroingOrSteepestStage(string trades, string? expected)
    {
        var funnel = new StagedFunnelResult();
        // Each space-separated token is a stage in enum order. A token written as trades/signals
        // sets both counts; otherwise the signal count equals the trade count.
        foreach (var (s, i) in trades.Split(' ').Select((s, i) => (s.Split('/'), i)))
        {
            var stage = (FunnelStageLevel)i;
            funnel.Stages.Add(new FunnelStageMetrics
            {
                Stage = stage, StageName = stage == FunnelStageLevel.AfterVolume ? "Volume" : stage == FunnelStageLevel.AfterDelta ? "Delta" : stage.ToString(),
                Trades = int.Parse(s[0]), SignalCount = int.Parse(s[^1]),
            });
        }

        // Detect returns null when no stage qualifies, hence the null expectation. In the blocked
        // case the stage keeps 100 signals but 0 trades, and the 200 → 100 tie shows that a drop
        // of exactly half is reported.
        Assert.Equal(expected, FunnelBottleneckAnalyzer.Detect(funnel)?.FormatMessage());
    }

    [Theory]
    [InlineData(18, 0, 3, 0, 8, 1, "07:00", "16:00")] // 18:00 EST is 23:00 UTC, 07:00 at UTC+8; the end rolls over
    [InlineData(18, 0, 3, 0, 8, 7, "06:00", "15:00")] // EDT moves both an hour
    [InlineData(9, 30, 16, 0, -5, 7, "08:30", "15:00")]
    public void EasternSessionsConvertToTheChosenOffsetByDate(int sh, int sm, int eh, int em, int offset, int month, string start, string end)
    {
        // Noon on the 15th selects the month's US offset: January is EST (UTC-5) and July is EDT
        // (UTC-4). So 09:30 ET in July is 13:30 UTC, which is 08:30 at UTC-5.
        var anchor = new DateTime(2026, month, 15, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal((start, end), TradingSessionPresets.ConvertEtSessionToDisplay(new TimeSpan(sh, sm, 0), new TimeSpan(eh, em, 0), offset, anchor));
    }

    [Fact]
    public void EsPresetsKeepTheAsiaEuropeUsOrder()
    {
        // US RTH 09:30-16:00 Eastern is 13:30/14:30 UTC depending on DST; shown at UTC+8 it starts at 21:30 or 22:30.
        var (s1Start, _, s2Start, _, s3Start, s3End) = TradingSessionPresets.ApplyEsPresets(8);
        // ApplyEsPresets takes no date, so each check accepts both the winter and the summer
        // value; the US end of 16:00 ET is 20:00 or 21:00 UTC, which is 04:00 or 05:00 the next
        // day at UTC+8.
        Assert.Contains(s1Start, new[] { "06:00", "07:00" });
        Assert.Contains(s2Start, new[] { "15:00", "16:00" });
        Assert.Contains(s3Start, new[] { "21:30", "22:30" });
        Assert.Contains(s3End, new[] { "04:00", "05:00" });
    }

    [Theory]
    [InlineData("utc + 8", 8, "UTC+8")]
    [InlineData("UTC-5", -5, "UTC-5")]
    [InlineData("UTC+20", 14, "UTC+14")]
    [InlineData("Europe/London", 0, "UTC+0")]
    [InlineData("America/New_York", -5, "UTC-5")]
    [InlineData("UtcMinus3", -3, "UTC-3")]
    [InlineData("bogus", 8, "UTC+8")]
    [InlineData(" ", 8, "UTC+8")]
    public void LegacyTimezoneIdsParseToAnOffset(string id, int hours, string label)
    {
        // Parsing ignores case and spaces and clamps offsets to 14 hours. Named zones map to their
        // standard offset, and unknown or blank ids fall back to UTC+8.
        var offset = TradingSessionPresets.TryParseLegacyTimezoneId(id);
        Assert.Equal(hours, (int)offset);
        Assert.Equal(label, TradingSessionPresets.FormatUtcOffsetLabel(offset));
    }

    /// <summary>
    /// The first window wraps past midnight and overlaps the second from 02:00 to 03:00.
    /// </summary>
    private static readonly SessionWindow[] Sessions =
    {
        new() { Start = new TimeSpan(18, 0, 0), End = new TimeSpan(3, 0, 0) },
        new() { Start = new TimeSpan(2, 0, 0), End = new TimeSpan(10, 0, 0) },
    };

    [Theory]
    [InlineData("02:59", 0)] // inside the wrapping window; the first match wins over the overlap
    [InlineData("03:00", 1)] // ends are exclusive
    [InlineData("18:00", 0)]
    [InlineData("10:00", -1)]
    public void ActiveSessionIsTheFirstWindowHoldingTheTime(string time, int index)
    {
        var inside = SessionBoundaryHelper.TryGetActiveSessionIndex(DateTime.Parse("2026-03-02 " + time), Sessions, out var i);

        Assert.Equal(index >= 0, inside);
        Assert.Equal(index, i);
        // With no windows configured, every time counts as inside, reported with index -1.
        Assert.True(SessionBoundaryHelper.TryGetActiveSessionIndex(DateTime.Parse("2026-03-02 " + time), Array.Empty<SessionWindow>(), out i) && i == -1);
    }

    [Theory]
    [InlineData("2026-03-02 09:55", "2026-03-02 10:05", false, true)] // leaves the session
    [InlineData("2026-03-02 17:00", "2026-03-02 18:30", true, true)] // re-enters holding a position
    [InlineData("2026-03-02 17:00", "2026-03-02 18:30", false, false)]
    [InlineData("2026-03-02 08:00", "2026-03-02 20:00", false, true)] // both inside, the midpoint 14:00 is not
    [InlineData("2026-03-02 08:00", "2026-03-02 09:00", true, false)]
    public void LeavingTheSessionBetweenCandlesIsDetected(string prev, string curr, bool open, bool expected)
    {
        // The identity converter keeps the times as given. Re-entering from 17:00 to 18:30 counts
        // as leaving only while a position is open, and 08:00 to 20:00 counts because its midpoint
        // falls outside both windows.
        Assert.Equal(expected, SessionBoundaryHelper.DidLeaveSessionBetween(DateTime.Parse(prev), DateTime.Parse(curr), open, Sessions, t => t));
    }

    [Theory]
    [InlineData(TradeRuntimeState.Flat, TradeRuntimeState.EntrySubmitted, false, true, true)]
    [InlineData(TradeRuntimeState.Flat, TradeRuntimeState.PositionOpen, false, false, false)]
    [InlineData(TradeRuntimeState.Flat, TradeRuntimeState.PositionOpen, true, true, false)] // forced: applied, still reported as not allowed
    [InlineData(TradeRuntimeState.Halted, TradeRuntimeState.EntrySubmitted, false, false, false)]
    [InlineData(TradeRuntimeState.Halted, TradeRuntimeState.Recovering, false, true, true)]
    [InlineData(TradeRuntimeState.Error, TradeRuntimeState.WaitingFlat, false, true, true)]
    [InlineData(TradeRuntimeState.WaitingFlat, TradeRuntimeState.WaitingFlat, false, false, true)] // same state: a no-op
    public void StateMachineAppliesOnlyAllowedOrForcedTransitions(TradeRuntimeState from, TradeRuntimeState to, bool force, bool changed, bool allowed)
    {
        var machine = new TradeStateMachine();
        machine.Reset(from);

        var t = machine.TransitionTo(to, force);

        // Allowed reflects the transition table alone, and Changed whether the state moved. A
        // force applies a disallowed move, and a move to the current state changes nothing even
        // though it is allowed.
        Assert.Equal((changed, allowed), (t.Changed, t.Allowed));
        // The state ends at the target when it changed or already equalled it; otherwise it stays
        // at the start.
        Assert.Equal(changed || from == to ? to : from, machine.State);
        Assert.Equal(allowed, TradeStateTransitions.IsAllowed(from, to));
    }

    [Fact]
    public void VwapAccumulatorGivesVolumeWeightedMeanAndDeviationAndUndoesAdds()
    {
        var acc = new VwapAccumulator();
        Assert.False(acc.TryGetVwapAndSd(out _, out _));

        acc.Add(10m, 1m);
        acc.Add(12m, 1m);
        acc.Add(50m, 0m); // no volume, no weight
        acc.Add(20m, 2m);
        acc.Remove(20m, 2m);

        Assert.True(acc.TryGetVwapAndSd(out var vwap, out var sd));
        // 10 x 1 + 12 x 1 over 2 gives 11, and the variance (100 + 144)/2 - 11² = 1 gives a
        // deviation of 1. The zero-volume add and the removed 20 leave no trace.
        Assert.Equal(11m, vwap);
        Assert.Equal(1m, sd);

        acc.Add(14m, 2m); // 10x1 + 12x1 + 14x2 over 4 = 12.5; variance (100 + 144 + 392)/4 - 12.5² = 2.75
        acc.TryGetVwapAndSd(out vwap, out sd);
        Assert.Equal(12.5m, vwap);
        Assert.Equal(Math.Sqrt(2.75), (double)sd, 10);

        // A session's first bar has no spread, whatever remainder the decimal sums leave.
        var first = new VwapAccumulator();
        // This typical price is 13502/3, a repeating decimal, yet a single bar must give a
        // deviation of exactly zero rather than a tiny residue.
        first.Add((4511.75m + 4490.25m + 4500m) / 3m, 7m);
        first.TryGetVwapAndSd(out _, out sd);
        Assert.Equal(0m, sd);
    }
}
