/*
 * Draws a backtest equity curve, with an optional dashed overlay curve, as a WPF element. The
 * setters store points, captions and brushes, and most of them call InvalidateVisual so that
 * OnRender redraws. OnRender lays out a padded plot area and draws the title and stats text. It
 * then draws a five-line grid labelled in dollars, the axes, both curves and a footer. Both curves
 * share one vertical range, taken from the min and max of both lists, and one horizontal scale,
 * taken from the largest TradeIndex, so they line up. DrawCurve maps each point to pixels and
 * strokes it as a frozen polyline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ATAS.Indicators;

/// <summary>Equity curve plot for backtest results.</summary>
public sealed class EquityCurvePanel : FrameworkElement
{
    private static readonly Brush GridBrush = BrushFrom("#30363D");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");
    private Brush _lineBrush = BrushFrom("#3FB950");
    private Brush _overlayBrush = BrushFrom("#58A6FF");
    private IReadOnlyList<EquityCurvePoint> _overlayPoints = Array.Empty<EquityCurvePoint>();
    private IReadOnlyList<EquityCurvePoint> _points = Array.Empty<EquityCurvePoint>();
    private decimal _initialCapital;
    private string _statsLine = "";
    private string _title = "权益曲线";

    public void SetCurve(IReadOnlyList<EquityCurvePoint> points, decimal initialCapital)
    {
        // A null list becomes empty, so OnRender can use Count, Concat and Max without null
        // checks.
        _points = points ?? Array.Empty<EquityCurvePoint>();
        _initialCapital = initialCapital;
        InvalidateVisual();
    }

    public void SetTitle(string title)
    {
        _title = title ?? "";
        InvalidateVisual();
    }

    public void SetStatsLine(string line)
    {
        _statsLine = line ?? "";
        InvalidateVisual();
    }

    public void SetLineColor(string hex)
    {
        _lineBrush = BrushFrom(hex);
    }

    public void SetOverlayCurve(IReadOnlyList<EquityCurvePoint> points, string? hex = null)
    {
        _overlayPoints = points ?? Array.Empty<EquityCurvePoint>();
        // A null or blank hex keeps the previous overlay brush, but the points are still replaced.
        if (!string.IsNullOrWhiteSpace(hex))
            _overlayBrush = BrushFrom(hex);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        var w = ActualWidth;
        var h = ActualHeight;
        // Below 40 px in either direction nothing is drawn, not even the title.
        if (w < 40 || h < 40) return;

        // The 52 px left pad holds the dollar labels drawn at x = 2. For example, w = 400 and h =
        // 300 give plotW = 400 - 52 - 12 = 336 and plotH = 300 - 22 - 24 = 254.
        var padL = 48d + 4d;
        var padR = 12d;
        var padT = 22d;
        var padB = 24d;
        var plotW = w - padL - padR;
        var plotH = h - padT - padB;

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var titleFt = new FormattedText(_title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10, ValueBrush, dpi);
        dc.DrawText(titleFt, new Point(4, 2));

        if (!string.IsNullOrWhiteSpace(_statsLine))
        {
            var statsFt = new FormattedText(_statsLine, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Consolas"), 8, LabelBrush, dpi);
            dc.DrawText(statsFt, new Point(4, 14));
        }

        // Too small for the pads (64 px wide or 46 px high at most): the title stays, the plot is skipped.
        if (plotW <= 0 || plotH <= 0) return;

        // The overlay is included so that the vertical range also fits the overlay curve.
        var allPoints = _points.Concat(_overlayPoints).ToList();
        // Only the main curve's count is checked: with fewer than two main points the placeholder
        // text is shown, even when overlay points exist.
        if (_points.Count < 2)
        {
            var empty = new FormattedText("No trade data", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10, LabelBrush, dpi);
            dc.DrawText(empty, new Point(padL, padT + plotH / 2));
            return;
        }

        // Equity is decimal and is converted to double for pixel math.
        var minEq = allPoints.Count > 0 ? (double)allPoints.Min(p => p.Equity) : 0;
        var maxEq = allPoints.Count > 0 ? (double)allPoints.Max(p => p.Equity) : 1;
        // A flat curve is widened by 100 on each side so the range in DrawCurve is never near
        // zero. For example, every point at 10000 gives a range of 9900 to 10100, and the line
        // sits mid-height.
        if (Math.Abs(maxEq - minEq) < 1)
        {
            minEq -= 100;
            maxEq += 100;
        }

        // The overlay adds 0 when it is empty, so the main curve alone sets the scale.
        var maxTrade = Math.Max(_points.Max(p => p.TradeIndex), _overlayPoints.Count > 0 ? _overlayPoints.Max(p => p.TradeIndex) : 0);

        for (var i = 0; i <= 4; i++)
        {
            // Row i = 0 is the top line and is labelled maxEq; i = 4 is the bottom line and is
            // labelled minEq. For example, the range 9900 to 10100 gives the labels 10100, 10050,
            // 10000, 9950 and 9900.
            var y = padT + plotH * i / 4.0;
            dc.DrawLine(new Pen(GridBrush, 0.6), new Point(padL, y), new Point(padL + plotW, y));
            var label = maxEq - (maxEq - minEq) * i / 4.0;
            var lf = new FormattedText($"${label:F0}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Consolas"), 8, LabelBrush, dpi);
            // Each label is centred vertically on its grid line.
            dc.DrawText(lf, new Point(2, y - lf.Height / 2));
        }

        dc.DrawLine(new Pen(GridBrush, 0.8), new Point(padL, padT), new Point(padL, padT + plotH));
        dc.DrawLine(new Pen(GridBrush, 0.8), new Point(padL, padT + plotH), new Point(padL + plotW, padT + plotH));

        // The overlay is drawn first so that the main curve paints over it where they cross.
        DrawCurve(dc, _overlayPoints, padL, padT, plotW, plotH, minEq, maxEq, maxTrade, _overlayBrush, 1.2, true);
        DrawCurve(dc, _points, padL, padT, plotW, plotH, minEq, maxEq, maxTrade, _lineBrush, 2.0, false);

        // The footer uses the last main point as the final equity. It counts one trade fewer than
        // there are points, so the first point is not counted as a trade.
        var last = _points[^1].Equity;
        var footer = new FormattedText($"Capital ${_initialCapital:F0} → ${last:F0} · {_points.Count - 1} trades",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 8, LabelBrush, dpi);
        dc.DrawText(footer, new Point(padL, h - padB + 2));
    }

    /// <summary>
    /// x grows linearly from padL at TradeIndex 0 to padL + plotW at maxTrade. y is inverted, so
    /// maxEq sits at padT and minEq at the bottom. For example, plotW = 336, maxTrade = 20 and
    /// TradeIndex = 5 give x = 52 + 84 = 136. Points are joined in list order.
    /// </summary>
    private static void DrawCurve(DrawingContext dc, IReadOnlyList<EquityCurvePoint> points, double padL, double padT,
        double plotW, double plotH, double minEq, double maxEq, int maxTrade, Brush brush, double thickness, bool dashed)
    {
        if (points.Count < 2) return;

        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            var first = true;
            foreach (var p in points)
            {
                // When maxTrade is 0, every point falls on the left edge.
                var x = padL + (maxTrade > 0 ? plotW * p.TradeIndex / maxTrade : 0);
                var y = padT + plotH * (1 - ((double)p.Equity - minEq) / (maxEq - minEq));
                if (first)
                {
                    // The figure is neither filled nor closed, so the result is an open polyline.
                    gc.BeginFigure(new Point(x, y), false, false);
                    first = false;
                }
                else
                    gc.LineTo(new Point(x, y), true, false);
            }
        }

        geometry.Freeze();
        var pen = new Pen(brush, thickness);
        if (dashed)
            pen.DashStyle = DashStyles.Dash;
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Frozen brushes are read-only, so the static ones can be shared by every instance.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
