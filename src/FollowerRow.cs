/*
 * Holds the editable state of one follower slot for a WPF view and converts it to and from a
 * FollowerConfig. LoadFrom turns a config's typed values into text fields, the user edits those
 * fields through bindings, and ToConfig parses them back with fallbacks for input that does not
 * parse. ApplyTelemetry pushes live status, P&L and lock state into the row. Every setter goes
 * through Set, which raises PropertyChanged only on a real change. Some setters also raise the
 * computed IsLocked or brush properties, so their bindings re-read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using Account = NinjaTrader.Cbi.Account;
using Window = System.Windows.Window;

using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>Display pairing for an enum option.</summary>
    internal sealed class EnumOption
    {
        public EnumOption(object value, string label)
        {
            Value = value;
            Label = label;
        }

        public object Value { get; private set; }
        public string Label { get; private set; }

        /// <summary>
        /// Returning Label means a control that shows this object as plain text displays the label
        /// rather than the type name, while Value keeps the underlying enum value.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Bindable model for one follower slot. Kept separate from the service's plain
    /// <see cref="FollowerConfig"/> so the add-on itself carries no GUI dependencies.
    /// </summary>
    internal sealed class FollowerRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Sentinel shown in the account list for an unassigned slot; HasAccount treats it as no
        /// account, and ToConfig writes it out as an empty string.
        /// </summary>
        public const string NoneAccount = "(none)";

        bool enabled;
        /// <summary>
        /// Starting at the sentinel means a new row has no account, so HasAccount is false until
        /// one is picked.
        /// </summary>
        string accountName = NoneAccount;
        CopyMode copyMode;
        string instrumentFilter = string.Empty;
        string instrumentMap = string.Empty;
        string atmTemplateName = string.Empty;
        SizingMode sizingMode;
        /// <summary>
        /// Numeric settings are held as text so a bound box can hold any typed input; ToConfig
        /// parses them, and these starting values match the fallbacks it uses.
        /// </summary>
        string multiplier = "1";
        string fixedQuantity = "1";
        string maxQuantity = "0";
        string maxNetPosition = "0";
        string maxLoss = "0";
        string maxDrawdown = "0";
        string profitTarget = "0";
        RiskAction limitAction;
        bool manualLock;
        double sessionPnl;
        double drawdown;
        bool riskLocked;
        /// <summary>
        /// Starts with only the sentinel, so the account picker has a "(none)" entry before the
        /// real account list is assigned.
        /// </summary>
        List<string> accountOptions = new List<string> { NoneAccount };
        /// <summary>
        /// Status and connection read "-" until ApplyTelemetry supplies values.
        /// </summary>
        string status = "-";
        string connection = "-";
        string riskNow = string.Empty;
        string positionSummary = "-";
        string lastAction = string.Empty;

        public FollowerRow(int slot)
        {
            Slot = slot;
        }

        public int Slot { get; private set; }

        public bool Enabled
        {
            get { return enabled; }
            set { Set(ref enabled, value); Raise("IsLocked"); }
        }

        public string AccountName
        {
            get { return accountName; }
            set { Set(ref accountName, value); }
        }

        public CopyMode CopyMode
        {
            get { return copyMode; }
            set { Set(ref copyMode, value); }
        }

        public string InstrumentFilter
        {
            get { return instrumentFilter; }
            set { Set(ref instrumentFilter, value); }
        }

        /// <summary>Optional "leader=follower" symbol map, e.g. NQ 09-26=MNQ 09-26 for cross-product copies.</summary>
        public string InstrumentMap
        {
            get { return instrumentMap; }
            set { Set(ref instrumentMap, value); }
        }

        /// <summary>Per-follower ATM template name.</summary>
        public string AtmTemplateName
        {
            get { return atmTemplateName; }
            set { Set(ref atmTemplateName, value); }
        }

        public SizingMode SizingMode
        {
            get { return sizingMode; }
            set { Set(ref sizingMode, value); }
        }

        public string Multiplier
        {
            get { return multiplier; }
            set { Set(ref multiplier, value); }
        }

        public string FixedQuantity
        {
            get { return fixedQuantity; }
            set { Set(ref fixedQuantity, value); }
        }

        public string MaxQuantity
        {
            get { return maxQuantity; }
            set { Set(ref maxQuantity, value); }
        }

        public string MaxNetPosition
        {
            get { return maxNetPosition; }
            set { Set(ref maxNetPosition, value); }
        }

        public string MaxLoss
        {
            get { return maxLoss; }
            set { Set(ref maxLoss, value); }
        }

        public string MaxDrawdown
        {
            get { return maxDrawdown; }
            set { Set(ref maxDrawdown, value); }
        }

        public string ProfitTarget
        {
            get { return profitTarget; }
            set { Set(ref profitTarget, value); }
        }

        public RiskAction LimitAction
        {
            get { return limitAction; }
            set { Set(ref limitAction, value); }
        }

        public bool ManualLock
        {
            get { return manualLock; }
            // IsLocked depends on this flag, so its change notice is raised too.
            set { Set(ref manualLock, value); Raise("IsLocked"); }
        }

        public List<string> AccountOptions
        {
            get { return accountOptions; }
            // Set compares lists by reference, so adding items to the current list raises no
            // notice; assign a new list to refresh the bound picker.
            set { Set(ref accountOptions, value); }
        }

        public string Status
        {
            get { return status; }
            // StatusBrush is derived from status, so its binding is told to re-read.
            set { Set(ref status, value); Raise("StatusBrush"); }
        }

        public string Connection
        {
            get { return connection; }
            set { Set(ref connection, value); Raise("ConnectionBrush"); }
        }

        public string RiskNow
        {
            get { return riskNow; }
            set { Set(ref riskNow, value); }
        }

        public string PositionSummary
        {
            get { return positionSummary; }
            set { Set(ref positionSummary, value); }
        }

        public string LastAction
        {
            get { return lastAction; }
            set { Set(ref lastAction, value); }
        }

        public double SessionPnl
        {
            get { return sessionPnl; }
            set { Set(ref sessionPnl, value); Raise("PnlBrush"); }
        }

        public double Drawdown
        {
            get { return drawdown; }
            set { Set(ref drawdown, value); }
        }

        public bool RiskLocked
        {
            get { return riskLocked; }
            set { Set(ref riskLocked, value); Raise("IsLocked"); }
        }

        /// <summary>
        /// Has no field of its own; it is true when either lock flag is set, which is why the
        /// ManualLock and RiskLocked setters raise its change notice.
        /// </summary>
        public bool IsLocked
        {
            get { return riskLocked || manualLock; }
        }

        public Brush StatusBrush
        {
            get
            {
                // Matching is exact and case-sensitive: "Risk lock" gives Negative, while "risk
                // lock", "-" or any other text falls through to TextDim.
                switch (status)
                {
                    case "Active":
                        return Theme.Accent;
                    case "Auto-close":
                    case "Risk lock":
                        return Theme.Negative;
                    case "Manual lock":
                        return Theme.Warning;
                    case "Offline":
                    case "Disconnected":
                        return Theme.TextFaint;
                    default:
                        return Theme.TextDim;
                }
            }
        }

        public Brush ConnectionBrush
        {
            get
            {
                // Only "Connected" in any letter case gives Positive, e.g. "connected"; "-" or
                // "Disconnected" gives TextFaint.
                if (!string.Equals(connection, "Connected", StringComparison.OrdinalIgnoreCase))
                    return Theme.TextFaint;
                return Theme.Positive;
            }
        }

        public Brush PnlBrush
        {
            get
            {
                // Values within 0.005 of zero count as flat: 0.004 gives TextDim, 0.01 gives
                // Positive and -0.01 gives Negative.
                if (sessionPnl > 0.005)
                    return Theme.Positive;
                if (sessionPnl < -0.005)
                    return Theme.Negative;
                return Theme.TextDim;
            }
        }

        /// <summary>
        /// A null config leaves the row unchanged. Each value is assigned through its property so
        /// bound controls update. A blank account name loads as the sentinel. Numbers are formatted
        /// in invariant culture, and "0.##" keeps at most two decimals, e.g. 2.0 becomes "2" and
        /// 1.256 becomes "1.26".
        /// </summary>
        public void LoadFrom(FollowerConfig config)
        {
            if (config == null)
                return;

            Enabled = config.Enabled;
            AccountName = string.IsNullOrWhiteSpace(config.AccountName) ? NoneAccount : config.AccountName;
            CopyMode = config.CopyMode;
            InstrumentFilter = config.InstrumentFilter ?? string.Empty;
            InstrumentMap = config.InstrumentMap ?? string.Empty;
            AtmTemplateName = config.AtmTemplateName ?? string.Empty;
            SizingMode = config.SizingMode;
            Multiplier = config.Multiplier.ToString("0.##", CultureInfo.InvariantCulture);
            FixedQuantity = config.FixedQuantity.ToString(CultureInfo.InvariantCulture);
            MaxQuantity = config.MaxQuantity.ToString(CultureInfo.InvariantCulture);
            MaxNetPosition = config.MaxNetPosition.ToString(CultureInfo.InvariantCulture);
            MaxLoss = config.MaxLoss.ToString("0.##", CultureInfo.InvariantCulture);
            MaxDrawdown = config.MaxDrawdown.ToString("0.##", CultureInfo.InvariantCulture);
            ProfitTarget = config.ProfitTarget.ToString("0.##", CultureInfo.InvariantCulture);
            LimitAction = config.LimitAction;
            ManualLock = config.ManualLock;
        }

        /// <summary>
        /// The sentinel becomes an empty account, and Enabled is forced false when no account
        /// remains. Text fields are parsed with fallbacks, e.g. Multiplier "abc" becomes 1 and an
        /// empty MaxQuantity becomes 0.
        /// </summary>
        public FollowerConfig ToConfig()
        {
            var account = string.Equals(AccountName, NoneAccount, StringComparison.Ordinal) ? string.Empty : (AccountName ?? string.Empty);
            return new FollowerConfig
            {
                AccountName = account,
                Enabled = Enabled && !string.IsNullOrWhiteSpace(account),
                CopyMode = CopyMode,
                InstrumentFilter = InstrumentFilter ?? string.Empty,
                InstrumentMap = InstrumentMap ?? string.Empty,
                AtmTemplateName = AtmTemplateName ?? string.Empty,
                SizingMode = SizingMode,
                Multiplier = ParseDouble(Multiplier, 1),
                FixedQuantity = ParseInt(FixedQuantity, 1),
                MaxQuantity = ParseInt(MaxQuantity, 0),
                MaxNetPosition = ParseInt(MaxNetPosition, 0),
                MaxLoss = ParseDouble(MaxLoss, 0),
                MaxDrawdown = ParseDouble(MaxDrawdown, 0),
                ProfitTarget = ParseDouble(ProfitTarget, 0),
                LimitAction = LimitAction,
                ManualLock = ManualLock
            };
        }

        /// <summary>
        /// Null telemetry resets the live fields. Status and connection show "-" when an account is
        /// chosen but blank for an unassigned slot, so empty rows stay visually empty. Assigning
        /// through the properties also refreshes the status, connection and P&amp;L brushes and
        /// IsLocked.
        /// </summary>
        public void ApplyTelemetry(FollowerTelemetry telemetry)
        {
            if (telemetry == null)
            {
                Status = HasAccount ? "-" : string.Empty;
                Connection = HasAccount ? "-" : string.Empty;
                RiskNow = string.Empty;
                PositionSummary = string.Empty;
                LastAction = string.Empty;
                SessionPnl = 0;
                Drawdown = 0;
                RiskLocked = false;
                return;
            }

            Status = telemetry.Status;
            Connection = telemetry.Connection;
            RiskNow = telemetry.RiskNow;
            PositionSummary = telemetry.PositionSummary;
            LastAction = telemetry.LastAction;
            SessionPnl = telemetry.SessionPnl;
            Drawdown = telemetry.Drawdown;
            RiskLocked = telemetry.RiskLocked;
        }

        /// <summary>
        /// False for null, whitespace or the sentinel.
        /// </summary>
        public bool HasAccount
        {
            get { return !string.IsNullOrWhiteSpace(AccountName) && !string.Equals(AccountName, NoneAccount, StringComparison.Ordinal); }
        }

        static double ParseDouble(string text, double fallback)
        {
            double value;
            // Tries invariant culture first so "1.5" always parses; it takes no thousands
            // separator, so input like "1,5" gets its second chance in the current culture, where
            // NumberStyles.Any also allows thousands separators and currency symbols.
            if (double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            if (double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return value;
            // Reached when both attempts fail, e.g. for "abc" or null, which is trimmed as an
            // empty string.
            return fallback;
        }

        static int ParseInt(string text, int fallback)
        {
            int value;
            // NumberStyles.Any in invariant culture accepts thousands separators and a decimal
            // point with zero fraction: "1,000" gives 1000 and "2.0" gives 2, but "2.5" fails and
            // returns the fallback.
            if (int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return value;
            return fallback;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass none. An equal
        /// value returns early with no notice, but the extra Raise calls in some setters run after
        /// this regardless, so dependent properties are raised even when nothing changed.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            Raise(propertyName);
        }

        void Raise(string propertyName)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
