using System;
using System.Collections.Generic;

namespace ATAS.Indicators;

/// <summary>One point of an equity curve: equity after the given trade.</summary>
public sealed class EquityCurvePoint
{
    public int TradeIndex { get; set; }
    public decimal Equity { get; set; }
}

/// <summary>One axis of the score radar, normalised to 0..1.</summary>
public sealed class RadarAxisScore
{
    public string Label { get; set; } = "";
    public double Value { get; set; }
}

public sealed class ParamSearchResultSummary
{
    public string ConfigSummary { get; set; } = "";
    public string DetailLine { get; set; } = "";
    public double CompositeScore { get; set; }
    public decimal NetUsd { get; set; }
    public decimal WinRatePct { get; set; }
    public int TotalTrades { get; set; }
    public decimal InitialCapital { get; set; }
    public int EndBar { get; set; }
    public bool Success { get; set; }
    public int ConfidenceLevel { get; set; }
    public string ConfidenceLabel { get; set; } = "";
    public string ConfidenceText { get; set; } = "";
    public double WinRateLowerBound { get; set; }
    public double WinRateUpperBound { get; set; }
    public double ExpectedDrawdownRange { get; set; }
    public double ScoreReliability { get; set; }
}

/// <summary>One of the plans a search offers (Top 1 and two diverse alternatives).</summary>
public sealed class ParamSearchCandidateResult
{
    public ParamSearchPickRole Role { get; set; }
    public string Title { get; set; } = "";
    public string SelectionReason { get; set; } = "";
    public double OverlapWithTop1 { get; set; }
    public bool IsAvailable { get; set; }
    public Dictionary<string, string> Config { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public ParamSearchResultSummary Summary { get; set; } = new();
    public RadarAxisScore[] Radar { get; set; } = Array.Empty<RadarAxisScore>();
    public StagedFunnelResult? Funnel { get; set; }
    public IReadOnlyList<EquityCurvePoint> Equity { get; set; } = Array.Empty<EquityCurvePoint>();
    public SizingModePreview? FixLotPreview { get; set; }
    public SizingModePreview? MartingalePreview { get; set; }
    public SizingModePreview? KellyPreview { get; set; }
    public SizingStage2ResultBundle? MartingaleStage2 { get; set; }
    public SizingStage2ResultBundle? KellyStage2 { get; set; }
}

public sealed class ParamSearchResultBundle
{
    public ParamSearchCandidateResult[] Candidates { get; set; } = Array.Empty<ParamSearchCandidateResult>();
}
