namespace CALREVIK.Indicators.Tests
{
    using System;
    using System.Drawing;
    using System.Linq;
    using OFT.Rendering.Context;
    using Xunit;

    public class DeltaCandlesInertiaTests
    {
        [Fact]
        public void CandlesTakeTheColourOfTheirRollingDelta()
        {
            var indicator = new DeltaCandlesInertia();
            var candles = Chart.Quiet(20);
            candles.Add(Chart.Bar(100m, 104m, 1000m));    // rolling +1000
            candles.Add(Chart.Bar(104m, 100m, -2000m));   // rolling -1000
            candles.Add(Chart.Bar(100m, 104m, 1000m));    // rolling 0
            var context = Chart.Draw(indicator, candles);

            // Quiet(20) fills bars 0 to 19 with zero delta, so bars 20 to 22 are the three added
            // ones.
            Assert.Equal(indicator.BullStrong, Chart.CandleColor(indicator, context, 20));
            Assert.Equal(indicator.BearStrong, Chart.CandleColor(indicator, context, 21));
            Assert.Equal(indicator.Neutral, Chart.CandleColor(indicator, context, 22));
        }

        [Fact]
        public void OutsizedMovesAfterAQuietHistoryGlow()
        {
            var down = new DeltaCandlesInertia();
            // The four moving bars step from 100 down to 84 on triple volume with delta -600 each.
            var context = Chart.Draw(down, Chart.Quiet(70).Concat(Chart.Move(4, -4m, -600m)));
            Assert.All(Enumerable.Range(0, 70), bar => Assert.Equal(0, Chart.Glow(down, context, bar, down.BottomGlowColor)));
            Assert.All(Enumerable.Range(70, 4), bar => Assert.True(Chart.Glow(down, context, bar, down.BottomGlowColor) > 0));
            Assert.Equal(0, Chart.Glow(down, context, 72, down.TopGlowColor));

            // The expected top glow is AlphaBright scaled by 0.2 and rounded.
            var up = new DeltaCandlesInertia { ShortAlphaScale = 0.2m };
            context = Chart.Draw(up, Chart.Quiet(70).Concat(Chart.Move(4, 4m, 600m)));
            Assert.Equal((int)Math.Round(up.AlphaBright * 0.2), Chart.Glow(up, context, 72, up.TopGlowColor));
            Assert.Equal(0, Chart.Glow(up, context, 72, up.BottomGlowColor));

            up.EnableGlow = false;
            // Render draws again without feeding the candles again, so the setting has to act on
            // existing bars.
            Assert.Equal(0, Chart.Glow(up, Chart.Render(up), 72, up.TopGlowColor));
        }

        [Fact]
        public void MedBottomGlowsMarkTheTimeoutBar()
        {
            // The red marker colour lets the marker's calls be picked out from everything else.
            var indicator = new DeltaCandlesInertia { TimeoutBars = 3, MarkerColor = Color.Red };
            var context = Chart.Draw(indicator, Chart.Quiet(70).Concat(Chart.Move(4, -4m, -600m)));
            // Bar and column widths are 7 and 2, so for bar 71 the expected apex x is
            // GetXByBar(74) = 666 plus 7 / 2 = 3, giving 669.
            int[] markerX = Enumerable.Range(0, 74)
                .Where(bar => Chart.Glow(indicator, context, bar, indicator.BottomGlowColor) >= indicator.AlphaMed)
                .Select(bar => indicator.ChartInfo.GetXByBar(bar + 3) + Chart.Width(indicator) / 2).ToArray();
            var marks = context.Calls.Where(c => c.Color == Color.Red).ToList();

            Assert.NotEmpty(markerX);
            Assert.Equal(markerX, marks.Where(c => c.Shape == "polygon").Select(c => c.Coords[4]));   // the apex
            // Each marker adds three rectangles one pixel wide at its apex x.
            Assert.Equal(markerX.Length * 3, marks.Count(c => c.Shape == "rect" && c.Coords[2] == 1 && markerX.Contains(c.Coords[0])));

            indicator.ShowTimeoutMarker = false;
            Assert.DoesNotContain(Chart.Render(indicator).Calls, c => c.Color == Color.Red);

            indicator.ShowTimeoutMarker = true;
            // With both thresholds at 1000 every glow falls to Dim, and then no marker may appear.
            indicator.MedThreshold = indicator.BrightThreshold = 1000m;   // every glow Dim
            context = Chart.Render(indicator);
            Assert.Equal(indicator.AlphaDim, Chart.Glow(indicator, context, 72, indicator.BottomGlowColor));
            Assert.DoesNotContain(context.Calls, c => c.Color == Color.Red);
        }

