// Stand-in for the chart platform: the indicator base class and the types it hands to an
// indicator, written only from what src/ calls. Add, ShowBars and Render are the host's side,
// used by example/ and tests/.
namespace ATAS.Indicators
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using OFT.Rendering.Context;

    [Flags]
    public enum DrawingLayouts
    {
        None       = 0,
        Historical = 1,
        LatestBar  = 2,
        Final      = 4
    }

    public class Candle
    {
        public DateTime Time { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
        public decimal Ticks { get; set; }
        public decimal Delta { get; set; }
    }

    public class InstrumentInfo
    {
        public decimal TickSize { get; set; }
    }

    public class PaintbarsDataSeries
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public PaintbarsDataSeries(string name) { Name = name; }

        public string Name { get; }

        public Color this[int bar]
        {
            get => _colors.TryGetValue(bar, out var color) ? color : Color.Empty;
            set => _colors[bar] = value;
        }
    }

    public abstract class Indicator
    {
        private static readonly DrawingLayouts[] LayoutOrder =
            { DrawingLayouts.Historical, DrawingLayouts.LatestBar, DrawingLayouts.Final };

        private readonly List<Candle> _candles = new List<Candle>();
        private DrawingLayouts _subscribed;

        // withMainSeries gives the indicator its slot 0 in DataSeries.
        protected Indicator(bool withMainSeries)
        {
            DataSeries = new object[withMainSeries ? 1 : 0];
        }

        public IList<object> DataSeries { get; }
        public bool EnableCustomDrawing { get; set; }
        public bool DrawAbovePrice { get; set; }
        public ChartInfo ChartInfo { get; private set; }
        public InstrumentInfo InstrumentInfo { get; set; }

        public int FirstVisibleBarNumber => ChartInfo?.PriceChartContainer.FirstVisibleBarNumber ?? 0;
        public int LastVisibleBarNumber  => ChartInfo?.PriceChartContainer.LastVisibleBarNumber ?? -1;

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => _subscribed |= layouts;

        protected Candle GetCandle(int bar) => bar >= 0 && bar < _candles.Count ? _candles[bar] : null;

        protected void RecalculateValues()
        {
            for (int bar = 0; bar < _candles.Count; bar++)
                OnCalculate(bar, _candles[bar].Close);
        }

        protected abstract void OnCalculate(int bar, decimal value);

        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }

        // ── Host side ──

        /// <summary>Appends the newest candle and calculates its bar.</summary>
        public void Add(Candle candle)
        {
            _candles.Add(candle);
            OnCalculate(_candles.Count - 1, candle.Close);
        }

        /// <summary>Shows bars first..last on a chart scaled to their prices, with a tenth of the range spare above and below.</summary>
        public void ShowBars(int first, int last, decimal barsWidth = 7m, int height = 400)
        {
            var shown = _candles.Skip(first).Take(last - first + 1).ToList();
            decimal high = shown.Max(c => c.High);
            decimal low  = shown.Min(c => c.Low);
            decimal pad  = high > low ? (high - low) / 10m : 1m;
            ChartInfo = new ChartInfo(new PriceChartContainer
            {
                FirstVisibleBarNumber = first,
                LastVisibleBarNumber  = last,
                TotalBars = _candles.Count - 1,
                BarsWidth = barsWidth,
                High      = high + pad,
                Low       = low - pad,
                Height    = height
            });
        }

        /// <summary>Runs OnRender once for each subscribed layout, in the order the chart draws them.</summary>
        public void Render(RenderContext context)
        {
            if (!EnableCustomDrawing) return;
            foreach (var layout in LayoutOrder)
            {
                if ((_subscribed & layout) == 0) continue;
                context.Layout = layout;
                OnRender(context, layout);
            }
        }
    }
}
