// Stand-in for the chart platform's renderer, written only from what src/ calls: it records each
// drawing call in order, with the layout pass it came in, and writes them out as an SVG.
namespace OFT.Rendering.Context
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using ATAS.Indicators;
    using OFT.Rendering.Tools;

    /// <summary>One drawing call. Coords: line x1,y1,x2,y2; rect x,y,width,height; polygon x,y of each point.</summary>
    public record RenderCall(string Shape, Color Color, DrawingLayouts Layout, params int[] Coords);

    public class RenderContext
    {
        public List<RenderCall> Calls { get; } = new List<RenderCall>();

        /// <summary>The layout pass being drawn; the host sets it before each OnRender.</summary>
        public DrawingLayouts Layout { get; set; }

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) =>
            Calls.Add(new RenderCall("line", pen.Color, Layout, x1, y1, x2, y2));

        public void FillRectangle(Color color, Rectangle rect) =>
            Calls.Add(new RenderCall("rect", color, Layout, rect.X, rect.Y, rect.Width, rect.Height));

        public void FillPolygon(Color color, Point[] points) =>
            Calls.Add(new RenderCall("polygon", color, Layout, points.SelectMany(p => new[] { p.X, p.Y }).ToArray()));

        public void WriteSvg(TextWriter writer)
        {
            // The picture is sized to hold every call: a rectangle's far corner is x+width, y+height.
            int width = 10, height = 10;
            foreach (var call in Calls)
            {
                var c = call.Shape == "rect"
                    ? new[] { call.Coords[0] + call.Coords[2], call.Coords[1] + call.Coords[3] }
                    : call.Coords;
                for (int i = 0; i + 1 < c.Length; i += 2)
                {
                    width  = Math.Max(width, c[i] + 10);
                    height = Math.Max(height, c[i + 1] + 10);
                }
            }

            writer.WriteLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\">");
            writer.WriteLine("<rect width=\"100%\" height=\"100%\" fill=\"#131722\"/>");
            foreach (var call in Calls)
            {
                var k = call.Coords;
                string paint = $"\"#{call.Color.R:X2}{call.Color.G:X2}{call.Color.B:X2}\"";
                string opacity = (call.Color.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture);
                writer.WriteLine(call.Shape switch
                {
                    "line" => $"<line x1=\"{k[0]}\" y1=\"{k[1]}\" x2=\"{k[2]}\" y2=\"{k[3]}\" stroke={paint} stroke-opacity=\"{opacity}\"/>",
                    "rect" => $"<rect x=\"{k[0]}\" y=\"{k[1]}\" width=\"{k[2]}\" height=\"{k[3]}\" fill={paint} fill-opacity=\"{opacity}\"/>",
                    _ => $"<polygon points=\"{string.Join(" ", k.Chunk(2).Select(p => p[0] + "," + p[1]))}\" fill={paint} fill-opacity=\"{opacity}\"/>"
                });
            }
            writer.WriteLine("</svg>");
        }
    }
}

namespace OFT.Rendering.Tools
{
    using System.Drawing;

    public class RenderPen
    {
        public RenderPen(Color color) { Color = color; }

        public Color Color { get; }
    }
}
