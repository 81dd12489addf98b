/*
 * Places and cancels orders on follower accounts for the copier. Submit takes a CopyInstruction
 * and, when it names an ATM template, builds an ATM entry order on the UI thread. Otherwise it
 * creates a plain order and submits it directly on the follower account. Exceptions are caught and
 * reported through the optional log callback rather than thrown. Submit returns null on bad input,
 * a missing template, a rejected name or an exception.
 */
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
	public sealed class CopyInstruction
	{
		public Account FollowerAccount { get; set; }
		public Instrument Instrument { get; set; }
		public OrderAction Action { get; set; }
		public OrderType OrderType { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public int Quantity { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public string Oco { get; set; }
		public string Name { get; set; }
		public DateTime Gtd { get; set; } = Globals.MaxDate;

		/// <summary>
		/// When set, the follower order is submitted as an ATM strategy entry so
		/// the template's stop-loss and profit-target auto-apply.
		/// </summary>
		public string AtmTemplateName { get; set; }
	}

	public interface ITradeCopierOrderRouter
	{
		Order Submit(CopyInstruction instruction, Action<string> log);
		void Cancel(Account account, Order order, Action<string> log);
	}

	public sealed class TradeCopierOrderRouter : ITradeCopierOrderRouter
	{
		public Order Submit(CopyInstruction instruction, Action<string> log)
		{
			// Any of these missing returns null without logging.
			if (instruction == null || instruction.FollowerAccount == null || instruction.Instrument == null)
				return null;

			// A whitespace-only template name counts as none and takes the plain path.
			bool hasAtm = !string.IsNullOrWhiteSpace(instruction.AtmTemplateName);

			try
			{
				if (hasAtm)
					return SubmitWithAtm(instruction, log);

				return SubmitPlain(instruction, log);
			}
			catch (Exception exception)
			{
				// The log callback is optional; with a null callback a failure returns null
				// silently.
				if (log != null)
					log("Submit failed on " + instruction.FollowerAccount.DisplayName + ": " + exception.Message);
				return null;
			}
		}

		private static Order SubmitPlain(CopyInstruction instruction, Action<string> log)
		{
			// Default order name when the instruction has none.
			var name = instruction.Name ?? "TaldetoCopy";
			// This overload marks the order as automated and passes the GTD date; the ATM path
			// uses a shorter overload without either.
			var order = instruction.FollowerAccount.CreateOrder(
				instruction.Instrument,
				instruction.Action,
				instruction.OrderType,
				OrderEntry.Automated,
				instruction.TimeInForce,
				instruction.Quantity,
				instruction.LimitPrice,
				instruction.StopPrice,
				instruction.Oco ?? string.Empty,
				name,
				instruction.Gtd,
				null);

			// The same order object that was submitted is returned, so the caller can track or
			// cancel it later.
			instruction.FollowerAccount.Submit(new Order[] { order });
			return order;
		}

		private static Order SubmitWithAtm(CopyInstruction instruction, Action<string> log)
		{
			var template = instruction.AtmTemplateName;

			// Pre-flight template check on the calling thread.
			if (!AtmTemplateManager.TemplateExists(template))
			{
				if (log != null)
					log("ATM template '" + template + "' not found — follower entry not submitted.");
				return null;
			}

			// Build order and attach ATM on the UI thread.
			Order order = null;
			// The delegate runs on the UI thread, so failures are captured here and rethrown after
			// it returns, letting Submit's catch log the failure and return null.
			Exception dispatchError = null;

			RunOnUiThread(() =>
			{
				try
				{
					order = CreateAtmEntryOrder(instruction);
					if (order == null)
						return;

					// Strategy-based ATM attach requires the follower entry signal name to be
					// "Entry" — StartAtmStrategy drops the attach otherwise.
					if (!string.Equals(order.Name, "Entry", StringComparison.Ordinal))
					{
						if (log != null)
							log("ATM submit aborted on " + instruction.FollowerAccount.DisplayName
								+ ": order name must be 'Entry' (was '" + (order.Name ?? "(null)") + "').");
						// Clearing the order makes Submit return null, so the caller does not
						// treat this entry as placed.
						order = null;
						return;
					}

					var atmStrategy = AtmStrategy.StartAtmStrategy(template, order);
					// A null strategy is only logged; the created order is still returned.
					if (atmStrategy == null)
					{
						if (log != null)
							log("StartAtmStrategy returned null for '" + template + "' on "
								+ instruction.FollowerAccount.DisplayName + ". Check Control Center Log tab.");
					}
					else if (log != null)
					{
						log("ATM '" + template + "' attached on " + instruction.FollowerAccount.DisplayName
							+ " for " + instruction.Instrument.FullName + ".");
					}
				}
				catch (Exception exception)
				{
					dispatchError = exception;
				}
			});

			if (dispatchError != null)
				throw dispatchError;

			return order;
		}

		private static Order CreateAtmEntryOrder(CopyInstruction instruction)
		{
			// ATM entry signal is always "Entry" (required for strategy attach). OCO lives in the
			// ATM template. Do NOT pass TaldetoCopy as the entry name.
			return instruction.FollowerAccount.CreateOrder(
				instruction.Instrument,
				instruction.Action,
				instruction.OrderType,
				instruction.TimeInForce,
				instruction.Quantity,
				instruction.LimitPrice,
				instruction.StopPrice,
				string.Empty,
				"Entry",
				null);
		}

		private static void RunOnUiThread(Action action)
		{
			// Uses the WPF application's dispatcher, or the platform's fallback dispatcher when
			// there is no application; with neither, or when already on that thread, the action
			// runs inline.
			var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Globals.RandomDispatcher;
			if (dispatcher == null || dispatcher.CheckAccess())
			{
				action();
				return;
			}

			// Invoke blocks until the action finishes, so order and dispatchError are already set
			// when SubmitWithAtm reads them.
			dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Normal);
		}

		public void Cancel(Account account, Order order, Action<string> log)
		{
			// Null inputs are ignored silently; a failed cancel is logged, not thrown.
			if (account == null || order == null)
				return;

			try
			{
				account.Cancel(new[] { order });
			}
			catch (Exception exception)
			{
				if (log != null)
					log("Cancel failed on " + account.DisplayName + ": " + exception.Message);
			}
		}
	}
}
