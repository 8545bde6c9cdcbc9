/*
 * Draws up to three equity curves from sizing-mode previews on one shared scale, so their shapes
 * and ranges can be compared directly. Callers pass all three previews and two flags to SetData,
 * which stores them and asks for a redraw. OnRender then keeps each curve with at least two points
 * and derives one equity range and one trade-index range across every kept point. It draws the
 * axes, one polyline per curve through DrawCurve, a legend and a net/drawdown text row. With no
 * drawable curve it shows a placeholder message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ATAS.Indicators;

/// <summary>Overlay of Fix / Martingale / Kelly equity curves for visual three-mode comparison.</summary>
public sealed class ThreeCurveComparePanel : FrameworkElement
{
    /// <summary>
    /// Null until SetData runs; OnRender treats a null preview the same as one with fewer than two
    /// points.
    /// </summary>
    private SizingModePreview? _fix;
    private SizingModePreview? _mart;
    private SizingModePreview? _kelly;
    /// <summary>
    /// These flags only change the legend text: a true value appends an asterisk to that curve's
    /// label.
    /// </summary>
    private bool _martOptimized;
    private bool _kellyOptimized;

    /// <summary>
    /// Each brush is built once and frozen by BrushFrom, so every panel instance shares it without
    /// change tracking.
    /// </summary>
    private static readonly Brush GridBrush = BrushFrom("#30363D");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private static readonly Brush FixBrush = BrushFrom("#8B949E");
    private static readonly Brush MartBrush = BrushFrom("#3FB950");
    private static readonly Brush KellyBrush = BrushFrom("#58A6FF");

    public void SetData(
        SizingModePreview fix,
        SizingModePreview mart,
        SizingModePreview kelly,
        bool martOptimized,
        bool kellyOptimized)
    {
        _fix = fix;
        _mart = mart;
        _kelly = kelly;
        _martOptimized = martOptimized;
        _kellyOptimized = kellyOptimized;
        // InvalidateVisual schedules a new OnRender pass; without it, new data would not appear
        // until something else forced a redraw.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        var w = ActualWidth;
        var h = ActualHeight;
        // Below 60 by 40 DIPs the padded plot area would be too small or negative, so nothing is
        // drawn, not even the title.
        if (w < 60 || h < 40)
            return;

        var dpi = VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        // Padding reserves a left margin beside the vertical axis, a top strip for the title and a
        // bottom strip for the legend row and the stats row. Example: a 400 by 200 panel gives a
        // plot area of 344 by 144.
        const double padL = 48;
        const double padT = 20;
        const double padR = 8;
        const double padB = 36;
        var plotW = w - padL - padR;
        var plotH = h - padT - padB;

        var title = new FormattedText(
            "Three-mode compare (Fix / Martingale / Kelly)",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            10,
            ValueBrush,
            pixelsPerDip);
        dc.DrawText(title, new Point(4, 2));

        // Only curves with at least two points are kept, since one point cannot form a line; a
        // null preview fails the lifted comparison and is skipped.
        var curves = new List<(IReadOnlyList<EquityCurvePoint> Equity, Brush Brush, string Label)>();
        if (_fix?.Equity.Count >= 2)
            curves.Add((_fix.Equity, FixBrush, "Fix"));
        if (_mart?.Equity.Count >= 2)
            curves.Add((_mart.Equity, MartBrush, _martOptimized ? "Mart*" : "Mart"));
        if (_kelly?.Equity.Count >= 2)
            curves.Add((_kelly.Equity, KellyBrush, _kellyOptimized ? "Kelly*" : "Kelly"));

        if (curves.Count == 0)
        {
            var empty = new FormattedText(
                "Shown after stage-2 search completes",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                9,
                LabelBrush,
                pixelsPerDip);
            dc.DrawText(empty, new Point(padL, padT + plotH / 2));
            return;
        }

        // Min and max are taken over all kept curves together, so every line shares one vertical
        // scale.
        var allPoints = curves.SelectMany(c => c.Equity).ToList();
        double minEq = allPoints.Min(p => (double)p.Equity);
        double maxEq = allPoints.Max(p => (double)p.Equity);
        // A range under 1 would make the y mapping divide by a near-zero span, and widening by 100
        // on each side keeps it finite. Example: if every point is at 5000, the range becomes 4900
        // to 5100 and the curve draws flat at mid height.
        if (Math.Abs(maxEq - minEq) < 1)
        {
            minEq -= 100;
            maxEq += 100;
        }

        // One shared trade-index maximum sets the horizontal scale, so a shorter curve ends before
        // the right edge.
        var maxTrade = allPoints.Max(p => p.TradeIndex);
        dc.DrawLine(new Pen(GridBrush, 0.8), new Point(padL, padT), new Point(padL, padT + plotH));
        dc.DrawLine(new Pen(GridBrush, 0.8), new Point(padL, padT + plotH), new Point(padL + plotW, padT + plotH));

        foreach (var (equity, brush, _) in curves)
            DrawCurve(dc, equity, padL, padT, plotW, plotH, minEq, maxEq, maxTrade, brush);

        var legendX = padL;
        // Legend entries step 70 DIPs to the right per curve, each a swatch plus its label, in the
        // same order as the curves.
        foreach (var (_, brush, label) in curves)
        {
            dc.DrawRectangle(brush, null, new Rect(legendX, h - 28, 10, 10));
            var lt = new FormattedText(
                label,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Consolas"),
                8,
                LabelBrush,
                pixelsPerDip);
            dc.DrawText(lt, new Point(legendX + 14, h - 30));
            legendX += 70;
        }

        // The stats row checks only for null, so a preview with fewer than two points still gets
        // its numbers here even though its curve is not drawn.
        var stats = BuildStatsLine();
        if (!string.IsNullOrEmpty(stats))
        {
            var st = new FormattedText(
                stats,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Consolas"),
                8,
                LabelBrush,
                pixelsPerDip);
            dc.DrawText(st, new Point(padL, h - 14));
        }
    }

    /// <summary>
    /// Joins net and drawdown, both rounded to whole numbers, for each non-null preview; returns an
    /// empty string when all three are null.
    /// </summary>
    private string BuildStatsLine()
    {
        var parts = new List<string>();
        if (_fix != null)
            parts.Add($"Fix Net=${_fix.NetUsd:F0} DD=${_fix.MaxDrawdownUsd:F0}");
        if (_mart != null)
            parts.Add($"Mart Net=${_mart.NetUsd:F0} DD=${_mart.MaxDrawdownUsd:F0}");
        if (_kelly != null)
            parts.Add($"Kelly Net=${_kelly.NetUsd:F0} DD=${_kelly.MaxDrawdownUsd:F0}");
        return string.Join("  |  ", parts);
    }

    private static void DrawCurve(
        DrawingContext dc,
        IReadOnlyList<EquityCurvePoint> points,
        double padL,
        double padT,
        double plotW,
        double plotH,
        double minEq,
        double maxEq,
        int maxTrade,
        Brush brush)
    {
        if (points.Count < 2)
            return;

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            var first = true;
            foreach (var p in points)
            {
                // x maps TradeIndex 0..maxTrade onto the plot width, and every point sits on the
                // left axis when maxTrade is not positive. y is inverted so maxEq is at the top.
                // Example: minEq 0, maxEq 1000, padT 20, plotH 100 and equity 250 give y = 20 +
                // 100 × 0.75 = 95.
                var x = padL + (maxTrade > 0 ? plotW * p.TradeIndex / maxTrade : 0);
                var y = padT + plotH * (1 - ((double)p.Equity - minEq) / (maxEq - minEq));
                if (first)
                {
                    // The figure is open and unfilled, and each LineTo segment is stroked, so only
                    // the polyline outline is painted.
                    ctx.BeginFigure(new Point(x, y), false, false);
                    first = false;
                }
                else
                    ctx.LineTo(new Point(x, y), true, false);
            }
        }

        // Freezing the geometry and pen makes them read-only, which lets WPF skip change tracking
        // for these per-render objects.
        geo.Freeze();
        var pen = new Pen(brush, 1.5);
        pen.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    private static SolidColorBrush BrushFrom(string hex)
    {
        // ColorConverter parses the hex text; a malformed value would throw while the panel type's
        // static fields are initialized.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
