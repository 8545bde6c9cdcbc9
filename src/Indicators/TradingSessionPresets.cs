/*
 * Turns fixed trading-session times written in US Eastern time into HH:mm strings for a chart set
 * to a whole-hour UTC offset. Each conversion anchors on an Eastern calendar date and builds the
 * start and end there, moving the end to the next day when it is not after the start. It converts
 * both to UTC through the system Eastern zone, so daylight saving is applied, and then into a
 * fixed-offset zone made by FromUtcOffset. The three session presets and the full-day VWAP window
 * all go through ConvertEtSessionToDisplay. TryParseLegacyTimezoneId maps older stored timezone
 * text onto the offset enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ATAS.Indicators;

/// <summary>
/// ES 用 3 段时段 + VWAP 全天窗：默认以美东时间 (America/New_York) 定义，再按 UTC+N 映射为图表面板时区。
/// </summary>
public static class TradingSessionPresets
{
    /// <summary>美东（自动夏令时 EST/EDT）。</summary>
    public const string EasternTimeZoneId = "America/New_York";

    /// <summary>图表面板默认：UTC+8。</summary>
    public const SessionUtcOffsetHours DefaultUtcOffset = SessionUtcOffsetHours.UtcPlus8;

    /// <summary>
    /// Fixed hour offsets for older zone ids, matched case-insensitively; unlike the Eastern
    /// conversion below, these carry no daylight-saving shift, so the New York entry is always -5.
    /// </summary>
    private static readonly Dictionary<string, int> LegacyTimezoneOffsets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UTC"] = 0,
        ["Asia/Shanghai"] = 8,
        ["China Standard Time"] = 8,
        ["Asia/Hong_Kong"] = 8,
        ["Asia/Singapore"] = 8,
        ["Asia/Tokyo"] = 9,
        ["Europe/London"] = 0,
        ["Europe/Berlin"] = 1,
        ["America/New_York"] = -5,
        ["America/Chicago"] = -6,
        ["America/Los_Angeles"] = -8
    };

    /// <summary>
    /// The enum's numeric value is taken as the offset in hours.
    /// </summary>
    public static int ToOffsetHours(SessionUtcOffsetHours offset) => (int)offset;

    /// <summary>
    /// Clamps to -12..14 before the cast, the same range FromUtcOffset uses.
    /// </summary>
    public static SessionUtcOffsetHours ClampOffsetHours(int hours) =>
        (SessionUtcOffsetHours)Math.Clamp(hours, -12, 14);

    /// <summary>
    /// Negative values carry their own minus sign, so -5 gives UTC-5 and 0 gives UTC+0.
    /// </summary>
    public static string FormatUtcOffsetLabel(int hours) =>
        hours < 0 ? $"UTC{hours}" : $"UTC+{hours}";

    public static string FormatUtcOffsetLabel(SessionUtcOffsetHours offset) =>
        FormatUtcOffsetLabel(ToOffsetHours(offset));

    /// <summary>
    /// Resolution order: blank input gives the default, then a UTC±N pattern, then the legacy
    /// table, then an enum member name ignoring case; anything else falls back to the default.
    /// </summary>
    public static SessionUtcOffsetHours TryParseLegacyTimezoneId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return DefaultUtcOffset;

        var trimmed = id.Trim();
        // Allows spaces around the sign and one or two digits. Example: "utc - 5" matches with
        // sign "-" and 5, giving -5; "UTC+20" matches and is clamped to 14.
        var match = Regex.Match(trimmed, @"^UTC\s*([+-])\s*(\d{1,2})$", RegexOptions.IgnoreCase);
        if (match.Success &&
            int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours))
        {
            return ClampOffsetHours(match.Groups[1].Value == "-" ? -hours : hours);
        }

        if (LegacyTimezoneOffsets.TryGetValue(trimmed, out var legacy))
            return ClampOffsetHours(legacy);

        if (Enum.TryParse<SessionUtcOffsetHours>(trimmed, ignoreCase: true, out var parsedEnum))
            return parsedEnum;

        return DefaultUtcOffset;
    }

    /// <summary>以整数小时构造固定偏移时区（不含夏令时）。</summary>
    public static TimeZoneInfo FromUtcOffset(int hours)
    {
        hours = Math.Clamp(hours, -12, 14);
        var offset = TimeSpan.FromHours(hours);
        var label = FormatUtcOffsetLabel(hours);
        // The custom zone has no adjustment rules, so its offset never changes with the season.
        return TimeZoneInfo.CreateCustomTimeZone(label, offset, label, label);
    }

    public static TimeZoneInfo FromUtcOffset(SessionUtcOffsetHours offset) =>
        FromUtcOffset(ToOffsetHours(offset));

    private static TimeZoneInfo ResolveEasternTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(EasternTimeZoneId);
        }
        catch
        {
            // If the lookup throws, UTC is used instead, and the Eastern session times are then
            // converted as if they were UTC.
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// 将美东（EST/EDT）的交易时段转为目标时区的 HH:mm。跨午夜（结束 ≤ 开始）在美东日上顺延 1 天。
    /// </summary>
    public static (string Start, string End) ConvertEtSessionToDisplay(
        TimeSpan etStart,
        TimeSpan etEnd,
        int utcOffsetHours,
        DateTime? anchorUtc = null)
    {
        var eastern = ResolveEasternTimeZone();
        var display = FromUtcOffset(utcOffsetHours);
        // The anchor picks the Eastern date and with it whether standard or daylight time applies;
        // without one the current moment is used, so results shift when daylight saving changes.
        var referenceUtc = anchorUtc ?? DateTime.UtcNow;
        var etDate = TimeZoneInfo.ConvertTimeFromUtc(referenceUtc, eastern).Date;
        var startUnspec = DateTime.SpecifyKind(etDate + etStart, DateTimeKind.Unspecified);
        // An end at or before the start moves to the next Eastern day. Example for UTC+8 in winter
        // (UTC-5): 18:00 to 03:00 becomes 23:00 to 08:00 UTC and shows as 07:00 and 16:00; in
        // summer (UTC-4) it shows 06:00 and 15:00.
        var endUnspec = etEnd <= etStart
            ? DateTime.SpecifyKind(etDate.AddDays(1) + etEnd, DateTimeKind.Unspecified)
            : DateTime.SpecifyKind(etDate + etEnd, DateTimeKind.Unspecified);

        // The Unspecified kind set above lets ConvertTimeToUtc accept the value with the Eastern
        // zone as source; a Utc or Local kind that does not match the zone would throw.
        var startUtc = TimeZoneInfo.ConvertTimeToUtc(startUnspec, eastern);
        var endUtc = TimeZoneInfo.ConvertTimeToUtc(endUnspec, eastern);

        var startLocal = TimeZoneInfo.ConvertTimeFromUtc(startUtc, display);
        var endLocal = TimeZoneInfo.ConvertTimeFromUtc(endUtc, display);

        // Only the time of day is returned, so the display date is dropped and a window can wrap
        // past midnight.
        return (FormatHHmm(startLocal.TimeOfDay), FormatHHmm(endLocal.TimeOfDay));
    }

    /// <summary>
    /// ES 三段默认（美东定义 → 目标 UTC 面板时区）：
    ///   Asia ETH  : 18:00-03:00 EST（跨午夜）
    ///   Europe    : 03:00-09:30 EST
    ///   US RTH    : 09:30-16:00 EST
    /// </summary>
    public static readonly EsSessionPreset[] EsSessions =
    {
        new()
        {
            Label = "Asia ETH",
            EtStart = new TimeSpan(18, 0, 0),
            EtEnd = new TimeSpan(3, 0, 0)
        },
        new()
        {
            Label = "Europe",
            EtStart = new TimeSpan(3, 0, 0),
            EtEnd = new TimeSpan(9, 30, 0)
        },
        new()
        {
            Label = "US RTH",
            EtStart = new TimeSpan(9, 30, 0),
            EtEnd = new TimeSpan(16, 0, 0)
        }
    };

    public static (string s1Start, string s1End, string s2Start, string s2End, string s3Start, string s3End)
        ApplyEsPresets(int utcOffsetHours)
    {
        // Each session is converted separately, anchored on the current time.
        var s1 = ConvertEtSessionToDisplay(EsSessions[0].EtStart, EsSessions[0].EtEnd, utcOffsetHours);
        var s2 = ConvertEtSessionToDisplay(EsSessions[1].EtStart, EsSessions[1].EtEnd, utcOffsetHours);
        var s3 = ConvertEtSessionToDisplay(EsSessions[2].EtStart, EsSessions[2].EtEnd, utcOffsetHours);
        return (s1.Start, s1.End, s2.Start, s2.End, s3.Start, s3.End);
    }

    public static (string s1Start, string s1End, string s2Start, string s2End, string s3Start, string s3End)
        ApplyEsPresets(SessionUtcOffsetHours utcOffset) =>
        ApplyEsPresets(ToOffsetHours(utcOffset));

    /// <summary>VWAP 完整一天窗口：账面为 Asia ETH 开始 → US RTH 结束（含中间段）。</summary>
    public static (string VwapStart, string VwapEnd) ApplyFullDayVwapWindow(int utcOffsetHours)
    {
        // Pairs the first preset's start with the third's end; since 16:00 is before 18:00, the
        // end lands on the next Eastern day. Example for UTC+8 in winter: 07:00 to 05:00.
        return ConvertEtSessionToDisplay(EsSessions[0].EtStart, EsSessions[2].EtEnd, utcOffsetHours);
    }

    public static (string vwapStart, string vwapEnd) ApplyFullDayVwapWindow(SessionUtcOffsetHours utcOffset) =>
        ApplyFullDayVwapWindow(ToOffsetHours(utcOffset));

    /// <summary>
    /// Uses UTC+8, the same member that DefaultUtcOffset names.
    /// </summary>
    public static (string s1Start, string s1End, string s2Start, string s2End, string s3Start, string s3End)
        DefaultDisplaySessions()
        => ApplyEsPresets(SessionUtcOffsetHours.UtcPlus8);

    /// <summary>
    /// For a TimeOfDay the hour is below 24, so 9:30 gives 09:30; a longer span would print its
    /// full hour total, such as 27.
    /// </summary>
    public static string FormatHHmm(TimeSpan tod) => $"{(int)tod.TotalHours:D2}:{tod.Minutes:D2}";

    public readonly struct EsSessionPreset
    {
        public string Label { get; init; }
        public TimeSpan EtStart { get; init; }
        public TimeSpan EtEnd { get; init; }
        /// <summary>
        /// Uses the same test ConvertEtSessionToDisplay applies to move the end to the next day.
        /// </summary>
        public bool CrossesMidnight => EtEnd <= EtStart;
    }
}
