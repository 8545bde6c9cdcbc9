// Stand-in for the trading platform's chart data (ATAS.Indicators): candles with their footprint
// price levels, data series that keep one value a bar, the chart and instrument info, the price
// chart container that maps bars and prices to pixels, and a market-depth snapshot.
using System;
using System.Collections.Generic;
using System.Drawing;
using OFT.Rendering.Settings;

namespace ATAS.Indicators
{
    /// <summary>Bid and ask volume traded at one price inside a candle.</summary>
    public sealed class PriceVolumeInfo
    {
        public decimal Price { get; set; }
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
    }

    public sealed class IndicatorCandle
    {
        public DateTime Time { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
        public decimal Delta { get; set; }

        /// <summary>The footprint of the candle; empty when the feed has none.</summary>
        public List<PriceVolumeInfo> Levels { get; set; } = new();

        public IEnumerable<PriceVolumeInfo>? GetAllPriceLevels() => Levels;
    }

    /// <summary>A plotted series: one decimal a bar (0 where nothing is set).</summary>
    public sealed class ValueDataSeries
    {
        private readonly List<decimal> _values = new();

        public ValueDataSeries(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsHidden { get; set; }
        public Color RenderColor { get; set; } = Color.DodgerBlue;
        public LineDashStyle LineDashStyle { get; set; }

        /// <summary>Number of bars that have a slot (the highest bar set, plus one).</summary>
        public int Count => _values.Count;

        public decimal this[int bar]
        {
            get => bar >= 0 && bar < _values.Count ? _values[bar] : 0m;
            set
            {
                if (bar < 0) throw new ArgumentOutOfRangeException(nameof(bar));
                while (_values.Count <= bar) _values.Add(0m);
                _values[bar] = value;
            }
        }

        public void Clear() => _values.Clear();
    }

    public enum DrawingLayouts
    {
        Historical,
        LatestBar,
        Final,
    }

    public interface IContainer
    {
        Rectangle Region { get; }
    }

    /// <summary>Marker type of the platform's bar iterator; only aliased by the indicator.</summary>
    public sealed class Iterator
    {
    }

    /// <summary>
    /// The price panel. Bars are laid out left to right from <see cref="FirstBar"/>, each
    /// <see cref="BarWidth"/> pixels wide; prices map linearly between <see cref="PriceLow"/> (bottom)
    /// and <see cref="PriceHigh"/> (top) of the region.
    /// </summary>
    public sealed class PriceChartContainer : IContainer
    {
        public Rectangle Region { get; set; }
        public decimal Step { get; set; }
        public int FirstBar { get; set; }
        public int BarWidth { get; set; } = 8;
        public decimal PriceLow { get; set; }
        public decimal PriceHigh { get; set; }

        public int GetXByBar(int bar) => Region.Left + (bar - FirstBar) * BarWidth + BarWidth / 2;

        public int GetYByPrice(decimal price, bool snap = true)
        {
            if (snap && Step > 0m) price = Math.Round(price / Step) * Step;
            var range = PriceHigh - PriceLow;
            if (range <= 0m) return Region.Top + Region.Height / 2;
            return Region.Bottom - (int)Math.Round((price - PriceLow) / range * Region.Height);
        }
    }

    public sealed class ChartInfo
    {
        /// <summary>The chart's period, e.g. "M1" or "Range 10"; read only as text.</summary>
        public object? TimeFrame { get; set; }
        public PriceChartContainer PriceChartContainer { get; set; } = new();
    }

    public sealed class InstrumentInfo
    {
        public string Instrument { get; set; } = string.Empty;
    }

    /// <summary>One resting level of the order book.</summary>
    public sealed class MarketDataArg
    {
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        public bool IsBid { get; set; }
        public bool IsAsk => !IsBid;
    }

    public sealed class MarketDepthInfo
    {
        /// <summary>The current book, both sides.</summary>
        public List<MarketDataArg> Levels { get; set; } = new();

        public IEnumerable<MarketDataArg>? GetMarketDepthSnapshot() => Levels;
    }
}
