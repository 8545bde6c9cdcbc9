/*
 * Shows a staged funnel as stacked trapezoids, one row per stage, each labelled with its name,
 * trade count, win rate and net dollars. A hint line below the chart explains the main loss. The
 * constructor stacks a header, a fixed-height canvas and the hint text. SetFunnel clears and
 * rebuilds the canvas on every call. It sizes each row from StageMetric relative to the largest
 * stage, then picks the hint from FunnelBottleneckAnalyzer.Detect, falling back to a late-stage
 * zero-trade warning. FunnelStageMetrics and StagedFunnelResult carry the per-stage figures read
 * here and by the analyzer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ATAS.Indicators;

/// <summary>Inverted triangle funnel chart for staged filter attrition.</summary>
public sealed class FunnelTrianglePanel : UserControl
{
    private static readonly Brush LayerFill = BrushFrom("#1C2128");
    private static readonly Brush LayerStroke = BrushFrom("#30363D");
    private static readonly Brush AccentBrush = BrushFrom("#58A6FF");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush WarnBrush = BrushFrom("#D29922");
    private static readonly Brush DangerBrush = BrushFrom("#F85149");
    private readonly TextBlock _headerText;
    private readonly Canvas _funnelCanvas;
    private readonly TextBlock _hintText;

    public FunnelTrianglePanel()
    {
        // Row height is derived from this fixed 280 px height. Clipping hides labels placed past
        // the canvas edges.
        _funnelCanvas = new Canvas
        {
            Height = 280,
            ClipToBounds = true
        };

        _hintText = new TextBlock();

        var stack = new StackPanel();
        _headerText = new TextBlock
        {
            Text = "Staged funnel",
            Foreground = AccentBrush,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };
        stack.Children.Add(_headerText);
        _funnelCanvas.Margin = new Thickness(0, 4, 0, 4);
        stack.Children.Add(_funnelCanvas);
        _hintText.Foreground = LabelBrush;
        _hintText.FontSize = 10;
        _hintText.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_hintText);

        Content = stack;
    }

    /// <summary>
    /// A null title restores the default header text.
    /// </summary>
    public void SetHeader(string title) => _headerText.Text = title ?? "Staged funnel";

    public void SetFunnel(StagedFunnelResult? funnel, bool warnZeroTradesLate = true, string? configHint = null)
    {
        // Clearing first means that a null or empty funnel leaves the chart blank, with only the
        // hint shown.
        _funnelCanvas.Children.Clear();

        if (funnel == null || funnel.Stages.Count == 0)
        {
            _hintText.Text = string.IsNullOrWhiteSpace(configHint)
                ? "Funnel shown after search completes…"
                : configHint;
            _hintText.Foreground = LabelBrush;
            return;
        }

        // Before layout, ActualWidth is 0, so 400 is assumed; the width is never below 320.
        var totalWidth = Math.Max(320, _funnelCanvas.ActualWidth > 0 ? _funnelCanvas.ActualWidth : 400);
        var totalHeight = _funnelCanvas.Height;
        var stageCount = funnel.Stages.Count;
        // For example, 7 stages give rows 40 px high.
        var rowHeight = totalHeight / stageCount;
        // The floor of 1 keeps the width fractions below from dividing by zero.
        var maxMetric = Math.Max(1, funnel.Stages.Max(s => StageMetric(s)));

        var sawZeroTrades = false;
        var bottleneck = FunnelBottleneckAnalyzer.Detect(funnel);
        for (var i = 0; i < stageCount; i++)
        {
            var stage = funnel.Stages[i];
            var metric = StageMetric(stage);
            // The last stage has no next stage, so its bottom edge uses half its own metric, with
            // a minimum of 1. Integer division turns 5 into 2.
            var nextMetric = i + 1 < stageCount ? StageMetric(funnel.Stages[i + 1]) : Math.Max(1, metric / 2);

            // The minimum fractions keep small stages visible. With maxMetric 1000, a metric of
            // 100 is raised to 0.18. A metric of 500 gives 0.5, or 160 px of a 320 px width.
            var topFrac = Math.Max(0.18, (double)metric / maxMetric);
            var botFrac = Math.Max(0.12, (double)nextMetric / maxMetric);
            var topW = totalWidth * topFrac;
            var botW = totalWidth * botFrac;
            var y = i * rowHeight;
            var nextY = y + rowHeight;

            // This compares enum values, so it depends on the declared order of FunnelStageLevel.
            var lateStage = stage.Stage >= FunnelStageLevel.AfterFootprint;
            if (warnZeroTradesLate && lateStage && stage.Trades == 0 && stage.Stage > FunnelStageLevel.Raw)
                sawZeroTrades = true;

            var poly = new Polygon
            {
                Fill = LayerFill,
                Stroke = LayerStroke,
                StrokeThickness = 1
            };
            // The trapezoid is centred horizontally, with a top edge topW wide and a bottom edge
            // botW wide, listed clockwise from the top left.
            poly.Points = new PointCollection
            {
                new Point((totalWidth - topW) / 2, y),
                new Point((totalWidth + topW) / 2, y),
                new Point((totalWidth + botW) / 2, nextY),
                new Point((totalWidth - botW) / 2, nextY)
            };
            _funnelCanvas.Children.Add(poly);

            var shortName = ShortStageName(stage.StageName);
            var label = new TextBlock
            {
                Text = shortName,
                Foreground = LabelBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold
            };
            Canvas.SetLeft(label, 6);
            // The name, the trade count and the meta label sit at 22%, 38% and 55% of the row
            // height, so they stack inside one row.
            Canvas.SetTop(label, y + rowHeight * 0.22);
            _funnelCanvas.Children.Add(label);

            var tradesLabel = new TextBlock
            {
                Text = $"Trades {stage.Trades}",
                Foreground = stage.Trades == 0 && lateStage ? WarnBrush : ValueBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold
            };
            Canvas.SetLeft(tradesLabel, totalWidth / 2 - 28);
            Canvas.SetTop(tradesLabel, y + rowHeight * 0.38);
            _funnelCanvas.Children.Add(tradesLabel);

            var metaLabel = new TextBlock
            {
                Text = $"WR {stage.WinRatePct:F0}% · ${stage.NetUsd:F0}",
                Foreground = ValueBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 8
            };
            // The meta label starts 110 px in from the right edge.
            Canvas.SetLeft(metaLabel, totalWidth - 110);
            Canvas.SetTop(metaLabel, y + rowHeight * 0.55);
            _funnelCanvas.Children.Add(metaLabel);
        }

        // The bottleneck message wins over the late zero-trade warning. Any configHint is appended
        // after a pipe separator.
        if (bottleneck != null)
        {
            var suffix = string.IsNullOrWhiteSpace(configHint) ? "" : " | " + configHint;
            _hintText.Text = bottleneck.ZeroedAllTrades
                ? "⚠ Too strict — " + bottleneck.FormatMessage() + suffix
                : "⚠ Main drop — " + bottleneck.FormatMessage() + suffix;
            _hintText.Foreground = bottleneck.ZeroedAllTrades ? DangerBrush : WarnBrush;
        }
        else if (sawZeroTrades)
        {
            _hintText.Text = "Warning: later funnel stage Trades=0; thresholds or mode may be too strict.";
            _hintText.Foreground = DangerBrush;
        }
        else
        {
            _hintText.Text = "";
            _hintText.Foreground = LabelBrush;
        }
    }

    /// <summary>
    /// The Raw stage uses whichever of signals and trades is larger. Other stages use trades with a
    /// floor of 1.
    /// </summary>
    private static int StageMetric(FunnelStageMetrics stage)
    {
        if (stage.Stage == FunnelStageLevel.Raw)
            return Math.Max(stage.SignalCount, stage.Trades);
        return Math.Max(stage.Trades, 1);
    }

    /// <summary>
    /// Names of 10 characters or fewer stay as they are. Longer names lose "After", so
    /// "AfterFootprint" becomes "Footprint".
    /// </summary>
    private static string ShortStageName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        if (name.Length <= 10) return name;
        return name.Replace("After", "").Trim();
    }

    private static SolidColorBrush BrushFrom(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}

/// <summary>
/// Per-stage figures. The panel reads the name, stage, trades, win rate and net dollars; the
/// analyzer also reads SignalCount.
/// </summary>
public sealed class FunnelStageMetrics
{
    public string StageName { get; set; } = "";
    public FunnelStageLevel Stage { get; set; }
    public int SignalCount { get; set; }
    public int Trades { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public decimal WinRatePct { get; set; }
    public decimal EvAllTicks { get; set; }
    public decimal NetUsd { get; set; }
}

/// <summary>
/// Stage order matters: the analyzer compares neighbours and the panel draws rows from top to
/// bottom in list order.
/// </summary>
public sealed class StagedFunnelResult
{
    public System.Collections.Generic.List<FunnelStageMetrics> Stages { get; set; } =
        new System.Collections.Generic.List<FunnelStageMetrics>();
}
