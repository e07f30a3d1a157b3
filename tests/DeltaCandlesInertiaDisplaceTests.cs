namespace CALREVIK.Indicators.Tests
{
    using System.Drawing;
    using System.Linq;
    using ATAS.Indicators;
    using Xunit;

    public class DeltaCandlesInertiaDisplaceTests
    {
        private static Color ColourAfterQuietBars(Candle last)
        {
            var indicator = new DeltaCandlesInertiaDisplace();
            return Chart.CandleColor(indicator, Chart.Draw(indicator, Chart.Quiet(20).Append(last)), 20);
        }

        [Fact]
        public void DeltaAndDisplacementThatAgreeColourTheCandleAndOpposingOnesCancel()
        {
            var colours = new DeltaCandlesInertiaDisplace();
            Assert.Equal(colours.BullStrong, ColourAfterQuietBars(Chart.Bar(100m, 120m, 1000m)));
            Assert.Equal(colours.BearStrong, ColourAfterQuietBars(Chart.Bar(100m, 80m, -1000m)));
            Assert.Equal(colours.Neutral, ColourAfterQuietBars(Chart.Bar(100m, 120m, -1000m)));
        }

        [Fact]
        public void WithoutDisplacementItDrawsAsDeltaCandlesInertiaDoes()
        {
            var candles = Chart.Quiet(70).Concat(Chart.Move(4, -4m, -600m)).Append(Chart.Bar(84m, 100m, -1000m)).ToList();
            string Drawing(Indicator indicator) =>
                string.Join("\n", Chart.Draw(indicator, candles).Calls.Select(c => $"{c.Shape} {c.Color} {string.Join(",", c.Coords)}"));

            Assert.Equal(Drawing(new DeltaCandlesInertia()), Drawing(new DeltaCandlesInertiaDisplace { UseDisplacement = false }));
        }

        [Fact]
        public void DrawBehindChartDrawsTheCandlesInTheLayoutUnderOtherIndicators()
        {
            var candles = Chart.Quiet(20);
            var front = new DeltaCandlesInertiaDisplace();
            Assert.Equal(new[] { DrawingLayouts.Final }, Chart.Draw(front, candles).Calls.Select(c => c.Layout).Distinct());
            Assert.True(front.DrawAbovePrice);

            var behind = new DeltaCandlesInertiaDisplace { DrawBehindChart = true };
            Assert.Equal(new[] { DrawingLayouts.LatestBar }, Chart.Draw(behind, candles).Calls.Select(c => c.Layout).Distinct());
            Assert.False(behind.DrawAbovePrice);

            behind.ShowBars(0, 18);   // the newest bar out of view
            Assert.Equal(new[] { DrawingLayouts.Historical }, Chart.Render(behind).Calls.Select(c => c.Layout).Distinct());
        }

        [Fact]
        public void TheDateChangeResetsTheSession()
        {
            // A day of steady buying ends with its cumulative delta far above zero. Its reset on the
            // next day reads to the CVD inertia as a plunge, and the bar glows at the bottom.
            var twoDays = Chart.Quiet(80, 20m);
            foreach (var candle in twoDays.Skip(70))
                candle.Time = candle.Time.AddDays(1);
            var reset = new DeltaCandlesInertia { AlphaBlend = 0m };
            Assert.True(Chart.Glow(reset, Chart.Draw(reset, twoDays), 70, reset.BottomGlowColor) > 0);
            // The new day's CVD candles open at zero, not at the prior day's total, so once the
            // reset bar leaves a short deviation window the buying no longer reads as a plunge.
            reset.StdDevPeriod = 2;
            var context = Chart.Render(reset);
            Assert.All(Enumerable.Range(71, 9), bar => Assert.Equal(0, Chart.Glow(reset, context, bar, reset.BottomGlowColor)));
            var oneDay = new DeltaCandlesInertia { AlphaBlend = 0m };
            Assert.Equal(0, Chart.Glow(oneDay, Chart.Draw(oneDay, Chart.Quiet(80, 20m)), 70, oneDay.BottomGlowColor));

            // Price rises all day with no delta. The next day's first bar has no earlier bar of its
            // own session to measure displacement from, so it is neutral.
            var rising = Enumerable.Range(0, 21).Select(i => Chart.Bar(100m + i, 101m + i, 0m, day: i / 20)).ToList();
            var displace = new DeltaCandlesInertiaDisplace();
            Assert.Equal(displace.Neutral, Chart.CandleColor(displace, Chart.Draw(displace, rising), 20));
            rising[20].Time = rising[19].Time;
            var sameDay = new DeltaCandlesInertiaDisplace();
            Assert.NotEqual(sameDay.Neutral, Chart.CandleColor(sameDay, Chart.Draw(sameDay, rising), 20));
        }
    }
}
