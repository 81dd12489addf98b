using System;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.TorveTia;

namespace TorveTia.Example
{
	/// <summary>
	/// Does the platform's part around the copier service: the user data folder with the bundled ATM
	/// template, a few connected stand-in accounts and their instruments, then Start and Stop as the
	/// add-on calls them on State.Active and State.Terminated.
	/// </summary>
	internal static class Program
	{
		private static void Main(string[] args)
		{
			Globals.UserDataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "userdata");
			string templates = Path.Combine(Globals.UserDataDir, "templates", "AtmStrategy");
			string template = TradeCopierConfig.DefaultAtmTemplateName + ".xml";
			Directory.CreateDirectory(templates);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "AtmStrategy", template),
				Path.Combine(templates, template), true);
			Console.WriteLine("User data folder: " + Globals.UserDataDir);
			Console.WriteLine("ATM template installed: " + Path.Combine(templates, template));

			foreach (string name in new[] { "ES 03-27", "MES 03-27", "NQ 03-27", "MNQ 03-27" })
				Instrument.Register(name);
			AddAccount("Sim101", 50000);
			AddAccount("Sim102", 25000);
			AddAccount("Sim103", 100000);

			TradeCopierController.Instance.Start();
			Console.WriteLine("Copier service running; press Enter to stop.");
			Console.ReadLine();
			TradeCopierController.Instance.Stop();
			Console.WriteLine("Copier service stopped.");
		}

		private static void AddAccount(string name, double cash)
		{
			var account = new Account(name) { ConnectionStatus = ConnectionStatus.Connected };
			account.Set(AccountItem.CashValue, cash);
			account.Set(AccountItem.NetLiquidation, cash);
			Account.All.Add(account);
		}
	}
}
