/*
 * Colors each candle by how its rolling delta sum compares with the recent average size of that
 * sum, and marks bars where a composite oscillator is stretched far from its recent mean with a
 * tiered glow. OnCalculate runs per bar and fills a set of parallel arrays indexed by bar number:
 * raw candle values, session CVD and its synthetic candles, two RVI series, their
 * regression/deviation ratios, z-scores, the blended oscillator, and finally a tier and a
 * direction. OnRender later reads only four of those arrays per visible bar and draws the wicks,
 * body outline, direction stripe, glow gradient and an optional forward marker. Both sides take
 * the same lock, because the arrays can be swapped for larger copies while drawing is in progress.
 */
namespace CALREVIK.Indicators
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Drawing;
    using System.Linq;
    using ATAS.Indicators;
    using OFT.Attributes;
    using OFT.Rendering.Context;
    using OFT.Rendering.Tools;

    /// <summary>
    /// Indicator that replaces the platform's candle drawing with its own custom rendering, driven
    /// by per-bar values computed in OnCalculate.
    /// </summary>
    [DisplayName("ZENNETRA Delta Candles x InertiaTick")]
    [Category("CALREVIK")]
    [Description(
        "ZENNETRA Delta Candles base coloring PLUS tiered Inertia V2 overextension glow.\n\n" +
        "Inertia X composite combines price + CVD + volume + tick density + trade-size quality " +
        "into a single oscillator, then renders three glow intensity tiers based on how strongly " +
        "the threshold is exceeded:\n\n" +
        "• Bright glow → strongest signal (top 0.4% of bars)\n" +
        "• Medium glow → standard signal (≈old Mode C)\n" +
        "• Dim glow    → context cue (real edge but lower confidence)\n\n" +
        "Top glow (amber)    = overextended UP   — short-side context\n" +
        "Bottom glow (cyan)  = overextended DOWN — long-side timing edge\n\n" +
        "Optional 7-bar timeout marker on bottom-glow bars: 91% of ≥4pt upside reversals arrive " +
        "within 7 bars after a glow per 4-year NQ backtest.\n\n" +
        "By mitemex — discord.gg/mitemex"
    )]
    [HelpLink("https://indicators.mitemex.example/zennetra-delta-candles-inertia")]
    public class DeltaCandlesInertia : Indicator
    {
        // ═══════════════ Buffer management (proactive growth) ═══════════════
        private const int InitialBufferSize = 4096;

        // ═══════════════ Storage ═══════════════
        private readonly PaintbarsDataSeries _paintBars = new PaintbarsDataSeries("Paint");
        /// <summary>
        /// Guards every buffer read and write; EnsureBuffers replaces the array references, so
        /// OnRender reads its values under this lock to avoid seeing a half-resized set.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// All arrays below are parallel and indexed by bar number; they are always grown together,
        /// with _deltaBuf.Length serving as the reference size.
        /// </summary>
        private decimal[] _deltaBuf        = new decimal[InitialBufferSize];
        private decimal[] _rollingBuf      = new decimal[InitialBufferSize];
        private decimal[] _meanAbsBuf      = new decimal[InitialBufferSize];

        // Candle data
        private decimal[] _openBuf    = new decimal[InitialBufferSize];
        private decimal[] _highBuf    = new decimal[InitialBufferSize];
        private decimal[] _lowBuf     = new decimal[InitialBufferSize];
        private decimal[] _closeBuf   = new decimal[InitialBufferSize];
        private decimal[] _volumeBuf  = new decimal[InitialBufferSize];
        private decimal[] _ticksBuf   = new decimal[InitialBufferSize];
        private DateTime[] _timeBuf   = new DateTime[InitialBufferSize];

        // Cumulative session CVD (resets per trading day)
        private decimal[] _cvdBuf     = new decimal[InitialBufferSize];
        /// <summary>
        /// Synthetic CVD candles: open is the CVD carried in from the previous bar, close is
        /// _cvdBuf, and high/low are simply the larger and smaller of those two values.
        /// </summary>
        private decimal[] _cvdOpenBuf = new decimal[InitialBufferSize];
        private decimal[] _cvdHighBuf = new decimal[InitialBufferSize];
        private decimal[] _cvdLowBuf  = new decimal[InitialBufferSize];

        // Inertia composite intermediates
        private decimal[] _rviCloseBuf    = new decimal[InitialBufferSize];
        private decimal[] _rviCvdBuf      = new decimal[InitialBufferSize];
        /// <summary>
        /// Raw values are the regression end value of an RVI divided by the standard deviation of
        /// its source series; the matching Buf arrays hold their z-scores.
        /// </summary>
        private decimal[] _inertiaCloseRaw = new decimal[InitialBufferSize];
        private decimal[] _inertiaCvdRaw   = new decimal[InitialBufferSize];
        private decimal[] _inertiaCloseBuf = new decimal[InitialBufferSize];
        private decimal[] _inertiaCvdBuf   = new decimal[InitialBufferSize];
        private decimal[] _inertiaXBuf     = new decimal[InitialBufferSize];

        // Per-bar derived signal — tier (0/1/2/3) and direction (+1 top / -1 bottom / 0 inert)
        private byte[]  _tierBuf    = new byte[InitialBufferSize];
        /// <summary>
        /// The tier is 0 for no glow and 1 to 3 for dim, med and bright; a positive direction
        /// selects the top glow and a negative one the bottom glow.
        /// </summary>
        private sbyte[] _dirBuf     = new sbyte[InitialBufferSize];

        /// <summary>
        /// Highest bar fully computed since the last reset; OnRender skips any bar above it, so it
        /// never draws from half-written slots.
        /// </summary>
        private volatile int _calculatedUpTo = -1;

        // ═══════════════ DELTA panel parameters ═══════════════
        private int _period = 15;
        /// <summary>
        /// Number of rolling-sum values averaged, in absolute value, to form the scale that
        /// ComputeColor measures each bar against.
        /// </summary>
        private int _lookbackPeriod = 60;
        /// <summary>
        /// Both of these multiply the mean absolute rolling delta: below neutral × mean the bar
        /// uses the neutral color, and at or above max × mean it uses the full strong color.
        /// </summary>
        private decimal _neutralFraction = 0.15m;
        private decimal _maxMultiplier = 2.0m;

        private Color _bullSoft   = Color.FromArgb(136, 255, 255, 255);
        private Color _bullStrong = Color.FromArgb(255, 255, 255, 255);
        private Color _bearSoft   = Color.FromArgb(255,  80,  87,  87);
        private Color _bearStrong = Color.FromArgb(255,  36,  36,  37);
        private Color _neutral    = Color.FromArgb(158, 255, 255,   0);

        private decimal _gradientPower = 0.7m;
        private Color   _bodyFill      = Color.FromArgb(0, 0, 0, 0);

        private decimal _stripeFraction = 0.9m;
        private int     _minStripeTicks = 1;

        // ═══════════════ INERTIA V2 GLOW (tiered) ═══════════════
        private bool    _enableGlow             = true;

        // Inertia X math periods
        private int _rviPeriod         = 10;
        private int _linRegPeriod      = 14;
        private int _stdDevPeriod      = 10;
        private int _zWindow           = 50;
        private int _orderflowAvgWindow = 50;
        private decimal _alphaBlend    = 0.6m;             // 0=delta only, 1=price only

        // V2 tier thresholds (|Inertia X| z-score)
        private decimal _dimThreshold   = 1.2m;
        /// <summary>
        /// A bar takes the highest tier whose threshold its |Inertia X| reaches; nothing keeps
        /// these three thresholds in ascending order, so the order of the checks in OnCalculate
        /// decides the result.
        /// </summary>
        private decimal _medThreshold   = 1.7m;
        private decimal _brightThreshold= 2.4m;

        // Glow rendering
        private decimal _glowCoverage   = 0.33m;
        /// <summary>
        /// Upper bound on the number of bands in each glow; the renderer also caps it at the glow's
        /// pixel height and never uses fewer than two.
        /// </summary>
        private int     _gradientSteps  = 8;
        private int     _alphaDim       = 80;
        private int     _alphaMed       = 160;
        private int     _alphaBright    = 230;
        /// <summary>
        /// Applied only to top glows (positive direction); for example, the med alpha of 160 × 0.5
        /// gives a base alpha of 80.
        /// </summary>
        private decimal _shortAlphaScale= 0.5m;

        // Glow color per direction
        private Color   _topGlowColor   = Color.FromArgb(255, 245, 158, 11);   // amber
        private Color   _bottomGlowColor= Color.FromArgb(255,  34, 211, 238);  // cyan

        // 7-bar timeout marker on Long-side glow bars
        private bool    _showTimeoutMarker = true;
        /// <summary>
        /// The marker is drawn this many bars to the right of the glowing bar, at that bar's x
        /// position.
        /// </summary>
        private int     _timeoutBars       = 7;
        private Color   _markerColor       = Color.FromArgb(204,  34, 211, 238);

        /// <summary>
        /// Puts the paint-bar series in slot 0 and subscribes to the final drawing layout, so
        /// OnRender is called to draw the candles above the price chart.
        /// </summary>
        public DeltaCandlesInertia()
            : base(true)
        {
            // Becomes the indicator's main series; OnCalculate sets it to transparent for every
            // bar.
            DataSeries[0] = _paintBars;
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
            DrawAbovePrice = true;
        }

        // ═══════════════ PROPERTIES ═══════════════
        [Display(GroupName = "Delta", Name = "Period (bars to sum)", Order = 10)]
        [Range(1, 500)]
        public int Period
        {
            get => _period;
            // Each setter stores the value, clamped where the code shows a clamp, and then calls
            // RecalculateValues. Some code floors differ from the Range attributes; for example,
            // Period accepts any value from 1 upward.
            set { _period = Math.Max(1, value); RecalculateValues(); }
        }

        /// <summary>
        /// Because every property setter ends the same way, changing any one of them, including
        /// colors that only affect drawing, also calls RecalculateValues.
        /// </summary>
        [Display(GroupName = "Adaptive Thresholds", Name = "Lookback period (bars for avg delta)", Order = 20)]
        [Range(5, 500)]
        public int LookbackPeriod
        {
            get => _lookbackPeriod;
            set { _lookbackPeriod = Math.Max(5, value); RecalculateValues(); }
        }

        [Display(GroupName = "Adaptive Thresholds", Name = "Neutral zone (× avg delta)", Order = 21)]
        [Range(0.0, 0.5)]
        public decimal NeutralFraction
        {
            get => _neutralFraction;
            set { _neutralFraction = Math.Max(0m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Adaptive Thresholds", Name = "Max intensity (× avg delta)", Order = 22)]
        [Range(0.5, 10.0)]
        public decimal MaxMultiplier
        {
            get => _maxMultiplier;
            set { _maxMultiplier = Math.Max(0.5m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Colors", Name = "Bull: soft (low delta)", Order = 30)]
        public Color BullSoft { get => _bullSoft; set { _bullSoft = value; RecalculateValues(); } }

        [Display(GroupName = "Colors", Name = "Bull: strong (high delta)", Order = 31)]
        public Color BullStrong { get => _bullStrong; set { _bullStrong = value; RecalculateValues(); } }

        [Display(GroupName = "Colors", Name = "Bear: soft (low delta)", Order = 32)]
        public Color BearSoft { get => _bearSoft; set { _bearSoft = value; RecalculateValues(); } }

        [Display(GroupName = "Colors", Name = "Bear: strong (high delta)", Order = 33)]
        public Color BearStrong { get => _bearStrong; set { _bearStrong = value; RecalculateValues(); } }

        [Display(GroupName = "Colors", Name = "Neutral (near-zero delta)", Order = 34)]
        public Color Neutral { get => _neutral; set { _neutral = value; RecalculateValues(); } }

        [Display(GroupName = "Gradient", Name = "Power curve (<1 = stronger colors sooner)", Order = 40)]
        [Range(0.1, 4.0)]
        public decimal GradientPower
        {
            get => _gradientPower;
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
            set { _stripeFraction = Math.Max(0.05m, Math.Min(1.0m, value)); RecalculateValues(); }
        }

        [Display(GroupName = "Direction Stripe", Name = "Minimum stripe height (ticks)", Order = 61)]
        [Range(0, 20)]
        public int MinStripeTicks
        {
            get => _minStripeTicks;
            set { _minStripeTicks = Math.Max(0, value); RecalculateValues(); }
        }

        // ═══════════════ Inertia V2 glow — main toggle ═══════════════
        [Display(GroupName = "Inertia V2 Glow", Name = "Enable glow", Order = 70)]
        public bool EnableGlow
        {
            get => _enableGlow;
            set { _enableGlow = value; RecalculateValues(); }
        }

        // ── Tier thresholds ──
        [Display(GroupName = "Inertia V2 Glow", Name = "Dim threshold (|z|, low confidence)", Description = "Glow appears at this |z| with reduced opacity. Backtest default 1.2.", Order = 71)]
        [Range(0.5, 5.0)]
        public decimal DimThreshold
        {
            get => _dimThreshold;
            // The code floor here is 0.1, below the attribute's lower bound of 0.5; the med and
            // bright setters use the same floor.
            set { _dimThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Med threshold (|z|, standard)", Description = "Standard-opacity glow at this |z|. Backtest default 1.7 (≈old Mode C).", Order = 72)]
        [Range(0.5, 5.0)]
        public decimal MedThreshold
        {
            get => _medThreshold;
            set { _medThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Bright threshold (|z|, highest confidence)", Description = "Full-opacity glow at this |z|. Backtest default 2.4.", Order = 73)]
        [Range(0.5, 6.0)]
        public decimal BrightThreshold
        {
            get => _brightThreshold;
            set { _brightThreshold = Math.Max(0.1m, value); RecalculateValues(); }
        }

        // ── Glow color per direction ──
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

        // ── Glow render params ──
        [Display(GroupName = "Inertia V2 Glow", Name = "Glow coverage (% of body)", Order = 76)]
        [Range(0.1, 0.9)]
        public decimal GlowCoverage
        {
            get => _glowCoverage;
            // Clamped to between 0.05 and 0.95 of the body height; OnRender still makes each glow
            // at least one pixel tall.
            set { _glowCoverage = Math.Max(0.05m, Math.Min(0.95m, value)); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — dim tier (0-255)", Order = 77)]
        [Range(0, 255)]
        public int AlphaDim { get => _alphaDim; set { _alphaDim = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — med tier (0-255)", Order = 78)]
        [Range(0, 255)]
        public int AlphaMed { get => _alphaMed; set { _alphaMed = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Alpha — bright tier (0-255)", Order = 79)]
        [Range(0, 255)]
        public int AlphaBright { get => _alphaBright; set { _alphaBright = Math.Clamp(value, 0, 255); RecalculateValues(); } }

        [Display(GroupName = "Inertia V2 Glow", Name = "Short-side opacity scale (top glows)", Description = "Multiplier on top-glow alpha. Shorts have weaker edge per backtest — default 0.5 dims them.", Order = 80)]
        [Range(0.0, 1.0)]
        public decimal ShortAlphaScale
        {
            get => _shortAlphaScale;
            set { _shortAlphaScale = Math.Clamp(value, 0m, 1m); RecalculateValues(); }
        }

        [Display(GroupName = "Inertia V2 Glow", Name = "Gradient steps", Order = 81)]
        [Range(2, 32)]
        public int GradientSteps
        {
            get => _gradientSteps;
            // Clamped to between 2 and 32, which matches the attribute range.
            set { _gradientSteps = Math.Max(2, Math.Min(32, value)); RecalculateValues(); }
        }

        // ── Inertia X math periods ──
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

        // ── 7-bar timeout marker (bottom-glow context) ──
        [Display(GroupName = "7-Bar Timeout Marker", Name = "Show marker on bottom-glow bars", Description = "91% of ≥4pt upside reversals after a Long-side glow arrive within 7 bars (4yr NQ backtest).", Order = 100)]
        public bool ShowTimeoutMarker
        {
            get => _showTimeoutMarker;
            set { _showTimeoutMarker = value; RecalculateValues(); }
        }

        [Display(GroupName = "7-Bar Timeout Marker", Name = "Timeout (bars forward)", Order = 101)]
        [Range(1, 60)]
        public int TimeoutBars
        {
            get => _timeoutBars;
            // Clamped to between 1 and 60 bars forward.
            set { _timeoutBars = Math.Max(1, Math.Min(60, value)); RecalculateValues(); }
        }

        [Display(GroupName = "7-Bar Timeout Marker", Name = "Marker color", Order = 102)]
        public Color MarkerColor
        {
            get => _markerColor;
            set { _markerColor = value; RecalculateValues(); }
        }

        // ═══════════════ CALCULATE ═══════════════
        protected override void OnCalculate(int bar, decimal value)
        {
            // A missing candle only clears the paint color and returns, leaving that bar's buffer
            // slots and _calculatedUpTo unchanged.
            var candle = GetCandle(bar);
            if (candle == null)
            {
                _paintBars[bar] = Color.Transparent;
                return;
            }

            lock (_lock)
            {
                // Bar 0 marks a full recalculation, so every buffer is zeroed and the computed
                // high-water mark goes back to -1 before anything is rebuilt.
                if (bar == 0)
                    ResetAllBuffers();

                // Must run before any indexed write, because the arrays start at a fixed size and
                // bar can pass their length.
                EnsureBuffers(bar);

                _deltaBuf[bar] = candle.Delta;

                // ── DELTA rolling sum ──
                int rollingStart = Math.Max(0, bar - _period + 1);
                // Sums delta over the last _period bars including this one, or over fewer near the
                // start; for example, at bar 3 with period 15 the window covers bars 0 to 3, which
                // is four deltas.
                decimal rollingSum = 0;
                for (int i = rollingStart; i <= bar; i++)
                    rollingSum += _deltaBuf[i];
                _rollingBuf[bar] = rollingSum;

                // ── MEAN ABS rolling DELTA avg ──
                int lookbackStart = Math.Max(0, bar - _lookbackPeriod + 1);
                // Averages the absolute value of the rolling sums, not of the single-bar deltas,
                // over up to _lookbackPeriod bars. absCount is always at least 1 here, so the zero
                // fallback is never reached.
                decimal absSum = 0;
                int absCount = 0;
                for (int i = lookbackStart; i <= bar; i++)
                {
                    absSum += Math.Abs(_rollingBuf[i]);
                    absCount++;
                }
                _meanAbsBuf[bar] = absCount > 0 ? absSum / absCount : 0m;

                // ── Cache candle data ──
                _openBuf[bar] = candle.Open;
                _highBuf[bar] = candle.High;
                _lowBuf[bar]  = candle.Low;
                _closeBuf[bar]= candle.Close;
                _volumeBuf[bar]= candle.Volume;
                // A floor of 1 keeps the tick count usable later as a divisor, both in the tick
                // weight and in the volume-per-tick quality.
                _ticksBuf[bar] = Math.Max(1m, candle.Ticks);
                _timeBuf[bar]  = candle.Time;

                // ── Session-reset cumulative CVD ──
                bool newDay = bar == 0 || _timeBuf[bar].Date != _timeBuf[bar - 1].Date;
                // A new day is detected by a change of calendar date in candle.Time between
                // consecutive bars; CVD then starts again from zero plus this bar's delta.
                decimal prevCvd = newDay ? 0m : _cvdBuf[bar - 1];
                _cvdBuf[bar] = prevCvd + candle.Delta;

                // The CVD "open" is the previous bar's CVD, or zero on the first bar of a new day,
                // so that bar's CVD range starts from the reset and not the prior session's close.
                decimal cvdO = bar > 0 ? prevCvd : _cvdBuf[bar]; // open ≈ prev close
                _cvdOpenBuf[bar] = cvdO;
                // Since high and low are just the larger and smaller of open and close, the CVD
                // candle has no wicks, and its high−low equals |close−open|.
                _cvdHighBuf[bar] = Math.Max(cvdO, _cvdBuf[bar]);
                _cvdLowBuf[bar]  = Math.Min(cvdO, _cvdBuf[bar]);

                // ── Inertia X composite components ──
                _rviCloseBuf[bar] = ComputeRvi(_openBuf, _highBuf, _lowBuf, _closeBuf, bar, _rviPeriod);
                // The same RVI kernel runs on the synthetic CVD candles, so price and cumulative
                // delta go through identical math before they are blended.
                _rviCvdBuf[bar]   = ComputeRvi(_cvdOpenBuf, _cvdHighBuf, _cvdLowBuf, _cvdBuf, bar, _rviPeriod);

                // Inertia = LinReg(value,N).end / StdDev(value,N)
                decimal linReg1 = LinRegEnd(_rviCloseBuf, bar, _linRegPeriod);
                // The deviation is taken from the raw close and CVD series, not from the RVI
                // series being regressed. A zero deviation, including the first bar of any window,
                // gives a raw inertia of 0.
                decimal std1    = StdDev(_closeBuf, bar, _stdDevPeriod);
                _inertiaCloseRaw[bar] = std1 > 0 ? linReg1 / std1 : 0m;

                decimal linReg2 = LinRegEnd(_rviCvdBuf, bar, _linRegPeriod);
                decimal std2    = StdDev(_cvdBuf, bar, _stdDevPeriod);
                _inertiaCvdRaw[bar] = std2 > 0 ? linReg2 / std2 : 0m;

                // Z-score over _zWindow
                _inertiaCloseBuf[bar] = ZScore(_inertiaCloseRaw, bar, _zWindow);
                // ZScore returns 0 until at least 10 raw values exist, so no bar before bar 9 can
                // reach any glow tier.
                _inertiaCvdBuf[bar]   = ZScore(_inertiaCvdRaw,   bar, _zWindow);

                // Orderflow weights
                decimal volWeight  = ComputeVolumeWeight(bar);
                // Each weight is 1 until five bars exist; after that, volume and tick count scale
                // the signal up or down, and the quality gate can cut it to 60%.
                decimal tickWeight = ComputeTickWeight(bar);
                decimal qualityGate= ComputeQualityGate(bar);

                // Example: alpha 0.6, close z 2.0, CVD z 1.0 gives a blend of 1.6. With a volume
                // weight of 2.0, a tick weight of 1.0 and a quality gate of 0.6, Inertia X is
                // 1.92, which makes the bar med tier with a positive direction.
                decimal blended = _alphaBlend * _inertiaCloseBuf[bar] + (1m - _alphaBlend) * _inertiaCvdBuf[bar];
                _inertiaXBuf[bar] = blended * volWeight * tickWeight * qualityGate;

                // ── Classify V2 tier and direction ──
                decimal absX = Math.Abs(_inertiaXBuf[bar]);
                // The thresholds are checked from bright down to dim, and each is inclusive, so
                // |X| exactly 1.7 with the defaults is med.
                if (absX >= _brightThreshold)      _tierBuf[bar] = 3;   // Bright
                else if (absX >= _medThreshold)    _tierBuf[bar] = 2;   // Med
                else if (absX >= _dimThreshold)    _tierBuf[bar] = 1;   // Dim
                else                                _tierBuf[bar] = 0;   // No glow

                // A value of exactly zero gives direction 0, which OnRender treats as no glow even
                // when the tier is above zero.
                _dirBuf[bar] = _inertiaXBuf[bar] > 0 ? (sbyte)1
                             : _inertiaXBuf[bar] < 0 ? (sbyte)-1
                             : (sbyte)0;

                // Only moves forward; on a recalculation from bar 0 it has already been reset to
                // -1 by ResetAllBuffers.
                if (bar > _calculatedUpTo)
                    _calculatedUpTo = bar;
            }

            // Set for every computed bar, so the only coloring seen comes from OnRender's custom
            // drawing.
            _paintBars[bar] = Color.Transparent;
        }

        // ═══════════════ RENDER ═══════════════
        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Draws each visible bar that has already been computed, using the delta color for the
            // outline and stripe and the tier and direction for the glow.
            if (ChartInfo == null)
                return;

            // Falls back to 0.25 when instrument info is missing or reports a non-positive tick
            // size; the value is used only to turn MinStripeTicks into pixels.
            decimal tickSize = InstrumentInfo?.TickSize ?? 0.25m;
            if (tickSize <= 0) tickSize = 0.25m;
            // Measured once per render, from the pixel distance of one tick near the middle of the
            // visible price range.
            decimal tickPxHeight = GetTickSizePx(tickSize);

            // Bar width is rounded and floored at 1 pixel, so x2 = x + bw − 1 is the rightmost
            // pixel column of the bar.
            int bw = Math.Max(1, (int)Math.Round(ChartInfo.PriceChartContainer.BarsWidth));
            int firstBar = FirstVisibleBarNumber;
            int lastBar  = LastVisibleBarNumber;
            // Read once, so one frame uses a single consistent limit even while OnCalculate keeps
            // advancing.
            int snap     = _calculatedUpTo;

            Color lastColor = Color.Empty;
            RenderPen rp = new RenderPen(Color.White);

            for (int bar = firstBar; bar <= lastBar; bar++)
            {
                // Bars that are visible but not yet calculated are skipped rather than drawn with
                // zeroed buffer values.
                if (bar > snap) continue;

                var candle = GetCandle(bar);
                if (candle == null) continue;

                decimal rolling, meanAbs;
                byte tier;
                sbyte dir;

                lock (_lock)
                {
                    // The bounds check runs inside the lock so it is checked against the same
                    // array instance the values are then read from.
                    if (bar < 0 || bar >= _rollingBuf.Length) continue;
                    rolling = _rollingBuf[bar];
                    meanAbs = _meanAbsBuf[bar];
                    tier    = _tierBuf[bar];
                    dir     = _dirBuf[bar];
                }

                Color color = ComputeColor(rolling, meanAbs);
                // A new pen is created only when the color differs from the previous bar's color,
                // so runs of same-colored bars share one pen.
                if (color != lastColor)
                {
                    rp = new RenderPen(color);
                    lastColor = color;
                }

                int x  = ChartInfo.GetXByBar(bar);
                int x2 = x + bw - 1;
                int midX = x + bw / 2;

                int yHigh  = ChartInfo.GetYByPrice(candle.High,  false);
                int yLow   = ChartInfo.GetYByPrice(candle.Low,   false);
                int yOpen  = ChartInfo.GetYByPrice(candle.Open,  false);
                int yClose = ChartInfo.GetYByPrice(candle.Close, false);

                // Screen y grows downward, so bodyTop is the smaller y value; the wicks below are
                // drawn only when the high lies above the body or the low below it.
                int bodyTop    = Math.Min(yOpen, yClose);
                int bodyBot    = Math.Max(yOpen, yClose);
                int bodyHeight = bodyBot - bodyTop;

                // ── Wick + body (delta-adaptive) ──
                if (yHigh < bodyTop)
                    context.DrawLine(rp, midX, yHigh, midX, bodyTop);
                if (yLow > bodyBot)
                    context.DrawLine(rp, midX, bodyBot, midX, yLow);

                // A body of zero pixel height is drawn as a single horizontal line. Otherwise the
                // optional fill is drawn first, then the four-sided outline, then the stripe on
                // top.
                if (bodyHeight > 0)
                {
                    if (_bodyFill.A > 0)
                        context.FillRectangle(_bodyFill, new Rectangle(x, bodyTop, bw, bodyHeight));

                    context.DrawLine(rp, x, bodyTop, x2, bodyTop);
                    context.DrawLine(rp, x, bodyBot, x2, bodyBot);
                    context.DrawLine(rp, x, bodyTop, x, bodyBot);
                    context.DrawLine(rp, x2, bodyTop, x2, bodyBot);

                    // Example: a 40 px body at fraction 0.9 gives 36 px; a 1-tick minimum at 8 px
                    // per tick gives 8 px; the larger value, 36 px, is used, and the result never
                    // exceeds the body height.
                    int minStripePx = (int)(_minStripeTicks * tickPxHeight);
                    int stripeHeight = Math.Max((int)(bodyHeight * _stripeFraction), minStripePx);
                    stripeHeight = Math.Min(stripeHeight, bodyHeight);

                    // Up candles get the stripe anchored to the bottom edge of the body, and all
                    // other candles get it anchored to the top edge.
                    if (candle.Close > candle.Open)
                        context.FillRectangle(color, new Rectangle(x, bodyBot - stripeHeight,
                            bw, stripeHeight));
                    else
                        context.FillRectangle(color, new Rectangle(x, bodyTop, bw, stripeHeight));
                }
                else
                {
                    // Flat bodies get no stripe or glow, only this line in the delta color.
                    context.DrawLine(rp, x, bodyTop, x2, bodyTop);
                }

                // ── INERTIA V2 GLOW render ──
                if (_enableGlow && tier > 0 && dir != 0 && bodyHeight >= 3)
                {
                    // Tier 1, and any other value the switch does not name, falls to the dim
                    // alpha.
                    int baseAlpha = tier switch
                    {
                        2 => _alphaMed,
                        3 => _alphaBright,
                        _ => _alphaDim
                    };
                    // Short side gets reduced opacity
                    if (dir > 0) baseAlpha = (int)Math.Round(baseAlpha * (double)_shortAlphaScale);

                    // Top glows use amber-side settings and the short scale; bottom glows keep
                    // their full tier alpha.
                    Color glowBase = dir > 0 ? _topGlowColor : _bottomGlowColor;
                    // Example: a 100 px body at coverage 0.33 gives 33 px of glow; with 8 steps
                    // each band is ceil(33/8) = 5 px tall, and bands start every 4 px, so
                    // neighboring bands overlap slightly.
                    int totalGlowHeight = Math.Max(1, (int)(bodyHeight * _glowCoverage));
                    int steps = Math.Min(_gradientSteps, totalGlowHeight);
                    if (steps < 2) steps = 2;

                    for (int s = 0; s < steps; s++)
                    {
                        // t runs from 0 on the first band to 1 on the last, so alpha changes
                        // quadratically across the bands.
                        double t = (double)s / (steps - 1);
                        double a;
                        int rectY;
                        int rectHeight = Math.Max(1, (int)Math.Ceiling((double)totalGlowHeight / steps));

                        if (dir > 0)
                        {
                            // Top glow is brightest at the top edge of the body and fades
                            // downward; with a base alpha of 80, the first band gets 80 and the
                            // last gets 0.
                            a = 1.0 - (t * t);
                            rectY = bodyTop + (int)(s * (double)totalGlowHeight / steps);
                        }
                        else
                        {
                            // Bottom glow starts faint at 0 and reaches full base alpha on the
                            // band that touches the bottom edge of the body.
                            a = t * t;
                            rectY = bodyBot - totalGlowHeight + (int)(s * (double)totalGlowHeight / steps);
                        }

                        int alpha = (int)Math.Round(a * baseAlpha);
                        alpha = Math.Clamp(alpha, 0, 255);
                        // Bands that would be nearly invisible are skipped rather than drawn.
                        if (alpha < 5) continue;

                        Color glowColor = Color.FromArgb(alpha, glowBase.R, glowBase.G, glowBase.B);
                        context.FillRectangle(glowColor, new Rectangle(x, rectY, bw, rectHeight));
                    }

                    // ── 7-bar timeout marker (Long-side glow only, Med+ tier) ──
                    if (_showTimeoutMarker && dir < 0 && tier >= 2)
                    {
                        // GetXByBar is called for a bar that may lie past the last bar on the
                        // chart; the marker is centered within that bar's width.
                        int fwd = bar + _timeoutBars;
                        int markerX = ChartInfo.GetXByBar(fwd) + bw / 2;
                        // markerH is an absolute y value, not a height; the dashed line spans from
                        // 2 to 14 px below the body.
                        int markerY = bodyBot + 2;
                        int markerH = bodyBot + 14;

                        // Dashed vertical line (2px on, 2px off)
                        for (int dy = markerY; dy < markerH; dy += 4)
                        {
                            // Dashes start every 4 px and are 2 px long, which gives three dashes
                            // at offsets 2, 6 and 10 below the body.
                            int segH = Math.Min(2, markerH - dy);
                            context.FillRectangle(_markerColor, new Rectangle(markerX, dy, 1, segH));
                        }

                        // Upward triangle pointing at marker
                        Point[] tri = new Point[]
                        {
                            new Point(markerX - 3, markerH),
                            new Point(markerX + 3, markerH),
                            new Point(markerX, markerH - 5)
                        };
                        // The triangle's base sits at the lower end of the dashes and its tip 5 px
                        // above the base, so it points up toward the line.
                        context.FillPolygon(_markerColor, tri);
                    }
                }
            }
        }

        // ═══════════════ COLOR COMPUTE (delta panel) ═══════════════
        private Color ComputeColor(decimal rollingDelta, decimal meanAbsDelta)
        {
            // Maps the rolling delta to a color. Zero or inverted bounds, or a magnitude inside
            // the neutral band, return the neutral color; otherwise the sign picks the bull or
            // bear pair and the magnitude picks the point between soft and strong.
            decimal absDelta = Math.Abs(rollingDelta);
            decimal neutralThresh = meanAbsDelta * _neutralFraction;
            decimal maxThresh     = meanAbsDelta * _maxMultiplier;

            // Covers a zero mean, for example on the very first bars, and a neutral fraction at or
            // above the max multiplier, either of which would make the range zero or negative.
            if (maxThresh <= 0m || maxThresh <= neutralThresh)
                return _neutral;
            if (absDelta <= neutralThresh)
                return _neutral;

            decimal range = maxThresh - neutralThresh;
            // Example: mean 100 gives bounds 15 and 200; a rolling delta of +107.5 gives t = 92.5
            // / 185 = 0.5, and 0.5^0.7 ≈ 0.616, so the bull alpha moves from 136 to about 209.
            decimal t     = (absDelta - neutralThresh) / range;
            if (t > 1m) t = 1m;

            // Floored at 0.1 here even though the GradientPower setter does not clamp; exponents
            // below 1 push colors toward the strong end sooner.
            double power = (double)Math.Max(0.1m, _gradientPower);
            float tLin  = (float)Math.Pow((double)t, power);

            // Only a positive rolling delta is bull; negative values use the bear pair.
            if (rollingDelta > 0)
                return LerpColor(_bullSoft, _bullStrong, tLin);
            return LerpColor(_bearSoft, _bearStrong, tLin);
        }

        private static Color LerpColor(Color a, Color b, float t)
        {
            // Interpolates all four channels, including alpha, and rounds and clamps each one; t
            // values outside 0 to 1 return an endpoint unchanged.
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            return Color.FromArgb(
                Math.Clamp((int)Math.Round(a.A + (b.A - a.A) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.R + (b.R - a.R) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.G + (b.G - a.G) * t), 0, 255),
                Math.Clamp((int)Math.Round(a.B + (b.B - a.B) * t), 0, 255));
        }

        // ═══════════════ HELPERS ═══════════════
        private decimal GetTickSizePx(decimal tickSize)
        {
            // Returns the pixel height of one tick, or 1 when there is no chart, when the
            // measurement is zero, or when any call throws.
            if (ChartInfo == null) return 1m;
            try
            {
                // Measures at the midpoint of the container's high and low, so a non-linear price
                // scale is sampled where the bars most likely sit.
                var pcc = ChartInfo.PriceChartContainer;
                decimal refPrice = (pcc.High + pcc.Low) / 2m;
                int yRef = ChartInfo.GetYByPrice(refPrice, false);
                int yTk  = ChartInfo.GetYByPrice(refPrice + tickSize, false);
                decimal px = Math.Abs(yRef - yTk);
                return px > 0m ? px : 1m;
            }
            catch { return 1m; }
        }

        // ═══════════════ Inertia X math kernels ═══════════════

        private static decimal ComputeRvi(decimal[] o, decimal[] h, decimal[] l, decimal[] c, int bar, int n)
        {
            // Averages (close−open)/(high−low) over up to n bars, where each part is smoothed by
            // WeightedNumDen. If the current bar's smoothed range is zero the result is 0, and
            // bars with a zero range are left out of the average.
            decimal den = WeightedNumDen(h, l, bar);
            if (den == 0m) return 0m;

            // RVI = SMA(num / den, n) for current bar, n-bar window
            int start = Math.Max(0, bar - n + 1);
            decimal sumRatio = 0;
            int cnt = 0;
            for (int i = start; i <= bar; i++)
            {
                decimal bn = WeightedNumDen(c, o, i);
                decimal bd = WeightedNumDen(h, l, i);
                if (bd != 0m) { sumRatio += bn / bd; cnt++; }
            }
            // cnt is zero only when every bar in the window has a zero smoothed range.
            if (cnt <= 0) return 0m;
            return sumRatio / cnt;
        }

        /// <summary>OLS linear regression — returns the fitted value at the last bar of the window.</summary>
        private static decimal LinRegEnd(decimal[] arr, int bar, int period)
        {
            // Fits y against x = 0..N−1 over up to period values. Example: values 1, 2, 4 give a
            // slope of 1.5 and an intercept of 0.833, so the end value is 3.833. With fewer than
            // two values, the value itself is returned.
            int start = Math.Max(0, bar - period + 1);
            int N = bar - start + 1;
            if (N < 2) return arr[bar];

            decimal sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            for (int i = 0; i < N; i++)
            {
                decimal x = i;
                decimal y = arr[start + i];
                sumX += x; sumY += y; sumXY += x * y; sumX2 += x * x;
            }
            // With x running over distinct integers and N ≥ 2 this denominator is positive, so the
            // zero check is only a guard.
            decimal denom = N * sumX2 - sumX * sumX;
            if (denom == 0m) return arr[bar];

            decimal slope = (N * sumXY - sumX * sumY) / denom;
            decimal intercept = (sumY - slope * sumX) / N;
            // Value at x = N-1 (last bar of window)
            return slope * (N - 1) + intercept;
        }

        private static decimal StdDev(decimal[] arr, int bar, int period)
        {
            // Population standard deviation, dividing by N rather than N−1, of up to period values
            // ending at bar. It returns 0 below two values, and callers treat 0 as "no ratio".
            int start = Math.Max(0, bar - period + 1);
            int N = bar - start + 1;
            if (N < 2) return 0m;

            decimal sum = 0;
            for (int i = start; i <= bar; i++) sum += arr[i];
            decimal mean = sum / N;
            decimal varSum = 0;
            for (int i = start; i <= bar; i++)
            {
                decimal d = arr[i] - mean;
                varSum += d * d;
            }
            // The square root is taken in double and converted back to decimal, so the result
            // carries double precision.
            decimal variance = varSum / N;
            return (decimal)Math.Sqrt((double)variance);
        }

        /// <summary>Z-score over rolling window — for the current bar only.</summary>
        private static decimal ZScore(decimal[] arr, int bar, int window)
        {
            // Scores the current value against the mean and population deviation of up to window
            // values including itself. It returns 0 with fewer than 10 values or with zero spread,
            // for example when all raw values in the window are 0.
            int start = Math.Max(0, bar - window + 1);
            int N = bar - start + 1;
            if (N < 10) return 0m;

            decimal sum = 0;
            for (int i = start; i <= bar; i++) sum += arr[i];
            decimal mean = sum / N;

            decimal varSum = 0;
            for (int i = start; i <= bar; i++)
            {
                decimal d = arr[i] - mean;
                varSum += d * d;
            }
            decimal variance = varSum / N;
            decimal sd = (decimal)Math.Sqrt((double)variance);
            if (sd == 0m) return 0m;

            // Because the current value is part of its own window, its z-score is bounded by the
            // window size; with 10 values it cannot exceed 3 in magnitude.
            return (arr[bar] - mean) / sd;
        }

        private static decimal WeightedNumDen(decimal[] a, decimal[] b, int bar)
        {
            // Weighted: (a - b) over the last four bars with weights 1, 2, 2, 1, /6
            // With the lookback bars where indices go negative, treat as simple mean of available
            if (bar < 3)
            {
                // For bars 0 to 2 the result is the plain mean of a−b over all bars from index 0,
                // so the first bars are smoothed with equal weights.
                decimal tot = 0; int cnt = 0;
                for (int i = 0; i <= bar; i++) { tot += (a[i] - b[i]); cnt++; }
                return cnt > 0 ? tot / cnt : 0m;
            }
            // The current bar and the bar three back carry weight 1 and the two bars between carry
            // weight 2. Called with close/open it smooths the body, and with high/low it smooths
            // the range.
            return (1m * (a[bar] - b[bar])
                  + 2m * (a[bar - 1] - b[bar - 1])
                  + 2m * (a[bar - 2] - b[bar - 2])
                  + 1m * (a[bar - 3] - b[bar - 3])) / 6m;
        }

        // ═══════════════ Orderflow weights ═══════════════

        private decimal ComputeVolumeWeight(int bar)
        {
            // Example: a bar with 4× the window's average volume gets sqrt(4) = 2. The result is
            // clamped to between 0.3 and 2.5, and it is 1 with fewer than five bars or a
            // non-positive average.
            int start = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int N = bar - start + 1;
            if (N < 5) return 1m;

            decimal sum = 0;
            for (int i = start; i <= bar; i++) sum += _volumeBuf[i];
            decimal avg = N > 0 ? sum / N : 0m;
            if (avg <= 0m) return 1m;

            // The square root softens the effect, so doubling the volume raises the weight only by
            // about 1.41.
            decimal w = (decimal)Math.Sqrt((double)(_volumeBuf[bar] / avg));
            return Math.Clamp(w, 0.3m, 2.5m);
        }

        private decimal ComputeTickWeight(int bar)
        {
            // Same window and clamp as the volume weight, but the ratio is used linearly, so 2×
            // the average tick count gives 2.0.
            int start = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int N = bar - start + 1;
            if (N < 5) return 1m;

            decimal sum = 0;
            for (int i = start; i <= bar; i++) sum += _ticksBuf[i];
            decimal avg = N > 0 ? sum / N : 0m;
            if (avg <= 0m) return 1m;

            // The average already includes the current bar, and tick counts are floored at 1, so
            // the average cannot be zero once five bars exist.
            decimal w = _ticksBuf[bar] / avg;
            return Math.Clamp(w, 0.3m, 2.5m);
        }

        private decimal ComputeQualityGate(int bar)
        {
            // Compares this bar's volume per tick with the median over the window. It returns 1.0
            // only when this bar is strictly above the median and 0.6 otherwise, including a tie;
            // a new array is built and sorted on every call.
            int start = Math.Max(0, bar - _orderflowAvgWindow + 1);
            int N = bar - start + 1;
            if (N < 5) return 1m;

            decimal barQuality = _volumeBuf[bar] / Math.Max(1m, _ticksBuf[bar]);
            decimal[] qualities = new decimal[N];
            for (int i = 0; i < N; i++)
                qualities[i] = _volumeBuf[start + i] / Math.Max(1m, _ticksBuf[start + i]);
            Array.Sort(qualities);
            // An odd count takes the middle element; an even count averages the two middle
            // elements, so with values 1, 2, 3, 4 the median is 2.5.
            decimal median = (N % 2 == 1) ? qualities[N / 2]
                             : (qualities[N / 2 - 1] + qualities[N / 2]) / 2m;

            return barQuality > median ? 1.0m : 0.6m;
        }

        // ═══════════════ BUFFER MANAGEMENT ═══════════════
        private void ResetAllBuffers()
        {
            // Clears every parallel array in place without shrinking it, so a long history keeps
            // its grown capacity.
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
            // Reset last, so OnRender skips every bar until OnCalculate computes them again.
            _calculatedUpTo = -1;
        }

        private void EnsureBuffers(int bar)
        {
            // Only _deltaBuf's length is checked, which relies on all arrays always being resized
            // together.
            if (bar < _deltaBuf.Length) return;

            // Doubles the size, or grows to exactly bar + 1 if that is larger; for example,
            // reaching bar 4096 from 4096 slots grows every array to 8192. Array.Resize copies the
            // existing values into new arrays.
            int newSize = Math.Max(bar + 1, _deltaBuf.Length * 2);
            Array.Resize(ref _deltaBuf, newSize);
            Array.Resize(ref _rollingBuf, newSize);
            Array.Resize(ref _meanAbsBuf, newSize);
            Array.Resize(ref _openBuf, newSize);
            Array.Resize(ref _highBuf, newSize);
            Array.Resize(ref _lowBuf, newSize);
            Array.Resize(ref _closeBuf, newSize);
            Array.Resize(ref _volumeBuf, newSize);
            Array.Resize(ref _ticksBuf, newSize);
            Array.Resize(ref _timeBuf, newSize);
            Array.Resize(ref _cvdBuf, newSize);
            Array.Resize(ref _cvdOpenBuf, newSize);
            Array.Resize(ref _cvdHighBuf, newSize);
            Array.Resize(ref _cvdLowBuf, newSize);
            Array.Resize(ref _rviCloseBuf, newSize);
            Array.Resize(ref _rviCvdBuf, newSize);
            Array.Resize(ref _inertiaCloseRaw, newSize);
            Array.Resize(ref _inertiaCvdRaw, newSize);
            Array.Resize(ref _inertiaCloseBuf, newSize);
            Array.Resize(ref _inertiaCvdBuf, newSize);
            Array.Resize(ref _inertiaXBuf, newSize);
            Array.Resize(ref _tierBuf, newSize);
            Array.Resize(ref _dirBuf, newSize);
        }
    }
}
