/*
 * Builds an isolated fixture around one TradeCopierController. Each Rig gets a fresh temp folder
 * as the user data directory and an emptied account list, and Dispose stops the controller, clears
 * the accounts and deletes the folder. Static helpers register accounts, positions and working
 * orders. Call reaches the controller's non-public methods by reflection so tests can drive its
 * steps directly. Arm, Copy and Config all go through the same private config field, so Arm must
 * run before Copy or Config is used. The data folder and account list are static, which is why
 * test parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveTia.Tests
{
	/// <summary>
	/// One controller with its own user data folder and connected accounts. Arm sets the armed
	/// configuration directly, since the unlicensed controller refuses to arm; the private steps
	/// behind the licence gate are then called by name.
	/// </summary>
	internal sealed class Rig : IDisposable
	{
		/// <summary>
		/// Looked up once for every rig. Arm writes through it and Config reads through it, so both
		/// see the very object the controller uses.
		/// </summary>
		private static readonly FieldInfo ConfigField =
			typeof(TradeCopierController).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance);

		public readonly TradeCopierController Controller = new TradeCopierController();
		/// <summary>
		/// A new GUID per rig keeps folders from colliding between tests; the N format gives hex
		/// digits with no dashes.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "torvetia-" + Guid.NewGuid().ToString("N"));

		public Rig()
		{
			Directory.CreateDirectory(Dir);
			// Both of these are static, so each new rig overwrites what the previous one set.
			Globals.UserDataDir = Dir;
			Account.All.Clear();
		}

		public List<string> Log => Controller.GetStatusSnapshot();

		public static Instrument Contract(string name) => Instrument.Register(name);

		public static Account AddAccount(string name, double cash = 0)
		{
			var account = new Account(name);
			account.Set(AccountItem.CashValue, cash);
			Account.All.Add(account);
			return account;
		}

		public static void Hold(Account account, string contract, int signedQuantity)
		{
			// Quantity is stored unsigned and the sign picks the side, so Hold(a, "NQ 03-27", -1)
			// adds a one-lot short.
			account.Positions.Add(new Position
			{
				Instrument = Contract(contract),
				Quantity = Math.Abs(signedQuantity),
				MarketPosition = signedQuantity > 0 ? MarketPosition.Long : MarketPosition.Short
			});
		}

		public static FollowerConfig Follower(string name) =>
			new FollowerConfig { AccountName = name, Enabled = true };

		public TradeCopierConfig Arm(string leader, params FollowerConfig[] followers)
		{
			var config = new TradeCopierConfig
			{
				Enabled = true, LeaderAccountName = leader, BracketMode = BracketMode.Off, Followers = followers
			};
			// The returned object is the controller's own config, so a test that sets Enabled =
			// false on it disarms the controller with no further call.
			ConfigField.SetValue(Controller, config);
			// These are the private steps that arming runs behind the licence check, resolved by
			// name at run time.
			Call("RefreshAccounts");
			Call("ReconcileSubscriptions", true);
			return config;
		}

		public object Call(string method, params object[] args)
		{
			try
			{
				// Both instance and static non-public methods are searched. A name with no match
				// makes GetMethod return null, and Invoke then throws NullReferenceException.
				return typeof(TradeCopierController).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
					.Invoke(Controller, args);
			}
			catch (TargetInvocationException e)
			{
				// Unwrapping the reflection wrapper lets tests assert on the exception the
				// controller itself raised.
				throw e.InnerException;
			}
		}

		/// <summary>A working order placed on the leader account.</summary>
		public static Order Place(Account leader, OrderAction action, OrderType type, int quantity, string contract,
			double limit = 0, double stop = 0, string name = "Buy")
		{
			var order = leader.CreateOrder(Contract(contract), action, type, TimeInForce.Day, quantity, limit, stop, "", name, null);
			leader.Submit(new[] { order });
			return order;
		}

		/// <summary>The leader-order handler's steps past its gates: plan each follower copy, then execute the plans.</summary>
		public object[] Copy(Order leaderOrder)
		{
			// One signature per leader order is shared by every follower's plan. PlanFollowerCopy
			// returns null for a follower it skips, and those are dropped before execution.
			string signature = (string)Call("BuildSignature", leaderOrder);
			var plans = Config.Followers
				.Select(f => Call("PlanFollowerCopy", leaderOrder, leaderOrder.OrderId, signature, f))
				.Where(p => p != null).ToArray();
			// All plans are made before any runs, so executing one cannot change how a later
			// follower is planned.
			foreach (var plan in plans)
				Call("ExecuteFollowerCopy", plan);
			return plans;
		}

		/// <summary>The configuration the controller holds, not a copy.</summary>
		public TradeCopierConfig Config => (TradeCopierConfig)ConfigField.GetValue(Controller);

		/// <summary>
		/// Cancelled or filled orders are left out, since only the Working state counts.
		/// </summary>
		public static List<Order> Working(Account account) =>
			account.Orders.Where(o => o.OrderState == OrderState.Working).ToList();

		public string LastAction(string follower) => Controller.GetTelemetry()[follower].LastAction;

		public void Dispose()
		{
			Controller.Stop();
			Account.All.Clear();
			// Stop runs before the folder is deleted. An IOException from the delete, such as from
			// a file still open, is swallowed so cleanup does not fail the test.
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}
}
