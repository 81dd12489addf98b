// Stand-in for the NinjaTrader platform (NinjaTrader.NinjaScript): the add-on base class, its
// states, output tabs and ATM strategy start.
using System.Windows;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Active, Terminated }

	public enum PrintTo { OutputTab1 }

	public abstract class AddOnBase
	{
		public State State { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }

		protected virtual void OnStateChange() { }
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }
	}

	public sealed class AtmStrategy
	{
		/// <summary>Submits the entry order; the template's brackets are the platform's own work.</summary>
		public static AtmStrategy StartAtmStrategy(string template, Order entry)
		{
			entry.Account.Submit(new[] { entry });
			return new AtmStrategy();
		}
	}
}
