/*
 * Tests how one leader order turns into follower orders. It covers per-follower sizing, the
 * max-net guard, symbol filters and instrument maps, locks and exits-only mode, exit capping,
 * cancel-replace of changed orders, cancel links, flattening on a leader close and dry runs. Each
 * test arms a Rig with a leader account name and follower configs, then feeds leader orders
 * through rig.Copy. Copy returns an array that is empty when nothing was copied. The tests check
 * the followers' working orders, their last actions and the log lines. Private steps such as
 * CalculateQuantity are reached by name through rig.Call.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

namespace TorveTia.Tests
{
	public class CopyTests
	{
		[Fact]
		public void LeaderOrderIsCopiedSizedToEachFollowerAndLinkedForCancel()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var one = Rig.AddAccount("F1");
				var two = Rig.AddAccount("F2");
				// F2 sizes by a multiplier of 2, so the leader's x3 becomes x6 below, while F1
				// stays one-to-one at x3.
				var doubled = Rig.Follower("F2");
				doubled.SizingMode = SizingMode.Multiplier;
				doubled.Multiplier = 2;
				rig.Arm("Lead", Rig.Follower("F1"), doubled);

				var order = Rig.Place(leader, OrderAction.Buy, OrderType.Limit, 3, "ES 03-27", limit: 5000, name: "Long");
				Assert.Equal(2, rig.Copy(order).Length);

				var copyOne = Assert.Single(Rig.Working(one));
				var copyTwo = Assert.Single(Rig.Working(two));
				// The copy keeps the action, type, quantity, limit price and contract, and is
				// named TaldetoCopy_ plus the leader order's name.
				Assert.Equal(new object[] { OrderAction.Buy, OrderType.Limit, 3, 5000.0, "TaldetoCopy_Long", "ES 03-27" },
					new object[] { copyOne.OrderAction, copyOne.OrderType, copyOne.Quantity, copyOne.LimitPrice, copyOne.Name, copyOne.Instrument.FullName });
				Assert.Equal(6, copyTwo.Quantity);
				Assert.Contains(rig.Log, l => l.Contains("Copied Buy Limit x3 ES 03-27 limit 5000 -> F1"));

				// The same event again copies nothing; the leader's cancel reaches both linked copies.
				Assert.Empty(rig.Copy(order));
				rig.Call("HandleLeaderCancel", order.OrderId);
				Assert.Equal(OrderState.Cancelled, copyOne.OrderState);
				Assert.Equal(OrderState.Cancelled, copyTwo.OrderState);

				// A short entry on flat followers opens their shorts, sized like any entry.
				rig.Copy(Rig.Place(leader, OrderAction.SellShort, OrderType.Market, 2, "NQ 03-27"));
				// The earlier copies were cancelled, so each account's only working order is the
				// new short: F1 copies x2 and F2 doubles it to x4.
				Assert.Equal(new[] { "SellShort x2", "SellShort x4" },
					new[] { one, two }.Select(a => Assert.Single(Rig.Working(a))).Select(o => o.OrderAction + " x" + o.Quantity));
			}
		}

		[Fact]
		public void SizingModesRoundDownSkipWithReasonsAndCapAtMaxQuantity()
		{
			using (var rig = new Rig())
			{
				// The second argument is each account's balance: 50000 for the leader and 25000
				// for the follower, which the balance-ratio cases below divide.
				var leader = Rig.AddAccount("Lead", 50000);
				var follower = Rig.AddAccount("F1", 25000);
				var order = Rig.Place(leader, OrderAction.Buy, OrderType.Market, 3, "ES 03-27");
				// Runs CalculateQuantity on a fresh follower config. It returns the quantity
				// followed by the reason written into args[3], which is empty when there is none.
				string Size(SizingMode mode, double multiplier = 1, int fixedQty = 1, int maxQty = 0)
				{
					var cfg = new FollowerConfig { SizingMode = mode, Multiplier = multiplier, FixedQuantity = fixedQty, MaxQuantity = maxQty };
					var args = new object[] { order, cfg, follower, null };
					int qty = (int)rig.Call("CalculateQuantity", args);
					return qty + " " + args[3];
				}

				Assert.Equal("3 ", Size(SizingMode.OneToOne));
				// 0.5 times x3 is 1.5, which rounds down to 1. With 0.3 the result is 0.9, which
				// rounds to 0 and comes with a reason.
				Assert.Equal("1 ", Size(SizingMode.Multiplier, 0.5));
				Assert.Equal("0 Multiplier 0.3 on x3 rounds to 0", Size(SizingMode.Multiplier, 0.3));
				Assert.Equal("0 Multiplier is 0 — nothing copied", Size(SizingMode.Multiplier, 0));
				Assert.Equal("0 Fixed qty is 0 — nothing copied", Size(SizingMode.Fixed, fixedQty: 0));
				// A fixed 7 is capped to 2 by MaxQuantity. The OneToOne case shows that a
				// MaxQuantity of 0 caps nothing.
				Assert.Equal("2 ", Size(SizingMode.Fixed, fixedQty: 7, maxQty: 2));
				// 25000 / 50000 = 0.5, and 0.5 times x3 is 1.5, which rounds down to 1.
				Assert.Equal("1 ", Size(SizingMode.BalanceRatio));
				Assert.Equal("0 Sizing Off — no entry copied", Size(SizingMode.Off));

				// NetLiquidation is preferred to cash; no balance at all leaves nothing to copy.
				follower.Set(AccountItem.NetLiquidation, 100000);
				// 100000 / 50000 = 2, so x3 becomes 6.
				Assert.Equal("6 ", Size(SizingMode.BalanceRatio));
				leader.Set(AccountItem.CashValue, 0);
				// Once the leader's cash is 0 the ratio is expected to be unavailable, and nothing
				// is copied.
				Assert.Equal("0 Balance ratio unavailable — nothing copied", Size(SizingMode.BalanceRatio));
			}
		}

		[Fact]
		public void MaxNetCapsAndBlocksEntriesButNeverReductions()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var buy = Rig.Place(leader, OrderAction.Buy, OrderType.Market, 2, "ES 03-27");
				var sell = Rig.Place(leader, OrderAction.Sell, OrderType.Market, 9, "ES 03-27");
				var cfg = new FollowerConfig { MaxNetPosition = 4 };
				// Calls ApplyMaxNetGuard with the follower's open position and the wanted
				// quantity. It returns the allowed quantity and the reason from args[4].
				string Guard(Order order, int position, int qty)
				{
					var args = new object[] { cfg, order, position, qty, null };
					return rig.Call("ApplyMaxNetGuard", args) + " " + args[4];
				}

				// With 3 open and a limit of 4, only 1 more fits, so x2 is cut to x1. At 4 open
				// nothing fits. The sell of 9 reduces the position, so it passes uncapped.
				Assert.Equal("1 Capped x2 -> x1 by Max Net 4", Guard(buy, 3, 2));
				Assert.Equal("0 Blocked by Max Net 4 (4 open)", Guard(buy, 4, 2));
				Assert.Equal("9 ", Guard(sell, 4, 9));
			}
		}

		[Fact]
		public void SymbolFilterAndInstrumentMapChooseTheFollowerContract()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var micro = Rig.AddAccount("Micro");
				var broken = Rig.AddAccount("Broken");
				Rig.Contract("MES 06-27");
				var mapped = Rig.Follower("Micro");
				// Micro accepts only ES and MES and maps ES to MES, keeping the 06-27 expiry.
				// Broken maps ES to XYZ, a contract that was never made known.
				mapped.InstrumentFilter = "ES, MES";
				mapped.InstrumentMap = "ES=MES";
				var unknown = Rig.Follower("Broken");
				unknown.InstrumentMap = "ES=XYZ";
				rig.Arm("Lead", mapped, unknown);

				rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "ES 06-27"));
				Assert.Equal("MES 06-27", Assert.Single(Rig.Working(micro)).Instrument.FullName);
				Assert.Empty(broken.Orders);
				// The failed map skips only that follower and records the name it looked up as its
				// last action.
				Assert.EndsWith("Map ES->XYZ: instrument 'XYZ 06-27' not found", rig.LastAction("Broken"));

				// NQ fails Micro's filter, so Micro's single order is still the earlier MES copy.
				rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "NQ 06-27"));
				Assert.Single(micro.Orders);
				Assert.EndsWith("Skipped NQ (symbol filter)", rig.LastAction("Micro"));
			}
		}

		[Fact]
		public void LocksAndExitsOnlyBlockEntriesButLetReductionsThrough()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var manual = Rig.AddAccount("Manual");
				var exits = Rig.AddAccount("Exits");
				var risk = Rig.AddAccount("Risk");
				var locked = Rig.Follower("Manual");
				locked.ManualLock = true;
				var exitsOnly = Rig.Follower("Exits");
				exitsOnly.CopyMode = CopyMode.ExitsOnly;
				var limited = Rig.Follower("Risk");
				limited.MaxLoss = 100;
				rig.Arm("Lead", locked, exitsOnly, limited);
				// The first evaluation runs before any loss is set. The second sees Risk's
				// realized -150 against its MaxLoss of 100.
				rig.Call("EvaluateRiskLimits");
				risk.Set(AccountItem.RealizedProfitLoss, -150);
				rig.Call("EvaluateRiskLimits");

				// All three followers refuse the buy entry, each with its own reason, so nothing
				// is copied.
				Assert.Empty(rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "ES 03-27")));
				Assert.EndsWith("Entry blocked (manual lock)", rig.LastAction("Manual"));
				Assert.EndsWith("Entry blocked (exits only)", rig.LastAction("Exits"));
				Assert.Contains("Entry blocked (max loss", rig.LastAction("Risk"));

				// Each follower now holds a long of 2, so the leader's sell of 1 reduces it and
				// gets through every block.
				foreach (var account in new[] { manual, exits, risk })
					Rig.Hold(account, "ES 03-27", 2);
				rig.Copy(Rig.Place(leader, OrderAction.Sell, OrderType.Market, 1, "ES 03-27"));
				foreach (var account in new[] { manual, exits, risk })
					Assert.Equal(OrderAction.Sell, Assert.Single(Rig.Working(account)).OrderAction);
			}
		}

		[Fact]
		public void ExitIsCappedAtFollowerSizeAndSkippedWhenFollowerIsFlat()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var small = Rig.AddAccount("Small");
				var flat = Rig.AddAccount("Flat");
				Rig.Hold(leader, "ES 03-27", 5);
				Rig.Hold(small, "ES 03-27", 2);
				rig.Arm("Lead", Rig.Follower("Small"), Rig.Follower("Flat"));

				// The leader sells its whole 5, but Small holds only 2, so its close is cut to 2.
				// Flat holds nothing and gets no order.
				rig.Copy(Rig.Place(leader, OrderAction.Sell, OrderType.Market, 5, "ES 03-27"));
				Assert.Equal(2, Assert.Single(Rig.Working(small)).Quantity);
				Assert.Empty(flat.Orders);
				Assert.EndsWith("Skipped close — follower already flat", rig.LastAction("Flat"));

				// The leader's close fills and leaves it flat, so its next short entry is no close.
				rig.Call("RememberLeaderPosition", Rig.Contract("ES 03-27"), false);
				leader.Positions.Clear();
				rig.Call("RememberLeaderPosition", Rig.Contract("ES 03-27"), true);
				rig.Copy(Rig.Place(leader, OrderAction.SellShort, OrderType.Market, 1, "ES 03-27"));
				Assert.Equal(OrderAction.SellShort, Assert.Single(Rig.Working(flat)).OrderAction);
			}
		}

		[Fact]
		public void ChangedLeaderOrderIsCancelReplacedOnlyWithModificationsOn()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				var config = rig.Arm("Lead", Rig.Follower("F1"));
				var order = Rig.Place(leader, OrderAction.Buy, OrderType.Limit, 1, "ES 03-27", limit: 5000);
				rig.Copy(order);
				var first = Assert.Single(follower.Orders);

				// Changing the limit and copying the same order again cancels the first copy and
				// submits a new one at 4990.
				order.LimitPrice = 4990;
				rig.Copy(order);
				Assert.Equal(OrderState.Cancelled, first.OrderState);
				Assert.Equal(4990, Assert.Single(Rig.Working(follower)).LimitPrice);
				Assert.Contains(rig.Log, l => l.Contains("Updated ES 03-27 on F1 (limit 4990)"));

				// With modifications off, the change to 4980 copies nothing and the 4990 copy
				// stays.
				config.SyncModifications = false;
				order.LimitPrice = 4980;
				Assert.Empty(rig.Copy(order));
				Assert.Equal(4990, Assert.Single(Rig.Working(follower)).LimitPrice);

				// A copy that has filled is not replaced when the leader's order changes again.
				follower.SetOrderState(Rig.Working(follower)[0], OrderState.Filled);
				config.SyncModifications = true;
				order.LimitPrice = 4970;
				Assert.Empty(rig.Copy(order));
				// The filled copy is no longer working, and no replacement is submitted for it.
				Assert.Empty(Rig.Working(follower));
			}
		}

		[Fact]
		public void LeaderCancelCancelsFollowersOnlyWithCancellationsOn()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				var config = rig.Arm("Lead", Rig.Follower("F1"));
				// With cancellations off, the leader's cancel leaves the copy working.
				config.SyncCancellations = false;
				var order = Rig.Place(leader, OrderAction.Buy, OrderType.Limit, 1, "ES 03-27", limit: 5000);
				rig.Copy(order);

				rig.Call("HandleLeaderCancel", order.OrderId);
				Assert.Single(Rig.Working(follower));
				// The link is gone, so turning cancellations on afterwards reaches nothing either.
				config.SyncCancellations = true;
				rig.Call("HandleLeaderCancel", order.OrderId);
				Assert.Single(Rig.Working(follower));
			}
		}

		[Fact]
		public void LeaderCloseFlattensTheFollowersMappedInstrumentOnce()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				Rig.Contract("MES 03-27");
				var cfg = Rig.Follower("F1");
				cfg.InstrumentMap = "ES=MES";
				rig.Arm("Lead", cfg);
				// F1 is short 3 MES, with a buy-to-cover stop on MES and an unrelated NQ limit
				// order.
				Rig.Hold(follower, "MES 03-27", -3);
				var stop = Rig.Place(follower, OrderAction.BuyToCover, OrderType.StopMarket, 3, "MES 03-27", stop: 5100);
				var other = Rig.Place(follower, OrderAction.Buy, OrderType.Limit, 1, "NQ 03-27", limit: 1);

				var close = Rig.Place(leader, OrderAction.BuyToCover, OrderType.Market, 3, "ES 03-27", name: "Close");
				// The leader's close on ES maps to MES. Only the MES stop is cancelled, and one
				// market order named TaldetoCopyFlatten covers the 3 held.
				rig.Copy(close);
				Assert.Equal(OrderState.Cancelled, stop.OrderState);
				Assert.Equal(OrderState.Working, other.OrderState);
				var flatten = Assert.Single(follower.Orders, o => o.Name == "TaldetoCopyFlatten");
				Assert.Equal(new object[] { OrderAction.BuyToCover, OrderType.Market, 3, "MES 03-27" },
					new object[] { flatten.OrderAction, flatten.OrderType, flatten.Quantity, flatten.Instrument.FullName });

				// Copying the same close again sends nothing more.
				Assert.Empty(rig.Copy(close));
			}
		}

		[Fact]
		public void DryRunLogsCopiesAndClosesWithoutSending()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				// With DryRun on, the limit copy and the close named Flatten are only logged. The
				// follower, which holds 1, receives no order.
				rig.Arm("Lead", Rig.Follower("F1")).DryRun = true;
				Rig.Hold(follower, "ES 03-27", 1);

				rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Limit, 2, "ES 03-27", limit: 10));
				rig.Copy(Rig.Place(leader, OrderAction.Sell, OrderType.Market, 1, "ES 03-27", name: "Flatten"));
				Assert.Empty(follower.Orders);
				Assert.Contains(rig.Log, l => l.Contains("[DRY RUN] would copy Buy Limit x2 ES 03-27 limit 10 -> F1"));
				Assert.Contains(rig.Log, l => l.Contains("[DRY RUN] would flatten ES 03-27 on F1 (leader Close)."));
			}
		}
	}
}
