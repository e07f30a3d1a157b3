// Does the chart platform's part for one indicator: candles in from a CSV, the indicator's drawing
// out as an SVG.
//   dotnet run --project example -- <IndicatorClassName> <candles.csv> <out.svg> [Property=Value ...]
// TickSize=<value> among the settings gives the instrument's tick size (0.25 otherwise).
namespace CALREVIK.Indicators.Example
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using ATAS.Indicators;
    using OFT.Rendering.Context;

    public static class Program
    {
        /// <summary>
        /// Returns 2 on every usage, lookup, setting or empty-file error, and 0 once the SVG is
        /// written.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: <IndicatorClassName> <candles.csv> <out.svg> [Property=Value ...]");
                return 2;
            }

            // Looks up the name only under CALREVIK.Indicators in the assembly holding
            // DeltaCandlesInertia, so "DeltaCandlesInertiaDisplace" finds
            // CALREVIK.Indicators.DeltaCandlesInertiaDisplace; a type found there that is not an
            // Indicator is turned away like an unknown one.
            var type = typeof(DeltaCandlesInertia).Assembly.GetType("CALREVIK.Indicators." + args[0]);
            if (type == null || !typeof(Indicator).IsAssignableFrom(type))
            {
                Console.Error.WriteLine($"unknown indicator: {args[0]}");
                return 2;
            }
            // Activator.CreateInstance needs a public parameterless constructor on the indicator.
            var indicator = (Indicator)Activator.CreateInstance(type);
            decimal tickSize = 0.25m;

            // Each setting goes through the property's setter, its text converted as a settings
            // panel would.
            foreach (var setting in args.Skip(3))
            {
                int eq = setting.IndexOf('=');
                // With no '=' the whole text becomes the name and the value is empty; "=5" has eq
                // 0, so its name is "=5", which no property matches.
                string name = eq > 0 ? setting.Substring(0, eq) : setting;
                string text = eq > 0 ? setting.Substring(eq + 1) : "";
                var property = type.GetProperty(name);
                // TickSize is accepted even when the indicator has no such property; any other
                // name needs a writable property.
                if (name != "TickSize" && (property == null || !property.CanWrite))
                {
                    Console.Error.WriteLine($"unknown property: {name}");
                    return 2;
                }
                try
                {
                    // The property is null here only for TickSize, because every other unmatched
                    // name has already returned.
                    if (property == null)
                        tickSize = decimal.Parse(text, CultureInfo.InvariantCulture);
                    else
                        property.SetValue(indicator, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
                }
                catch (Exception)
                {
                    // Any exception from parsing, converting or the property's own setter ends the
                    // run.
                    Console.Error.WriteLine($"{name}: cannot use value '{text}'");
                    return 2;
                }
            }
            // Set after every setting, so the last TickSize given wins, and before the first Add,
            // which already calls OnCalculate.
            indicator.InstrumentInfo = new InstrumentInfo { TickSize = tickSize };

            // Header: Time,Open,High,Low,Close,Volume,Ticks,Delta
            int bars = 0;
            // Skip(1) drops the header line, and blank or whitespace-only lines are ignored.
            foreach (var line in File.ReadLines(args[1]).Skip(1).Where(l => l.Trim().Length > 0))
            {
                var f = line.Split(',');
                decimal Field(int i) => decimal.Parse(f[i], CultureInfo.InvariantCulture);
                // Add appends the candle and calculates its bar at once, so bars are calculated in
                // file order.
                indicator.Add(new Candle
                {
                    Time   = DateTime.Parse(f[0], CultureInfo.InvariantCulture),
                    Open   = Field(1),
                    High   = Field(2),
                    Low    = Field(3),
                    Close  = Field(4),
                    Volume = Field(5),
                    Ticks  = Field(6),
                    Delta  = Field(7)
                });
                bars++;
            }
            // ShowBars takes Max and Min over the shown candles, which throw on an empty sequence,
            // so an empty file has to stop here.
            if (bars == 0)
            {
                Console.Error.WriteLine($"no candles in {args[1]}");
                return 2;
            }

            indicator.ShowBars(0, bars - 1);
            var context = new RenderContext();
            // Nothing is drawn unless the indicator set EnableCustomDrawing; otherwise OnRender
            // runs for each subscribed layout in the order Historical, LatestBar, Final.
            indicator.Render(context);
            using (var writer = new StreamWriter(args[2]))
                context.WriteSvg(writer);

            // Each recorded call became one SVG element.
            Console.WriteLine($"{args[0]}: {bars} bars calculated, {context.Calls.Count} drawing calls written to {args[2]}");
            return 0;
        }
    }
}