        [Fact]
        public void ASettingChangedAfterTheCandlesRecalculatesThem()
        {
            var indicator = new DeltaCandlesInertia();
            var context = Chart.Draw(indicator, Chart.Quiet(70).Concat(Chart.Move(4, -4m, -600m)));
            Assert.Equal(indicator.AlphaBright, Chart.Glow(indicator, context, 72, indicator.BottomGlowColor));

            // Only the threshold changes, yet bar 72 drops from Bright to Med on the next render.
            indicator.BrightThreshold = 1000m;
            Assert.Equal(indicator.AlphaMed, Chart.Glow(indicator, Chart.Render(indicator), 72, indicator.BottomGlowColor));
        }

        [Fact]
        public void NoGradientRangeGivesTheNeutralColour()
        {
            var candles = Chart.Quiet(20).Append(Chart.Bar(100m, 104m, 1000m)).ToList();
            var narrow = new DeltaCandlesInertia { NeutralFraction = 0.5m, MaxMultiplier = 0.5m };
            Assert.Equal(narrow.Neutral, Chart.CandleColor(narrow, Chart.Draw(narrow, candles), 20));

            var displace = new DeltaCandlesInertiaDisplace { NeutralFraction = 0.5m, MaxMultiplier = 0.5m };
            Assert.Equal(displace.Neutral, Chart.CandleColor(displace, Chart.Draw(displace, candles), 20));

            var noDelta = new DeltaCandlesInertia();
            Assert.Equal(noDelta.Neutral, Chart.CandleColor(noDelta, Chart.Draw(noDelta, Chart.Quiet(20)), 19));
        }

        [Fact]
        public void TiersFollowTheThresholdsAndTheFirstNineBarsNeverGlow()
        {
            var candles = Chart.Move(12, 4m, 600m).ToList();
            foreach (int tier in new[] { 0, 1, 2, 3 })
            {
                // A threshold is 0.1 when its tier is enabled and 1000 otherwise; tier 2, for
                // example, sets Dim and Med low.
                var indicator = new DeltaCandlesInertia
                {
                    DimThreshold    = tier >= 1 ? 0.1m : 1000m,
                    MedThreshold    = tier >= 2 ? 0.1m : 1000m,
                    BrightThreshold = tier >= 3 ? 0.1m : 1000m
                };
                var context = Chart.Draw(indicator, candles);
                int[] alphas = { 0, indicator.AlphaDim, indicator.AlphaMed, indicator.AlphaBright };

                // Bars 0 to 8 carry no glow of either colour whatever the thresholds.
                Assert.All(Enumerable.Range(0, 9), bar => Assert.Equal(0,
                    Chart.Glow(indicator, context, bar, indicator.BottomGlowColor) + Chart.Glow(indicator, context, bar, indicator.TopGlowColor)));
                Assert.Equal(alphas[tier], Chart.Glow(indicator, context, 11, indicator.BottomGlowColor));
            }
        }

        [Fact]
        public void TheStripeHangsFromTheOpenAtLeastTheMinimumTicksTallAndNoTallerThanTheBody()
        {
            var indicator = new DeltaCandlesInertia { EnableGlow = false, StripeFraction = 0.05m, MinStripeTicks = 4 };
            var flat = Chart.Bar(100m, 100m, 0m);
            flat.High = flat.Low = 100m;
            var context = Chart.Draw(indicator, new[] { Chart.Bar(100m, 104m, 10m), Chart.Bar(104m, 100m, -10m), flat });
            var chart = indicator.ChartInfo;
            int Y(decimal price) => chart.GetYByPrice(price, false);
            // The chart spans 99 to 105 over 400 pixels, so at price 102 one 0.25 tick is Y 200
            // minus Y 183, or 17 pixels, and ticks is 68; the body is 333 minus 67, or 266 pixels,
            // and 5% of it is about 13.
            decimal middle = (chart.PriceChartContainer.High + chart.PriceChartContainer.Low) / 2m;
            int ticks = 4 * Math.Abs(Y(middle) - Y(middle + 0.25m));
            int width = Chart.Width(indicator);
            int[] Stripe(RenderContext drawn, int bar) => Chart.At(indicator, drawn, bar).Single(c => c.Shape == "rect").Coords;

            Assert.True(ticks > (Y(100m) - Y(104m)) * 0.05m);
            Assert.Equal(new[] { chart.GetXByBar(0), Y(100m) - ticks, width, ticks }, Stripe(context, 0));
            // The down bar's stripe starts at its open, Y(104), and extends downward.
            Assert.Equal(new[] { chart.GetXByBar(1), Y(104m), width, ticks }, Stripe(context, 1));
            var line = Assert.Single(Chart.At(indicator, context, 2));
            // The flat bar draws a single line from x 18 to 24 instead of a stripe.
            Assert.Equal(new[] { chart.GetXByBar(2), Y(100m), chart.GetXByBar(2) + width - 1, Y(100m) }, line.Coords);

            // 20 ticks would be 340 pixels, more than the 266-pixel body, so the stripe is as tall
            // as the body.
            indicator.MinStripeTicks = 20;
            Assert.Equal(Y(100m) - Y(104m), Stripe(Chart.Render(indicator), 0)[3]);
        }
    }
}
