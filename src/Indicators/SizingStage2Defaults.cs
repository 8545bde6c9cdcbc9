/*
 * Holds the default sweep candidates and formats them as comma-separated text that the confirm
 * window parses back. It also defines the preset context that supplies Kelly lookbacks.
 */
namespace ATAS.Indicators;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>第二阶段默认候选。</summary>
public static class SizingStage2Defaults
{
    public static readonly int[] MartingaleLots = [8, 16, 32, 64, 99_999];

    public static readonly decimal[] MartingaleDebtUsd =
    [
        10_000m,
        20_000m,
        40_000m,
        80_000m,
        99_999_999m,
    ];

    public static readonly decimal[] KellyMaxRiskPct =
    [
        2m,
        5m,
        10m,
        20m,
        30m,
        40m,
        50m,
    ];

    public static readonly bool[] KellyCanSkipTrade = [true, false];

    /// <summary>
    /// The invariant culture keeps numbers free of grouping or decimal commas, which would clash
    /// with the separator. For example, [8, 16] becomes 8,16.
    /// </summary>
    public static string JoinInts(IEnumerable<int> values) =>
        string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    public static string JoinDecimals(IEnumerable<decimal> values) =>
        string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// bool.ToString gives True/False. Lowercasing yields true,false, which bool.TryParse reads
    /// back.
    /// </summary>
    public static string JoinBools(IEnumerable<bool> values) =>
        string.Join(",", values.Select(v => v.ToString().ToLowerInvariant()));
}

/// <summary>当前方案快照。</summary>
public sealed class SizingStage2PresetContext
{
    public int TotalTrades { get; init; }

    public decimal RiskRewardRatio { get; init; }

    /// <summary>
    /// Empty by default. A non-empty list replaces the editable lookback values in the confirm
    /// window.
    /// </summary>
    public IReadOnlyList<int> KellyLookbacks { get; init; } = System.Array.Empty<int>();

    public string KellyLookbackNote { get; init; } = "";
}
