/*
 * Holds the data types and helpers that a strategy built on SollarexBotBase uses. They are a
 * concrete strategy class with display attributes, settings bags for an AI parameter search and
 * its dialog result, a snapshot of bid and ask volume figures, intraday session windows with
 * lookup helpers, and a table-driven lifecycle state machine. SessionBoundaryHelper compares
 * wall-clock times of day against a list of SessionWindow values and uses the first window that
 * contains the time. TradeStateMachine holds the current TradeRuntimeState and asks
 * TradeStateTransitions whether each requested move is listed; a forced call can override the
 * table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ATAS.Strategies
{
    /// <summary>
    /// V3.8H8 中文版策略入口。
    /// </summary>
    [DisplayName("NorrirelReverse 中文版")]
    [Category("Custom Indicators")]
    public class SollaRex_CN : SollarexBotBase
    {
        /// <summary>
        /// Adds nothing to the base constructor; the attributes above only set the name and
        /// category under which the strategy is listed.
        /// </summary>
        public SollaRex_CN()
            : base()
        {
        }
    }

    /// <summary>
    /// V3.8H8 AI 搜索配置状态（中文版）。
    /// </summary>
    public sealed class AiSearchSetupState
    {
        /// <summary>
        /// No initializer, so both modes start at their enum's zero value.
        /// </summary>
        public SollarexBotBase.AiSearchOptimizerMode Optimizer { get; set; }
        public SollarexBotBase.AiSearchCandidateMode CandidateMode { get; set; }

        /// <summary>
        /// Default search size is 500 trials with at least 30 trades; the setters accept any int
        /// without checks.
        /// </summary>
        public int MaxTrials { get; set; } = 500;
        public int MinTotalTrades { get; set; } = 30;

        public SollarexBotBase.AiSearchParameterSourceMode ParameterSource { get; set; }
            = SollarexBotBase.AiSearchParameterSourceMode.AutoFromChart;

        public int TrimPercent { get; set; } = 10;
        /// <summary>
        /// List-like settings are stored as comma-separated text and kept exactly as given; nothing
        /// in this class splits or validates them.
        /// </summary>
        public string PercentileSteps { get; set; } = "0,10,20,30,40,50,60,70,80,90";
        public string SigmaSteps { get; set; } = "0,0.5,1,1.5,2,2.5,3";
        public string ImbalanceRatioGrid { get; set; } = "100,200,300,400,500";
        public int ImbalanceVolumeAnchorRatio { get; set; } = 250;
        public string CloseRejectFallbackGrid { get; set; } = "0,20,40,60,80,100";
        public double ExplorationRatio { get; set; } = 0.3;

        public string RrList { get; set; } = "1,1.5,2,3";
        /// <summary>
        /// Holds just two lookahead values by default.
        /// </summary>
        public string LookaheadList { get; set; } = "20,500";
        public string SideModes { get; set; } = "LongShort";

        public string VwapModes { get; set; }
            = "VwapAllAllowed,VwapTrend,VwapMeanReversion";

        public string FpModes { get; set; }
            = "ImbalanceOnly,AbsorptionOnly,ImbalanceOrAbsorption,ImbalanceAndAbsorption";

        public string ImbalanceRatioList { get; set; } = "200,250,300";
        public string MinImbalanceVolumeList { get; set; } = "50,200";
        public string StackedLevelsList { get; set; } = "2,3";

        public string AbsorptionEdgePctList { get; set; } = "20,25,30";
        public string MinAbsorptionVolumeList { get; set; } = "100,500";
        public string AbsorptionCloseRejectPctList { get; set; } = "20,30";

        /// <summary>
        /// Booleans in the candidate lists are text too, so this holds the single value false as a
        /// string.
        /// </summary>
        public string UseDeltaConfirmList { get; set; } = "false";
        public string MinVolumeList { get; set; } = "10000";
        public string DeltaLongList { get; set; } = "1,50,200";
        /// <summary>
        /// The default short thresholds are the long thresholds with the sign flipped.
        /// </summary>
        public string DeltaShortList { get; set; } = "-1,-50,-200";

        public bool EnableVolumeFilter { get; set; } = true;
        public bool EnableDeltaLongFilter { get; set; } = true;
        public bool EnableDeltaShortFilter { get; set; } = true;

        /// <summary>
        /// Empty by default rather than null.
        /// </summary>
        public string ScoreWeightsJson { get; set; } = "";
    }

    /// <summary>
    /// V7.6：AI 搜索对话框结果（中文版）。
    /// </summary>
    public sealed class AiSearchSetupDialogResult
    {
        /// <summary>
        /// Both flags are public fields that default to false; State starts as a fresh instance and
        /// is null only if a caller assigns null.
        /// </summary>
        public bool Confirmed;
        public AiSearchSetupState State { get; set; } = new();
        public bool PreviewOnly;
    }

    /// <summary>
    /// V2.9: DOM 强弱数据结构
    /// </summary>
    public sealed class DomStrengthData
    {
        /// <summary>
        /// A new instance reports no data, empty volume lists, a large-order threshold of 50 and
        /// N/A as the ratio text until it is filled in.
        /// </summary>
        public bool IsDataAvailable { get; set; }
        public decimal TotalBidVolume { get; set; }
        public decimal TotalAskVolume { get; set; }
        public decimal BuySellRatio { get; set; }
        public int LargeBidCount { get; set; }
        public int LargeAskCount { get; set; }
        public decimal LargeBidVolume { get; set; }
        public decimal LargeAskVolume { get; set; }
        public List<decimal> BidVolumes { get; set; } = new();
        public List<decimal> AskVolumes { get; set; } = new();
        public decimal BidTop3Concentration { get; set; }
        public decimal AskTop3Concentration { get; set; }
        public decimal LargeOrderThreshold { get; set; } = 50m;
        public string BuySellRatioText { get; set; } = "N/A";
    }

    /// <summary>
    /// Session filter: one intraday window (wall-clock HH:mm). Start may be greater than End to cross midnight.
    /// </summary>
    public readonly struct SessionWindow
    {
        /// <summary>
        /// When Start equals End, including the default zero value, the containment test in
        /// TryGetActiveSessionIndex treats the window as covering the whole day.
        /// </summary>
        public TimeSpan Start { get; init; }
        public TimeSpan End { get; init; }
    }

    /// <summary>
    /// Session boundary helper: detect leaving session mid-candle.
    /// </summary>
    public static class SessionBoundaryHelper
    {
        /// <summary>
        /// Returns true when <paramref name="wallTime"/> falls inside any configured session.
        /// When list is empty, the filter is disabled and every moment counts as <c>true</c>.
        /// </summary>
        public static bool IsWithinSession(
            DateTime wallTime,
            IReadOnlyList<SessionWindow> sessions)
        {
            // Discards the index, so an empty session list also reads as inside.
            return TryGetActiveSessionIndex(wallTime, sessions, out _);
        }

        /// <summary>
        /// Index of the session window containing <paramref name="wallTime"/>.
        /// <c>-1</c> means outside tradable sessions (force flat). S1/S2/S3 parameters apply by index.
        /// </summary>
        public static bool TryGetActiveSessionIndex(
            DateTime wallTime,
            IReadOnlyList<SessionWindow> sessions,
            out int index)
        {
            // An empty list returns true while index stays -1, so callers must not read -1 as
            // outside when the result is true.
            index = -1;
            if (sessions.Count == 0)
                return true;

            // Only the time of day is compared; the date part of wallTime is ignored.
            var tod = wallTime.TimeOfDay;
            for (var i = 0; i < sessions.Count; i++)
            {
                var s = sessions[i];
                // Start before End is a same-day window with the end excluded; otherwise the
                // window wraps past midnight. Example: for 18:00-03:00, 01:30 passes the second
                // test, while 03:00 fails both, so a following 03:00-09:30 window claims it.
                var inside = s.Start < s.End
                    ? tod >= s.Start && tod < s.End
                    : tod >= s.Start || tod < s.End;
                // The first matching window wins, so overlapping windows resolve to the lower
                // index.
                if (!inside)
                    continue;

                index = i;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The hh specifier prints the hours component and the colon is escaped, so 9:30 formats as
        /// 09:30.
        /// </summary>
        public static string FormatSessionWindow(SessionWindow session) =>
            $"{session.Start:hh\\:mm}-{session.End:hh\\:mm}";

        /// <summary>
        /// The index is zero-based, so index 0 is shown as S1.
        /// </summary>
        public static string DescribeSessionMatch(int index, SessionWindow session) =>
            $"S{index + 1} {FormatSessionWindow(session)}";

        /// <summary>
        /// Detect leaving session mid-candle.
        /// True when previous candle time is in-session but current candle time is not,
        /// OR when a position is open and the current candle re-enters a session from outside,
        /// OR when the midpoint between two in-session candles lies outside every session.
        /// </summary>
        public static bool DidLeaveSessionBetween(
            DateTime prevCandleTime,
            DateTime currCandleTime,
            bool hasOpenPosition,
            IReadOnlyList<SessionWindow> sessions,
            Func<DateTime, DateTime> toWallTime)
        {
            // An empty list turns this check off, whereas IsWithinSession would call every time
            // inside.
            if (sessions.Count == 0)
                return false;

            // Membership is tested on converted wall-clock times, while the midpoint below is
            // computed on the raw candle times and converted afterwards.
            var prevWall = toWallTime(prevCandleTime);
            var currWall = toWallTime(currCandleTime);
            var prevInside = IsWithinSession(prevWall, sessions);
            var currInside = IsWithinSession(currWall, sessions);

            if (prevInside && !currInside)
                return true;

            // Re-entering a session counts only while a position is open.
            if (!prevInside && currInside && hasOpenPosition)
                return true;

            // Only the single midpoint is sampled. Example with one window 09:30-16:00 and
            // toWallTime returning its input: candles at 15:50 and at 09:40 the next day are both
            // inside, but the midpoint at 00:45 is outside, so the method returns true.
            if (prevInside && currInside && currCandleTime > prevCandleTime)
            {
                var mid = prevCandleTime + TimeSpan.FromTicks((currCandleTime - prevCandleTime).Ticks / 2);
                if (!IsWithinSession(toWallTime(mid), sessions))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// V3.8 state transition profile.
    /// </summary>
    public readonly struct TradeStateTransition
    {
        public TradeRuntimeState Previous { get; init; }
        public TradeRuntimeState Current { get; init; }
        public bool Changed { get; init; }
        public bool Forced { get; init; }
        public bool Allowed { get; init; }
    }

    /// <summary>
    /// V3.8 runtime state machine. It records lifecycle states and rejects
    /// disallowed jumps unless they are forced.
    /// </summary>
    public sealed class TradeStateMachine
    {
        /// <summary>
        /// Starts Flat, with the timestamp taken when the machine is created.
        /// </summary>
        public TradeRuntimeState State { get; private set; } = TradeRuntimeState.Flat;
        public DateTime StateChangedUtc { get; private set; } = DateTime.UtcNow;

        public TradeStateTransition TransitionTo(TradeRuntimeState target, bool force = false)
        {
            var previous = State;
            // Asking for the current state is reported as allowed and unchanged; the timestamp is
            // kept and Forced just echoes the argument.
            if (previous == target)
            {
                return new TradeStateTransition
                {
                    Previous = previous,
                    Current = previous,
                    Changed = false,
                    Forced = force,
                    Allowed = true
                };
            }

            var allowed = TradeStateTransitions.IsAllowed(previous, target);
            // A move not in the table and not forced leaves both state and timestamp untouched.
            if (!force && !allowed)
            {
                return new TradeStateTransition
                {
                    Previous = previous,
                    Current = previous,
                    Changed = false,
                    Forced = false,
                    Allowed = false
                };
            }

            // Reached when the move is listed or forced. Allowed still reports the table result,
            // so a forced move outside the table returns Changed true with Allowed false.
            State = target;
            StateChangedUtc = DateTime.UtcNow;
            return new TradeStateTransition
            {
                Previous = previous,
                Current = target,
                Changed = true,
                Forced = force,
                Allowed = allowed
            };
        }

        /// <summary>
        /// Sets the state without consulting the table and always refreshes the timestamp, even
        /// when the state does not change.
        /// </summary>
        public void Reset(TradeRuntimeState state = TradeRuntimeState.Flat)
        {
            State = state;
            StateChangedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Allowed transitions for the V3.8 state machine.
    /// Halted and Error may return to Flat or Recovering.
    /// </summary>
    public static class TradeStateTransitions
    {
        /// <summary>
        /// Built once when the type is first used; the sets stay private, so the table does not
        /// change afterwards.
        /// </summary>
        private static readonly IReadOnlyDictionary<TradeRuntimeState, HashSet<TradeRuntimeState>> Allowed = BuildAllowed();

        public static bool IsAllowed(TradeRuntimeState from, TradeRuntimeState to)
        {
            // Staying in place is always allowed, even for a state without a table entry.
            if (from == to)
                return true;

            // A source state with no entry in the map allows no move at all.
            return Allowed.TryGetValue(from, out var next) && next.Contains(to);
        }

        private static IReadOnlyDictionary<TradeRuntimeState, HashSet<TradeRuntimeState>> BuildAllowed()
        {
            var map = new Dictionary<TradeRuntimeState, HashSet<TradeRuntimeState>>();

            // Flat cannot jump straight to PositionOpen; an entry must pass through EntrySubmitted
            // and EntryFilled, or through Recovering.
            map[TradeRuntimeState.Flat] = Set(
                TradeRuntimeState.SignalDetected,
                TradeRuntimeState.EntrySubmitted,
                TradeRuntimeState.Halted,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error);

            // SignalDetected has no route to Error or Recovering; it can only proceed to
            // submission, return to Flat or halt.
            map[TradeRuntimeState.SignalDetected] = Set(
                TradeRuntimeState.EntrySubmitted,
                TradeRuntimeState.Flat,
                TradeRuntimeState.Halted);

            map[TradeRuntimeState.EntrySubmitted] = Set(
                TradeRuntimeState.EntryFilled,
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error,
                TradeRuntimeState.Halted);

            map[TradeRuntimeState.EntryFilled] = Set(
                TradeRuntimeState.ProtectionSubmitted,
                TradeRuntimeState.PositionOpen,
                TradeRuntimeState.ExitSubmitted,
                TradeRuntimeState.WaitingFlat,
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error);

            // ProtectionSubmitted may fall back to EntryFilled but has no direct move to Flat or
            // Halted.
            map[TradeRuntimeState.ProtectionSubmitted] = Set(
                TradeRuntimeState.PositionOpen,
                TradeRuntimeState.EntryFilled,
                TradeRuntimeState.ExitSubmitted,
                TradeRuntimeState.WaitingFlat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error);

            map[TradeRuntimeState.PositionOpen] = Set(
                TradeRuntimeState.ExitSubmitted,
                TradeRuntimeState.WaitingFlat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error,
                TradeRuntimeState.Halted);

            // ExitSubmitted has no direct move to Halted.
            map[TradeRuntimeState.ExitSubmitted] = Set(
                TradeRuntimeState.WaitingFlat,
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error);

            map[TradeRuntimeState.WaitingFlat] = Set(
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.Error,
                TradeRuntimeState.Halted);

            // Recovering reaches Flat, the filled and open states, the exit states, Error and
            // Halted, but not SignalDetected, EntrySubmitted or ProtectionSubmitted.
            map[TradeRuntimeState.Recovering] = Set(
                TradeRuntimeState.Flat,
                TradeRuntimeState.EntryFilled,
                TradeRuntimeState.PositionOpen,
                TradeRuntimeState.ExitSubmitted,
                TradeRuntimeState.WaitingFlat,
                TradeRuntimeState.Error,
                TradeRuntimeState.Halted);

            map[TradeRuntimeState.Halted] = Set(
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering);

            // Besides Flat and Recovering, Error can also move to WaitingFlat.
            map[TradeRuntimeState.Error] = Set(
                TradeRuntimeState.Flat,
                TradeRuntimeState.Recovering,
                TradeRuntimeState.WaitingFlat);

            return map;
        }

        /// <summary>
        /// The params array lets each table row list its targets inline, and any duplicates
        /// collapse in the set.
        /// </summary>
        internal static HashSet<TradeRuntimeState> Set(params TradeRuntimeState[] states) =>
            new(states);
    }
}
