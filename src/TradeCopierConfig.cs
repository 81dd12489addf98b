/*
 * Defines the plain settings and status types shared by the copier: enums for copy, sizing, risk
 * and bracket choices, TradeCopierConfig for leader-wide settings with an array of FollowerConfig
 * entries, and FollowerTelemetry for live per-follower state. None of them depend on WPF.
 * TradeCopierProfiles stores TradeCopierConfig with XmlSerializer, which relies on the public
 * settable properties and parameterless constructors these classes have.
 */
using System;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
	public enum CopyMode { All, ExitsOnly }

	public enum SizingMode { OneToOne, Multiplier, Fixed, BalanceRatio, Off }

	public enum RiskAction { LockEntries, AutoClose }

	public enum BracketMode { Off, AtmTemplate, AtmTicks, MirrorLeaderOnFill }

	public sealed class TradeCopierConfig
	{
		/// <summary>
		/// Nothing in this class limits the Followers array to this count.
		/// </summary>
		public const int MaxFollowerSlots = 20;
		public const string DefaultAtmTemplateName = "TaldetoCopy_50_100";

		public bool Enabled { get; set; }
		public string LeaderAccountName { get; set; }
		public bool DryRun { get; set; }
		public BracketMode BracketMode { get; set; } = BracketMode.AtmTemplate;
		public string AtmTemplateName { get; set; } = DefaultAtmTemplateName;
		/// <summary>
		/// An alias for AtmTemplateName: reading returns it, and writing null or whitespace is
		/// ignored, so the template name cannot be cleared through this property.
		/// </summary>
		public string CustomAtmTemplateName
		{
			get { return AtmTemplateName;  }
			set
			{
				if (!string.IsNullOrWhiteSpace(value))
					AtmTemplateName = value;
			}
		}
		public int StopLossTicks { get; set; } = 50;
		public int TakeProfitTicks { get; set; } = 100;
		public bool CopyMarketOrders { get; set; } = true;
		public bool CopyLimitOrders { get; set; } = true;
		public bool CopyStopOrders { get; set; } = true;
		public bool SyncCancellations { get; set; } = true;
		public bool SyncModifications { get; set; } = true;
		public bool VerboseLogging { get; set; } = true;
		/// <summary>
		/// Defaults to an empty array rather than null, so a new config can be enumerated without a
		/// null check.
		/// </summary>
		public FollowerConfig[] Followers { get; set; } = Array.Empty<FollowerConfig>();
	}

	public sealed class FollowerConfig
	{
		public string AccountName { get; set; }
		public bool Enabled { get; set; }
		public CopyMode CopyMode { get; set; }
		public string InstrumentFilter { get; set; } = string.Empty;
		public string InstrumentMap { get; set; } = string.Empty;
		public string AtmTemplateName { get; set; } = string.Empty;
		public SizingMode SizingMode { get; set; }
		public double Multiplier { get; set; } = 1;
		public int FixedQuantity { get; set; } = 1;
		public int MaxQuantity { get; set; }
		public int MaxNetPosition { get; set; }
		public double MaxLoss { get; set; }
		public double MaxDrawdown { get; set; }
		public double ProfitTarget { get; set; }
		public RiskAction LimitAction { get; set; }
		public bool ManualLock { get; set; }

		/// <summary>
		/// Copies each property one by one; all of them are strings, numbers, enums or flags, so
		/// changing the copy's properties leaves this instance as it was.
		/// </summary>
		public FollowerConfig Clone()
		{
			return new FollowerConfig
			{
				AccountName = AccountName, Enabled = Enabled, CopyMode = CopyMode,
				InstrumentFilter = InstrumentFilter, InstrumentMap = InstrumentMap, AtmTemplateName = AtmTemplateName, SizingMode = SizingMode,
				Multiplier = Multiplier, FixedQuantity = FixedQuantity, MaxQuantity = MaxQuantity,
				MaxNetPosition = MaxNetPosition, MaxLoss = MaxLoss, MaxDrawdown = MaxDrawdown,
				ProfitTarget = ProfitTarget, LimitAction = LimitAction, ManualLock = ManualLock
			};
		}
	}

	public sealed class FollowerTelemetry
	{
		public string AccountName { get; set; }
		/// <summary>
		/// Placeholder values stand until the copier fills in real status, e.g. a position summary
		/// of "Flat".
		/// </summary>
		public string Connection { get; set; } = "-";
		public string Status { get; set; } = "-";
		public double SessionPnl { get; set; }
		public double Drawdown { get; set; }
		public string RiskNow { get; set; } = string.Empty;
		public string PositionSummary { get; set; } = "Flat";
		public string LastAction { get; set; } = string.Empty;
		public bool RiskLocked { get; set; }
	}
}
