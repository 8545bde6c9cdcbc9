/*
 * Models and helpers for a parameter vault: a profile row that can report how many sampled values
 * pass each candidate threshold, six integer score weights with their total, fixed label lists for
 * filtering, the context and index entry recorded when a search candidate is saved, and the filter
 * used when listing saved entries. The types hold data only, apart from the pass-rate calculation
 * and the weight sum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ATAS.Indicators;

/// <summary>
/// One dimension shown as text fields; SourceValues are the samples and StrictHigher picks the
/// comparison direction that ComputePassRateNotes uses.
/// </summary>
public sealed class ProfileDimensionRowModel
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string StatsLine { get; set; } = "";
    public string AnchorNote { get; set; } = "";
    public string MinSampleText { get; set; } = "";
    public string MaxSampleText { get; set; } = "";
    public string CandidatesText { get; set; } = "";
    public string PassRateNotes { get; set; } = "";
    public bool StrictHigher { get; set; } = true;
    public List<decimal> SourceValues { get; set; } = new();
    public bool Editable { get; set; } = true;

    /// <summary>Pass% per candidate threshold, joined into one string.</summary>
    public static string ComputePassRateNotes(string candidatesText,
        IReadOnlyList<decimal> sourceValues,
        bool strictHigher)
    {
        // Returning early on no samples also keeps the percentage division below from dividing by
        // zero.
        if (sourceValues.Count == 0 || string.IsNullOrWhiteSpace(candidatesText))
            return "";
        // Comma-separated, trimmed tokens are parsed with the invariant culture, and tokens that
        // fail to parse are dropped silently, so "5, x, 10" yields [5, 10].
        var cands = candidatesText
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .ToList();
        if (cands.Count == 0)
            return "";
        var parts = cands.Select(c =>
        {
            // Both comparisons include equality: with values [3, 5, 8] and c = 5, StrictHigher
            // counts 5 and 8 (2 of 3), otherwise 3 and 5.
            int pass = strictHigher
                ? sourceValues.Count(v => v >= c)
                : sourceValues.Count(v => v <= c);
            // Double arithmetic keeps the fraction, so 2 of 3 gives 66.67 before formatting.
            double pct = 100.0 * pass / sourceValues.Count;
            // The threshold and the percentage are both printed without decimals, e.g. "5→pass
            // 67%".
            return $"{c.ToString("F0", CultureInfo.InvariantCulture)}→pass {pct:F0}%";
        });
        // Entries keep the candidate order, e.g. "5→pass 67% | 10→pass 0%".
        return string.Join(" | ", parts);
    }
}

/// <summary>
/// The defaults add up to 100, but nothing here enforces that total.
/// </summary>
public sealed class ProfileScoreWeightsModel
{
    public int WinRate { get; set; } = 20;
    public int TradeCount { get; set; } = 15;
    public int NetProfit { get; set; } = 25;
    public int Drawdown { get; set; } = 20;
    public int Ev { get; set; } = 10;
    public int Stability { get; set; } = 10;

    /// <summary>Six-dimension weight sum.</summary>
    public int Sum => WinRate + TradeCount + NetProfit + Drawdown + Ev + Stability;
}

public static class ParamVaultCatalog
{
    /// <summary>
    /// Each list in this class starts with "All".
    /// </summary>
    public static readonly string[] SymbolBuckets = { "All", "ES", "NQ", "MES", "MNQ", "6E", "CL", "GC", "Others" };
    public static readonly string[] ChartTypeBuckets = {
        "All", "time chart", "volume chart", "delta chart", "range US chart", "others"
    };
    public static readonly string[] PickCategories = { "All", "综合最优", "净利最高", "能力均衡" };
    public static readonly string[] SearchStageFilters = { "All", "一阶", "二阶马丁", "二阶凯利" };
}

/// <summary>What a vault save needs besides the candidate: where and how it was tested.</summary>
public sealed class ParamVaultSaveContext
{
    /// <summary>
    /// Starts as null despite the non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public ParamSearchCandidateResult Candidate { get; set; } = null!;
    public string Symbol { get; set; } = "";
    public string SymbolBucket { get; set; } = "";
    public string ChartType { get; set; } = "";
    public string ChartTypeBucket { get; set; } = "";
    public string ChartParameter { get; set; } = "";
    public int PeriodDays { get; set; }
    public DateTime TestedAtLocal { get; set; }
}

/// <summary>One saved preset, as listed in vault_index.json.</summary>
public sealed class ParamVaultEntry
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string SymbolBucket { get; set; } = "";
    public string ChartType { get; set; } = "";
    public string ChartTypeBucket { get; set; } = "";
    public string ChartParameter { get; set; } = "";
    public int PeriodDays { get; set; }
    public decimal WinRatePct { get; set; }
    public decimal NetUsd { get; set; }
    public double CompositeScore { get; set; }
    public string PickCategory { get; set; } = "";
    /// <summary>
    /// Null when the entry has no parent category; Stage2ModeLabel works the same way.
    /// </summary>
    public string? ParentPickCategory { get; set; }
    public DateTime TestedAtLocal { get; set; }
    public int TotalTrades { get; set; }
    /// <summary>
    /// Defaults to stage 1 when not set.
    /// </summary>
    public int SearchStage { get; set; } = 1;
    public string SizingModeLabel { get; set; } = "";
    public string? Stage2ModeLabel { get; set; }
}

public sealed class ParamVaultIndex
{
    public List<ParamVaultEntry> Entries { get; set; } = new();
}

public sealed class ParamVaultListFilter
{
    public string? SearchText { get; set; }
    public string? SymbolBucket { get; set; }
    public string? ChartTypeBucket { get; set; }
    public string? PickCategory { get; set; }
    public string? SearchStageFilter { get; set; }
    /// <summary>
    /// Without assignment this is the enum's zero value.
    /// </summary>
    public ParamVaultSortMode Sort { get; set; }
}
