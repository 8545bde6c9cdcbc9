// Stand-in for the trading platform's indicator base class and a plain host that drives it: the
// chart of candles, the calculation (OnRecalculate then OnCalculate for each bar, again when a
// setting asks for it), live bars, rendering into a recording RenderContext, alerts and log lines
// kept for the caller, and exceptions thrown by the indicator caught and recorded as a platform does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ATAS.DataFeedsCore;
using ATAS.Strategies;
using OFT.Rendering.Context;

namespace ATAS.Indicators
{
    public abstract class Indicator
    {
        protected Indicator()
        {
            DataSeries = new List<ValueDataSeries> { new ValueDataSeries(GetType().Name) };
        }

        /// <summary>The series the chart draws; the first is the indicator's own.</summary>
        public List<ValueDataSeries> DataSeries { get; }

        public ChartHost? Host { get; internal set; }

        /// <summary>Index of the newest bar; -1 with no bars.</summary>
        protected int CurrentBar => Host == null ? -1 : Host.Candles.Count - 1;

        protected IndicatorCandle GetCandle(int bar)
        {
            if (Host == null || bar < 0 || bar >= Host.Candles.Count)
                throw new ArgumentOutOfRangeException(nameof(bar));
            return Host.Candles[bar];
        }

        protected ChartInfo? ChartInfo => Host?.ChartInfo;
        protected InstrumentInfo? InstrumentInfo => Host?.InstrumentInfo;
        protected MarketDepthInfo? MarketDepthInfo => Host?.MarketDepthInfo;
        protected TradingManager? TradingManager => Host?.TradingManager;
        protected object? Container => Host?.ChartInfo.PriceChartContainer;

        /// <summary>"Chart" for the price panel, "NewPanel" for a panel of its own.</summary>
        public string Panel { get; set; } = "Chart";
        public bool DenyToChangePanel { get; set; }

        protected virtual void OnInitialize() { }
        protected virtual void OnRecalculate() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
        protected virtual void OnOrderChanged(Order order) { }
        protected virtual void OnPositionChanged(Position position) { }

        /// <summary>Asks the host to calculate every bar again.</summary>
        protected virtual void RecalculateValues() => Host?.RequestRecalculate();

        /// <summary>The host's calculation state: Regular while live bars arrive.</summary>
        protected StrategyStates HostState => Host?.State ?? StrategyStates.Calculating;

        protected void SendAlert(string message) => Host?.Alerts.Add(message);
        protected void WriteLog(string message) => Host?.Log.Add(message);

        internal void CallInitialize() => OnInitialize();
        internal void CallRecalculate() => OnRecalculate();
        internal void CallCalculate(int bar, decimal value) => OnCalculate(bar, value);
        internal void CallRender(RenderContext context, DrawingLayouts layout) => OnRender(context, layout);
        internal void CallOrderChanged(Order order) => OnOrderChanged(order);
        internal void CallPositionChanged(Position position) => OnPositionChanged(position);
    }

    /// <summary>Plain host: one chart with one indicator (see the file header).</summary>
    public sealed class ChartHost
    {
        private readonly Indicator _indicator;
        private bool _calculating;
        private bool _recalculateRequested;

        public ChartHost(Indicator indicator, IEnumerable<IndicatorCandle> history, string instrument, decimal tickSize, string timeFrame)
        {
            _indicator = indicator;
            Candles = history.ToList();
            InstrumentInfo = new InstrumentInfo { Instrument = instrument };
            ChartInfo = new ChartInfo { TimeFrame = timeFrame, PriceChartContainer = { Step = tickSize } };
            indicator.Host = this;
        }

        public List<IndicatorCandle> Candles { get; }
        public ChartInfo ChartInfo { get; }
        public InstrumentInfo InstrumentInfo { get; }
        public MarketDepthInfo MarketDepthInfo { get; } = new();
        public TradingManager? TradingManager { get; private set; }
        public StrategyStates State { get; private set; } = StrategyStates.Calculating;

        public List<string> Alerts { get; } = new();
        public List<string> Log { get; } = new();
        public List<Exception> Exceptions { get; } = new();

        /// <summary>Attaches a paper trading account to the chart.</summary>
        public TradingManager AttachAccount()
        {
            var account = new TradingManager(InstrumentInfo.Instrument) { LastPrice = Candles.LastOrDefault()?.Close ?? 0m };
            account.OrderChanged += o => Guard(() => _indicator.CallOrderChanged(o));
            account.PositionChanged += p => Guard(() => _indicator.CallPositionChanged(p));
            TradingManager = account;
            return account;
        }

        public void Initialize() => Guard(_indicator.CallInitialize);

        /// <summary>Calculates every bar, again for as long as a setting asks for it.</summary>
        public void Calculate()
        {
            do
            {
                _recalculateRequested = false;
                _calculating = true;
                try
                {
                    Guard(_indicator.CallRecalculate);
                    for (int bar = 0; bar < Candles.Count; bar++)
                        Guard(() => _indicator.CallCalculate(bar, Candles[bar].Close));
                }
                finally
                {
                    _calculating = false;
                }
            } while (_recalculateRequested);
        }

        internal void RequestRecalculate()
        {
            if (_calculating) _recalculateRequested = true;
            else Calculate();
        }

        /// <summary>A new live bar: the account fills against it, then the indicator calculates it.</summary>
        public void AddBar(IndicatorCandle candle)
        {
            State = StrategyStates.Regular;
            Candles.Add(candle);
            TradingManager?.ProcessBar(candle.High, candle.Low, candle.Close);
            int bar = Candles.Count - 1;
            Guard(() => _indicator.CallCalculate(bar, candle.Close));
        }

        /// <summary>Renders the final layer into a recording context sized to the chart.</summary>
        public RenderContext Render(int width = 1200, int height = 600)
        {
            var region = new Rectangle(0, 0, width, height);
            var pcc = ChartInfo.PriceChartContainer;
            pcc.Region = region;
            pcc.FirstBar = 0;
            pcc.BarWidth = Math.Max(1, width / Math.Max(1, Candles.Count));
            pcc.PriceLow = Candles.Count > 0 ? Candles.Min(c => c.Low) : 0m;
            pcc.PriceHigh = Candles.Count > 0 ? Candles.Max(c => c.High) : 0m;
            var context = new RenderContext(region);
            Guard(() => _indicator.CallRender(context, DrawingLayouts.Final));
            return context;
        }

        private void Guard(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Exceptions.Add(ex);
            }
        }
    }
}
