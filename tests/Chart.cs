namespace CALREVIK.Indicators.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using ATAS.Indicators;
    using OFT.Rendering.Context;
    using Xunit;

    /// <summary>Makes candles, hands them to an indicator as the chart does, and reads back what it drew.</summary>
    internal static class Chart
    {
        private static readonly DateTime Start = new DateTime(2026, 3, 2, 10, 0, 0);

        /// <summary>A candle with half a point of wick each side of its body; ticks follow volume.</summary>
        public static Candle Bar(decimal open, decimal close, decimal delta, decimal volume = 1000m, int day = 0) =>
            new Candle
            {
                Time = Start.AddDays(day), Open = open, Close = close,
                High = Math.Max(open, close) + 0.5m, Low = Math.Min(open, close) - 0.5m,
                Volume = volume, Ticks = volume / 2.5m, Delta = delta
            };

        /// <summary>n bars swinging between 100 and 101, ending on a close of 100.</summary>
        public static List<Candle> Quiet(int n, decimal delta = 0m) =>
            Enumerable.Range(0, n).Select(i => (n - i) % 2 == 0 ? Bar(100m, 101m, delta) : Bar(101m, 100m, delta)).ToList();

        /// <summary>n bars each closing step beyond the last, from price 100, on three times the quiet volume.</summary>
        public static IEnumerable<Candle> Move(int n, decimal step, decimal delta) =>
            Enumerable.Range(0, n).Select(i => Bar(100m + i * step, 100m + (i + 1) * step, delta, 3000m));

        /// <summary>Feeds the candles, shows every bar and renders.</summary>
        public static RenderContext Draw(Indicator indicator, IEnumerable<Candle> candles)
        {
            int bars = 0;
            foreach (var candle in candles)
            {
                indicator.Add(candle);
                bars++;
            }
            indicator.ShowBars(0, bars - 1);
            return Render(indicator);
        }

        public static RenderContext Render(Indicator indicator)
        {
            var context = new RenderContext();
            indicator.Render(context);
            return context;
        }

        public static int Width(Indicator indicator) => (int)indicator.ChartInfo.PriceChartContainer.BarsWidth;

        /// <summary>Calls that start in the bar's column.</summary>
        public static List<RenderCall> At(Indicator indicator, RenderContext context, int bar)
        {
            int x = indicator.ChartInfo.GetXByBar(bar);
            return context.Calls.Where(c => c.Coords[0] >= x && c.Coords[0] < x + Width(indicator)).ToList();
        }

        /// <summary>The candle's colour: its wicks and outline share it with its stripe.</summary>
        public static Color CandleColor(Indicator indicator, RenderContext context, int bar)
        {
            var calls = At(indicator, context, bar);
            var color = calls.First(c => c.Shape == "line").Color;
            Assert.All(calls.Where(c => c.Shape == "line"), c => Assert.Equal(color, c.Color));
            // The stripe is the first full-width rectangle: glows come after it.
            Assert.Equal(color, calls.First(c => c.Shape == "rect" && c.Coords[2] == Width(indicator)).Color);
            return color;
        }

        /// <summary>The strongest alpha of the bar's glow in the glow colour, 0 for none.</summary>
        public static int Glow(Indicator indicator, RenderContext context, int bar, Color glow) =>
            At(indicator, context, bar)
                .Where(c => c.Shape == "rect" && c.Coords[2] == Width(indicator)
                            && c.Color.R == glow.R && c.Color.G == glow.G && c.Color.B == glow.B)
                .Select(c => (int)c.Color.A).DefaultIfEmpty(0).Max();
    }
}
