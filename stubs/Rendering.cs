// Stand-in for the platform's rendering surface (OFT.Rendering): a RenderContext that records what
// the indicator draws, so that a host or test can read it back. Nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace OFT.Rendering.Settings
{
    public enum LineDashStyle
    {
        Solid,
        Dash,
    }
}

namespace OFT.Rendering.Context
{
    public sealed class RenderFont
    {
        public RenderFont(string fontFamily, float size)
        {
            FontFamily = fontFamily;
            Size = size;
        }

        public string FontFamily { get; }
        public float Size { get; }
    }

    public sealed class RenderPen
    {
        public RenderPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
    }

    /// <summary>One recorded drawing call: its kind ("text", "fill", "rect", "line"), text, colour and bounds.</summary>
    public sealed record RenderRecord(string Kind, string? Text, Color Color, Rectangle Bounds);

    public sealed class RenderContext
    {
        public RenderContext(Rectangle clipBounds)
        {
            ClipBounds = clipBounds;
        }

        public Rectangle ClipBounds { get; }

        /// <summary>Everything drawn, in order.</summary>
        public List<RenderRecord> Records { get; } = new();

        public Size MeasureString(string text, RenderFont font)
        {
            // A fixed-pitch estimate: 0.6 em a character, one line height per text line.
            var lines = (text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Size((int)Math.Ceiling(longest * font.Size * 0.6f), (int)Math.Ceiling(lines.Length * font.Size * 1.3f));
        }

        public void DrawString(string text, RenderFont font, Color color, int x, int y)
        {
            var size = MeasureString(text, font);
            Records.Add(new RenderRecord("text", text, color, new Rectangle(x, y, size.Width, size.Height)));
        }

        public void FillRectangle(Color color, Rectangle rectangle) =>
            Records.Add(new RenderRecord("fill", null, color, rectangle));

        public void DrawRectangle(RenderPen pen, Rectangle rectangle) =>
            Records.Add(new RenderRecord("rect", null, pen.Color, rectangle));

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) =>
            Records.Add(new RenderRecord("line", null, pen.Color, Rectangle.FromLTRB(x1, y1, x2, y2)));
    }
}
