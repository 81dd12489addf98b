/*
 * Tests named copier profiles saved under the user data folder and log export. It also checks that
 * every resource text is present and that the follower grid row converts to and from
 * FollowerConfig, with parsing fallbacks and telemetry display.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NinjaTrader.Custom;
using NinjaTrader.NinjaScript.AddOns.TorveTia;
using Xunit;

namespace TorveTia.Tests
{
	public class ProfileTests
	{
		[Fact]
		public void ProfilesSaveListLoadAndDeleteUnderSafeNames()
		{
			using (var rig = new Rig())
			{
				var config = TradeCopierController.CreateDefaultConfig();
				config.LeaderAccountName = "Lead";
				config.Followers[0].SizingMode = SizingMode.BalanceRatio;
				// The slash in "ES/NQ" becomes "_" in the stored name, so List gives ES_NQ, while
				// Exists, Load and Delete still accept the raw name, even with spaces around it.
				TradeCopierProfiles.Save("ES/NQ", config);
				TradeCopierProfiles.Save("alpha", config);

				Assert.Equal(new[] { "alpha", "ES_NQ" }, TradeCopierProfiles.List());
				Assert.True(TradeCopierProfiles.Exists(" ES/NQ "));
				var loaded = TradeCopierProfiles.Load("ES/NQ");
				Assert.Equal("Lead", loaded.LeaderAccountName);
				Assert.Equal(SizingMode.BalanceRatio, loaded.Followers[0].SizingMode);
				// The default config keeps its 20 follower slots through saving and loading.
				Assert.Equal(20, loaded.Followers.Length);

				TradeCopierProfiles.Delete("ES/NQ");
				Assert.False(TradeCopierProfiles.Exists("ES/NQ"));
				Assert.Throws<FileNotFoundException>(() => TradeCopierProfiles.Load("ES/NQ"));
				Assert.Throws<ArgumentException>(() => TradeCopierProfiles.Save(" ", config));

				string exported = TradeCopierProfiles.ExportLog(new[] { "one", "two" });
				// Exported logs go under templates/TorveTia/Logs in the rig's folder, one entry
				// per line.
				Assert.Equal(Path.Combine(rig.Dir, "templates", "TorveTia", "Logs"), Path.GetDirectoryName(exported));
				Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(exported));
			}
		}

		[Fact]
		public void ResourceReturnsTextForEveryKey()
		{
			Assert.Equal("Show last line", Resource.ShowLastLine);
			var texts = typeof(Resource).GetProperties(BindingFlags.Public | BindingFlags.Static)
				.Where(p => p.PropertyType == typeof(string)).Select(p => (string)p.GetValue(null)).ToList();
			// Exactly 90 public static string texts are expected, none of them blank, so adding or
			// removing a key fails this test.
			Assert.Equal(90, texts.Count);
			Assert.DoesNotContain(texts, string.IsNullOrWhiteSpace);
		}

		[Fact]
		public void FollowerRowRoundTripsConfigWithParseFallbacksAndShowsTelemetry()
		{
			var config = new FollowerConfig
			{
				AccountName = "F1", Enabled = true, CopyMode = CopyMode.ExitsOnly, InstrumentFilter = "ES", InstrumentMap = "ES=MES",
				AtmTemplateName = "T", SizingMode = SizingMode.Fixed, Multiplier = 1.5, FixedQuantity = 3, MaxQuantity = 4,
				MaxNetPosition = 5, MaxLoss = 600, MaxDrawdown = 700, ProfitTarget = 800, LimitAction = RiskAction.AutoClose, ManualLock = true
			};
			var row = new FollowerRow(1);
			row.LoadFrom(config);
			var back = row.ToConfig();
			// Every public FollowerConfig property must survive LoadFrom followed by ToConfig.
			foreach (var property in typeof(FollowerConfig).GetProperties())
				Assert.Equal(property.GetValue(config), property.GetValue(back));

			// These inputs show the parse fallbacks. "x" gives a multiplier of 1 and "2.5" a max
			// quantity of 0. "1,250" reads as 1250, and the none entry becomes an empty, disabled
			// account.
			row.Multiplier = "x";
			row.MaxQuantity = "2.5";
			row.MaxLoss = "1,250";
			row.AccountName = FollowerRow.NoneAccount;
			back = row.ToConfig();
			Assert.Equal(new object[] { 1.0, 0, 1250.0, "", false }, new object[] { back.Multiplier, back.MaxQuantity, back.MaxLoss, back.AccountName, back.Enabled });
			var culture = CultureInfo.CurrentCulture;
			// Under de-DE the comma is the decimal separator, so "1,5" must read as 1.5. The
			// culture is restored in finally so later code is not affected.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				row.Multiplier = "1,5";
				Assert.Equal(1.5, row.ToConfig().Multiplier);
			}
			finally { CultureInfo.CurrentCulture = culture; }

			row.ManualLock = false;
			// IsLocked follows the telemetry's RiskLocked even though ManualLock is false. Null
			// telemetry clears the status, the P&L and the lock.
			row.ApplyTelemetry(new FollowerTelemetry { Status = "Risk lock", Connection = "Connected", SessionPnl = -5, RiskLocked = true });
			Assert.Equal(new object[] { "Risk lock", "Connected", -5.0, true }, new object[] { row.Status, row.Connection, row.SessionPnl, row.IsLocked });
			row.ApplyTelemetry(null);
			Assert.Equal(new object[] { "", 0.0, false }, new object[] { row.Status, row.SessionPnl, row.IsLocked });
		}
	}
}
