/*
 * Tests the bracket side of the copier. It covers tick templates written under the user data
 * folder, the template a follower entry is planned with in each bracket mode, and mirrored exit
 * legs placed when a follower entry fills. It also covers how the order router handles a missing
 * template or a broker error. Each test builds a Rig, which its using block disposes at the end,
 * and reaches private steps by name through rig.Call.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

namespace TorveTia.Tests
{
	public class BracketTests
	{
		[Fact]
		public void TickTemplatesAreNamedPerPairRejectTicksBelowOneAndKeepTheirSelector()
		{
			using (var rig = new Rig())
			{
				// Zero stop-loss ticks must throw before any file is written, so the template list
				// is still empty afterwards.
				Assert.Throws<ArgumentException>(() => AtmTemplateManager.SyncTickTemplate(0, 3, null));
				Assert.Empty(AtmTemplateManager.ListTemplateNames());

				string logged = null;
				// The name is TaldetoCopy_ plus the stop ticks and target ticks, so 5 and 3 give
				// TaldetoCopy_5_3. The callback receives a single synced message.
				Assert.Equal("TaldetoCopy_5_3", AtmTemplateManager.SyncTickTemplate(5, 3, m => logged = m));
				Assert.Equal("ATM template 'TaldetoCopy_5_3' synced (5 tick SL / 3 tick TP).", logged);
				string path = Path.Combine(rig.Dir, "templates", "AtmStrategy", "TaldetoCopy_5_3.xml");
				// Reloads the file on every call, so the second call sees what the repeated sync
				// wrote.
				string Selector() => XDocument.Load(path).Descendants("AtmSelector").Single().Value;
				string selector = Selector();
				// Syncing the same pair again must keep the AtmSelector value, so a re-sync does
				// not give the template a new selector.
				AtmTemplateManager.SyncTickTemplate(5, 3, null);
				Assert.Equal(selector, Selector());
				Assert.Equal("5", XDocument.Load(path).Descendants("StopLoss").Single().Value);

				AtmTemplateManager.SyncTickTemplate(10, 20, null);
				// The expected order follows character comparison: "TaldetoCopy_10_20" comes first
				// because '1' precedes '5'.
				Assert.Equal(new[] { "TaldetoCopy_10_20", "TaldetoCopy_5_3" }, AtmTemplateManager.ListTemplateNames());
			}
		}

		[Fact]
		public void BundledTemplateIsWhatTheTickSyncWrites()
		{
			using (var rig = new Rig())
			{
				string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "AtmStrategy", "TaldetoCopy_50_100.xml");
				Directory.CreateDirectory(AtmTemplateManager.GetTemplatesDirectory());
				string installed = Path.Combine(AtmTemplateManager.GetTemplatesDirectory(), "TaldetoCopy_50_100.xml");
				// The template bundled with the build is installed under the default name before
				// the sync runs.
				File.Copy(bundled, installed);
				Assert.True(AtmTemplateManager.TemplateExists(TradeCopierConfig.DefaultAtmTemplateName));
				AtmTemplateManager.SyncTickTemplate(50, 100, null);
				// A sync with 50 and 100 must write exactly the bundled bytes, so the shipped file
				// and the generated one never differ.
				Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(installed));
			}
		}

		[Fact]
		public void FollowerEntriesTakeTheFollowerOrGlobalTemplateAndTheRouterRefusesAMissingOne()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				var own = Rig.Follower("Own");
				// The spaces around the follower's own template name are expected to be trimmed,
				// which gives "Mine" below.
				own.AtmTemplateName = " Mine ";
				Rig.AddAccount("Own");
				var config = rig.Arm("Lead", Rig.Follower("F1"), own);
				var order = Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "ES 03-27");
				// Plans a copy of the same leader order for the named follower and reads the
				// plan's AtmTemplateName field by reflection.
				string Template(string name)
				{
					var plan = rig.Call("PlanFollowerCopy", order, order.OrderId, "sig", rig.Config.Followers.First(f => f.AccountName == name));
					return (string)plan.GetType().GetField("AtmTemplateName").GetValue(plan);
				}

				// In the default bracket mode no template is planned.
				Assert.Null(Template("F1"));
				config.BracketMode = BracketMode.AtmTicks;
				config.StopLossTicks = 8;
				config.TakeProfitTicks = 16;
				// AtmTicks mode builds the name from the config's ticks, so 8 and 16 give
				// TaldetoCopy_8_16. Planning also writes that template to disk, while a follower's
				// own template still wins.
				Assert.Equal("TaldetoCopy_8_16", Template("F1"));
				Assert.True(AtmTemplateManager.TemplateExists("TaldetoCopy_8_16"));
				Assert.Equal("Mine", Template("Own"));
				config.BracketMode = BracketMode.AtmTemplate;
				// AtmTemplate mode falls back to the global default name for a follower without
				// its own.
				Assert.Equal(TradeCopierConfig.DefaultAtmTemplateName, Template("F1"));

				string log = null;
				var instruction = new CopyInstruction
				{
					FollowerAccount = follower, Instrument = Rig.Contract("ES 03-27"), Action = OrderAction.Buy,
					OrderType = OrderType.Market, Quantity = 1, AtmTemplateName = "Nope"
				};
				// The router checks that the template exists before submitting. Here it returns
				// null, logs the reason and leaves the follower's order list empty.
				Assert.Null(new TradeCopierOrderRouter().Submit(instruction, m => log = m));
				Assert.Equal("ATM template 'Nope' not found — follower entry not submitted.", log);
				Assert.Empty(follower.Orders);
			}
		}

		[Fact]
		public void MirroredLegsArePlacedOncePerFilledFollowerEntryWithOneOco()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				var mapped = Rig.AddAccount("F2");
				Rig.Contract("MES 03-27");
				var micro = Rig.Follower("F2");
				micro.InstrumentMap = "ES=MES";
				rig.Arm("Lead", Rig.Follower("F1"), micro).BracketMode = BracketMode.MirrorLeaderOnFill;
				// Two leader exit legs on ES are captured as the bracket before any entry: a limit
				// target at 5100 and a stop at 4900.
				rig.Call("CaptureExitLeg", Rig.Place(leader, OrderAction.Sell, OrderType.Limit, 2, "ES 03-27", limit: 5100, name: "Target1"));
				rig.Call("CaptureExitLeg", Rig.Place(leader, OrderAction.Sell, OrderType.StopMarket, 2, "ES 03-27", stop: 4900, name: "Stop1"));
				Assert.Contains(rig.Log, l => l.Contains("Bracket ready for ES 03-27: TP 5100, SL 4900."));

				rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Market, 2, "ES 03-27"));
				var entry = Assert.Single(follower.Orders);
				entry.Filled = 2;
				follower.SetOrderState(entry, OrderState.Filled);
				// The Filled update is raised twice to show that the legs are placed only once per
				// entry.
				follower.SetOrderState(entry, OrderState.Filled);

				var legs = Rig.Working(follower);
				Assert.Equal(2, legs.Count);
				// The target leg carries only a limit price and the stop leg only a stop price, in
				// that order.
				Assert.Equal(new[] { 5100.0, 0 }, legs.Select(l => l.LimitPrice));
				Assert.Equal(new[] { 0, 4900.0 }, legs.Select(l => l.StopPrice));
				// Both legs sell the 2 filled contracts, are named after the follower entry's id
				// and share one OCO string.
				Assert.All(legs, l => Assert.Equal(new object[] { OrderAction.Sell, 2, "TaldetoCopyExit_" + entry.OrderId, legs[0].Oco },
					new object[] { l.OrderAction, l.Quantity, l.Name, l.Oco }));
				Assert.StartsWith("TCB_", legs[0].Oco);
				// A mapped follower's entry takes the legs captured on the leader's contract.
				mapped.SetOrderState(Assert.Single(mapped.Orders), OrderState.Filled);
				// F2's entry filled on MES through the ES=MES map still finds the legs captured on
				// ES.
				Assert.Equal(new[] { "MES 03-27", "MES 03-27" }, Rig.Working(mapped).Select(l => l.Instrument.FullName));

				// No legs were captured on NQ, so a filled NQ entry only logs that the bracket is
				// missing.
				rig.Copy(Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "NQ 03-27"));
				var other = follower.Orders.Last();
				follower.SetOrderState(other, OrderState.Filled);
				Assert.Contains(rig.Log, l => l.Contains("Entry filled on F1 (NQ 03-27) but no leader TP/SL captured yet"));
			}
		}

		[Fact]
		public void RouterSubmitsPlainOrdersAndLogsFailuresWithoutThrowing()
		{
			using (var rig = new Rig())
			{
				var account = Rig.AddAccount("F1");
				var router = new TradeCopierOrderRouter();
				string log = null;
				var instruction = new CopyInstruction
				{
					FollowerAccount = account, Instrument = Rig.Contract("ES 03-27"), Action = OrderAction.Sell,
					OrderType = OrderType.StopMarket, Quantity = 2, StopPrice = 4900
				};
				// An instruction without a template is submitted directly: the order is named
				// TaldetoCopy, has an empty OCO and keeps the stop price.
				var order = router.Submit(instruction, m => log = m);
				Assert.Same(order, Assert.Single(Rig.Working(account)));
				Assert.Equal(new object[] { "TaldetoCopy", "", 4900.0 }, new object[] { order.Name, order.Oco, order.StopPrice });
				// An instruction that carries only an account gives null and logs nothing.
				Assert.Null(router.Submit(new CopyInstruction { FollowerAccount = account }, m => log = m));
				Assert.Null(log);

				// From here on the handler throws whenever SetOrderState raises OrderUpdate.
				// Submit and Cancel are expected to catch the error, return null or nothing, and
				// log the message with the account name.
				account.OrderUpdate += (s, e) => throw new InvalidOperationException("broker down");
				Assert.Null(router.Submit(instruction, m => log = m));
				Assert.Equal("Submit failed on F1: broker down", log);
				router.Cancel(account, order, m => log = m);
				Assert.Equal("Cancel failed on F1: broker down", log);
			}
		}
	}
}
