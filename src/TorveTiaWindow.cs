/*
 * Builds and runs the copier's dashboard window. The window lays out session, copy-rule and
 * bracket cards, an editable follower table, an activity log and a footer, and keeps them in step
 * with the TradeCopierController singleton. On load it copies the controller's configuration into
 * its controls and rows. A one-second timer then pulls per-account telemetry into the rows and
 * refreshes the state pill and footer. Edits stay in the window until Save & Apply, Arm or a
 * profile save turns the controls back into a TradeCopierConfig through one validating builder.
 * The armed flag records the last applied or loaded Enabled state and decides what Arm does.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>
    /// The window keeps no copier state of its own beyond the armed flag, the row collection and
    /// the log lines. Everything it applies, flattens or reads goes through
    /// TradeCopierController.Instance.
    /// </summary>
    public class TorveTiaWindow : NTWindow, IWorkspacePersistence
    {
        /// <summary>
        /// Shown at the right of the footer next to Save &amp; Apply; changing it changes only that
        /// label.
        /// </summary>
        private const string BuildTag = "v2.0 · dashboard";
        /// <summary>
        /// Upper bound on statusItems. OnStatusAppended trims the oldest entries from the bottom
        /// after each insert, so the list holds at most this many lines.
        /// </summary>
        private const int MaxLogLines = 400;

        private CheckBox copyMarketCheck;
        private CheckBox copyLimitCheck;
        private CheckBox copyStopCheck;
        private CheckBox syncCancelCheck;
        private CheckBox syncModifyCheck;
        private CheckBox verboseCheck;
        private CheckBox dryRunCheck;
        private CheckBox useAtmBracketsCheck;
        private ComboBox atmTemplateCombo;
        private Button refreshAtmButton;
        private TextBlock atmTemplateHint;

        private ComboBox leaderCombo;
        private Button armButton;
        private TextBlock statePillText;
        private Border statePill;
        private TextBlock footerSummary;

        private DataGrid followerGrid;
        /// <summary>
        /// One row per follower slot, created in the constructor and never added to or removed
        /// afterwards. Config loads overwrite the rows in place, so the DataGrid binding and each
        /// row's position stay fixed.
        /// </summary>
        private readonly ObservableCollection<FollowerRow> followerRows = new ObservableCollection<FollowerRow>();
        /// <summary>
        /// Activity log lines, with the newest at index 0. Filled from the controller's snapshot on
        /// load and from StatusAppended afterwards; both the ListBox and Export read from it.
        /// </summary>
        private readonly ObservableCollection<string> statusItems = new ObservableCollection<string>();

        private ComboBox presetCombo;
        private ComboBox profileCombo;
        private TextBox profileNameBox;
        private ListBox statusList;

        private DispatcherTimer telemetryTimer;
        /// <summary>
        /// Set from cfg.Enabled whenever a config is shown, and from the enable argument after a
        /// successful apply. It chooses Arm or Disarm in OnArmClick and supplies the Enabled value
        /// that Save &amp; Apply and profile saves write.
        /// </summary>
        private bool armed;

        /// <summary>
        /// Value/label pairs for the Copy column; the grid combo shows Label and writes Value back
        /// to the row's CopyMode.
        /// </summary>
        private readonly List<EnumOption> copyModeOptions = new List<EnumOption>
        {
            new EnumOption(CopyMode.All, "All"),
            new EnumOption(CopyMode.ExitsOnly, "Exits only")
        };

        /// <summary>
        /// Sizing column choices in display order. The Mult and Fixed columns matter only for
        /// Multiplier and Fixed qty, and BuildConfigFromUi refuses an armed row whose chosen mode
        /// has a value of 0 or less there.
        /// </summary>
        private readonly List<EnumOption> sizingOptions = new List<EnumOption>
        {
            new EnumOption(SizingMode.OneToOne, "1:1"),
            new EnumOption(SizingMode.Multiplier, "Multiplier"),
            new EnumOption(SizingMode.Fixed, "Fixed qty"),
            new EnumOption(SizingMode.BalanceRatio, "Balance ratio"),
            new EnumOption(SizingMode.Off, "Off")
        };

        /// <summary>
        /// Limit action choices, shown in the Limit action column and also set directly by the two
        /// Limits presets.
        /// </summary>
        private readonly List<EnumOption> limitActionOptions = new List<EnumOption>
        {
            new EnumOption(RiskAction.LockEntries, "Lock entries"),
            new EnumOption(RiskAction.AutoClose, "Auto-close row")
        };

        /// <summary>
        /// These names double as the case labels in ApplyPreset, so each entry must match its case
        /// text exactly; a name with no matching case changes nothing.
        /// </summary>
        private readonly List<string> presetNames = new List<string>
        {
            "1:1 copy",
            "Multiplier x2",
            "Fixed 1 contract",
            "Balance ratio",
            "Exits only",
            "Sizing off",
            "Limits: lock entries",
            "Limits: auto-close"
        };

        /// <summary>
        /// Only builds the controls and empty rows. Configuration, account lists, profiles and the
        /// telemetry timer all wait for OnWindowLoaded.
        /// </summary>
        public TorveTiaWindow()
        {
            Caption = "TorveTia";
            Width = 1420;
            Height = 880;
            MinWidth = 900;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Theme.Canvas;

            // Each row gets its 1-based slot number here, and validation messages print that
            // number as the row.
            for (int i = 0; i < TradeCopierConfig.MaxFollowerSlots; i++)
                followerRows.Add(new FollowerRow(i + 1));

            // BuildContent assigns every control field, so the handlers and the Loaded code can
            // use them without null checks.
            Content = BuildContent();

            Loaded += OnWindowLoaded;
            Closed += OnWindowClosed;
        }

        public WorkspaceOptions WorkspaceOptions { get; set; }

        /// <summary>
        /// Stacks the six regions in one grid. The follower table and the log share the leftover
        /// height 2:1 by star sizing, and their MinHeight values of 180 and 110 stop either being
        /// squeezed away as the window nears MinHeight.
        /// </summary>
        private DependencyObject BuildContent()
        {
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // controls
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 180 }); // followers
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) }); // splitter
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 110 }); // log
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

            var header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var controls = BuildControlCards();
            Grid.SetRow(controls, 1);
            root.Children.Add(controls);

            var followers = BuildFollowersCard();
            Grid.SetRow(followers, 2);
            root.Children.Add(followers);

            // With PreviousAndNext the splitter resizes only the follower row above and the log
            // row below, trading height between them while the header, controls and footer keep
            // their auto sizes.
            var splitter = new GridSplitter
            {
                Height = 6,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                ResizeDirection = GridResizeDirection.Rows,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ShowsPreview = true,
                ToolTip = "Drag to resize the follower table and the activity log."
            };
            Grid.SetRow(splitter, 3);
            root.Children.Add(splitter);

            var log = BuildLogCard();
            Grid.SetRow(log, 4);
            root.Children.Add(log);

            var footer = BuildFooter();
            Grid.SetRow(footer, 5);
            root.Children.Add(footer);

            return root;
        }

        /// <summary>
        /// Title on the left and a state pill on the right. The pill's text and border are fields
        /// because UpdateStateVisuals rewrites them on every telemetry tick.
        /// </summary>
        private UIElement BuildHeader()
        {
            var grid = new Grid { Margin = new Thickness(2, 0, 2, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var markAccent = new Border { Width = 4, Height = 26, Background = Theme.Accent, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(markAccent);
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = "TORVETIA", Foreground = Theme.Text, FontSize = 16, FontWeight = FontWeights.Bold });
            titles.Children.Add(new TextBlock { Text = "Leader orders mirrored to follower accounts with per-account sizing and risk limits", Foreground = Theme.TextFaint, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) });
            titlePanel.Children.Add(titles);
            Grid.SetColumn(titlePanel, 0);
            grid.Children.Add(titlePanel);

            // The initial text matches the disarmed state and is replaced on load once the real
            // state is known.
            statePillText = new TextBlock { Text = "DISARMED", Foreground = Theme.Text, FontSize = 11, FontWeight = FontWeights.Bold };
            statePill = Theme.Pill(statePillText, Theme.Neutral);
            Grid.SetColumn(statePill, 1);
            grid.Children.Add(statePill);

            return grid;
        }

        /// <summary>
        /// Three cards side by side in 1.15 : 1 : 1.25 proportions. The check boxes and combos
        /// created here stay unset until ApplyConfigToUi fills them from the controller's config.
        /// </summary>
        private UIElement BuildControlCards()
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });

            // Session
            var session = new StackPanel();
            var armPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // One button toggles both ways; UpdateStateVisuals swaps its caption and colour to
            // match armed.
            armButton = Theme.Button("Arm copier", Theme.AccentDim, "Save the current setup and start mirroring leader orders. Arming also resets every follower's risk baseline.", width: 120);
            armButton.FontWeight = FontWeights.Bold;
            armButton.Click += OnArmClick;
            armPanel.Children.Add(armButton);
            // Read live by UpdateStateVisuals, so the header shows DRY RUN as soon as this box is
            // ticked while armed, before anything is applied.
            dryRunCheck = Theme.Check("Dry run", "Log every copy, cap and flatten decision without sending anything to the broker.");
            armPanel.Children.Add(dryRunCheck);
            session.Children.Add(armPanel);

            var leaderRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            leaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            leaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            leaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var leaderLabel = Theme.Label("Leader");
            leaderLabel.FontWeight = FontWeights.Bold;
            leaderLabel.Foreground = Theme.Text;
            // Items are set by RebuildAccountLists. A NaN width plus Stretch lets the combo fill
            // the middle column between the label and Refresh.
            leaderCombo = Theme.Combo(double.NaN, "The account whose orders are mirrored onto the followers.");
            leaderCombo.Width = double.NaN;
            leaderCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            var refreshAccountsButton = Theme.Button("Refresh", Theme.Neutral, "Reload the connected-account list without losing current selections.", width: 76);
            refreshAccountsButton.Margin = new Thickness(0);
            refreshAccountsButton.Click += OnRefreshAccountsClick;
            Grid.SetColumn(leaderLabel, 0);
            Grid.SetColumn(leaderCombo, 1);
            Grid.SetColumn(refreshAccountsButton, 2);
            leaderRow.Children.Add(leaderLabel);
            leaderRow.Children.Add(leaderCombo);
            leaderRow.Children.Add(refreshAccountsButton);
            session.Children.Add(leaderRow);

            verboseCheck = Theme.Check("Verbose logging", "Log every leader order update, not just copier actions.");
            verboseCheck.Margin = new Thickness(0, 4, 0, 0);
            session.Children.Add(verboseCheck);

            var sessionCard = Theme.Card("Session", session);
            sessionCard.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(sessionCard, 0);
            grid.Children.Add(sessionCard);

            // Copy rules
            var rules = new StackPanel();
            var typesPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            copyStopCheck = Theme.Check("Stop", "Mirror stop-market and stop-limit orders.");
            copyLimitCheck = Theme.Check("Limit", "Mirror limit orders.");
            copyMarketCheck = Theme.Check("Market", "Mirror market orders.");
            typesPanel.Children.Add(copyStopCheck);
            typesPanel.Children.Add(copyLimitCheck);
            typesPanel.Children.Add(copyMarketCheck);
            rules.Children.Add(new TextBlock { Text = "Order types", Foreground = Theme.TextFaint, FontSize = 10.5, Margin = new Thickness(0, 0, 0, 4) });
            rules.Children.Add(typesPanel);

            var syncPanel = new WrapPanel();
            syncCancelCheck = Theme.Check("Cancellations", "Cancel the follower order when the leader order is cancelled.");
            syncModifyCheck = Theme.Check("Modifications", "Cancel-replace follower orders when the leader changes price or quantity.");
            syncPanel.Children.Add(syncCancelCheck);
            syncPanel.Children.Add(syncModifyCheck);
            rules.Children.Add(new TextBlock { Text = "Keep in sync", Foreground = Theme.TextFaint, FontSize = 10.5, Margin = new Thickness(0, 0, 0, 4) });
            rules.Children.Add(syncPanel);

            var rulesCard = Theme.Card("Copy rules", rules);
            rulesCard.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(rulesCard, 1);
            grid.Children.Add(rulesCard);

            // Bracket transport (how protective legs reach followers)
            var brackets = new StackPanel();
            // When the config is built, ticked maps to BracketMode.AtmTemplate and unticked maps
            // to Off.
            useAtmBracketsCheck = Theme.Check("Attach ATM template (TP/SL) to follower entries",
                "TradingView brackets arrive as broker-suspended legs that cannot be mirrored. An ATM template gives followers their own pending TP/SL instead.");
            // These handlers also fire when ApplyConfigToUi sets IsChecked, before the template
            // list is rebuilt. That is why ApplyConfigToUi calls UpdateBracketUi again once the
            // list is in place.
            useAtmBracketsCheck.Checked += (s, e) => UpdateBracketUi();
            useAtmBracketsCheck.Unchecked += (s, e) => UpdateBracketUi();
            brackets.Children.Add(useAtmBracketsCheck);

            var templateRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            templateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            templateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            templateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var templateLabel = Theme.Label("Template");
            atmTemplateCombo = Theme.Combo(double.NaN, null);
            atmTemplateCombo.Width = double.NaN;
            // Editable so that a name missing from the list can still be typed. BuildConfigFromUi
            // and UpdateBracketUi read Text, not SelectedItem.
            atmTemplateCombo.IsEditable = true;
            atmTemplateCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
            refreshAtmButton = Theme.Button("Refresh", Theme.Neutral, "Reload the ATM template list from templates\\AtmStrategy.", width: 76);
            refreshAtmButton.Margin = new Thickness(0);
            refreshAtmButton.Click += OnRefreshAtmTemplatesClick;
            Grid.SetColumn(templateLabel, 0);
            Grid.SetColumn(atmTemplateCombo, 1);
            Grid.SetColumn(refreshAtmButton, 2);
            templateRow.Children.Add(templateLabel);
            templateRow.Children.Add(atmTemplateCombo);
            templateRow.Children.Add(refreshAtmButton);
            brackets.Children.Add(templateRow);

            // Filled only by UpdateBracketUi; it stays empty until the first config load.
            atmTemplateHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.TextFaint, FontSize = 10.5, Margin = new Thickness(0, 8, 0, 0) };
            brackets.Children.Add(atmTemplateHint);

            var bracketsCard = Theme.Card("Follower brackets", brackets);
            Grid.SetColumn(bracketsCard, 2);
            grid.Children.Add(bracketsCard);

            return grid;
        }

        /// <summary>
        /// Lays out the toolbar, the profile bar and the table in three rows, with the table taking
        /// all remaining height. Of the toolbar buttons only Apply preset edits rows; the others
        /// call straight into the controller.
        /// </summary>
        private UIElement BuildFollowersCard()
        {
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            presetCombo = Theme.Combo(160, "Common row setups. Applies to the selected rows only; account, On state and risk amounts are preserved.");
            presetCombo.ItemsSource = presetNames;
            // Index 0 preselects the first preset, so Apply preset has a name to pass from the
            // start.
            presetCombo.SelectedIndex = 0;
            toolbar.Children.Add(presetCombo);
            var applyPresetButton = Theme.Button("Apply preset", Theme.Neutral, "Apply the chosen preset to the selected rows.", width: 104);
            applyPresetButton.Click += OnApplyPresetClick;
            toolbar.Children.Add(applyPresetButton);

            toolbar.Children.Add(Separator());
            var resetButton = Theme.Button("Reset baselines", Theme.Neutral, "Restart the session PnL baseline for the selected followers and clear their risk locks.", width: 118);
            resetButton.Click += OnResetBaselinesClick;
            toolbar.Children.Add(resetButton);
            var clearLockButton = Theme.Button("Clear risk lock", Theme.Neutral, "Clear automatic risk locks on the selected followers. Manual locks are cleared with the Lock checkbox plus Save & Apply.", width: 110);
            clearLockButton.Click += OnClearRiskLockClick;
            toolbar.Children.Add(clearLockButton);

            toolbar.Children.Add(Separator());
            var flattenSelectedButton = Theme.Button("Flatten selected", Theme.Danger, "Cancel working orders and market-close open positions on the selected followers. Each row's symbol filter is honoured.", width: 118);
            flattenSelectedButton.Click += OnFlattenSelectedClick;
            toolbar.Children.Add(flattenSelectedButton);
            var flattenFollowersButton = Theme.Button("Flatten followers", Theme.Danger, "Flatten every configured follower account. The leader is left untouched.", width: 118);
            flattenFollowersButton.Click += OnFlattenFollowersClick;
            toolbar.Children.Add(flattenFollowersButton);
            var flattenAllButton = Theme.Button("Flatten everything", Theme.Negative, "Emergency control: flatten the leader and every follower, ignoring symbol filters.", width: 128);
            flattenAllButton.Click += OnFlattenEverythingClick;
            toolbar.Children.Add(flattenAllButton);

            Grid.SetRow(toolbar, 0);
            inner.Children.Add(toolbar);

            var profileBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            profileBar.Children.Add(Theme.Label("Profile"));
            profileCombo = Theme.Combo(180, "Saved copier setups. Selecting one fills the name box; press Load to apply it.");
            // Selecting a profile only copies its name into the box beside it; nothing is loaded
            // until Load is pressed.
            profileCombo.SelectionChanged += OnProfileSelectionChanged;
            profileBar.Children.Add(profileCombo);
            profileNameBox = Theme.Input(150, "Name used when saving a profile.");
            // A starting name lets Save work without typing one.
            profileNameBox.Text = "Default";
            profileBar.Children.Add(profileNameBox);
            var saveProfileButton = Theme.Button("Save", Theme.Neutral, "Save the current table setup under this name.", width: 72);
            saveProfileButton.Click += OnSaveProfileClick;
            profileBar.Children.Add(saveProfileButton);
            var loadProfileButton = Theme.Button("Load", Theme.Neutral, "Replace the current table setup with the selected profile. Positions and working orders are not touched.", width: 72);
            loadProfileButton.Click += OnLoadProfileClick;
            profileBar.Children.Add(loadProfileButton);
            var deleteProfileButton = Theme.Button("Delete", Theme.Neutral, "Delete the selected saved profile.", width: 72);
            deleteProfileButton.Click += OnDeleteProfileClick;
            profileBar.Children.Add(deleteProfileButton);
            Grid.SetRow(profileBar, 1);
            inner.Children.Add(profileBar);

            // Bound straight to followerRows. Users cannot add or delete rows, so the slot count
            // stays as built. Extended full-row selection feeds SelectedRows for the bulk buttons,
            // and two frozen columns keep On and Account in view while the wide grid scrolls
            // sideways.
            followerGrid = new DataGrid
            {
                ItemsSource = followerRows,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserResizeRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                FrozenColumnCount = 2,
                RowHeaderWidth = 0,
                RowHeight = 26,
                ColumnHeaderHeight = 28,
                FontSize = 11.5,
                Background = Theme.PanelAlt,
                Foreground = Theme.Text,
                RowBackground = Theme.RowBase,
                AlternatingRowBackground = Theme.RowAlt,
                HorizontalGridLinesBrush = Theme.GridLine,
                VerticalGridLinesBrush = Theme.GridLine,
                BorderBrush = Theme.PanelBorder,
                BorderThickness = new Thickness(1),
                ColumnHeaderStyle = Theme.GridHeaderStyle(),
                CellStyle = Theme.GridCellStyle(),
                RowStyle = Theme.GridRowStyle(),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The two frozen columns are the first two this adds, so On and Account must stay
            // first.
            AddFollowerColumns(followerGrid);
            Grid.SetRow(followerGrid, 2);
            inner.Children.Add(followerGrid);

            return Theme.Card("Follower accounts", inner);
        }

        /// <summary>
        /// Thin vertical rule between toolbar button groups.
        /// </summary>
        private static UIElement Separator()
        {
            return new Border { Width = 1, Background = Theme.PanelBorder, Margin = new Thickness(4, 2, 12, 2) };
        }

        /// <summary>
        /// Each column binds to a FollowerRow property by name. The numeric edit columns hold text
        /// that ToConfig turns into config values, which is why ApplyPreset writes strings such as
        /// "2" into them.
        /// </summary>
        private void AddFollowerColumns(DataGrid grid)
        {
            grid.Columns.Add(Theme.CheckColumn("On", "Enabled", 36, "Arm this follower slot. A slot needs an account and active sizing before anything is copied."));
            // Unlike the fixed-list combo columns, this one takes its items from each row's
            // AccountOptions, which RebuildAccountLists refills.
            grid.Columns.Add(Theme.ComboColumn("Account", "AccountName", null, null, null, width: 150, tooltip: "The follower account this row controls. Disconnected but configured accounts stay selectable.", itemsSourcePath: "AccountOptions"));
            grid.Columns.Add(Theme.ComboColumn("Copy", "CopyMode", copyModeOptions, "Label", "Value", 86, "All mirrors entries and exits. Exits only follows orders that reduce this account's open position and blocks new entries."));
            grid.Columns.Add(Theme.EditColumn("Symbols", "InstrumentFilter", 108, TextAlignment.Left, "Optional symbol filter. Blank copies every instrument; otherwise use roots or full names, e.g. MNQ, MES or MES JUN26."));
            grid.Columns.Add(Theme.EditColumn("Map", "InstrumentMap", 120, TextAlignment.Left, "Optional instrument conversion for this follower. Example: NQ=MNQ, ES=MES. Expiry month stays with the leader contract. Blank = same instrument."));
            grid.Columns.Add(Theme.EditColumn("ATM", "AtmTemplateName", 120, TextAlignment.Left, "Optional ATM template override for this follower. Blank uses the global ATM template above. Use a tick/$ template when converting micros."));
            grid.Columns.Add(Theme.ComboColumn("Sizing", "SizingMode", sizingOptions, "Label", "Value", 98, "How the follower quantity is derived: 1:1, floor(leader x multiplier), a fixed quantity, a balance ratio, or off."));
            grid.Columns.Add(Theme.EditColumn("Mult", "Multiplier", 54, TextAlignment.Right, "Multiplier used when Sizing is Multiplier. Small values can round down to zero."));
            grid.Columns.Add(Theme.EditColumn("Fixed", "FixedQuantity", 52, TextAlignment.Right, "Quantity sent per leader order when Sizing is Fixed qty."));
            grid.Columns.Add(Theme.EditColumn("Max Qty", "MaxQuantity", 60, TextAlignment.Right, "Hard cap on the copied quantity after sizing. 0 disables the cap."));
            grid.Columns.Add(Theme.EditColumn("Max Net", "MaxNetPosition", 62, TextAlignment.Right, "Cap on the absolute resulting position per instrument. Reducing orders always pass. 0 disables the cap."));
            grid.Columns.Add(Theme.EditColumn("Max Loss", "MaxLoss", 68, TextAlignment.Right, "Trip the Limit action when session PnL falls to minus this amount. 0 disables it."));
            grid.Columns.Add(Theme.EditColumn("Max DD", "MaxDrawdown", 64, TextAlignment.Right, "Trip the Limit action when drawdown from the session peak reaches this amount. 0 disables it."));
            grid.Columns.Add(Theme.EditColumn("Target", "ProfitTarget", 62, TextAlignment.Right, "Trip the Limit action when session PnL reaches this profit. 0 disables it."));
            grid.Columns.Add(Theme.ComboColumn("Limit action", "LimitAction", limitActionOptions, "Label", "Value", 116, "What happens when a limit trips: block new entries only, or flatten this account and then block entries."));
            grid.Columns.Add(Theme.CheckColumn("Lock", "ManualLock", 44, "Block new entries on this follower while still copying orders that reduce its position."));
            // From Status onward the columns are read-only. The PnL and DD format {0:C0} shows
            // whole currency units in the current culture.
            grid.Columns.Add(Theme.ReadOnlyColumn("Status", "Status", 92, "What the copier is doing with this row right now.", null, TextAlignment.Left, "StatusBrush"));
            grid.Columns.Add(Theme.ReadOnlyColumn("PnL", "SessionPnl", 74, "Session PnL measured from this row's baseline.", "{0:C0}", TextAlignment.Right, "PnlBrush"));
            grid.Columns.Add(Theme.ReadOnlyColumn("DD", "Drawdown", 66, "Drawdown from the session peak PnL.", "{0:C0}", TextAlignment.Right, null));
            grid.Columns.Add(Theme.ReadOnlyColumn("Risk now", "RiskNow", 150, "Progress from the session baseline toward each configured limit."));
            grid.Columns.Add(Theme.ReadOnlyColumn("Position", "PositionSummary", 110, "Open position on this account, filtered by the row's symbol filter."));
            grid.Columns.Add(Theme.ReadOnlyColumn("Conn", "Connection", 84, "NinjaTrader connection status for this account.", null, TextAlignment.Left, "ConnectionBrush"));
            grid.Columns.Add(Theme.ReadOnlyColumn("Last action", "LastAction", 260, "Most recent copier action or skip reason for this row.", align: TextAlignment.Left));
        }

        /// <summary>
        /// A header with Export and Clear sits above a monospace ListBox bound to statusItems.
        /// Because statusItems is kept newest first, the top line is the latest.
        /// </summary>
        private UIElement BuildLogCard()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var activityTitle = Theme.SectionTitle("Activity  ·  newest first");
            activityTitle.Margin = new Thickness(0);
            activityTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(activityTitle, 0);
            headerGrid.Children.Add(activityTitle);
            var logButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var exportLogButton = Theme.Button("Export", Theme.Neutral, "Write the visible activity log to the copier's Logs folder.", width: 76);
            exportLogButton.Click += OnExportLogClick;
            logButtons.Children.Add(exportLogButton);
            var clearStatusButton = Theme.Button("Clear", Theme.Neutral, "Clear the activity log for this session.", width: 68);
            clearStatusButton.Margin = new Thickness(0);
            clearStatusButton.Click += OnClearLogClick;
            logButtons.Children.Add(clearStatusButton);
            Grid.SetColumn(logButtons, 1);
            headerGrid.Children.Add(logButtons);
            Grid.SetRow(headerGrid, 0);
            grid.Children.Add(headerGrid);

            // The monospace font keeps log lines aligned. Horizontal scrolling shows long lines in
            // full instead of wrapping them.
            statusList = new ListBox
            {
                ItemsSource = statusItems,
                Background = Theme.PanelAlt,
                Foreground = Theme.TextDim,
                BorderBrush = Theme.PanelBorder,
                BorderThickness = new Thickness(1),
                FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                FontSize = 11.5,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(statusList, ScrollBarVisibility.Auto);
            Grid.SetRow(statusList, 1);
            grid.Children.Add(statusList);

            var card = Theme.Card(null, grid);
            card.Margin = new Thickness(0, 0, 0, 10);
            return card;
        }

        /// <summary>
        /// Summary text on the left, rewritten by UpdateStateVisuals, with the build tag, Save
        /// &amp; Apply and Close on the right.
        /// </summary>
        private UIElement BuildFooter()
        {
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // CharacterEllipsis trims the long summary on a narrow window instead of letting it
            // crowd the buttons.
            footerSummary = new TextBlock { Text = "Idle.", Foreground = Theme.TextDim, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            left.Children.Add(footerSummary);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(new TextBlock { Text = BuildTag, Foreground = Theme.TextFaint, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), ToolTip = "Include this tag in screenshots or support notes to identify the build." });
            // Unlike Arm, this passes the current armed value unchanged.
            var saveButton = Theme.Button("Save & Apply", Theme.AccentDim, "Persist the current setup and re-attach the copier to the chosen accounts.", width: 118);
            saveButton.FontWeight = FontWeights.Bold;
            saveButton.Click += OnSaveClick;
            right.Children.Add(saveButton);
            var closeButton = Theme.Button("Close", Theme.Neutral, width: 76);
            closeButton.Margin = new Thickness(0);
            // Close raises Closed, which runs OnWindowClosed and detaches the window from the
            // controller.
            closeButton.Click += (s, e) => Close();
            right.Children.Add(closeButton);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            return grid;
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // A freshly opened window has no workspace options yet; the GUID suffix gives each one
            // a distinct name.
            if (WorkspaceOptions == null)
                WorkspaceOptions = new WorkspaceOptions("TorveTia-" + Guid.NewGuid().ToString("N"), this);

            // Reversed before adding, because this list is shown newest first and live lines are
            // inserted at the top.
            foreach (var line in TradeCopierController.Instance.GetStatusSnapshot().AsEnumerable().Reverse())
                statusItems.Add(line);
            // Subscribed after the snapshot is copied. OnWindowClosed removes this handler so the
            // singleton stops calling into a closed window.
            TradeCopierController.Instance.StatusAppended += OnStatusAppended;

            // Config is shown before the timer starts, so the first tick works on loaded rows.
            LoadFromConfig();
            RefreshProfileList();

            // A DispatcherTimer ticks on the window's dispatcher, so OnTelemetryTick can touch
            // controls directly.
            telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            telemetryTimer.Tick += OnTelemetryTick;
            telemetryTimer.Start();
        }

        /// <summary>
        /// Undoes the two hookups made in OnWindowLoaded; the null check covers a timer that was
        /// never created.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            TradeCopierController.Instance.StatusAppended -= OnStatusAppended;
            if (telemetryTimer != null)
            {
                telemetryTimer.Stop();
                telemetryTimer.Tick -= OnTelemetryTick;
                telemetryTimer = null;
            }
        }

        /// <summary>
        /// The event may be raised from whatever thread the controller appends on, so the
        /// collection change is queued onto the window's dispatcher.
        /// </summary>
        private void OnStatusAppended(string line)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                statusItems.Insert(0, line);
                // For example, with 400 lines present a new one makes 401, and the loop drops the
                // oldest at the bottom to return to 400.
                while (statusItems.Count > MaxLogLines)
                    statusItems.RemoveAt(statusItems.Count - 1);
            }));
        }

        private void OnTelemetryTick(object sender, EventArgs e)
        {
            Dictionary<string, FollowerTelemetry> telemetry;
            // If the controller throws while gathering telemetry, this tick is skipped and the
            // rows keep their previous values until the next second.
            try { telemetry = TradeCopierController.Instance.GetTelemetry(); }
            catch { return; }

            foreach (var row in followerRows)
            {
                FollowerTelemetry t = null;
                // Rows without an account, and accounts missing from the dictionary, pass null to
                // ApplyTelemetry.
                if (row.HasAccount) telemetry.TryGetValue(row.AccountName, out t);
                row.ApplyTelemetry(t);
            }
            // Runs every tick, so the pill and footer also pick up dry-run and connection changes
            // between applies.
            UpdateStateVisuals();
        }

        private void UpdateStateVisuals()
        {
            bool dryRun = dryRunCheck.IsChecked == true;
            // Disarmed takes precedence over dry run, so a ticked dry-run box shows DRY RUN only
            // while armed.
            if (!armed)
            {
                statePillText.Text = "DISARMED";
                statePill.Background = Theme.Neutral;
            }
            else if (dryRun)
            {
                statePillText.Text = "DRY RUN";
                statePill.Background = Theme.Warning;
            }
            else
            {
                statePillText.Text = "ARMED";
                statePill.Background = Theme.AccentDim;
            }

            armButton.Content = armed ? "Disarm copier" : "Arm copier";
            armButton.Background = armed ? Theme.Danger : Theme.AccentDim;

            // Counts come from the rows, not the applied config, so unsaved table edits show here
            // at once. Locked rows count whatever their On state; offline counts only enabled rows
            // whose Connection text is not Connected, ignoring case.
            int enabledRows = followerRows.Count(r => r.Enabled && r.HasAccount);
            int lockedRows = followerRows.Count(r => r.HasAccount && r.IsLocked);
            int offlineRows = followerRows.Count(r => r.Enabled && r.HasAccount && !string.Equals(r.Connection, "Connected", StringComparison.OrdinalIgnoreCase));
            // For example, rows at +120 and -45 plus an empty slot sum to 75, which {7:C0} shows
            // as whole currency.
            double totalPnl = followerRows.Where(r => r.HasAccount).Sum(r => r.SessionPnl);

            string state = armed ? (dryRun ? "Dry run" : "Copying") : "Disarmed";
            // EnsureLicense is called on every refresh, so once a second from the timer.
            string licence = TradeCopierController.Instance.EnsureLicense() ? "OK" : "required";
            string leader = leaderCombo.SelectedItem as string;
            // The {4} slot pluralises: 1 gives "follower", while 0 or 2 give "followers".
            footerSummary.Text = string.Format("{0}  ·  license {1}  ·  leader {2}  ·  {3} follower{4} armed  ·  {5} locked  ·  {6} offline  ·  session {7:C0}",
                state, licence, string.IsNullOrWhiteSpace(leader) ? "(none)" : leader,
                enabledRows, enabledRows == 1 ? string.Empty : "s",
                lockedRows, offlineRows, totalPnl);
        }

        // ------------------------------------------------------------------
        // Config <-> UI
        // ------------------------------------------------------------------
        private void LoadFromConfig()
        {
            ApplyConfigToUi(TradeCopierController.Instance.GetConfigCopy());
        }

        private void ApplyConfigToUi(TradeCopierConfig cfg)
        {
            // A null config leaves every control as it was.
            if (cfg == null) return;

            // armed follows the config being shown, so showing a config with Enabled cleared also
            // shows the window as disarmed.
            armed = cfg.Enabled;
            copyMarketCheck.IsChecked = cfg.CopyMarketOrders;
            copyLimitCheck.IsChecked = cfg.CopyLimitOrders;
            copyStopCheck.IsChecked = cfg.CopyStopOrders;
            syncCancelCheck.IsChecked = cfg.SyncCancellations;
            syncModifyCheck.IsChecked = cfg.SyncModifications;
            verboseCheck.IsChecked = cfg.VerboseLogging;
            dryRunCheck.IsChecked = cfg.DryRun;
            // Any bracket mode other than Off ticks the box; unticking it and saving writes Off
            // back.
            useAtmBracketsCheck.IsChecked = cfg.BracketMode != BracketMode.Off;
            RebuildAtmTemplateList(cfg.AtmTemplateName);
            UpdateBracketUi();

            // For example, two saved followers fill rows 1 and 2, and the remaining slots are
            // reset to new FollowerConfig defaults. Followers beyond the slot count are not shown.
            var followers = (cfg.Followers ?? Array.Empty<FollowerConfig>()).ToList();
            for (int i = 0; i < followerRows.Count; i++)
                followerRows[i].LoadFrom(i < followers.Count ? followers[i] : new FollowerConfig());

            // Runs after the rows are loaded, so the saved leader and each row's account stay in
            // the lists even when those accounts are offline.
            RebuildAccountLists(cfg.LeaderAccountName, followers);
            // RebuildAccountLists prefers the combo's current selection over the name passed in,
            // so this line forces the config's leader whenever it has one.
            if (!string.IsNullOrWhiteSpace(cfg.LeaderAccountName))
                leaderCombo.SelectedItem = cfg.LeaderAccountName;

            UpdateStateVisuals();
        }

        private void RebuildAtmTemplateList(string selectedName)
        {
            List<string> names = AtmTemplateManager.ListTemplateNames();
            atmTemplateCombo.ItemsSource = names;
            // A blank name falls back to the default template name.
            string pick = string.IsNullOrWhiteSpace(selectedName) ? TradeCopierConfig.DefaultAtmTemplateName : selectedName;
            // Matching ignores case but selects the list's own spelling, so a name typed in other
            // casing selects the listed entry.
            if (names.Contains(pick, StringComparer.OrdinalIgnoreCase))
                atmTemplateCombo.SelectedItem = names.First(n => string.Equals(n, pick, StringComparison.OrdinalIgnoreCase));
            else
                atmTemplateCombo.Text = pick;   // editable combo keeps an unsaved name visible
        }

        private void OnRefreshAtmTemplatesClick(object sender, RoutedEventArgs e)
        {
            // Passes the typed text so the current choice survives the reload, then refreshes the
            // hint against the new list.
            RebuildAtmTemplateList(atmTemplateCombo.Text);
            UpdateBracketUi();
        }

        /// <summary>
        /// Syncs the template picker's enabled state and the status line under it
        /// with the "Attach ATM template" checkbox and the typed name.
        /// </summary>
        private void UpdateBracketUi()
        {
            bool on = useAtmBracketsCheck.IsChecked == true;
            atmTemplateCombo.IsEnabled = on;
            refreshAtmButton.IsEnabled = on;
            // Greys out the picker while brackets are off; a config built in this state saves an
            // empty template name.
            if (!on)
            {
                atmTemplateHint.Text = "Only the entry order is copied — followers get no TP/SL.";
                atmTemplateHint.Foreground = Theme.TextFaint;
                return;
            }

            // Trimmed so that surrounding spaces do not fail the lookup. A blank name shows the
            // not-found message with empty quotes.
            string name = atmTemplateCombo.Text == null ? string.Empty : atmTemplateCombo.Text.Trim();
            bool exists = !string.IsNullOrWhiteSpace(name) && AtmTemplateManager.TemplateExists(name);
            atmTemplateHint.Text = exists
                ? string.Format("Follower entries use ATM '{0}' — TP/SL appear as pending bracket orders, like the leader.", name)
                : string.Format("Template '{0}' not found. Save one from Chart Trader > ATM > Save as template, or use the bundled TaldetoCopy_50_100 (50/100 ticks).", name);
            // A missing template only turns the hint to the warning colour and does not block
            // saving; BuildConfigFromUi refuses only a blank name.
            atmTemplateHint.Foreground = exists ? Theme.TextFaint : Theme.Warning;
        }

        /// <summary>
        /// Rebuilds the leader list and every follower row's account list from the
        /// accounts NinjaTrader currently reports as connected, while keeping any
        /// previously selected account available even if it is offline.
        /// </summary>
        private void RebuildAccountLists(string leaderName, List<FollowerConfig> followers)
        {
            List<string> connected = TradeCopierController.Instance.GetConnectedAccountNames();
            List<string> known = new List<string>(connected);
            // Adds a name unless it is blank or already present in any casing, so two spellings of
            // one account do not both appear.
            Action<string> ensure = name =>
            {
                if (!string.IsNullOrWhiteSpace(name) && !known.Contains(name, StringComparer.OrdinalIgnoreCase))
                    known.Add(name);
            };
            ensure(leaderName);
            if (followers != null)
                foreach (var f in followers) ensure(f?.AccountName);
            foreach (var row in followerRows)
                if (row.HasAccount) ensure(row.AccountName);

            // Sorted ignoring case, so the order stays the same across refreshes whatever order
            // the accounts come back in.
            known = known.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            // The current on-screen selection wins over leaderName, so Refresh keeps a leader that
            // was picked but not yet saved.
            string selectedLeader = leaderCombo.SelectedItem as string ?? leaderName;
            // The combo gets a separate copy of the sorted list.
            leaderCombo.ItemsSource = known.ToList();
            if (!string.IsNullOrWhiteSpace(selectedLeader) && known.Contains(selectedLeader, StringComparer.OrdinalIgnoreCase))
                leaderCombo.SelectedItem = selectedLeader;

            // NoneAccount is always the first follower option and marks an empty slot, which
            // HasAccount treats as no account.
            var followerOptions = new List<string> { FollowerRow.NoneAccount };
            followerOptions.AddRange(known);
            foreach (var row in followerRows)
            {
                string keep = row.AccountName;
                // Each row gets its own copy of the options. Names from rows with an account were
                // added through ensure above, so those rows keep their account.
                row.AccountOptions = followerOptions.ToList();
                // A row keeps its account only if the account is still among the options.
                // Otherwise it falls back to NoneAccount.
                row.AccountName = !string.IsNullOrWhiteSpace(keep) && followerOptions.Contains(keep, StringComparer.OrdinalIgnoreCase)
                    ? keep : FollowerRow.NoneAccount;
            }
        }

        private void OnRefreshAccountsClick(object sender, RoutedEventArgs e)
        {
            // Passes no followers, so the lists are rebuilt from connected accounts plus whatever
            // the leader combo and the rows already hold.
            RebuildAccountLists(leaderCombo.SelectedItem as string, null);
        }

        /// <summary>
        /// Turns the controls into a new TradeCopierConfig, or returns null with a message. It
        /// changes neither the UI nor the controller, so each caller decides what to do with the
        /// outcome.
        /// </summary>
        private TradeCopierConfig BuildConfigFromUi(bool enable, out string validationError)
        {
            validationError = null;

            string leader = leaderCombo.SelectedItem as string;
            var followers = new List<FollowerConfig>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Every row is written out, including disabled and empty ones, so slot positions
            // survive a save and reload. Only enabled rows with an account are validated.
            foreach (var row in followerRows)
            {
                var cfg = row.ToConfig();
                followers.Add(cfg);

                if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.AccountName)) continue;

                // Checks stop at the first failure, in this order: leader clash, duplicate
                // account, multiplier, fixed quantity.
                if (!string.IsNullOrWhiteSpace(leader) && string.Equals(cfg.AccountName, leader, StringComparison.OrdinalIgnoreCase))
                {
                    validationError = string.Format("Row {0} uses the leader account '{1}'. A follower cannot be the leader.", row.Slot, leader);
                    return null;
                }
                // HashSet.Add returns false on a repeat. With the ignore-case comparer, ACCT1 on
                // row 2 and acct1 on row 5, both armed, give the duplicate error.
                if (!seen.Add(cfg.AccountName))
                {
                    validationError = string.Format("Account '{0}' is armed on more than one row.", cfg.AccountName);
                    return null;
                }
                // Only the value for the row's chosen mode is checked; a 0 in the column that mode
                // does not use passes.
                if (cfg.SizingMode == SizingMode.Multiplier && cfg.Multiplier <= 0)
                {
                    validationError = string.Format("Row {0} uses Multiplier sizing with a multiplier of 0.", row.Slot);
                    return null;
                }
                if (cfg.SizingMode == SizingMode.Fixed && cfg.FixedQuantity <= 0)
                {
                    validationError = string.Format("Row {0} uses Fixed qty sizing with a quantity of 0.", row.Slot);
                    return null;
                }
            }

            // A leader is required only when enabling. Saving while disarmed may leave it blank,
            // in which case LeaderAccountName is stored as empty.
            if (enable && string.IsNullOrWhiteSpace(leader))
            {
                validationError = "Select a leader account before arming the copier.";
                return null;
            }

            // The trimmed name is stored; when brackets are off the name is blanked rather than
            // saved.
            bool atmChecked = useAtmBracketsCheck.IsChecked == true;
            string atmTemplate = atmTemplateCombo.Text == null ? string.Empty : atmTemplateCombo.Text.Trim();
            if (atmChecked && string.IsNullOrWhiteSpace(atmTemplate))
            {
                validationError = "Select an ATM template, or turn off follower brackets.";
                return null;
            }

            return new TradeCopierConfig
            {
                Enabled = enable,
                LeaderAccountName = leader ?? string.Empty,
                CopyMarketOrders = copyMarketCheck.IsChecked == true,
                CopyLimitOrders = copyLimitCheck.IsChecked == true,
                CopyStopOrders = copyStopCheck.IsChecked == true,
                SyncCancellations = syncCancelCheck.IsChecked == true,
                SyncModifications = syncModifyCheck.IsChecked == true,
                VerboseLogging = verboseCheck.IsChecked == true,
                DryRun = dryRunCheck.IsChecked == true,
                BracketMode = atmChecked ? BracketMode.AtmTemplate : BracketMode.Off,
                AtmTemplateName = atmChecked ? atmTemplate : string.Empty,
                Followers = followers.ToArray()
            };
        }

        /// <summary>
        /// On a validation failure this shows the message and leaves both armed and the controller
        /// untouched. On success the controller gets the whole config first, then armed and the
        /// visuals follow it.
        /// </summary>
        private bool SaveAndApply(bool enable)
        {
            string error;
            var cfg = BuildConfigFromUi(enable, out error);
            if (cfg == null)
            {
                Warn(error);
                return false;
            }

            TradeCopierController.Instance.ApplyConfig(cfg);
            armed = enable;
            UpdateStateVisuals();
            return true;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Re-applies with the current armed state, for example to push table edits to a copier
            // that is already running.
            SaveAndApply(armed);
        }

        private void OnArmClick(object sender, RoutedEventArgs e)
        {
            bool wasArmed = armed;

            // The checks apply only when going from disarmed to armed; disarming goes straight to
            // SaveAndApply(false).
            if (!wasArmed)
            {
                if (!TradeCopierController.Instance.EnsureLicense())
                {
                    Warn("Trade Copier is unlicensed.\n\nOpen Tools → Taldeto License Manager, activate a key that includes torvetia (or taldeto-pro), then try again.\n\n" +
                         TradeCopierController.Instance.LicenseMessage);
                    return;
                }

                // Dry run skips the armed-row count and the live confirmation.
                if (dryRunCheck.IsChecked != true)
                {
                    // Counted from the table as it is now, which is what BuildConfigFromUi will
                    // save.
                    int armedRows = followerRows.Count(r => r.Enabled && r.HasAccount);
                    if (armedRows == 0)
                    {
                        Warn("No follower rows are armed. Tick On for at least one row with an account.");
                        return;
                    }
                    if (!Confirm(string.Format("Arm the copier live?\n\nLeader: {0}\nArmed followers: {1}\n\nOrders placed on the leader will be mirrored to these accounts for real.",
                        leaderCombo.SelectedItem as string ?? "(none)", armedRows)))
                        return;
                }
            }

            // BuildConfigFromUi can still refuse here, for example when no leader is selected,
            // even after the user has confirmed.
            SaveAndApply(!wasArmed);
        }

        // ------------------------------------------------------------------
        // Row helpers and bulk actions
        // ------------------------------------------------------------------
        private List<FollowerRow> SelectedRows()
        {
            // OfType drops any selected item that is not a FollowerRow.
            return followerGrid.SelectedItems.OfType<FollowerRow>().ToList();
        }

        private void OnApplyPresetClick(object sender, RoutedEventArgs e)
        {
            var selection = SelectedRows();
            if (selection.Count == 0)
            {
                Warn("Select one or more rows in the table first.");
                return;
            }
            // The same preset name is applied to each selected row in turn; the rows are changed
            // only in the window until saved.
            string preset = presetCombo.SelectedItem as string;
            foreach (var row in selection)
                ApplyPreset(row, preset);
        }

        /// <summary>
        /// Changes only the fields each case lists and never touches account, On or risk amounts.
        /// Exits only keeps the row's sizing, and Sizing off keeps its copy mode. A null or unknown
        /// name matches no case and changes nothing.
        /// </summary>
        private static void ApplyPreset(FollowerRow row, string preset)
        {
            switch (preset)
            {
                case "1:1 copy":
                    row.CopyMode = CopyMode.All;
                    row.SizingMode = SizingMode.OneToOne;
                    // 1:1 also resets Multiplier to 1, so a later switch to Multiplier sizing
                    // starts from 1.
                    row.Multiplier = "1";
                    break;
                case "Multiplier x2":
                    row.CopyMode = CopyMode.All;
                    row.SizingMode = SizingMode.Multiplier;
                    row.Multiplier = "2";
                    break;
                case "Fixed 1 contract":
                    row.CopyMode = CopyMode.All;
                    row.SizingMode = SizingMode.Fixed;
                    row.FixedQuantity = "1";
                    break;
                // Balance ratio sets no multiplier or fixed value; those columns keep what they
                // had.
                case "Balance ratio":
                    row.CopyMode = CopyMode.All;
                    row.SizingMode = SizingMode.BalanceRatio;
                    break;
                case "Exits only":
                    row.CopyMode = CopyMode.ExitsOnly;
                    break;
                case "Sizing off":
                    row.SizingMode = SizingMode.Off;
                    break;
                case "Limits: lock entries":
                    row.LimitAction = RiskAction.LockEntries;
                    break;
                case "Limits: auto-close":
                    row.LimitAction = RiskAction.AutoClose;
                    break;
            }
        }

        private void OnResetBaselinesClick(object sender, RoutedEventArgs e)
        {
            // Only selected rows with an account are sent, and the prompt counts those rows.
            var accounts = SelectedRows().Where(r => r.HasAccount).Select(r => r.AccountName).ToList();
            if (accounts.Count == 0) { Warn("Select one or more rows with an account first."); return; }
            if (!Confirm(string.Format("Reset session baselines and clear risk locks on {0} account(s)?", accounts.Count))) return;
            // Unlike a preset, this goes straight to the controller and needs no Save & Apply.
            TradeCopierController.Instance.ResetBaselines(accounts);
        }

        private void OnClearRiskLockClick(object sender, RoutedEventArgs e)
        {
            var accounts = SelectedRows().Where(r => r.HasAccount).Select(r => r.AccountName).ToList();
            if (accounts.Count == 0) { Warn("Select one or more rows with an account first."); return; }
            if (!Confirm(string.Format("Clear risk locks on {0} account(s)? Baselines are left as they are.", accounts.Count))) return;
            TradeCopierController.Instance.ClearRiskLocks(accounts);
        }

        private void OnFlattenSelectedClick(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows().Where(r => r.HasAccount).ToList();
            if (rows.Count == 0) { Warn("Select one or more rows with an account first."); return; }
            string names = string.Join(", ", rows.Select(r => r.AccountName));
            if (!Confirm("Cancel working orders and market-close open positions on:\n\n" + names + "\n\nSymbol filters on each row are honoured. This cannot be undone.")) return;
            // The count is whatever number of close orders the controller reports submitting,
            // shown as is.
            int count = TradeCopierController.Instance.FlattenFollowers(rows.Select(r => r.AccountName), "flatten selected");
            Inform(string.Format("Flatten requested. {0} close order(s) submitted.", count));
        }

        private void OnFlattenFollowersClick(object sender, RoutedEventArgs e)
        {
            // Ignores the selection and the On box, taking every row with an account; Distinct
            // collapses an account that appears on more than one row.
            var accounts = followerRows.Where(r => r.HasAccount).Select(r => r.AccountName).Distinct().ToList();
            if (accounts.Count == 0) { Warn("No follower accounts are configured."); return; }
            if (!Confirm(string.Format("Flatten all {0} configured follower account(s)?\n\nWorking orders are cancelled and open positions are market-closed. The leader is not touched.", accounts.Count))) return;
            int count = TradeCopierController.Instance.FlattenFollowers(accounts, "flatten all followers");
            Inform(string.Format("Flatten requested. {0} close order(s) submitted.", count));
        }

        private void OnFlattenEverythingClick(object sender, RoutedEventArgs e)
        {
            // Needs no selection; the single confirmation is the only step before the controller
            // flattens every account.
            if (!Confirm("EMERGENCY FLATTEN\n\nCancel working orders and market-close every open position on the leader AND every configured follower, ignoring symbol filters.\n\nContinue?")) return;
            int count = TradeCopierController.Instance.FlattenEverything("emergency flatten");
            Inform(string.Format("Flatten requested across all accounts. {0} close order(s) submitted.", count));
        }

        // ------------------------------------------------------------------
        // Profiles and log export
        // ------------------------------------------------------------------
        private void RefreshProfileList()
        {
            // Remembered so the same profile stays selected after the list is reloaded, if it
            // still exists.
            string previous = profileCombo.SelectedItem as string;
            List<string> names = TradeCopierProfiles.List();
            profileCombo.ItemsSource = names;
            if (previous != null && names.Contains(previous, StringComparer.OrdinalIgnoreCase))
                profileCombo.SelectedItem = previous;
        }

        private void OnProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = profileCombo.SelectedItem as string;
            // Leaves the name box alone when the selection becomes empty, so a typed name is not
            // wiped.
            if (!string.IsNullOrWhiteSpace(name))
                profileNameBox.Text = name;
        }

        private void OnSaveProfileClick(object sender, RoutedEventArgs e)
        {
            string name = profileNameBox.Text == null ? string.Empty : profileNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name)) { Warn("Enter a profile name first."); return; }

            string error;
            // The profile is checked by the same validation as Save & Apply, and its Enabled value
            // is the current armed state.
            var cfg = BuildConfigFromUi(armed, out error);
            if (cfg == null) { Warn(error); return; }

            // Saving over an existing name needs a Yes; answering No leaves the stored profile as
            // it was.
            if (TradeCopierProfiles.Exists(name) && !Confirm(string.Format("Profile '{0}' already exists. Overwrite it?", name)))
                return;

            try
            {
                TradeCopierProfiles.Save(name, cfg);
                RefreshProfileList();
                // Selecting the entry raises OnProfileSelectionChanged, which writes the name back
                // into the box.
                profileCombo.SelectedItem = name;
                Inform(string.Format("Profile '{0}' saved to\n{1}", name, TradeCopierProfiles.ProfileDirectory));
            }
            catch (Exception ex) { Warn("Could not save the profile: " + ex.Message); }
        }

        private void OnLoadProfileClick(object sender, RoutedEventArgs e)
        {
            string name = profileCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) { Warn("Select a profile to load."); return; }
            if (!Confirm(string.Format("Load profile '{0}'?\n\nThis replaces the current table setup. Open positions and working orders are not touched.", name)))
                return;

            try
            {
                // A null result and an exception are both reported as failures and leave the table
                // untouched.
                var cfg = TradeCopierProfiles.Load(name);
                if (cfg == null) { Warn("That profile could not be read."); return; }
                // Forced off so loading a profile never starts live copying. The user must Save &
                // Apply or Arm afterwards. A copier that is armed now is disarmed with it, so the
                // controller stops copying as the window shows.
                cfg.Enabled = false;
                if (armed)
                {
                    // The controller's own current config is re-applied with Enabled off, so only
                    // its on/off state changes; the loaded profile's settings are not pushed until
                    // the user applies them.
                    var live = TradeCopierController.Instance.GetConfigCopy();
                    live.Enabled = false;
                    TradeCopierController.Instance.ApplyConfig(live);
                }
                // This sets armed from cfg.Enabled, now false, so the window and the controller
                // agree.
                ApplyConfigToUi(cfg);
                Inform(string.Format("Profile '{0}' loaded. Review the table, then Save & Apply or Arm.", name));
            }
            catch (Exception ex) { Warn("Could not load the profile: " + ex.Message); }
        }

        private void OnDeleteProfileClick(object sender, RoutedEventArgs e)
        {
            string name = profileCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) { Warn("Select a profile to delete."); return; }
            if (!Confirm(string.Format("Delete profile '{0}'? This cannot be undone.", name))) return;

            try
            {
                TradeCopierProfiles.Delete(name);
                // The list is reloaded afterwards, and the deleted name is no longer there to
                // reselect.
                RefreshProfileList();
            }
            catch (Exception ex) { Warn("Could not delete the profile: " + ex.Message); }
        }

        private void OnExportLogClick(object sender, RoutedEventArgs e)
        {
            if (statusItems.Count == 0) { Warn("The activity log is empty."); return; }
            try
            {
                // Reverse yields oldest first, so the file reads in time order even though the
                // screen shows newest first.
                string path = TradeCopierProfiles.ExportLog(statusItems.Reverse());
                Inform("Activity log exported to\n" + path);
            }
            catch (Exception ex) { Warn("Could not export the log: " + ex.Message); }
        }

        private void OnClearLogClick(object sender, RoutedEventArgs e)
        {
            statusItems.Clear();
            // Also clears the controller's buffer, so these lines do not come back from
            // GetStatusSnapshot when the window is next opened.
            TradeCopierController.Instance.ClearStatus();
        }

        // ------------------------------------------------------------------
        // Message boxes
        // ------------------------------------------------------------------
        private bool Confirm(string message)
        {
            // Only Yes counts as consent; any other result returns false.
            return MessageBox.Show(this, message, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void Warn(string message)
        {
            // Skips blank messages, so a null validation error shows no box.
            if (string.IsNullOrWhiteSpace(message)) return;
            MessageBox.Show(this, message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Inform(string message)
        {
            // Uses the window caption as the title, like Confirm and Warn.
            MessageBox.Show(this, message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Restore(XDocument document, XElement element) { }

        public void Save(XDocument document, XElement element) { }
    }
}
