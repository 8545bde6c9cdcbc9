// Stand-in for the platform's trading surface (ATAS.DataFeedsCore and the chart's trading
// manager): orders, positions and a paper account attached to the chart. The account acknowledges
// each order, fills market orders at once at the last price and stop/limit orders when a bar trades
// through their price (at the order's price), honours cancels, keeps the net position and reports
// every change through its events, which the indicator base hands to OnOrderChanged and
// OnPositionChanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ATAS.DataFeedsCore
{
    public sealed class Portfolio
    {
        public string AccountID { get; set; } = "PAPER";
        public override string ToString() => AccountID;
    }

    public sealed class Security
    {
        public string Code { get; set; } = string.Empty;
        public override string ToString() => Code;
    }

    public enum OrderDirections
    {
        Buy,
        Sell,
    }

    public enum OrderTypes
    {
        Market,
        Limit,
        Stop,
        StopLimit,
    }

    public enum OrderStates
    {
        None,
        Active,
        PartlyFilled,
        Done,
        Canceled,
        Rejected,
    }

    public interface IOrderOptionReduceOnly
    {
        bool ReduceOnly { get; set; }
    }

    public sealed class Order
    {
        public long Id { get; set; }
        public Portfolio? Portfolio { get; set; }
        public Security? Security { get; set; }
        public OrderDirections Direction { get; set; }
        public OrderTypes Type { get; set; }
        public decimal Price { get; set; }
        public decimal TriggerPrice { get; set; }
        public decimal QuantityToFill { get; set; }
        public string? Comment { get; set; }
        public OrderStates State { get; set; }
        public object? ExtendedOptions { get; set; }

        /// <summary>Filled quantity and its average price, set by the account on a fill.</summary>
        public decimal Filled { get; set; }
        public decimal AveragePrice { get; set; }
    }

    public sealed class Position
    {
        /// <summary>Net lots: positive long, negative short.</summary>
        public decimal Volume { get; set; }
        public decimal AveragePrice { get; set; }
    }
}

namespace ATAS.Indicators
{
    using ATAS.DataFeedsCore;

    public sealed class ReduceOnlyOptions : IOrderOptionReduceOnly
    {
        public bool ReduceOnly { get; set; }
    }

    public sealed class SecurityTradingOptions
    {
        public object? CreateExtendedOptions(OrderTypes type) => new ReduceOnlyOptions();
    }

    /// <summary>The chart's trading account: a paper account (see the file header).</summary>
    public sealed class TradingManager
    {
        private long _nextId = 1;
        private readonly List<Order> _orders = new();

        public Portfolio Portfolio { get; } = new();
        public Security Security { get; }
        public Position Position { get; } = new();

        /// <summary>Last traded price; market orders fill here.</summary>
        public decimal LastPrice { get; set; }

        /// <summary>When set, the next order sent is rejected instead of acknowledged.</summary>
        public bool RejectNext { get; set; }

        public event Action<Order>? OrderChanged;
        public event Action<Position>? PositionChanged;

        public TradingManager(string securityCode)
        {
            Security = new Security { Code = securityCode };
        }

        public IEnumerable<Order> Orders => _orders;

        public SecurityTradingOptions? GetSecurityTradingOptions() => new();

        public void OpenOrder(Order order)
        {
            order.Id = _nextId++;
            _orders.Add(order);
            if (RejectNext)
            {
                RejectNext = false;
                order.State = OrderStates.Rejected;
                OrderChanged?.Invoke(order);
                return;
            }

            order.State = OrderStates.Active;
            OrderChanged?.Invoke(order);
            if (order.Type == OrderTypes.Market)
                Fill(order, LastPrice);
        }

        public void CancelOrder(Order order)
        {
            if (order.State != OrderStates.Active) return;
            order.State = OrderStates.Canceled;
            OrderChanged?.Invoke(order);
        }

        /// <summary>Fills the working stop and limit orders that a new bar trades through.</summary>
        public void ProcessBar(decimal high, decimal low, decimal close)
        {
            foreach (var order in _orders.Where(o => o.State == OrderStates.Active).ToList())
            {
                if (order.State != OrderStates.Active) continue;
                bool buy = order.Direction == OrderDirections.Buy;
                bool hit = order.Type switch
                {
                    OrderTypes.Limit => buy ? low <= order.Price : high >= order.Price,
                    OrderTypes.Stop or OrderTypes.StopLimit => buy ? high >= order.TriggerPrice : low <= order.TriggerPrice,
                    _ => false,
                };
                if (hit) Fill(order, order.Price);
            }

            LastPrice = close;
        }

        private void Fill(Order order, decimal price)
        {
            order.Filled = order.QuantityToFill;
            order.AveragePrice = price;
            order.State = OrderStates.Done;

            decimal signed = order.Direction == OrderDirections.Buy ? order.Filled : -order.Filled;
            decimal before = Position.Volume;
            decimal after = before + signed;
            if (after == 0m)
                Position.AveragePrice = 0m;
            else if (before == 0m || Math.Sign(before) != Math.Sign(after))
                Position.AveragePrice = price;
            else if (Math.Abs(after) > Math.Abs(before))
                Position.AveragePrice = (Position.AveragePrice * Math.Abs(before) + price * Math.Abs(signed)) / Math.Abs(after);
            Position.Volume = after;

            OrderChanged?.Invoke(order);
            PositionChanged?.Invoke(Position);
        }
    }
}
