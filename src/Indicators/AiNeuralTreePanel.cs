using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ATAS.Indicators;

/// <summary>搜索进行中的装饰动画：一棵逐层点亮的节点树。</summary>
public sealed class AiNeuralTreePanel : FrameworkElement
{
    // Nodes per layer, root at the top.
    private static readonly int[] Layers = { 1, 3, 5, 7 };

    private static readonly Brush LinkBrush = BrushFrom("#30363D");
    private static readonly Brush PulseBrush = BrushFrom("#58A6FF");
    private static readonly Brush NodeBrush = BrushFrom("#161B22");
    private static readonly Brush NodeStroke = BrushFrom("#8B949E");

    private readonly DispatcherTimer _timer;
    private double _phase;

    public AiNeuralTreePanel()
    {
        // About 25 frames per second; each tick moves the pulse a little further down the tree.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _timer.Tick += (_, _) =>
        {
            _phase = (_phase + 0.02) % 1.0;
            InvalidateVisual();
        };
        _timer.Start();
        // The timer would otherwise keep the panel alive after its window closes.
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>Opacity of the whole drawing; values outside 0..1 are clamped.</summary>
    public void SetAmbientOpacity(double opacity)
    {
        Opacity = Math.Clamp(opacity, 0, 1);
    }

    /// <summary>Freezes the animation at its current frame.</summary>
    public void StopAnimation()
    {
        _timer.Stop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;
        if (w < 20 || h < 20)
            return;

        var pts = new Point[Layers.Length][];
        for (var l = 0; l < Layers.Length; l++)
        {
            pts[l] = new Point[Layers[l]];
            var y = h * (l + 1) / (Layers.Length + 1);
            for (var i = 0; i < Layers[l]; i++)
                pts[l][i] = new Point(w * (i + 1) / (Layers[l] + 1), y);
        }

        // The pulse travels from the root layer (phase 0) to the last layer (phase 1); links and
        // nodes near it are drawn brighter.
        var pulse = _phase * (Layers.Length - 1);
        var linkPen = new Pen(LinkBrush, 1);
        var pulsePen = new Pen(PulseBrush, 1.2);
        for (var l = 1; l < Layers.Length; l++)
        {
            var glow = Math.Max(0, 1 - Math.Abs(pulse - (l - 0.5)));
            for (var i = 0; i < pts[l].Length; i++)
            {
                // Each node links to the two nearest nodes of the layer above.
                var parentPos = (double)i * (pts[l - 1].Length - 1) / Math.Max(1, pts[l].Length - 1);
                var p0 = (int)Math.Floor(parentPos);
                var p1 = (int)Math.Ceiling(parentPos);
                dc.DrawLine(linkPen, pts[l - 1][p0], pts[l][i]);
                if (p1 != p0)
                    dc.DrawLine(linkPen, pts[l - 1][p1], pts[l][i]);
                if (glow > 0)
                {
                    dc.PushOpacity(glow);
                    dc.DrawLine(pulsePen, pts[l - 1][p0], pts[l][i]);
                    dc.Pop();
                }
            }
        }

        var r = Math.Max(3, Math.Min(w, h) / 40);
        var nodePen = new Pen(NodeStroke, 1);
        for (var l = 0; l < Layers.Length; l++)
        {
            var glow = Math.Max(0, 1 - Math.Abs(pulse - l));
            foreach (var p in pts[l])
            {
                dc.DrawEllipse(NodeBrush, nodePen, p, r, r);
                if (glow > 0)
                {
                    dc.PushOpacity(glow);
                    dc.DrawEllipse(PulseBrush, null, p, r * 0.7, r * 0.7);
                    dc.Pop();
                }
            }
        }
    }

    private static SolidColorBrush BrushFrom(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
