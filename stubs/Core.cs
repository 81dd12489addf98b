// Stand-in for the NinjaTrader platform (NinjaTrader.Core and NinjaTrader.Code): the user data
// folder, the platform dispatcher and the output window.
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static readonly Lazy<Dispatcher> randomDispatcher = new Lazy<Dispatcher>(StartDispatcher);

		/// <summary>The user data folder; a run or a test points it at a folder of its own.</summary>
		public static string UserDataDir { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

		public static DateTime MaxDate { get { return DateTime.MaxValue; } }

		public static Dispatcher RandomDispatcher { get { return randomDispatcher.Value; } }

		private static Dispatcher StartDispatcher()
		{
			Dispatcher dispatcher = null;
			using (var ready = new ManualResetEventSlim())
			{
				var thread = new Thread(() =>
				{
					dispatcher = Dispatcher.CurrentDispatcher;
					ready.Set();
					Dispatcher.Run();
				}) { IsBackground = true, Name = "RandomDispatcher" };
				thread.Start();
				ready.Wait();
			}
			return dispatcher;
		}
	}
}

namespace NinjaTrader.Code
{
	public static class Output
	{
		public static void Process(string message, PrintTo printTo)
		{
			Console.WriteLine(message);
		}
	}
}
