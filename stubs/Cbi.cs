// Stand-in for the NinjaTrader platform (NinjaTrader.Cbi): accounts, orders, instruments and
// positions with only the members the add-on calls. No order matching, prices or fills.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NinjaTrader.Cbi
{
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderType { Market, Limit, StopMarket, StopLimit }
	public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangePending, ChangeSubmitted, CancelPending, CancelSubmitted, Cancelled, Rejected, PartFilled, Filled }
	public enum TimeInForce { Day }
	public enum OrderEntry { Automated }
	public enum MarketPosition { Flat, Long, Short }
	public enum ConnectionStatus { Connected, Disconnected }
	public enum AccountItem { CashValue, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss }
	public enum Currency { UsDollar }

	public sealed class Instrument
	{
		private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

		private Instrument(string fullName) { FullName = fullName; }

		public string FullName { get; private set; }

		/// <summary>Makes an instrument known to GetInstrument, as the platform's instrument list does.</summary>
		public static Instrument Register(string fullName)
		{
			lock (known)
			{
				if (!known.TryGetValue(fullName, out Instrument instrument))
					known[fullName] = instrument = new Instrument(fullName);
				return instrument;
			}
		}

		public static Instrument GetInstrument(string fullName, bool unused)
		{
			lock (known)
				return fullName != null && known.TryGetValue(fullName, out Instrument instrument) ? instrument : null;
		}
	}

	public sealed class Position
	{
		public Instrument Instrument { get; set; }
		public int Quantity { get; set; }
		public MarketPosition MarketPosition { get; set; }
	}

	public sealed class Order
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public string Name { get; set; }
		public string OrderId { get; set; }
		public OrderAction OrderAction { get; set; }
		public OrderType OrderType { get; set; }
		public OrderState OrderState { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public int Quantity { get; set; }
		public int Filled { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public string Oco { get; set; }
	}

	public sealed class OrderEventArgs : EventArgs
	{
		public OrderEventArgs(Order order) { Order = order; }

		public Order Order { get; private set; }
	}

	public sealed class Account
	{
		private static int lastOrderId;
		private readonly Dictionary<AccountItem, double> values = new Dictionary<AccountItem, double>();

		/// <summary>The connected accounts; a run or a test adds its accounts here.</summary>
		public static readonly List<Account> All = new List<Account>();

		public Account(string displayName) { DisplayName = displayName; }

		public string DisplayName { get; private set; }
		public ConnectionStatus ConnectionStatus { get; set; }
		public List<Order> Orders { get; } = new List<Order>();
		public List<Position> Positions { get; } = new List<Position>();

		public event EventHandler<OrderEventArgs> OrderUpdate;

		public double Get(AccountItem item, Currency currency)
		{
			lock (values)
				return values.TryGetValue(item, out double value) ? value : 0;
		}

		public void Set(AccountItem item, double value)
		{
			lock (values)
				values[item] = value;
		}

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
			TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
			DateTime gtd, object custom)
		{
			return CreateOrder(instrument, action, orderType, timeInForce, quantity, limitPrice, stopPrice, oco, name, custom);
		}

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, TimeInForce timeInForce,
			int quantity, double limitPrice, double stopPrice, string oco, string name, object custom)
		{
			return new Order
			{
				Account = this, Instrument = instrument, OrderAction = action, OrderType = orderType,
				TimeInForce = timeInForce, Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice,
				Oco = oco, Name = name, OrderState = OrderState.Initialized,
				OrderId = Interlocked.Increment(ref lastOrderId).ToString()
			};
		}

		/// <summary>
		/// Submit moves each order straight to Working and raises OrderUpdate on the calling
		/// thread. There is no Submitted or Accepted step in between, which a live connection
		/// reports first.
		/// </summary>
		public void Submit(Order[] orders)
		{
			foreach (var order in orders)
			{
				lock (Orders)
					Orders.Add(order);
				SetOrderState(order, OrderState.Working);
			}
		}

		/// <summary>
		/// Cancel marks each order Cancelled at once, with no pending step. It does this whatever
		/// state the order is in, even Filled, which a live connection would refuse.
		/// </summary>
		public void Cancel(Order[] orders)
		{
			foreach (var order in orders)
				SetOrderState(order, OrderState.Cancelled);
		}

		/// <summary>Moves an order to a new state and raises OrderUpdate, as the broker connection does.</summary>
		public void SetOrderState(Order order, OrderState state)
		{
			order.OrderState = state;
			OrderUpdate?.Invoke(this, new OrderEventArgs(order));
		}
	}
}
