/*
 * A hand-drawn six-axis radar chart for scores on a 0–100 scale. `SetScores` stores the axis array
 * and asks for a redraw. `OnRender` then draws, in order: four concentric hexagon rings, six
 * spokes, the filled score polygon, the title, and one label per axis. Only the first six entries
 * are drawn. With fewer than six, only the rings, spokes and title appear.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ATAS.Indicators;

/// <summary>六轴能力图（0-100）。</summary>
public sealed class ScoreRadarPanel : FrameworkElement
{
    /// <summary>
    /// This is never null, because `SetScores` replaces null with an empty array.
    /// </summary>
    private RadarAxisScore[] _axes = Array.Empty<RadarAxisScore>();

    /// <summary>
    /// Keeps the caller's array reference, so later changes to it show up on the next render.
    /// </summary>
    public void SetScores(RadarAxisScore[] axes)
    {
        _axes = axes ?? Array.Empty<RadarAxisScore>();
        InvalidateVisual();
    }

    private static readonly Brush GridBrush = BrushFrom("#30363D");
    private static readonly Brush FillBrush = BrushFrom("#33388BFD");
    private static readonly Brush StrokeBrush = BrushFrom("#58A6FF");
    private static readonly Brush LabelBrush = BrushFrom("#8B949E");
    private static readonly Brush ValueBrush = BrushFrom("#E6EDF3");

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;
        // Below 40 px in either dimension nothing is drawn at all, the title included.
        if (w < 40 || h < 40)
            return;

        var cx = w / 2;
        var cy = h / 2;
        // The radius is 0.32 of the shorter side, which leaves room for labels placed 18 px
        // further out. For example, at 300×200, r = 64 and labels sit 82 px from the center at
        // (150, 100).
        var r = Math.Min(w, h) * 0.32;
        var angleStep = 2 * Math.PI / 6;
        // −π/2 puts axis 0 straight up, because WPF's y axis grows downward. The following axes
        // step clockwise by 60°.
        var start = -Math.PI / 2;

        // Rings are drawn at 25%, 50%, 75% and 100% of r, so each ring marks 25 points.
        for (var i = 1; i <= 4; i++)
        {
            var rr = r * i / 4;
            DrawPolygonOutline(dc, cx, cy, rr, 6, start, GridBrush, 0.8);
        }

        for (var i = 0; i < 6; i++)
        {
            var a = start + i * angleStep;
            dc.DrawLine(new Pen(GridBrush, 0.8), new Point(cx, cy),
                new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }

        if (_axes.Length >= 6)
        {
            var pts = new Point[6];
            for (var i = 0; i < 6; i++)
            {
                var a = start + i * angleStep;
                // Values are clamped before scaling. A value of 150 plots at the full radius, −5
                // plots at the center, and 40 plots at 0.4·r.
                var v = Math.Clamp(_axes[i].Value, 0, 100) / 100.0;
                var rr = r * v;
                pts[i] = new Point(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a));
            }

            DrawFilledPolygon(dc, pts, FillBrush, StrokeBrush, 1.5);
        }

        var title = new FormattedText("Top1 capability radar",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            11,
            ValueBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(title, new Point(4, 2));

        if (_axes.Length >= 6)
        {
            for (var i = 0; i < 6; i++)
            {
                var a = start + i * angleStep;
                var rr = r + 18;
                var tx = cx + rr * Math.Cos(a);
                var ty = cy + rr * Math.Sin(a);
                // Each label has two lines, the axis name and its value rounded to a whole number.
                // It is centered on its anchor point by subtracting half of the measured width and
                // height.
                var ft = new FormattedText($"{_axes[i].Label}\n{_axes[i].Value:F0}",
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    9,
                    LabelBrush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(ft, new Point(tx - ft.Width / 2, ty - ft.Height / 2));
            }
        }
    }

    /// <summary>
    /// Builds a closed, unfilled figure. The loop starts at vertex 1 because `BeginFigure` already
    /// placed vertex 0, and the closed flag adds the last edge back to it.
    /// </summary>
    private static void DrawPolygonOutline(DrawingContext dc, double cx, double cy, double r, int sides,
        double start, Brush stroke, double thickness)
    {
        var pts = new Point[sides];
        var step = 2 * Math.PI / sides;
        for (var i = 0; i < sides; i++)
        {
            var a = start + i * step;
            pts[i] = new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(pts[0], false, true);
            for (var i = 1; i < sides; i++)
                ctx.LineTo(pts[i], true, false);
        }

        // Freezing makes the geometry immutable before it is handed to the drawing context.
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(stroke, thickness), geo);
    }

    private static void DrawFilledPolygon(DrawingContext dc, Point[] pts, Brush fill, Brush stroke, double thickness)
    {
        // Fewer than three points cannot enclose an area, so nothing is drawn.
        if (pts.Length < 3)
            return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(pts[0], true, true);
            for (var i = 1; i < pts.Length; i++)
                ctx.LineTo(pts[i], true, false);
        }

        geo.Freeze();
        dc.DrawGeometry(fill, new Pen(stroke, thickness), geo);
    }

    /// <summary>
    /// These brushes are frozen, so they are read-only and can be shared across every render.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
