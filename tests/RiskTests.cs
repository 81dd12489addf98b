/*
 * Exercises the controller's risk layer: per-follower limits (max loss, max drawdown and profit
 * target) that either lock entries or auto-close positions when hit, plus clearing locks and
 * resetting baselines, and the two flatten commands. Tests either arm through Rig and call
 * EvaluateRiskLimits directly, or apply a config through the public API. They then check the
 * status log, the telemetry rows and the orders left on the accounts.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

namespace TorveTia.Tests
{
	public class RiskTests
	{
		[Fact]
		public void RiskLimitsLockInOrderLossDrawdownTargetAndAutoCloseFlattens()
		{
			using (var rig = new Rig())
			{
				Rig.AddAccount("Lead");
				var loss = Rig.AddAccount("Loss");
				var drawdown = Rig.AddAccount("Drawdown");
				var target = Rig.AddAccount("Target");
				var lossCfg = Rig.Follower("Loss");
				lossCfg.MaxLoss = 100;
				lossCfg.MaxDrawdown = 50;
				var drawdownCfg = Rig.Follower("Drawdown");
				drawdownCfg.MaxDrawdown = 50;
				drawdownCfg.ProfitTarget = 200;
				var targetCfg = Rig.Follower("Target");
				targetCfg.ProfitTarget = 200;
				targetCfg.LimitAction = RiskAction.AutoClose;
				rig.Arm("Lead", lossCfg, drawdownCfg, targetCfg);
				Rig.Hold(target, "ES 03-27", 2);

				// The first evaluation sees zero P&L, and later values are measured from it, as
				// the -120 session P&L asserted further down shows.
				rig.Call("EvaluateRiskLimits");
				// At +100 realized, Loss is nowhere near its 100 max loss, and Drawdown only sets
				// a peak of 100, so nothing locks.
				loss.Set(AccountItem.RealizedProfitLoss, 100);
				drawdown.Set(AccountItem.RealizedProfitLoss, 100);
				rig.Call("EvaluateRiskLimits");
				Assert.DoesNotContain(rig.Controller.GetTelemetry().Values, t => t.RiskLocked);

				// Loss falls to -120, past its 100 limit. Drawdown drops from its 100 peak to 40,
				// a drawdown of 60 over its limit of 50. Target's 250 unrealized passes its 200
				// target.
				loss.Set(AccountItem.RealizedProfitLoss, -120);
				drawdown.Set(AccountItem.RealizedProfitLoss, 40);
				target.Set(AccountItem.UnrealizedProfitLoss, 250);
				rig.Call("EvaluateRiskLimits");
				Assert.Contains(rig.Log, l => l.Contains("RISK LOCK Loss: max loss") && l.EndsWith("Action: lock entries."));
				Assert.Contains(rig.Log, l => l.Contains("RISK LOCK Drawdown: max drawdown"));
				// Only Target has LimitAction set to AutoClose; the other two log the lock-entries
				// action.
				Assert.Contains(rig.Log, l => l.Contains("RISK LOCK Target: profit target") && l.EndsWith("Action: auto-close."));
				var telemetry = rig.Controller.GetTelemetry();
				Assert.Equal(new[] { "Risk lock", "Risk lock", "Auto-close" },
					new[] { "Loss", "Drawdown", "Target" }.Select(n => telemetry[n].Status));
				// Auto-close flattens the 2-lot long on Target with a single Sell market order for
				// 2.
				var close = Assert.Single(Rig.Working(target));
				Assert.Equal(new object[] { OrderAction.Sell, OrderType.Market, 2 }, new object[] { close.OrderAction, close.OrderType, close.Quantity });

				// Only the named follower is unlocked, and its session P&L stays at -120, so
				// clearing a lock does not move its baseline.
				rig.Controller.ClearRiskLocks(new[] { "Loss" });
				telemetry = rig.Controller.GetTelemetry();
				Assert.False(telemetry["Loss"].RiskLocked);
				Assert.Equal(-120, telemetry["Loss"].SessionPnl);
				Assert.True(telemetry["Drawdown"].RiskLocked);

				// A null list applies to every follower. All locks drop, and session P&L returns
				// to zero because current P&L becomes the new baseline.
				rig.Controller.ResetBaselines(null);
				telemetry = rig.Controller.GetTelemetry();
				Assert.DoesNotContain(telemetry.Values, t => t.RiskLocked || t.SessionPnl != 0);
			}
		}

		[Fact]
		public void RiskLimitsAreNotEvaluatedWhileDisarmed()
		{
			using (var rig = new Rig())
			{
				var account = Rig.AddAccount("F1");
				var cfg = Rig.Follower("F1");
				cfg.MaxLoss = 10;
				// The live config is disarmed after subscriptions are set up, so even -500 against
				// a limit of 10 logs no lock.
				rig.Arm("Lead", cfg).Enabled = false;
				rig.Call("EvaluateRiskLimits");
				account.Set(AccountItem.RealizedProfitLoss, -500);
				rig.Call("EvaluateRiskLimits");
				Assert.DoesNotContain(rig.Log, l => l.Contains("RISK LOCK"));
			}
		}

		[Fact]
		public void FlattenFollowersHonoursFilterAndMapWhileFlattenEverythingDoesNot()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				var cfg = Rig.Follower("F1");
				// With filter ES and map ES=MES, F1's copies of leader ES trade as MES. So only
				// the MES position and its stop are in scope, and the NQ short and its limit are
				// left alone.
				cfg.InstrumentFilter = "ES";
				cfg.InstrumentMap = "ES=MES";
				var config = TradeCopierController.CreateDefaultConfig();
				config.LeaderAccountName = "Lead";
				// 'Gone' has no account, so it is skipped with a log line instead of failing the
				// flatten.
				config.Followers = new[] { cfg, Rig.Follower("Gone") };
				rig.Controller.ApplyConfig(config);
				Rig.Hold(follower, "MES 03-27", 2);
				Rig.Hold(follower, "NQ 03-27", -1);
				Rig.Hold(leader, "ES 03-27", 1);
				var mesStop = Rig.Place(follower, OrderAction.Sell, OrderType.StopMarket, 2, "MES 03-27", stop: 1);
				var nqLimit = Rig.Place(follower, OrderAction.BuyToCover, OrderType.Limit, 1, "NQ 03-27", limit: 1);

				Assert.Equal(1, rig.Controller.FlattenFollowers(null, "test"));
				Assert.Equal(OrderState.Cancelled, mesStop.OrderState);
				Assert.Equal(OrderState.Working, nqLimit.OrderState);
				var close = Assert.Single(follower.Orders, o => o.Name == "TaldetoCopyFlatten");
				Assert.Equal(new object[] { OrderAction.Sell, 2, "MES 03-27" }, new object[] { close.OrderAction, close.Quantity, close.Instrument.FullName });
				Assert.Contains(rig.Log, l => l.Contains("Flatten skipped — 'Gone' is not connected."));

				// FlattenEverything ignores filter and map and includes the leader: the MES long,
				// the NQ short and the leader's ES long make 3, and the NQ limit is now cancelled.
				Assert.Equal(3, rig.Controller.FlattenEverything("test"));
				Assert.Equal(OrderState.Cancelled, nqLimit.OrderState);
				Assert.Single(leader.Orders, o => o.OrderAction == OrderAction.Sell && o.Instrument.FullName == "ES 03-27");
			}
		}

		[Fact]
		public void DryRunFlattenOnlyLogs()
		{
			using (var rig = new Rig())
			{
				var follower = Rig.AddAccount("F1");
				var config = TradeCopierController.CreateDefaultConfig();
				config.DryRun = true;
				config.Followers = new[] { Rig.Follower("F1") };
				rig.Controller.ApplyConfig(config);
				Rig.Hold(follower, "ES 03-27", -3);
				var working = Rig.Place(follower, OrderAction.Buy, OrderType.Limit, 1, "ES 03-27", limit: 1);

				// In dry run the count is 0, the working order survives and no order is added,
				// while the log still reports the short of 3 as a BuyToCover of 3.
				Assert.Equal(0, rig.Controller.FlattenFollowers(new[] { "F1" }, "test"));
				Assert.Equal(OrderState.Working, working.OrderState);
				Assert.Single(follower.Orders);
				Assert.Contains(rig.Log, l => l.Contains("[DRY RUN] would flatten BuyToCover ES 03-27 x3 on F1."));
			}
		}
	}
}
