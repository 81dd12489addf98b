/*
 * Covers the controller's lifecycle and public surface while unlicensed. The tests exercise start
 * and stop, loading or defaulting the saved XML config, and the bounded status log. They also
 * cover refusal to arm or copy, and the telemetry rows built per follower. Some tests also read or
 * write torvetia.config.xml in the rig's folder with XmlSerializer, to check what the controller
 * persists.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

namespace TorveTia.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void StartCreatesTwentySlotConfigAndRunsUnlicensedUntilStopped()
		{
			using (var rig = new Rig())
			{
				// Start is called twice to show that a second call while running logs nothing new;
				// the Single assertion below depends on this.
				rig.Controller.Start();
				rig.Controller.Start();
				Assert.True(File.Exists(Path.Combine(rig.Dir, "torvetia.config.xml")));
				// With no saved file, a default config with 20 follower slots is written.
				Assert.Equal(20, rig.Controller.GetConfigCopy().Followers.Length);
				Assert.Single(rig.Log, l => l.Contains("TorveTia started unlicensed"));
				Assert.False(rig.Controller.IsLicensed);
				Assert.NotEqual("ok", rig.Controller.LicenseMessage);

				// After Stop, Start works again and logs a second start line.
				rig.Controller.Stop();
				rig.Controller.Start();
				Assert.Equal(2, rig.Log.Count(l => l.Contains("TorveTia started")));
			}
		}

		[Fact]
		public void StartDisarmsASavedArmedConfigAndFallsBackFromAnUnreadableOne()
		{
			using (var rig = new Rig())
			{
				string path = Path.Combine(rig.Dir, "torvetia.config.xml");
				// An armed config is saved first, so the test can show that Start keeps its other
				// fields but comes up disarmed.
				using (var stream = File.Create(path))
					new XmlSerializer(typeof(TradeCopierConfig)).Serialize(stream, new TradeCopierConfig { Enabled = true, LeaderAccountName = "Lead" });
				rig.Controller.Start();
				Assert.False(rig.Controller.IsArmed);
				Assert.Equal("Lead", rig.Controller.GetConfigCopy().LeaderAccountName);

				// A second controller shares the rig's data folder through the static UserDataDir,
				// so it reads the corrupt file just written.
				var second = new TradeCopierController();
				File.WriteAllText(path, "<not a config");
				second.Start();
				second.Stop();
				Assert.Contains(second.GetStatusSnapshot(), l => l.Contains("Config load failed, using defaults"));
				Assert.Equal(20, second.GetConfigCopy().Followers.Length);
			}
		}

		[Fact]
		public void StatusLogKeepsTheNewest500LinesAndClears()
		{
			using (var rig = new Rig())
			{
				string appended = null;
				rig.Controller.StatusAppended += line => appended = line;
				for (int i = 0; i < 505; i++)
					rig.Call("Log", "line " + i);
				Assert.Equal(500, rig.Log.Count);
				Assert.EndsWith("line 5", rig.Log[0]);
				Assert.EndsWith("line 504", appended);
				rig.Controller.ClearStatus();
				Assert.Empty(rig.Log);
			}
		}

		[Fact]
		public void UnlicensedLeaderOrdersAreNotCopied()
		{
			using (var rig = new Rig())
			{
				var leader = Rig.AddAccount("Lead");
				var follower = Rig.AddAccount("F1");
				rig.Arm("Lead", Rig.Follower("F1"));
				// Arm has set up the subscriptions, yet the unlicensed controller places nothing
				// on F1.
				Rig.Place(leader, OrderAction.Buy, OrderType.Market, 1, "ES 03-27");
				Assert.Empty(follower.Orders);
			}
		}

		[Fact]
		public void ApplyConfigSavesDisarmedWhenUnlicensedAndChecksTheAtmTemplate()
		{
			using (var rig = new Rig())
			{
				Rig.AddAccount("b");
				Rig.AddAccount("A");
				var config = TradeCopierController.CreateDefaultConfig();
				config.Enabled = true;
				config.LeaderAccountName = "A";
				// An unknown template name only yields a warning; the config is still applied and
				// saved.
				config.AtmTemplateName = "Missing";
				rig.Controller.ApplyConfig(config);

				Assert.False(rig.Controller.IsArmed);
				// The file on disk has Enabled false though true was requested, while the leader
				// name is kept.
				using (var stream = File.OpenRead(Path.Combine(rig.Dir, "torvetia.config.xml")))
				{
					var saved = (TradeCopierConfig)new XmlSerializer(typeof(TradeCopierConfig)).Deserialize(stream);
					Assert.False(saved.Enabled);
					Assert.Equal("A", saved.LeaderAccountName);
				}
				Assert.Contains(rig.Log, l => l.Contains("Cannot arm: "));
				Assert.Contains(rig.Log, l => l.Contains("WARNING: ATM template 'Missing' not found"));
				Assert.Contains(rig.Log, l => l.EndsWith("Configuration applied."));

				// Each GetConfigCopy call returns a fresh copy, so editing one leaves the
				// controller's first slot name empty.
				rig.Controller.GetConfigCopy().Followers[0].AccountName = "changed";
				Assert.Equal(string.Empty, rig.Controller.GetConfigCopy().Followers[0].AccountName);
				// Accounts were added as b then A, but names come back sorted, A first.
				Assert.Equal(new[] { "A", "b" }, rig.Controller.GetConnectedAccountNames());
			}
		}

		[Fact]
		public void TelemetryReportsStatusSessionPnlRiskAndPositions()
		{
			using (var rig = new Rig())
			{
				var live = Rig.AddAccount("Live");
				Rig.AddAccount("Down").ConnectionStatus = ConnectionStatus.Disconnected;
				Rig.AddAccount("Locked");
				var watched = Rig.Follower("Live");
				watched.MaxLoss = 500;
				watched.InstrumentFilter = "ES";
				var locked = Rig.Follower("Locked");
				locked.ManualLock = true;
				var config = TradeCopierController.CreateDefaultConfig();
				config.Followers = new[] { watched, Rig.Follower("Down"), Rig.Follower("Gone"), locked };
				rig.Controller.ApplyConfig(config);
				// Realized P&L of 100 set before the first telemetry read becomes the baseline, so
				// session P&L reads 0.
				live.Set(AccountItem.RealizedProfitLoss, 100);
				Rig.Hold(live, "ES 03-27", 2);
				Rig.Hold(live, "NQ 03-27", -1);

				Assert.Equal(0, rig.Controller.GetTelemetry()["Live"].SessionPnl);
				// Unrealized -60 then gives a session P&L of -60, shown against MaxLoss as loss
				// 60/500. The ES filter leaves only the ES long in the summary and omits the NQ
				// short.
				live.Set(AccountItem.UnrealizedProfitLoss, -60);
				var telemetry = rig.Controller.GetTelemetry();
				var row = telemetry["Live"];
				Assert.Equal(new object[] { "Ready", "Connected", -60.0, "loss 60/500", "ES +2" },
					new object[] { row.Status, row.Connection, row.SessionPnl, row.RiskNow, row.PositionSummary });
				// Status tells apart a disconnected account, one missing entirely (Offline), and a
				// manual lock.
				Assert.Equal("Disconnected", telemetry["Down"].Status);
				Assert.Equal("Offline", telemetry["Gone"].Status);
				Assert.Equal("Manual lock", telemetry["Locked"].Status);
			}
		}
	}
}
