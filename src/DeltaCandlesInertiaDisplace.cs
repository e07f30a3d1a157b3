/*
 * Draws its own candles on a price chart. Each candle is coloured by a rolling sum of per-bar
 * delta, optionally blended with session-anchored price displacement. A gradient glow is added
 * when a z-scored momentum value built from price and cumulative delta crosses tiered thresholds.
 * OnCalculate runs once per bar and fills a set of parallel per-bar arrays, with each step reading
 * earlier entries of arrays written just before it. OnRender later copies those entries for the
 * visible bars under the same lock, picks a colour with ComputeColor or ComputeColorCvdOnly, and
 * draws wicks, outline, stripe, glow and marker, skipping bars past _calculatedUpTo. Every
 * property setter clamps its value and asks for a recalculation, which restarts at bar 0 and
 * clears the arrays.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace CALREVIK.Indicators
{
    [DisplayName("ZENNETRA Delta Candles x InertiaTick + Displacement")]
    [Category("CALREVIK")]
    [Description("ZENNETRA Delta Candles x InertiaTick with price displacement blended into candle coloring.\n\nCandle colors reflect agreement between rolling CVD delta AND single-period price displacement:\n\n• CONFIRM BULL (both up)  → white gradient — intensity requires BOTH signals strong\n• CONFIRM BEAR (both down) → dark gradient — intensity requires BOTH signals strong\n• ABSORPTION  (CVD+, price−) → configurable color — buyers absorbing selling\n• EXHAUSTION  (CVD−, price+) → configurable color — sellers distributing into price rise\n• NEUTRAL     (weak or mixed) → amber\n\nInertiaTick glow logic is identical to the base indicator.\n\nBy mitemex — discord.gg/mitemex")]
    [HelpLink("https://indicators.mitemex.example/zennetra-delta-candles-inertia")]
    public class DeltaCandlesInertiaDisplace : Indicator
    {
        /// <summary>
        /// Starting length of every per-bar array. EnsureBuffers grows them all together once a bar
        /// index reaches the current length.
        /// </summary>
        private const int InitialBufferSize = 4096;

        /// <summary>
        /// True moves drawing to the Historical or LatestBar layout and turns DrawAbovePrice off.
        /// False draws only at the Final layout.
        /// </summary>
        private bool _drawBehindChart;
        /// <summary>
        /// Registered as the first data series in the constructor. OnCalculate writes
        /// Color.Transparent here for every bar, so this series never carries the computed candle
        /// colour.
        /// </summary>
        private readonly PaintbarsDataSeries _paintBars = new PaintbarsDataSeries("Paint");
        /// <summary>
        /// Guards all per-bar arrays. OnCalculate writes them and may replace them with larger
        /// copies while OnRender reads them, so both take this lock around any array access.
        /// </summary>
        private readonly object        _lock     = new object();

        // ── Per-bar working buffers (dynamically grown) ───────────────────────
        private decimal[]    _deltaBuf      = new decimal[InitialBufferSize];
        /// <summary>
        /// Sum of _deltaBuf over the last Period bars, ending at the bar itself.
        /// </summary>
        private decimal[]    _rollingBuf    = new decimal[InitialBufferSize];
        /// <summary>
        /// Mean of the absolute rolling sums over the last LookbackPeriod bars. This is the scale
        /// that sets the neutral and maximum thresholds for colour intensity.
        /// </summary>
        private decimal[]    _meanAbsBuf    = new decimal[InitialBufferSize];
        private decimal[]    _openBuf       = new decimal[InitialBufferSize];
        private decimal[]    _highBuf       = new decimal[InitialBufferSize];
        private decimal[]    _lowBuf        = new decimal[InitialBufferSize];
        private decimal[]    _closeBuf      = new decimal[InitialBufferSize];
        private decimal[]    _volumeBuf     = new decimal[InitialBufferSize];
        /// <summary>
        /// Tick count per bar, floored at 1 so the volume-per-tick ratios in ComputeQualityGate
        /// stay finite.
        /// </summary>
        private decimal[]    _ticksBuf      = new decimal[InitialBufferSize];
        private DateTime[]   _timeBuf       = new DateTime[InitialBufferSize];
        /// <summary>
        /// Cumulative delta that restarts from the bar's own delta on the first bar of each
        /// calendar date.
        /// </summary>
        private decimal[]    _cvdBuf        = new decimal[InitialBufferSize];
        /// <summary>
        /// Open, high and low of a synthetic CVD candle built from the previous and current CVD
        /// values. ComputeRvi reads them exactly as it reads price OHLC.
        /// </summary>
        private decimal[]    _cvdOpenBuf    = new decimal[InitialBufferSize];
        private decimal[]    _cvdHighBuf    = new decimal[InitialBufferSize];
        private decimal[]    _cvdLowBuf     = new decimal[InitialBufferSize];
        /// <summary>
        /// ComputeRvi results for price and for CVD; both are regressed by LinRegEnd in
        /// OnCalculate.
        /// </summary>
        private decimal[]    _rviCloseBuf   = new decimal[InitialBufferSize];
        private decimal[]    _rviCvdBuf     = new decimal[InitialBufferSize];
        /// <summary>
        /// Regressed RVI divided by the standard deviation of close or of CVD over StdDevPeriod
        /// bars. The value is zero whenever that deviation is zero.
        /// </summary>
        private decimal[]    _inertiaCloseRaw = new decimal[InitialBufferSize];
        private decimal[]    _inertiaCvdRaw   = new decimal[InitialBufferSize];
        /// <summary>
        /// Z-scores of the raw values over ZWindow bars. They are zero for the first nine bars,
        /// because ZScore needs ten values.
        /// </summary>
        private decimal[]    _inertiaCloseBuf = new decimal[InitialBufferSize];
        private decimal[]    _inertiaCvdBuf   = new decimal[InitialBufferSize];
        /// <summary>
        /// Blended z-score multiplied by volume, tick and quality weights. Its magnitude sets the
        /// glow tier and its sign sets the glow side.
        /// </summary>
        private decimal[]    _inertiaXBuf     = new decimal[InitialBufferSize];
        /// <summary>
        /// Glow tier: 0 means no glow, and 1, 2, 3 mean dim, medium and bright.
        /// </summary>
        private byte[]       _tierBuf         = new byte[InitialBufferSize];
        /// <summary>
        /// Sign of _inertiaXBuf: +1 gives a top glow, -1 a bottom glow, 0 no glow.
        /// </summary>
        private sbyte[]      _dirBuf          = new sbyte[InitialBufferSize];
        // Price displacement buffers — allocated/flushed alongside delta buffers
        private decimal[]    _priceDispBuf    = new decimal[InitialBufferSize];
        /// <summary>
        /// Mean absolute price displacement over LookbackPeriod bars. ComputeColor uses it to
        /// normalise displacement, just as _meanAbsBuf normalises delta.
        /// </summary>
        private decimal[]    _priceDispAbsBuf = new decimal[InitialBufferSize];
        /// <summary>
        /// Index of the first bar of the session holding each bar. It is carried forward until the
        /// bar date changes.
        /// </summary>
        private int[]        _sessStartBuf    = new int[InitialBufferSize];
        /// <summary>
        /// Highest bar index fully written by OnCalculate, or -1 after a reset. It is volatile
        /// because OnRender reads it once per frame without the lock.
        /// </summary>
        private volatile int _calculatedUpTo = -1;

        // ── Configurable parameters ───────────────────────────────────────────
        private int     _period       = 15;
        private int     _lookbackPeriod    = 60;
        /// <summary>
        /// The neutral threshold is mean × 0.15 and the maximum is mean × 2.0. Between them, colour
        /// intensity rises from the soft colour to the strong one.
        /// </summary>
        private decimal _neutralFraction   = 0.15m;
        private decimal _maxMultiplier     = 2.0m;
        private Color   _bullSoft    = Color.FromArgb(136, 255, 255, 255);
        private Color   _bullStrong  = Color.FromArgb(255, 255, 255, 255);
        private Color   _bearSoft    = Color.FromArgb(255,  80,  87,  87);
        private Color   _bearStrong  = Color.FromArgb(255,  36,  36,  37);
        private Color   _neutral     = Color.FromArgb(158, 255, 255, 0);
        /// <summary>
        /// Exponent applied to the normalised intensity before colour interpolation. With 0.7, a
        /// half-strength signal of 0.5 becomes about 0.62.
        /// </summary>
        private decimal _gradientPower = 0.7m;
        /// <summary>
        /// An alpha of 0 makes OnRender skip the body fill, leaving only the outline and stripe.
        /// </summary>
        private Color   _bodyFill      = Color.FromArgb(0, 0, 0, 0);  // transparent = hollow
        /// <summary>
        /// Stripe height as a fraction of body height. _minStripeTicks, converted to pixels, acts
        /// as a floor.
        /// </summary>
        private decimal _stripeFraction = 0.9m;
        private int     _minStripeTicks = 1;
        private bool    _enableGlow = true;

        // Orderflow gate params
        private int   _rviPeriod = 10;
        private int   _linRegPeriod = 14;
        private int   _stdDevPeriod = 10;
        private int   _zWindow = 50;
        private int   _orderflowAvgWindow = 50;
        /// <summary>
        /// Weight of the price z-score in the blend. At 0.6 the blend is 60% price and 40% CVD.
        /// </summary>
        private decimal _alphaBlend = 0.6m;
        /// <summary>
        /// Tier thresholds on the absolute value of _inertiaXBuf. OnCalculate tests them from
        /// bright down, so a value at or above 2.4 is tier 3 even though it also passes the lower
        /// two.
        /// </summary>
        private decimal _dimThreshold = 1.2m;
        private decimal _medThreshold = 1.7m;
        private decimal _brightThreshold = 2.4m;
        /// <summary>
        /// Fraction of body height covered by the glow band.
        /// </summary>
        private decimal _glowCoverage = 0.33m;
        private int     _gradientSteps = 8;
        /// <summary>
        /// Peak alpha for each tier before the quadratic fade across the bands.
        /// </summary>
        private int     _alphaDim = 80;
        private int     _alphaMed = 160;
        private int     _alphaBright = 230;
        /// <summary>
        /// Applied only to top glows, which are bars with positive direction.
        /// </summary>
        private decimal _shortAlphaScale = 0.5m;  // multiplies top-glow alpha
        private Color   _topGlowColor = Color.FromArgb(255, 245, 158, 11);  // amber, softer
        private Color   _bottomGlowColor = Color.FromArgb(255, 34, 211, 238);

        // Timeout marker drawn a fixed number of bars after a bottom-side glow.
        private bool    _showTimeoutMarker = true;
        /// <summary>
        /// The marker is placed this many bars to the right of the glowing bar.
        /// </summary>
        private int     _timeoutBars = 7;
        private Color   _markerColor = Color.FromArgb(204, 34, 211, 238);

        // ── Price displacement (added on top of base inertia indicator) ───────
        private int     _priceDispPeriod = 15;
        /// <summary>
        /// Picks ComputeColor when true and ComputeColorCvdOnly when false, at render time.
        /// OnCalculate fills the displacement arrays either way.
        /// </summary>
        private bool    _useDisplacement = true;

        // ═════════════════════════════════════════════════════════════════════

        public DeltaCandlesInertiaDisplace() : base(true)
        {
            // Subscribes to all three layouts so OnRender can choose one at draw time from
            // DrawBehindChart.
            this.DataSeries[0]          = _paintBars;
            this.EnableCustomDrawing    = true;
            this.SubscribeToDrawingEvents(DrawingLayouts.Historical | DrawingLayouts.LatestBar | DrawingLayouts.Final);
            // Matches the default of _drawBehindChart being false.
            this.DrawAbovePrice         = true;
        }

        // ─── Parameters ───────────────────────────────────────────────────────

        [Display(GroupName = "Delta", Name = "Period (bars to sum)", Order = 10)]
        [Range(1, 500)]
        public int Period
        {
            get => _period;
            // The floor of 1 keeps the rolling window at least the bar itself. The recalculation
            // rebuilds every array with the new window.
            set { _period = Math.Max(1, value); RecalculateValues(); }
        }

        [Display(GroupName = "Adaptive Thresholds", Name = "Lookback period (bars for avg delta)", Order = 20)]
        [Range(5, 500)]
        public int LookbackPeriod
        {
            get => _lookbackPeriod;
            // A floor of 5 bars keeps the adaptive mean from following a single bar.
            set { _lookbackPeriod = Math.Max(5, value); RecalculateValues(); }
        }

        [Display(GroupName = "Adaptive Thresholds", Name = "Neutral zone (× avg delta)", Order = 21)]
        [Range(0.0, 0.5)]
        public decimal NeutralFraction
        {
            get => _neutralFraction;
            // At zero, any nonzero signal leaves the neutral zone, because the neutral threshold
            // becomes 0.
            set { _neutralFraction = Math.Max(0m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Adaptive Thresholds", Name = "Max intensity (× avg delta)", Order = 22)]
        [Range(0.5, 10.0)]
        public decimal MaxMultiplier
        {
            get => _maxMultiplier;
            // The floor of 0.5 keeps the maximum threshold above a zero mean only when the mean
            // itself is positive.
            set { _maxMultiplier = Math.Max(0.5m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Bull: soft (low delta)", Order = 30)]
        public Color BullSoft
        {
            get => _bullSoft;
            set { _bullSoft = value; RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Bull: strong (high delta)", Order = 31)]
        public Color BullStrong
        {
            get => _bullStrong;
            set { _bullStrong = value; RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Bear: soft (low delta)", Order = 32)]
        public Color BearSoft
        {
            get => _bearSoft;
            set { _bearSoft = value; RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Bear: strong (high delta)", Order = 33)]
        public Color BearStrong
        {
            get => _bearStrong;
            set { _bearStrong = value; RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Neutral (near-zero delta)", Order = 34)]
        public Color Neutral
        {
            get => _neutral;
            set { _neutral = value; RecalculateValues(); }
        }

        [Display(GroupName = "Gradient", Name = "Power curve (<1 = stronger colors sooner)", Order = 40)]
        [Range(0.1, 4.0)]
        public decimal GradientPower
        {
            get => _gradientPower;
            // Not clamped here. Both colour methods floor the exponent at 0.1 when they use it.
            set { _gradientPower = value; RecalculateValues(); }
        }

        [Display(GroupName = "Candle Body", Name = "Body fill (transparent = hollow)", Order = 50)]
        public Color BodyFill
        {
            get => _bodyFill;
            set { _bodyFill = value; RecalculateValues(); }
        }

        [Display(GroupName = "Direction Stripe", Name = "Stripe height (fraction of body)", Order = 60)]
        [Range(0.05, 1.0)]
        public decimal StripeFraction
        {
            get => _stripeFraction;
            // Clamped to 0.05..1.0, so the stripe never exceeds the body.
            set { _stripeFraction = Math.Max(0.05m, Math.Min(1.0m, value)); RecalculateValues(); }
        }

        [Display(GroupName = "Direction Stripe", Name = "Minimum stripe height (ticks)", Order = 61)]
        [Range(0, 20)]
        public int MinStripeTicks
        {
            get => _minStripeTicks;
            set { _minStripeTicks = Math.Max(0, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Enable glow", Order = 70)]
        public bool EnableGlow
        {
            get => _enableGlow;
            set { _enableGlow = value; RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Dim threshold (|z|, low confidence)",
                 Description = "Glow appears at this |z| with reduced opacity. Backtest default 1.2.", Order = 71)]
        [Range(0.5, 5.0)]
        public decimal DimThreshold
        {
            get => _dimThreshold;
            // The setter only floors at 0.1. No order among the three thresholds is enforced, and
            // tiers are tested from bright down.
            set { _dimThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Med threshold (|z|, standard)",
                 Description = "Standard-opacity glow at this |z|. Backtest default 1.7 (≈old Mode C).", Order = 72)]
        [Range(0.5, 5.0)]
        public decimal MedThreshold
        {
            get => _medThreshold;
            set { _medThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Bright threshold (|z|, highest confidence)",
                 Description = "Full-opacity glow at this |z|. Backtest default 2.4.", Order = 73)]
        [Range(0.5, 6.0)]
        public decimal BrightThreshold
        {
            get => _brightThreshold;
            set { _brightThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Top glow color (overextended UP)", Order = 74)]
        public Color TopGlowColor
        {
            get => _topGlowColor;
            set { _topGlowColor = value; RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Bottom glow color (overextended DOWN)", Order = 75)]
        public Color BottomGlowColor
        {
            get => _bottomGlowColor;
            set { _bottomGlowColor = value; RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Glow coverage (% of body)", Order = 76)]
        [Range(0.1, 0.9)]
        public decimal GlowCoverage
        {
            get => _glowCoverage;
            // Clamped to 0.05..0.95 of body height.
            set { _glowCoverage = Math.Max(0.05m, Math.Min(0.95m, value)); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — dim tier (0-255)", Order = 77)]
        [Range(0, 255)]
        public int AlphaDim { get => _alphaDim;    set { _alphaDim    = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — med tier (0-255)", Order = 78)]
        [Range(0, 255)]
        public int AlphaMed { get => _alphaMed;    set { _alphaMed    = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — bright tier (0-255)", Order = 79)]
        [Range(0, 255)]
        public int AlphaBright { get => _alphaBright; set { _alphaBright = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Short-side opacity scale (top glows)",
                 Description = "Multiplier on top-glow alpha. Shorts have weaker edge per backtest — default 0.5 dims them.", Order = 80)]
        [Range(0.0, 1.0)]
        public decimal ShortAlphaScale { get => _shortAlphaScale; set { _shortAlphaScale = Math.Clamp(value, 0m, 1m); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Gradient steps", Order = 81)]
        [Range(2, 32)]
        public int GradientSteps { get => _gradientSteps; set { _gradientSteps = Math.Max(2, Math.Min(32, value)); RecalculateValues(); } }

        // InertiaTick params
        [Display(GroupName = "Inertia X Math", Name = "RVI period", Order = 90)]
        [Range(2, 100)]
        public int RviPeriod { get => _rviPeriod; set { _rviPeriod = Math.Max(2, value); RecalculateValues(); } }

        [Display(GroupName = "Inertia X Math", Name = "Linear Regression period", Order = 91)]
        [Range(2, 200)]
        public int LinearRegPeriod { get => _linRegPeriod; set { _linRegPeriod = Math.Max(2, value); RecalculateValues(); } }

        [Display(GroupName = "Inertia X Math", Name = "Standard Deviation period", Order = 92)]
        [Range(2, 100)]
        public int StdDevPeriod { get => _stdDevPeriod; set { _stdDevPeriod = Math.Max(2, value); RecalculateValues(); } }

        [Display(GroupName = "Inertia X Math", Name = "Z-score window", Order = 93)]
        [Range(10, 500)]
        public int ZWindow { get => _zWindow; set { _zWindow = Math.Max(10, value); RecalculateValues(); } }

        [Display(GroupName = "Inertia X Math", Name = "Orderflow avg window (vol/ticks/quality)", Order = 94)]
        [Range(10, 500)]
        public int OrderflowAvgWindow { get => _orderflowAvgWindow; set { _orderflowAvgWindow = Math.Max(10, value); RecalculateValues(); } }

        [Display(GroupName = "Inertia X Math", Name = "Price/Delta blend α (0=delta only, 1=price only)", Order = 95)]
        [Range(0.0, 1.0)]
        public decimal AlphaBlend { get => _alphaBlend; set { _alphaBlend = Math.Clamp(value, 0m, 1m); RecalculateValues(); } }

        [Display(GroupName = "7-Bar Timeout Marker", Name = "Show marker on bottom-glow bars",
                 Description = "91% of ≥4pt upside reversals after a Long-side glow arrive within 7 bars (4yr NQ backtest).", Order = 100)]
        public bool ShowTimeoutMarker { get => _showTimeoutMarker; set { _showTimeoutMarker = value; RecalculateValues(); } }

        [Display(GroupName = "7-Bar Timeout Marker", Name = "Timeout (bars forward)", Order = 101)]
        [Range(1, 60)]
        public int TimeoutBars { get => _timeoutBars; set { _timeoutBars = Math.Max(1, Math.Min(60, value)); RecalculateValues(); } }

        [Display(GroupName = "7-Bar Timeout Marker", Name = "Marker color", Order = 102)]
        public Color MarkerColor { get => _markerColor; set { _markerColor = value; RecalculateValues(); } }

        // ── Price Displacement ────────────────────────────────────────────────

        [Display(GroupName = "Price Displacement", Name = "Enable displacement coloring",
                 Description = "ON = candle color blends CVD delta + price displacement equally (agreement → stronger color, " +
                               "disagreement → fades to neutral). OFF = CVD-only coloring (original behavior).",
                 Order = 11)]
        public bool UseDisplacement
        {
            get => _useDisplacement;
            set { _useDisplacement = value; RecalculateValues(); }
        }

        [Display(GroupName = "Price Displacement", Name = "Displacement period (bars back)",
                 Description = "Price displacement = close[bar] − close[bar−N]. " +
                               "Session-anchored: never crosses midnight. " +
                               "Combined 50/50 with CVD delta — agreement strengthens color, disagreement fades toward neutral.",
                 Order = 12)]
        [Range(1, 200)]
        public int PriceDispPeriod
        {
            get => _priceDispPeriod;
            // A floor of 1 bar applies. Displacement is still capped at the bar's distance from
            // its session start.
            set { _priceDispPeriod = Math.Max(1, value); RecalculateValues(); }
        }

        [Display(GroupName = "Price Displacement", Name = "Draw candles behind other indicators",
                 Description = "ON = candles render below other indicators so they can paint on top. " +
                               "OFF = candles render in front (default).",
                 Order = 13)]
        public bool DrawBehindChart
        {
            get => _drawBehindChart;
            set
            {
                _drawBehindChart = value;
                // Drawing behind other indicators means not drawing above price, so the two flags
                // are kept opposite.
                DrawAbovePrice   = !value;
                RecalculateValues();
            }
        }

        // ─── Calculation ──────────────────────────────────────────────────────

        protected override void OnCalculate(int bar, decimal value)
        {
            // A missing candle gets transparent paint and leaves the arrays untouched for that
            // index.
            var candle = GetCandle(bar);
            if (candle == null)
            {
                _paintBars[bar] = Color.Transparent;
                return;
            }

            // Every array write happens under the lock, so rendering never reads an array while
            // EnsureBuffers is replacing it.
            lock (_lock)
            {
                // Bar 0 marks the start of a full recalculation. Clearing drops values from the
                // previous pass and sets _calculatedUpTo back to -1.
                if (bar == 0) ResetAllBuffers();
                // The arrays must be long enough before any index write for this bar.
                EnsureBuffers(bar);

                // A recalculation of the live bar overwrites its delta, so every value below is
                // rebuilt from the latest candle data.
                _deltaBuf[bar] = candle.Delta;

                // Rolling delta sum
                int from = Math.Max(0, bar - _period + 1);
                decimal rollingSum = 0;
                for (int i = from; i <= bar; i++)
                    rollingSum += _deltaBuf[i];
                _rollingBuf[bar] = rollingSum;

                // Rolling avg of |rollingBuf| for adaptive thresholds
                int lbFrom = Math.Max(0, bar - _lookbackPeriod + 1);
                // Averages rolling sums by magnitude. The loop always includes the bar itself, so
                // absCount is at least 1.
                decimal absSum = 0;
                int absCount = 0;
                for (int i = lbFrom; i <= bar; i++)
                {
                    absSum += Math.Abs(_rollingBuf[i]);
                    absCount++;
                }
                _meanAbsBuf[bar] = absCount > 0 ? absSum / absCount : 0m;

                // Store OHLCV from candle
                _openBuf[bar]   = candle.Open;
                _highBuf[bar]   = candle.High;
                _lowBuf[bar]    = candle.Low;
                _closeBuf[bar]  = candle.Close;
                _volumeBuf[bar] = candle.Volume;
                // The floor of 1 keeps the tick weight and volume-per-tick ratios finite on bars
                // that report zero ticks.
                _ticksBuf[bar]  = Math.Max(1m, candle.Ticks);
                _timeBuf[bar]   = candle.Time;

                // A session boundary is a change of calendar date in the bar time. Bar 0 always
                // counts as a break, which keeps the bar - 1 reads below from indexing -1.
                bool isSessionBreak = (bar == 0 || _timeBuf[bar].Date != _timeBuf[bar - 1].Date);

                // CVD session-reset (matches base indicator)
                _cvdBuf[bar] = (isSessionBreak ? 0m : _cvdBuf[bar - 1]) + candle.Delta;
                // At bar 0 the previous CVD is the bar's own value, so the CVD candle's open,
                // high, low and close coincide. A session break opens the CVD candle at zero.
                decimal cvdPrev = bar > 0 ? (isSessionBreak ? 0m : _cvdBuf[bar - 1]) : _cvdBuf[bar];
                _cvdOpenBuf[bar] = cvdPrev;
                // High and low span only the previous and current CVD, so the synthetic candle has
                // no wicks beyond its body.
                _cvdHighBuf[bar] = Math.Max(cvdPrev, _cvdBuf[bar]);
                _cvdLowBuf[bar]  = Math.Min(cvdPrev, _cvdBuf[bar]);

                // Both RVIs read only entries up to this bar, and those were filled above in this
                // same call.
                _rviCloseBuf[bar] = ComputeRvi(_openBuf, _highBuf, _lowBuf, _closeBuf, bar, _rviPeriod);
                _rviCvdBuf[bar]   = ComputeRvi(_cvdOpenBuf, _cvdHighBuf, _cvdLowBuf, _cvdBuf, bar, _rviPeriod);

                // LinRegEnd returns the fitted line's value at the window's last bar. Dividing by
                // the standard deviation puts price and CVD on comparable scales before z-scoring.
                decimal rviCloseSlope = LinRegEnd(_rviCloseBuf, bar, _linRegPeriod);
                decimal closeStdDev   = StdDev(_closeBuf, bar, _stdDevPeriod);
                _inertiaCloseRaw[bar] = closeStdDev > 0m ? rviCloseSlope / closeStdDev : 0m;

                decimal rviCvdSlope = LinRegEnd(_rviCvdBuf, bar, _linRegPeriod);
                decimal cvdStdDev   = StdDev(_cvdBuf, bar, _stdDevPeriod);
                _inertiaCvdRaw[bar] = cvdStdDev > 0m ? rviCvdSlope / cvdStdDev : 0m;

                // ZScore returns 0 until ten raw values exist, so the first nine bars never reach
                // a glow tier.
                _inertiaCloseBuf[bar] = ZScore(_inertiaCloseRaw, bar, _zWindow);
                _inertiaCvdBuf[bar]   = ZScore(_inertiaCvdRaw, bar, _zWindow);

                // Each factor returns 1 until five bars exist in the orderflow window.
                decimal volumeWeight = ComputeVolumeWeight(bar);
                decimal tickWeight   = ComputeTickWeight(bar);
                decimal qualityGate  = ComputeQualityGate(bar);

                // Example: alpha 0.6, price z 2.0 and CVD z 1.0 give a blend of 1.6. Volume weight
                // 1.2 with tick and quality 1.0 gives 1.92, which is tier 2 at the defaults (1.7 ≤
                // 1.92 < 2.4).
                decimal blend = _alphaBlend * _inertiaCloseBuf[bar] + (1m - _alphaBlend) * _inertiaCvdBuf[bar];
                _inertiaXBuf[bar] = blend * volumeWeight * tickWeight * qualityGate;

                decimal absX = Math.Abs(_inertiaXBuf[bar]);
                if      (absX >= _brightThreshold) _tierBuf[bar] = 3;
                else if (absX >= _medThreshold)    _tierBuf[bar] = 2;
                else if (absX >= _dimThreshold)    _tierBuf[bar] = 1;
                else                               _tierBuf[bar] = 0;

                // An exact zero gives direction 0, and OnRender draws no glow for it.
                _dirBuf[bar] = _inertiaXBuf[bar] > 0m ? (sbyte)1 : (_inertiaXBuf[bar] < 0m ? (sbyte)-1 : (sbyte)0);

                // Track session start for price displacement (session-anchored, midnight reset).
                _sessStartBuf[bar] = isSessionBreak ? bar : _sessStartBuf[bar - 1];

                // Store raw price displacement: close[bar] − close[bar − N], capped at session start.
                int sessOffset = Math.Min(bar - _sessStartBuf[bar], _priceDispPeriod);
                _priceDispBuf[bar] = sessOffset > 0 ? _closeBuf[bar] - _closeBuf[bar - sessOffset] : 0m;

                // Rolling avg of |priceDisp| — computed inline (same lookback window as delta)
                int apFrom = Math.Max(0, bar - _lookbackPeriod + 1);
                decimal apSum = 0;
                int apCount = 0;
                for (int i = apFrom; i <= bar; i++)
                {
                    apSum += Math.Abs(_priceDispBuf[i]);
                    apCount++;
                }
                _priceDispAbsBuf[bar] = apCount > 0 ? apSum / apCount : 0m;

                // Only moves forward, so recalculating the live bar leaves it where it was.
                if (bar > _calculatedUpTo) _calculatedUpTo = bar;
            }

            // Written outside the lock. The platform's own candle colour is set transparent and
            // only the custom drawing shows.
            _paintBars[bar] = Color.Transparent;
        }

        // ─── Color computation ────────────────────────────────────────────────

        /// <summary>
        /// Original CVD-only coloring. No price displacement.
        /// Used when UseDisplacement is OFF.
        /// </summary>
        private Color ComputeColorCvdOnly(decimal rollingDelta, decimal meanAbsDelta)
        {
            // Works like ComputeColor with the price term removed. The thresholds follow
            // NormalizeSignal, but the sign comes from rollingDelta alone.
            decimal absDelta = Math.Abs(rollingDelta);

            decimal neutralThreshold = meanAbsDelta * _neutralFraction;
            decimal maxThreshold     = meanAbsDelta * _maxMultiplier;

            // A zero mean, or a NeutralFraction at or above MaxMultiplier, leaves no range to
            // scale into, so the colour is neutral.
            if (maxThreshold <= 0 || maxThreshold <= neutralThreshold)
                return _neutral;

            // Both thresholds are non-negative, so a zero rolling delta always returns neutral
            // here.
            if (absDelta <= neutralThreshold)
                return _neutral;

            decimal range = maxThreshold - neutralThreshold;
            // Example: mean 1000, neutral 150, max 2000 and an absolute delta of 1075 give t = 925
            // / 1850 = 0.5. With power 0.7, tGamma ≈ 0.616, about 62% of the way from soft to
            // strong.
            decimal t     = (absDelta - neutralThreshold) / range;
            if (t > 1m) t = 1m;

            // The power is computed in double, with the exponent floored at 0.1.
            float tGamma = (float)Math.Pow((double)t, (double)Math.Max(0.1m, _gradientPower));

            if (rollingDelta > 0)
                return LerpColor(_bullSoft, _bullStrong, tGamma);
            else
                return LerpColor(_bearSoft, _bearStrong, tGamma);
        }

        /// <summary>
        /// CVD + price displacement combined 50/50.
        ///
        /// Each signal is independently normalised (0 = dead zone, 1 = at max threshold).
        /// They are then combined as weighted average: combined = 0.5 × normDelta + 0.5 × normPrice.
        ///
        /// Sign scheme:
        ///   +combined  →  both bullish pressure → white gradient  (CONFIRM BULL)
        ///   −combined  →  both bearish pressure → dark gradient   (CONFIRM BEAR)
        ///    ~0        →  mixed / weak          → neutral         (CONSOLIDATION)
        ///
        /// Effectively:
        ///   CVD+ + price+  →  signals add      → bull side       (AGREEMENT)
        ///   CVD− + price−  →  signals add      → bear side       (AGREEMENT)
        ///   CVD+ + price−  →  signals cancel   → toward neutral  (ABSORPTION)
        ///   CVD− + price+  →  signals cancel   → toward neutral  (EXHAUSTION)
        /// </summary>
        private Color ComputeColor(decimal rollingDelta, decimal meanAbsDelta, decimal priceDisp, decimal meanAbsPriceDisp)
        {
            // Both magnitudes use the same NeutralFraction and MaxMultiplier, but each is measured
            // against its own rolling mean.
            decimal normDelta = NormalizeSignal(Math.Abs(rollingDelta), meanAbsDelta);
            decimal normPrice = NormalizeSignal(Math.Abs(priceDisp),    meanAbsPriceDisp);

            // Assign sign to each normalised value
            decimal signedDelta = rollingDelta > 0 ?  normDelta : (rollingDelta < 0 ? -normDelta : 0m);
            decimal signedPrice = priceDisp    > 0 ?  normPrice : (priceDisp    < 0 ? -normPrice : 0m);

            // The result lies in -1..1. Full-strength positive delta with price at -0.2 gives 0.4
            // on the bull side. Delta +0.5 with price -0.5 cancels to exactly 0.
            decimal combined = (signedDelta + signedPrice) / 2m;

            // Only an exact zero returns neutral. Any nonzero result, however small, starts at the
            // soft end of the bull or bear gradient.
            if (combined == 0m)
                return _neutral;

            // The absolute value of combined is at most 1, so tGamma stays within 0..1 for
            // LerpColor.
            float tGamma = (float)Math.Pow(Math.Abs((double)combined), (double)Math.Max(0.1m, _gradientPower));

            if (combined > 0)
                return LerpColor(_bullSoft, _bullStrong, tGamma);
            else
                return LerpColor(_bearSoft, _bearStrong, tGamma);
        }

        /// <summary>
        /// Normalise an absolute signal value to [0, 1].
        /// 0 = inside dead zone (|val| ≤ meanAbs × neutralFraction)
        /// 1 = at or above maxThreshold (|val| ≥ meanAbs × maxMultiplier)
        /// </summary>
        private decimal NormalizeSignal(decimal absVal, decimal meanAbs)
        {
            // Same thresholds as ComputeColorCvdOnly, with the sign handled by the caller.
            decimal neutralThreshold = meanAbs * _neutralFraction;
            decimal maxThreshold     = meanAbs * _maxMultiplier;

            // A zero mean or an inverted range gives 0, so that signal adds nothing to the
            // combined value.
            if (maxThreshold <= 0 || maxThreshold <= neutralThreshold) return 0m;
            if (absVal <= neutralThreshold)   return 0m;

            decimal range = maxThreshold - neutralThreshold;
            decimal t     = (absVal - neutralThreshold) / range;
            // Values beyond the maximum threshold saturate at 1.
            return t > 1m ? 1m : t;
        }

        /// <summary>
        /// Interpolates each ARGB channel linearly and clamps the result to 0..255. Example: alpha
        /// from 136 to 255 at t = 0.25 gives 136 + 29.75, which rounds to 166.
        /// </summary>
        private static Color LerpColor(Color a, Color b, float t)
        {
            if (t <= 0f) return a;
            if (t >= 1f) return b;

            return Color.FromArgb(
                Math.Clamp((int)Math.Round(a.A + (b.A - a.A) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.R + (b.R - a.R) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.G + (b.G - a.G) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.B + (b.B - a.B) * t), 0, 255));
        }

        // ─── Rendering ────────────────────────────────────────────────────────

        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Only render at the layout matching the user's setting:
            // draw-over (default): candles on top of other indicators
            // draw-behind: candles below other indicators, so they can be covered
            if (!_drawBehindChart)
            {
                // In the default mode each frame draws once, in the Final pass.
                if (layout != DrawingLayouts.Final)
                    return;
            }
            else
            {
                // When the live bar is in view use LatestBar; otherwise use Historical.
                if (ChartInfo != null &&
                    ChartInfo.PriceChartContainer.TotalBars ==
                    ChartInfo.PriceChartContainer.LastVisibleBarNumber)
                {
                    // When the last visible bar is the final bar, drawing uses the LatestBar pass;
                    // otherwise it uses the Historical pass. Either way each frame draws only
                    // once.
                    if (layout != DrawingLayouts.LatestBar) return;
                }
                else
                {
                    if (layout != DrawingLayouts.Historical) return;
                }
            }
            // The coordinate conversions below all need ChartInfo.
            if (ChartInfo == null) return;

            // Stripe uses 1-tick-sized pixel chunks — always proportional to current chart zoom.
            decimal tickSize = (decimal)(InstrumentInfo?.TickSize ?? 0.25m);
            // Falls back to 0.25 when the instrument gives no tick size or a non-positive one.
            if (tickSize <= 0m) tickSize = 0.25m;
            // Measured once per frame and used for every bar's minimum stripe height.
            decimal tickSizePx = GetTickSizePx(tickSize);

            // At least one pixel wide, so a zoomed-out chart still draws each candle.
            int barWidth = Math.Max(1, (int)Math.Round(ChartInfo.PriceChartContainer.BarsWidth));
            int firstVisible = FirstVisibleBarNumber;
            int lastVisible  = LastVisibleBarNumber;

            // Snapshot of _calculatedUpTo — bars beyond this index may not be
            // fully calculated yet by ATAS threading (especially on the last
            // visible bar). Skip them to avoid reading stale/uninit buffer
            // values that produce wrong body height or color state. We just
            // skip rather than `break` so the rest of the visible range
            // (already-calculated past data) still renders.
            int safeUpTo = _calculatedUpTo;

            // Cache last color to minimise RenderPen allocations
            Color lastColor = Color.Empty;
            // The white pen is replaced whenever a bar's colour differs from the last one seen.
            RenderPen pen   = new RenderPen(Color.White);

            for (int bar = firstVisible; bar <= lastVisible; bar++)
            {
                // Bars OnCalculate has not reached are skipped rather than ending the loop, so
                // older visible bars still draw.
                if (bar > safeUpTo) continue;

                var candle = GetCandle(bar);
                if (candle == null) continue;

                decimal rollingDelta, meanAbsDelta;
                decimal inertiaX, priceDisp, priceDispAbs;
                byte tier;
                sbyte direction;

                lock (_lock)
                {
                    // The index is checked under the lock because the arrays may have been
                    // replaced since the snapshot. Leaving through continue also releases the
                    // lock.
                    if (bar < 0 || bar >= _rollingBuf.Length) continue;
                    // Only plain values are copied under the lock. Colour and geometry are
                    // computed after it is released.
                    rollingDelta = _rollingBuf[bar];
                    meanAbsDelta = _meanAbsBuf[bar];
                    inertiaX     = _inertiaXBuf[bar];
                    tier         = _tierBuf[bar];
                    direction    = _dirBuf[bar];
                    priceDisp    = _priceDispBuf[bar];
                    priceDispAbs = _priceDispAbsBuf[bar];
                }

                // Choose color strategy: CVD+displacement combined (50/50) or CVD-only
                Color color = _useDisplacement
                    ? ComputeColor(rollingDelta, meanAbsDelta, priceDisp, priceDispAbs)
                    : ComputeColorCvdOnly(rollingDelta, meanAbsDelta);
                // Runs of bars with the same colour reuse one pen.
                if (color != lastColor)
                {
                    pen       = new RenderPen(color);
                    lastColor = color;
                }

                // x is the bar's left edge, xRight its inclusive right edge, and xCenter carries
                // the wicks.
                int x       = ChartInfo.GetXByBar(bar, true);
                int xRight  = x + barWidth - 1;
                int xCenter = x + barWidth / 2;

                int yHigh  = ChartInfo.GetYByPrice(candle.High, false);
                int yLow   = ChartInfo.GetYByPrice(candle.Low, false);
                int yOpen  = ChartInfo.GetYByPrice(candle.Open, false);
                int yClose = ChartInfo.GetYByPrice(candle.Close, false);

                // Screen y grows downward, so the smaller y is the upper body edge whatever the
                // candle direction.
                int yBodyTop = Math.Min(yOpen, yClose);
                int yBodyBot = Math.Max(yOpen, yClose);
                int bodyH    = yBodyBot - yBodyTop;

                // Always draw wicks
                if (yHigh < yBodyTop) context.DrawLine(pen, xCenter, yHigh, xCenter, yBodyTop);
                if (yLow  > yBodyBot) context.DrawLine(pen, xCenter, yBodyBot, xCenter, yLow);

                // A zero-pixel body draws a single horizontal line instead of an outline and
                // stripe.
                if (bodyH > 0)
                {
                    // Body — optional fill (default transparent = hollow/outline).
                    if (_bodyFill.A > 0)
                        context.FillRectangle(_bodyFill,
                            new Rectangle(x, yBodyTop, barWidth, bodyH));

                    // Outline (thin pen-drawn border around entire body)
                    context.DrawLine(pen, x, yBodyTop,   xRight, yBodyTop);
                    context.DrawLine(pen, x, yBodyBot,   xRight, yBodyBot);
                    context.DrawLine(pen, x, yBodyTop,   x,      yBodyBot);
                    context.DrawLine(pen, xRight, yBodyTop, xRight, yBodyBot);

                    // Stripe: tick-based pixel height, always directional by candle direction
                    int minStripePx = (int)(_minStripeTicks * tickSizePx);
                    // Example: a 40 px body at fraction 0.9 gives 36 px. A 2 px body gives 1, is
                    // raised to a 3 px minimum, then is capped back to 2.
                    int stripeH = Math.Max((int)(bodyH * _stripeFraction), minStripePx);
                    stripeH = Math.Min(stripeH, bodyH);

                    // Only a rising candle puts the stripe at the bottom. Falling candles, and
                    // equal open and close with a visible body, put it at the top.
                    if (candle.Close > candle.Open)
                        // Bullish candle: stripe at bottom
                        context.FillRectangle(color, new Rectangle(x, yBodyBot - stripeH, barWidth, stripeH));
                    else
                        // Bearish / doji: stripe at top
                        context.FillRectangle(color, new Rectangle(x, yBodyTop, barWidth, stripeH));
                }
                else
                {
                    // Doji / no-body: just draw a flat line across, no height drawn
                    context.DrawLine(pen, x, yBodyTop, xRight, yBodyTop);
                }

                // ── InertiaTick glow (staircase-gradient) ───────────────────
                // Stacked rect bands with quadratic alpha interpolation across
                // them. Top glow zone anchored at body TOP; bottom at body BOTTOM.
                // Timeout marker below body (bottom glows only, med tier or higher).
                if (_enableGlow && tier > 0 && direction != 0 && bodyH >= 3)
                {
                    // Tier 1 uses the dim alpha; tiers 2 and 3 use their own.
                    int tierAlpha = tier switch
                    {
                        2 => _alphaMed,
                        3 => _alphaBright,
                        _ => _alphaDim,
                    };
                    // Positive direction means a top glow, which gets scaled down: 160 × 0.5 = 80.
                    if (direction > 0)
                        tierAlpha = (int)Math.Round(tierAlpha * (double)_shortAlphaScale);

                    // Top glows use _topGlowColor and bottom glows use _bottomGlowColor. Only its
                    // RGB is kept below.
                    Color baseColor = direction > 0 ? _topGlowColor : _bottomGlowColor;

                    // Example: a 30 px body at coverage 0.33 gives 9.9, truncated to 9 px. Steps
                    // is min(8, 9) = 8.
                    int zoneHeight = Math.Max(1, (int)(bodyH * _glowCoverage));
                    int steps      = Math.Min(_gradientSteps, zoneHeight);
                    // A 3 px body can give a 1 px zone and one step. Raising it to 2 keeps the
                    // steps - 1 divisor below nonzero.
                    if (steps < 2) steps = 2;

                    for (int s = 0; s < steps; s++)
                    {
                        double frac = (double)s / (steps - 1);   // 0..1
                        double alphaFrac;   // multiplier on tierAlpha (0..1)
                        int stepY;
                        // Rounded up, so the bands together cover the zone: 9 px over 8 steps
                        // gives 2 px bands, overlapping by up to a pixel.
                        int stepH = Math.Max(1, (int)Math.Ceiling((double)zoneHeight / steps));

                        if (direction > 0)
                        {
                            // The top glow starts at full tier alpha on the body's top edge. It
                            // fades quadratically to zero at the last band.
                            alphaFrac = 1.0 - (frac * frac);     // 1 at body top, fading to 0
                            stepY     = yBodyTop + (int)((double)s * zoneHeight / steps);
                        }
                        else
                        {
                            // The bottom glow zone ends at the body's bottom edge. Alpha rises
                            // quadratically toward it, so the brightest band touches the bottom.
                            alphaFrac = frac * frac;             // 0 at zone top … 1 at bottom edge
                            stepY     = yBodyTop + bodyH - zoneHeight + (int)((double)s * zoneHeight / steps);
                        }

                        // Example: tier alpha 230 at frac 0.5 gives 0.25 × 230 = 57.5, which
                        // rounds to 58.
                        int a = Math.Clamp((int)Math.Round(alphaFrac * tierAlpha), 0, 255);
                        if (a < 5) continue;  // skip effectively-invisible fades
                        // Keeps the base colour's RGB and replaces only its alpha with the faded
                        // value.
                        var stepColor = Color.FromArgb(a, (int)baseColor.R, (int)baseColor.G, (int)baseColor.B);
                        context.FillRectangle(stepColor, new Rectangle(x, stepY, barWidth, stepH));
                    }

                    // Timeout marker — small vertical tick at x+TimeoutBars, just
                    // below the body.
                    if (_showTimeoutMarker && direction < 0 && tier >= 2)
                    {
                        // Centred on the bar TimeoutBars to the right of this one. The marker only
                        // appears for bottom glows at medium or bright tier.
                        int mx = ChartInfo.GetXByBar(bar + _timeoutBars, true) + (barWidth / 2);
                        // Dotted vertical line: short 2px segments every 4px, running down from body bottom
                        int dotY     = yBodyBot + 2;
                        int dotLimit = yBodyBot + 14;
                        // Dots start 2, 6 and 10 px below the body bottom, each 2 px tall. The
                        // triangle's base sits 14 px below the body and its apex 9 px below.
                        for (int my = dotY; my < dotLimit; my += 4)
                        {
                            // Caps a segment so it never runs past dotLimit.
                            int segH = Math.Min(2, dotLimit - my);
                            context.FillRectangle(_markerColor, new Rectangle(mx, my, 1, segH));
                        }
                        // Small triangle pointing UP at the end (below body)
                        var pts = new Point[]
                        {
                            new Point(mx - 3, dotLimit),
                            new Point(mx + 3, dotLimit),
                            new Point(mx,     dotLimit - 5),
                        };
                        // An upward-pointing triangle closes the dotted line.
                        context.FillPolygon(_markerColor, pts);
                    }
                }
            }
        }

        // ─── Helpers ──────────────────────────────────────────────────────────

        /// <summary>
        /// Pixel height of one tick at the current chart zoom.
        /// Falls back to 1px when not yet rendered.
        /// </summary>
        private decimal GetTickSizePx(decimal tickSize)
        {
            // Before the chart exists, one tick counts as one pixel.
            if (ChartInfo == null) return 1m;
            try
            {
                var pct = ChartInfo.PriceChartContainer;
                // Takes the midpoint of the visible price range. The pixel distance from there to
                // one tick above gives pixels per tick at the current zoom.
                decimal mid = (pct.High + pct.Low) / 2m;
                int yMid  = ChartInfo.GetYByPrice(mid, false);
                int yNext = ChartInfo.GetYByPrice(mid + tickSize, false);
                decimal px = Math.Abs(yMid - yNext);
                // A zero-pixel result, as on a heavily zoomed-out chart, is raised to 1.
                return px > 0 ? px : 1m;
            }
            catch { return 1m; }
        }

        // ─── InertiaTick math primitives ──────────────────────────────────────

        private static decimal ComputeRvi(decimal[] o, decimal[] h, decimal[] l, decimal[] c, int bar, int n)
        {
            // A zero weighted range on the current bar returns 0, whatever earlier bars hold.
            decimal currentNum = WeightedNumDen(c, o, bar);
            decimal currentDen = WeightedNumDen(h, l, bar);
            if (currentDen == 0m) return 0m;

            _ = currentNum / currentDen;

            // Averages the close-minus-open over high-minus-low ratio across the last n bars. Bars
            // with a zero range are left out; if all are zero, the result is 0.
            int from = Math.Max(0, bar - n + 1);
            decimal sum = 0m;
            int count = 0;
            for (int i = from; i <= bar; i++)
            {
                decimal num = WeightedNumDen(c, o, i);
                decimal den = WeightedNumDen(h, l, i);
                if (den != 0m)
                {
                    sum += num / den;
                    count++;
                }
            }
            if (count <= 0) return 0m;
            return sum / count;
        }

        private static decimal LinRegEnd(decimal[] arr, int bar, int period)
        {
            // Fits a least-squares line with x = 0..count-1 and returns its fitted value at the
            // window's last point. Values 1, 2, 4 give slope 1.5, intercept 0.833 and a result of
            // about 3.833.
            int from = Math.Max(0, bar - period + 1);
            int count = bar - from + 1;
            // A single value is returned as-is, since no line can be fitted.
            if (count < 2) return arr[bar];

            decimal sumX = 0m, sumY = 0m, sumXY = 0m, sumX2 = 0m;
            for (int j = 0; j < count; j++)
            {
                decimal x = j;
                decimal y = arr[from + j];
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumX2 += x * x;
            }

            decimal denom = count * sumX2 - sumX * sumX;
            // Any window of two or more points has a positive denominator; this check keeps the
            // division defined.
            if (denom == 0m) return arr[bar];

            decimal slope = (count * sumXY - sumX * sumY) / denom;
            decimal intercept = (sumY - slope * sumX) / count;
            // Evaluates the fitted line at x = count - 1, the current bar.
            return slope * (count - 1) + intercept;
        }

        private static decimal StdDev(decimal[] arr, int bar, int period)
        {
            int from = Math.Max(0, bar - period + 1);
            int count = bar - from + 1;
            // Population standard deviation, dividing by count. Values 2 and 4 give mean 3,
            // variance 1 and result 1. Fewer than two values give 0.
            if (count < 2) return 0m;

            decimal mean = 0m;
            for (int i = from; i <= bar; i++) mean += arr[i];
            mean /= count;

            decimal sumSq = 0m;
            for (int i = from; i <= bar; i++)
            {
                decimal d = arr[i] - mean;
                sumSq += d * d;
            }
            // The square root is taken in double and converted back to decimal.
            return (decimal)Math.Sqrt((double)(sumSq / count));
        }

        private static decimal ZScore(decimal[] arr, int bar, int window)
        {
            int from = Math.Max(0, bar - window + 1);
            int count = bar - from + 1;
            // With fewer than ten values the score is 0, which keeps early bars from showing
            // extreme z-scores.
            if (count < 10) return 0m;

            decimal mean = 0m;
            for (int i = from; i <= bar; i++) mean += arr[i];
            mean /= count;

            decimal sumSq = 0m;
            for (int i = from; i <= bar; i++)
            {
                decimal d = arr[i] - mean;
                sumSq += d * d;
            }
            decimal sd = (decimal)Math.Sqrt((double)(sumSq / count));
            // A constant window has zero deviation and returns 0 instead of dividing by it.
            if (sd == 0m) return 0m;
            return (arr[bar] - mean) / sd;
        }

        private static decimal WeightedNumDen(decimal[] a, decimal[] b, int bar)
        {
            // The first three bars have too little history for the four-bar weights, so they use
            // the plain mean of a − b from bar 0 to bar.
            if (bar < 3)
            {
                decimal sum = 0m;
                int count = 0;
                for (int j = 0; j <= bar; j++)
                {
                    sum += a[j] - b[j];
                    count++;
                }
                if (count <= 0) return 0m;
                return sum / count;
            }

            // Weights 1, 2, 2, 1 over the last four bars, divided by 6. Differences 4, 2, 2, 0,
            // newest first, give (4 + 4 + 4 + 0) / 6 = 2.
            return (1m * (a[bar] - b[bar]) +
                    2m * (a[bar - 1] - b[bar - 1]) +
                    2m * (a[bar - 2] - b[bar - 2]) +
                    1m * (a[bar - 3] - b[bar - 3])) / 6m;
        }

        /// <summary>
        /// Square root of volume over its window mean, clamped to 0.3..2.5. Four times the average
        /// gives 2; 0.04 times gives 0.2, raised to 0.3.
        /// </summary>
        private decimal ComputeVolumeWeight(int bar)
        {
            int from = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int count = bar - from + 1;
            // Below five bars the weight is neutral.
            if (count < 5) return 1m;

            decimal sum = 0m;
            for (int i = from; i <= bar; i++) sum += _volumeBuf[i];
            decimal avg = count > 0 ? sum / count : 0m;
            if (avg <= 0m) return 1m;

            // The square root damps volume spikes relative to the linear tick weight.
            return Math.Clamp((decimal)Math.Sqrt((double)(_volumeBuf[bar] / avg)), 0.3m, 2.5m);
        }

        private decimal ComputeTickWeight(int bar)
        {
            int from = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int count = bar - from + 1;
            if (count < 5) return 1m;

            decimal sum = 0m;
            for (int i = from; i <= bar; i++) sum += _ticksBuf[i];
            decimal avg = count > 0 ? sum / count : 0m;
            if (avg <= 0m) return 1m;

            // Linear ratio with the same clamp. Three times the average tick count is capped at
            // 2.5.
            return Math.Clamp(_ticksBuf[bar] / avg, 0.3m, 2.5m);
        }

        /// <summary>
        /// Compares the current volume per tick with the window median. Above the median returns
        /// 1.0; equal or below returns 0.6.
        /// </summary>
        private decimal ComputeQualityGate(int bar)
        {
            int from = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int count = bar - from + 1;
            if (count < 5) return 1m;

            decimal currentQuality = _volumeBuf[bar] / Math.Max(1m, _ticksBuf[bar]);
            // Allocates a new array each call, so sorting leaves the per-bar arrays in bar order.
            var buffer = new decimal[count];
            for (int i = 0; i < count; i++)
                buffer[i] = _volumeBuf[from + i] / Math.Max(1m, _ticksBuf[from + i]);

            Array.Sort(buffer);
            // An even count averages the two middle values. With six values, those are indices 2
            // and 3.
            decimal median = count % 2 == 1
                ? buffer[count / 2]
                : (buffer[count / 2 - 1] + buffer[count / 2]) / 2m;

            return currentQuality > median ? 1.0m : 0.6m;
        }

        private void ResetAllBuffers()
        {
            // Clears the full length of each array, including slots past the current history.
            Array.Clear(_deltaBuf, 0, _deltaBuf.Length);
            Array.Clear(_rollingBuf, 0, _rollingBuf.Length);
            Array.Clear(_meanAbsBuf, 0, _meanAbsBuf.Length);
            Array.Clear(_openBuf, 0, _openBuf.Length);
            Array.Clear(_highBuf, 0, _highBuf.Length);
            Array.Clear(_lowBuf, 0, _lowBuf.Length);
            Array.Clear(_closeBuf, 0, _closeBuf.Length);
            Array.Clear(_volumeBuf, 0, _volumeBuf.Length);
            Array.Clear(_ticksBuf, 0, _ticksBuf.Length);
            Array.Clear(_timeBuf, 0, _timeBuf.Length);
            Array.Clear(_cvdBuf, 0, _cvdBuf.Length);
            Array.Clear(_cvdOpenBuf, 0, _cvdOpenBuf.Length);
            Array.Clear(_cvdHighBuf, 0, _cvdHighBuf.Length);
            Array.Clear(_cvdLowBuf, 0, _cvdLowBuf.Length);
            Array.Clear(_rviCloseBuf, 0, _rviCloseBuf.Length);
            Array.Clear(_rviCvdBuf, 0, _rviCvdBuf.Length);
            Array.Clear(_inertiaCloseRaw, 0, _inertiaCloseRaw.Length);
            Array.Clear(_inertiaCvdRaw, 0, _inertiaCvdRaw.Length);
            Array.Clear(_inertiaCloseBuf, 0, _inertiaCloseBuf.Length);
            Array.Clear(_inertiaCvdBuf, 0, _inertiaCvdBuf.Length);
            Array.Clear(_inertiaXBuf, 0, _inertiaXBuf.Length);
            Array.Clear(_tierBuf, 0, _tierBuf.Length);
            Array.Clear(_dirBuf, 0, _dirBuf.Length);
            Array.Clear(_priceDispBuf, 0, _priceDispBuf.Length);
            Array.Clear(_priceDispAbsBuf, 0, _priceDispAbsBuf.Length);
            Array.Clear(_sessStartBuf, 0, _sessStartBuf.Length);
            // Rendering skips every bar until OnCalculate writes them again.
            _calculatedUpTo = -1;
        }

        /// <summary>
        /// Grows all per-bar buffers to accommodate <paramref name="bar"/>.
        /// Called inside the lock at the top of <see cref="OnCalculate"/>.
        /// </summary>
        private void EnsureBuffers(int bar)
        {
            // Most calls return here, since growth happens only when a bar reaches the current
            // length.
            if (bar < _deltaBuf.Length)
                return;

            // Doubling keeps resizes rare: bar 4096 on 4096-long arrays gives 8192. The bar + 1
            // term covers any larger jump.
            int newSize = Math.Max(bar + 1, _deltaBuf.Length * 2);
            // Array.Resize copies the contents into a new array and replaces the field, which is
            // why OnRender reads these fields only inside the lock.
            Array.Resize(ref _deltaBuf,    newSize);
            Array.Resize(ref _rollingBuf,  newSize);
            Array.Resize(ref _meanAbsBuf,  newSize);
            Array.Resize(ref _openBuf,     newSize);
            Array.Resize(ref _highBuf,     newSize);
            Array.Resize(ref _lowBuf,      newSize);
            Array.Resize(ref _closeBuf,    newSize);
            Array.Resize(ref _volumeBuf,   newSize);
            Array.Resize(ref _ticksBuf,    newSize);
            Array.Resize(ref _timeBuf,     newSize);
            Array.Resize(ref _cvdBuf,      newSize);
            Array.Resize(ref _cvdOpenBuf,  newSize);
            Array.Resize(ref _cvdHighBuf,  newSize);
            Array.Resize(ref _cvdLowBuf,   newSize);
            Array.Resize(ref _rviCloseBuf, newSize);
            Array.Resize(ref _rviCvdBuf,   newSize);
            Array.Resize(ref _inertiaCloseRaw, newSize);
            Array.Resize(ref _inertiaCvdRaw, newSize);
            Array.Resize(ref _inertiaCloseBuf, newSize);
            Array.Resize(ref _inertiaCvdBuf, newSize);
            Array.Resize(ref _inertiaXBuf,     newSize);
            Array.Resize(ref _tierBuf,         newSize);
            Array.Resize(ref _dirBuf,          newSize);
            Array.Resize(ref _priceDispBuf,    newSize);
            Array.Resize(ref _priceDispAbsBuf, newSize);
            Array.Resize(ref _sessStartBuf,    newSize);
        }
    }
}
