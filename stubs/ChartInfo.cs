// Stand-in for the chart platform: the chart's visible range and its linear mapping of bars and
// prices to pixels, written only from what src/ calls.
namespace ATAS.Indicators
{
    using System;

    public class PriceChartContainer
    {
        public int FirstVisibleBarNumber { get; set; }
        public int LastVisibleBarNumber { get; set; }
        /// <summary>Index of the newest bar.</summary>
        public int TotalBars { get; set; }
        public decimal BarsWidth { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public int Height { get; set; }
    }

    public class ChartInfo
    {
        // Pixels left empty between neighbouring bars.
        private const int BarGap = 2;

        public ChartInfo(PriceChartContainer container) { PriceChartContainer = container; }

        public PriceChartContainer PriceChartContainer { get; }

        /// <summary>X of the bar's left edge, or of its middle; bars outside the chart's range map on the same line.</summary>
        public int GetXByBar(int bar, bool isStartPosition = true)
        {
            var c = PriceChartContainer;
            decimal x = (bar - c.FirstVisibleBarNumber) * (c.BarsWidth + BarGap);
            if (!isStartPosition) x += c.BarsWidth / 2m;
            return (int)Math.Round(x);
        }

        /// <summary>Y of the price, High at 0 and Low at Height; clipped keeps it on the chart.</summary>
        public int GetYByPrice(decimal price, bool clipped)
        {
            var c = PriceChartContainer;
            int y = (int)Math.Round((c.High - price) / (c.High - c.Low) * c.Height);
            return clipped ? Math.Clamp(y, 0, c.Height) : y;
        }
    }
}
