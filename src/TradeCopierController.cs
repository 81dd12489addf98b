/*
 * Copies orders placed on one leader NinjaTrader account onto a set of follower accounts, and
 * enforces profit and loss limits for each follower. A leader OrderUpdate handler sorts each event
 * under the sync lock and plans one PendingFollowerCopy per follower, sizing, filtering and
 * mapping the instrument for each. The plans are then carried out through TradeCopierOrderRouter
 * after the lock is released. In mirror mode, follower OrderUpdate events attach the captured
 * leader exit legs once a copied entry fills. A five-second timer refreshes the account list,
 * re-attaches handlers to match the configuration and checks risk limits. Start must run before
 * anything is copied, ApplyConfig saves a new configuration to XML, and copying also requires a
 * license check made by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>
    /// Shared controller reached through Instance. All copy state below is guarded by sync, and the
    /// status log has its own statusLock. Log is called both with and without sync held, but
    /// statusLock never takes sync, so the two locks are always acquired in the same order.
    /// </summary>
    internal sealed class TradeCopierController
    {
        /// <summary>
        /// File name under the NinjaTrader user data directory where the configuration is
        /// serialized as XML.
        /// </summary>
        private const string ConfigFileName = "torvetia.config.xml";
        /// <summary>
        /// Product key passed as the first argument to the reflected license Check method.
        /// </summary>
        private const string LicenseProduct = "torvetia";
        /// <summary>
        /// The leader handler ignores any order whose name starts with this prefix. The entry, exit
        /// and flatten names below all begin with the same text, so every order this controller
        /// sends matches it.
        /// </summary>
        private const string CopyNamePrefix = "TaldetoCopy";
        /// <summary>
        /// Prefix for copied entries sent without an ATM template. OnFollowerOrderUpdate looks for
        /// this prefix to recognise a filled copied entry. Entries sent with a template are named
        /// differently, so they never receive mirrored exits.
        /// </summary>
        private const string EntryCopyPrefix = "TaldetoCopy_";
        /// <summary>
        /// Each mirrored exit leg is named with this prefix followed by the follower entry's order
        /// id.
        /// </summary>
        private const string ExitCopyPrefix = "TaldetoCopyExit_";
        /// <summary>
        /// Name given to every market order sent to close a position during a flatten.
        /// </summary>
        private const string FlattenOrderName = "TaldetoCopyFlatten";
        /// <summary>
        /// Cap on the in-memory status log. Once it is exceeded, Log drops the oldest line.
        /// </summary>
        private const int MaxStatusEntries = 500;

        /// <summary>
        /// Result of the last license check. Every EnsureLicense call runs the check again and
        /// overwrites this value.
        /// </summary>
        private bool licenseOk;
        private string licenseMsg = "unlicensed";

        /// <summary>
        /// Guards the config, account lookups, subscriptions, order links, captured exit legs and
        /// per-follower runtime state.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Protects statusBuffer only, so reading the log never waits on copy work held under sync.
        /// </summary>
        private readonly object statusLock = new object();
        private readonly TradeCopierOrderRouter router = new TradeCopierOrderRouter();
        /// <summary>
        /// Connected accounts keyed by display name, compared case-insensitively. RefreshAccounts
        /// replaces the whole contents on every call.
        /// </summary>
        private readonly Dictionary<string, Account> accountsByName =
            new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a leader order id to the follower copies made from it, with at most one link per
        /// follower name. An entry is removed when its leader order fills or is cancelled.
        /// </summary>
        private readonly Dictionary<string, List<FollowerOrderLink>> orderMap =
            new Dictionary<string, List<FollowerOrderLink>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Leader exit orders captured for mirroring, keyed by leader order id. SubmitBracketExits
        /// reads them when a follower entry fills.
        /// </summary>
        private readonly Dictionary<string, ExitLeg> exitLegsByOrderId =
            new Dictionary<string, ExitLeg>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Leader order ids already classified as exits or ATM children, so later events for the
        /// same id are never copied as entries.
        /// </summary>
        private readonly HashSet<string> knownExitOrderIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Follower entry order ids that already received mirrored exits. A repeated Filled event
        /// for the same id cannot submit a second bracket.
        /// </summary>
        private readonly HashSet<string> exitsSubmittedForFollowerEntry =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Follower names already reported as disconnected, so each warning appears once.
        /// ApplyConfig clears it.
        /// </summary>
        private readonly HashSet<string> loggedMissingFollowers =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys built from instrument, TP price and SL price that were already logged as a ready
        /// bracket. A changed price makes a new key and a new log line.
        /// </summary>
        private readonly HashSet<string> loggedBracketSummaries =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys combining a leader order id and a follower name for which a leader Close already
        /// produced a flatten. Repeated events for the same Close order therefore flatten each
        /// follower only once.
        /// </summary>
        private readonly HashSet<string> handledLeaderFlattenKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last non-zero signed leader position per instrument full name: positive for long,
        /// negative for short. IsLeaderCloseOrder falls back to it when the leader is already flat.
        /// </summary>
        private readonly Dictionary<string, int> lastLeaderSignedByInstrument =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Follower accounts that currently have OnFollowerOrderUpdate attached to their
        /// OrderUpdate event.
        /// </summary>
        private readonly Dictionary<string, Account> subscribedFollowers =
            new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-follower risk and status state, created on first use by GetRuntime. Neither Stop nor
        /// ApplyConfig clears it, so locks and baselines survive both.
        /// </summary>
        private readonly Dictionary<string, FollowerRuntime> runtimeByFollower =
            new Dictionary<string, FollowerRuntime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> statusBuffer = new List<string>();

        /// <summary>
        /// The active configuration. ApplyConfig replaces it as a whole with a Clone of the
        /// caller's object.
        /// </summary>
        private TradeCopierConfig config = new TradeCopierConfig();
        /// <summary>
        /// Leader account that currently has OnLeaderOrderUpdate attached, or null when unarmed or
        /// when the leader is not connected.
        /// </summary>
        private Account subscribedLeader;
        private System.Threading.Timer reconcileTimer;
        /// <summary>
        /// Makes Start return early on a second call. Stop resets it, so Start can run again
        /// afterwards.
        /// </summary>
        private bool started;

        /// <summary>
        /// Raised with each formatted log line after the line is buffered. Exceptions thrown by
        /// handlers are swallowed.
        /// </summary>
        public event Action<string> StatusAppended;

        /// <summary>
        /// Both license members run the reflected check again on every read.
        /// </summary>
        public bool IsLicensed => EnsureLicense();
        public string LicenseMessage { get { EnsureLicense(); return licenseMsg; } }

        /// <summary>
        /// Finds the license guard type by reflection. It prefers a public static Check(string,
        /// string) and falls back to Check(string), then reads Allowed and Message from the result,
        /// each as a field or a property. A missing type, method or result, or any exception, gives
        /// false with a matching message.
        /// </summary>
        public bool EnsureLicense()
        {
            try
            {
                var t = FindLicenseGuardType();
                if (t == null) { licenseOk = false; licenseMsg = "Install Taldeto License Manager, then F5"; return false; }
                var m = t.GetMethod("Check", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(string), typeof(string) }, null)
                    ?? t.GetMethod("Check", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (m == null) { licenseOk = false; licenseMsg = "LicenseGuard.Check missing"; return false; }
                // The two-parameter overload receives the product key and null; the one-parameter
                // overload receives only the product key.
                object lr = m.GetParameters().Length >= 2 ? m.Invoke(null, new object[] { LicenseProduct, null })
                                                          : m.Invoke(null, new object[] { LicenseProduct });
                if (lr == null) { licenseOk = false; licenseMsg = "unlicensed"; return false; }
                var ty = lr.GetType();
                var allowed = ty.GetField("Allowed")?.GetValue(lr) ?? ty.GetProperty("Allowed")?.GetValue(lr, null);
                var msg = (ty.GetField("Message")?.GetValue(lr) as string) ?? (ty.GetProperty("Message")?.GetValue(lr, null) as string);
                // Only a boxed true counts as allowed; a missing Allowed member or a non-bool
                // value is treated as not allowed.
                licenseOk = allowed is bool && (bool)allowed;
                // An empty message is replaced with ok or unlicensed to match the outcome.
                licenseMsg = string.IsNullOrEmpty(msg) ? (licenseOk ? "ok" : "unlicensed") : msg;
            }
            catch { licenseOk = false; licenseMsg = "unlicensed"; }
            return licenseOk;
        }
        /// <summary>
        /// Tries the assembly-qualified type name first, then scans every loaded assembly by full
        /// type name. Assemblies that throw during GetType are skipped. Returns null when no
        /// assembly has the type.
        /// </summary>
        private static Type FindLicenseGuardType()
        {
            Type t = Type.GetType("Taldeto.Licensing.LicenseGuard, NinjaTrader.Custom");
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = asm.GetType("Taldeto.Licensing.LicenseGuard"); if (t != null) return t; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Shared instance. The constructor is public, so any other instance gets its own separate
        /// state and its own timer once started.
        /// </summary>
        public static readonly TradeCopierController Instance = new TradeCopierController();

        public TradeCopierController()
        {
        }

        /// <summary>
        /// Loads the config, disarms it when unlicensed, subscribes to accounts and starts the
        /// reconcile timer. The started flag is set under the lock, so a second call returns before
        /// doing anything. RefreshAccounts and ReconcileSubscriptions run after the lock is
        /// released and take sync themselves.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (started)
                    return;

                started = true;
                // LoadConfig returns null only when an existing file fails to deserialize.
                // Defaults are then used in memory, but they are not written over the file.
                config = LoadConfig() ?? CreateDefaultConfig();
                // Disarming here changes only the in-memory config; the file keeps whatever
                // Enabled value it stored.
                if (!EnsureLicense() && config.Enabled)
                    config.Enabled = false;
            }

            RefreshAccounts();
            ReconcileSubscriptions(true);

            // Fires first after 5 s and then every 5 s. Each tick reloads the account list, so a
            // leader or follower that connects later gets attached without a new ApplyConfig; then
            // it checks risk limits.
            reconcileTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    RefreshAccounts();
                    ReconcileSubscriptions(false);
                    EvaluateRiskLimits();
                }
                catch
                {
                    // best-effort; next tick retries
                }
            }, null, 5000, 5000);

            if (EnsureLicense())
                Log("TorveTia started.");
            else
                Log("TorveTia started unlicensed — activate in Tools > Taldeto License Manager. Copying stays inert.");
            // In AtmTicks mode this rewrites the generated ATM template from the current stop and
            // target tick settings.
            EnsureAtmTemplateReady();
        }

        /// <summary>
        /// Detaches every handler and clears links, captured exits and flatten and position
        /// tracking. runtimeByFollower, loggedMissingFollowers, accountsByName and the config are
        /// kept. The timer is disposed after the lock is released, and a tick that is already
        /// running may still finish.
        /// </summary>
        public void Stop()
        {
            System.Threading.Timer timer;
            lock (sync)
            {
                timer = reconcileTimer;
                reconcileTimer = null;
                started = false;

                if (subscribedLeader != null)
                {
                    subscribedLeader.OrderUpdate -= OnLeaderOrderUpdate;
                    subscribedLeader = null;
                }

                foreach (var account in subscribedFollowers.Values)
                    account.OrderUpdate -= OnFollowerOrderUpdate;

                subscribedFollowers.Clear();
                orderMap.Clear();
                exitLegsByOrderId.Clear();
                knownExitOrderIds.Clear();
                exitsSubmittedForFollowerEntry.Clear();
                loggedBracketSummaries.Clear();
                handledLeaderFlattenKeys.Clear();
                lastLeaderSignedByInstrument.Clear();
            }

            timer?.Dispose();
        }

        /// <summary>
        /// Returns a clone, so the UI can edit it freely and hand it back through ApplyConfig.
        /// </summary>
        public TradeCopierConfig GetConfigCopy()
        {
            lock (sync)
                return Clone(config);
        }

        public bool IsDryRun
        {
            get
            {
                lock (sync)
                    return config != null && config.DryRun;
            }
        }

        public bool IsArmed
        {
            get
            {
                lock (sync)
                    return config != null && config.Enabled;
            }
        }

        /// <summary>
        /// Arming requires a license; when unlicensed, Enabled is cleared on the caller's own
        /// object before it is cloned, saved and subscribed. Baselines for all configured followers
        /// are reset only on a change from unarmed to armed. Applying again while already armed
        /// therefore keeps each follower's session PnL, peak and risk lock.
        /// </summary>
        public void ApplyConfig(TradeCopierConfig newConfig)
        {
            if (newConfig == null)
                return;

            if (newConfig.Enabled && !EnsureLicense())
            {
                newConfig.Enabled = false;
                Log("Cannot arm: " + licenseMsg + " — activate in Tools > Taldeto License Manager.");
            }

            bool wasArmed;
            bool requestArm = newConfig.Enabled;

            lock (sync)
            {
                // Read under the same lock that swaps in the new config, so the armed-to-armed
                // case is detected reliably.
                wasArmed = config != null && config.Enabled;
                config = Clone(newConfig);
                SaveConfig(config);
                // Lets disconnected-follower warnings appear again for the new configuration.
                loggedMissingFollowers.Clear();
            }

            RefreshAccounts();
            ReconcileSubscriptions(true);
            EnsureAtmTemplateReady();
            // Runs after EnsureAtmTemplateReady, so in an ATM mode it checks the configured
            // template name only after any tick template has been written.
            ValidateAtmTemplate();

            // Resetting clears every follower's baseline, peak and risk lock, so arming starts
            // each follower's session PnL from zero.
            if (!wasArmed && requestArm)
                ResetBaselines(null);

            // The dry-run wording appears only when arming; an unarmed config with DryRun set logs
            // the plain message.
            Log(requestArm && newConfig.DryRun
                ? "Configuration applied — DRY RUN (no orders will be sent)."
                : "Configuration applied.");
        }

        /// <summary>
        /// Only checks when an ATM mode is active. It logs a warning for a blank or missing
        /// template and otherwise confirms the name. It never blocks the apply.
        /// </summary>
        private void ValidateAtmTemplate()
        {
            if (config == null || !UsesAtmTemplate())
                return;

            string name = config.AtmTemplateName;
            if (string.IsNullOrWhiteSpace(name))
            {
                Log("WARNING: ATM brackets enabled but no template selected.");
                return;
            }

            if (!AtmTemplateManager.TemplateExists(name))
            {
                Log("WARNING: ATM template '" + name + "' not found in templates\\AtmStrategy\\. " +
                    "Create it in Chart Trader (ATM > Save as template) or pick another template.");
                return;
            }

            Log("Using ATM template '" + name + "' for follower TP/SL.");
        }

        /// <summary>
        /// True for both ATM modes: a named template, or one generated from tick distances.
        /// </summary>
        private bool UsesAtmTemplate()
        {
            return config != null &&
                   (config.BracketMode == BracketMode.AtmTemplate || config.BracketMode == BracketMode.AtmTicks);
        }

        /// <summary>
        /// Acts only in AtmTicks mode. A sync failure is logged instead of thrown, so Start and
        /// ApplyConfig carry on.
        /// </summary>
        private void EnsureAtmTemplateReady()
        {
            if (config == null || config.BracketMode != BracketMode.AtmTicks)
                return;

            try
            {
                AtmTemplateManager.SyncTickTemplate(
                    config.StopLossTicks,
                    config.TakeProfitTicks,
                    msg => Log(msg));
            }
            catch (Exception ex)
            {
                Log("ATM template sync failed: " + ex.Message);
            }
        }

        private string ResolveAtmTemplateForSubmit()
        {
            return ResolveAtmTemplateForFollower(null);
        }

        /// <summary>
        /// A follower's own template name takes priority, but only while an ATM mode is active.
        /// Otherwise AtmTicks gives the generated name for the current stop and target ticks,
        /// creating that template first if it is missing. AtmTemplate gives the configured name, or
        /// null when it is blank. Null means the entry is sent as a plain named copy without an ATM
        /// template.
        /// </summary>
        private string ResolveAtmTemplateForFollower(FollowerConfig follower)
        {
            if (config == null)
                return null;

            if (follower != null && !string.IsNullOrWhiteSpace(follower.AtmTemplateName) && UsesAtmTemplate())
            {
                return follower.AtmTemplateName.Trim();
            }

            switch (config.BracketMode)
            {
                case BracketMode.AtmTicks:
                    string tickTemplate = AtmTemplateManager.BuildAutoTemplateName(
                        config.StopLossTicks,
                        config.TakeProfitTicks);
                    // Unlike EnsureAtmTemplateReady, this sync is not wrapped in a try, so an
                    // exception goes up to the caller.
                    if (!AtmTemplateManager.TemplateExists(tickTemplate))
                        AtmTemplateManager.SyncTickTemplate(
                            config.StopLossTicks,
                            config.TakeProfitTicks,
                            msg => Log(msg));
                    return tickTemplate;

                case BracketMode.AtmTemplate:
                    return string.IsNullOrWhiteSpace(config.AtmTemplateName)
                        ? null
                        : config.AtmTemplateName;

                default:
                    return config.BracketMode == BracketMode.AtmTemplate &&
                           !string.IsNullOrWhiteSpace(config.AtmTemplateName)
                        ? config.AtmTemplateName
                        : null;
            }
        }

        /// <summary>
        /// With no template, the fallback is called without an instrument, so outside the ATM modes
        /// the note is always empty.
        /// </summary>
        private string DescribeAtmNote(string atmTemplate)
        {
            if (string.IsNullOrWhiteSpace(atmTemplate))
                return DescribePendingBracketNote(null);
            return " (ATM " + atmTemplate + ")";
        }

        private bool UsesMirrorLeaderOnFill()
        {
            return config != null && config.BracketMode == BracketMode.MirrorLeaderOnFill;
        }

        /// <summary>
        /// Copies the config field by field. A null Followers array becomes empty, and each
        /// follower is copied through its own Clone. A new config member must be added here, or it
        /// is dropped on every ApplyConfig and GetConfigCopy.
        /// </summary>
        public static TradeCopierConfig Clone(TradeCopierConfig source)
        {
            if (source == null)
                return null;

            return new TradeCopierConfig
            {
                Enabled = source.Enabled,
                LeaderAccountName = source.LeaderAccountName,
                CopyMarketOrders = source.CopyMarketOrders,
                CopyLimitOrders = source.CopyLimitOrders,
                CopyStopOrders = source.CopyStopOrders,
                SyncCancellations = source.SyncCancellations,
                SyncModifications = source.SyncModifications,
                VerboseLogging = source.VerboseLogging,
                DryRun = source.DryRun,
                BracketMode = source.BracketMode,
                StopLossTicks = source.StopLossTicks,
                TakeProfitTicks = source.TakeProfitTicks,
                AtmTemplateName = source.AtmTemplateName,
                Followers = (source.Followers ?? Array.Empty<FollowerConfig>())
                    .Select(f => f.Clone())
                    .ToArray()
            };
        }

        /// <summary>
        /// Builds an unarmed config with no leader and MaxFollowerSlots empty, disabled follower
        /// slots. Every other setting keeps its TradeCopierConfig default.
        /// </summary>
        public static TradeCopierConfig CreateDefaultConfig()
        {
            return new TradeCopierConfig
            {
                Enabled = false,
                LeaderAccountName = string.Empty,
                Followers = Enumerable.Range(0, TradeCopierConfig.MaxFollowerSlots).Select(_ => new FollowerConfig
                {
                    AccountName = string.Empty,
                    Enabled = false
                }).ToArray()
            };
        }

        private string GetConfigPath()
        {
            return Path.Combine(Globals.UserDataDir, ConfigFileName);
        }

        /// <summary>
        /// A missing file is created from defaults, and those defaults are returned. A file that
        /// fails to deserialize is logged, left untouched, and gives null.
        /// </summary>
        private TradeCopierConfig LoadConfig()
        {
            string path = GetConfigPath();
            if (!File.Exists(path))
            {
                var created = CreateDefaultConfig();
                SaveConfig(created);
                return created;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(TradeCopierConfig));
                using (var stream = File.OpenRead(path))
                    return serializer.Deserialize(stream) as TradeCopierConfig;
            }
            catch (Exception ex)
            {
                Log("Config load failed, using defaults: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// File.Create truncates any existing file before writing. Errors are logged rather than
        /// thrown, so after a failed save the new config is still active in memory but not on disk.
        /// </summary>
        private void SaveConfig(TradeCopierConfig cfg)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(TradeCopierConfig));
                using (var stream = File.Create(GetConfigPath()))
                    serializer.Serialize(stream, cfg);
            }
            catch (Exception ex)
            {
                Log("Config save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes first, so the list reflects accounts connected right now, sorted
        /// case-insensitively.
        /// </summary>
        public List<string> GetConnectedAccountNames()
        {
            RefreshAccounts();
            lock (sync)
            {
                return accountsByName.Keys
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Builds the new map outside the lock and swaps it in under sync, so readers see either
        /// the old set or the new one. Accounts with blank display names are skipped, and names
        /// that differ only in case collapse to the last one read. If reading Account.All throws,
        /// whatever was read before the failure replaces the map, possibly nothing.
        /// </summary>
        private void RefreshAccounts()
        {
            var fresh = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var all = Account.All;
                if (all != null)
                {
                    // ToList takes a snapshot before iterating the platform's account collection.
                    foreach (var acct in all.ToList())
                    {
                        if (acct == null || string.IsNullOrWhiteSpace(acct.DisplayName))
                            continue;

                        fresh[acct.DisplayName] = acct;
                    }
                }
            }
            catch
            {
                // ignore
            }

            lock (sync)
            {
                accountsByName.Clear();
                foreach (var pair in fresh)
                    accountsByName[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Looks only in the cached map, so an account that connected since the last refresh is not
        /// found until the next one.
        /// </summary>
        private Account ResolveAccount(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            lock (sync)
            {
                accountsByName.TryGetValue(displayName, out Account account);
                return account;
            }
        }

        /// <summary>
        /// Works out the wanted leader and followers from the config and the cached accounts, then
        /// attaches or detaches handlers so each account has at most one. When the config is
        /// unarmed nothing is wanted, so disarming detaches everything. logUnresolved is false on
        /// timer ticks, so missing-account messages appear only from Start and ApplyConfig.
        /// </summary>
        private void ReconcileSubscriptions(bool logUnresolved)
        {
            lock (sync)
            {
                // ----- Leader -----
                Account desiredLeader = null;
                if (config != null && config.Enabled &&
                    !string.IsNullOrWhiteSpace(config.LeaderAccountName))
                {
                    accountsByName.TryGetValue(config.LeaderAccountName, out desiredLeader);
                }

                // Compares references: a new Account object with the same name still counts as a
                // change and is subscribed again.
                if (!ReferenceEquals(subscribedLeader, desiredLeader))
                {
                    if (subscribedLeader != null)
                    {
                        subscribedLeader.OrderUpdate -= OnLeaderOrderUpdate;
                        Log("Stopped watching leader " + subscribedLeader.DisplayName + ".");
                        subscribedLeader = null;

                        // Changing or losing the leader clears all per-leader tracking, because
                        // the stored leader order ids and positions no longer apply.
                        orderMap.Clear();
                        exitLegsByOrderId.Clear();
                        knownExitOrderIds.Clear();
                        exitsSubmittedForFollowerEntry.Clear();
                        loggedBracketSummaries.Clear();
                        handledLeaderFlattenKeys.Clear();
                        lastLeaderSignedByInstrument.Clear();
                    }

                    if (desiredLeader != null)
                    {
                        desiredLeader.OrderUpdate += OnLeaderOrderUpdate;
                        subscribedLeader = desiredLeader;
                        Log("Watching leader " + desiredLeader.DisplayName + ".");
                    }
                    else if (config != null && config.Enabled &&
                             !string.IsNullOrWhiteSpace(config.LeaderAccountName) &&
                             logUnresolved)
                    {
                        Log($"Leader '{config.LeaderAccountName}' not connected yet; will attach when available.");
                    }
                }

                // ----- Followers -----
                var desiredFollowers = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
                // A follower whose account is the leader is left out below, so the leader never
                // receives copies of its own orders.
                if (config != null && config.Enabled && config.Followers != null)
                {
                    foreach (var follower in config.Followers)
                    {
                        if (follower == null || !follower.Enabled || string.IsNullOrWhiteSpace(follower.AccountName))
                            continue;

                        accountsByName.TryGetValue(follower.AccountName, out Account account);
                        if (account == null)
                        {
                            if (logUnresolved && loggedMissingFollowers.Add(follower.AccountName))
                            {
                                Log("Follower '" + follower.AccountName +
                                    "' not connected; it will be skipped until it connects.");
                            }
                            continue;
                        }

                        // Never subscribe leader twice.
                        if (subscribedLeader != null &&
                            string.Equals(account.DisplayName, subscribedLeader.DisplayName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        desiredFollowers[account.DisplayName] = account;
                    }
                }

                // Drop followers no longer desired.
                var toRemove = subscribedFollowers.Keys
                    .Where(name => !desiredFollowers.ContainsKey(name))
                    .ToList();
                foreach (var name in toRemove)
                {
                    subscribedFollowers[name].OrderUpdate -= OnFollowerOrderUpdate;
                    subscribedFollowers.Remove(name);
                }

                // Attach new followers.
                foreach (var pair in desiredFollowers)
                {
                    // Accounts that already have the handler are skipped, so OnFollowerOrderUpdate
                    // is never attached twice to the same account.
                    if (subscribedFollowers.ContainsKey(pair.Key))
                        continue;

                    pair.Value.OrderUpdate += OnFollowerOrderUpdate;
                    subscribedFollowers[pair.Key] = pair.Value;
                    Log("Watching follower " + pair.Key + ".");
                }
            }
        }

        /// <summary>
        /// Sorts each leader order event under sync and, for a working entry, plans one copy per
        /// follower. The plans are carried out after the lock is released, still inside the try, so
        /// errors are logged. The order of checks matters: ATM children, trigger-pending orders,
        /// known exits and reducing stops or limits are sent away before the type, cancel, fill and
        /// working checks. A protective leg is therefore tracked, never copied as an entry.
        /// </summary>
        private void OnLeaderOrderUpdate(object sender, OrderEventArgs e)
        {
            if (e == null || e.Order == null)
                return;

            var order = e.Order;

            // Checked before the lock, so the reflective lookup never runs while holding sync.
            if (!EnsureLicense())   // copying dormant without license
                return;

            List<PendingFollowerCopy> pendingCopies = null;

            try
            {
                lock (sync)
                {
                    if (config == null || !config.Enabled || subscribedLeader == null)
                        return;

                    if (order.Account == null)
                        return;

                    // Events from any account other than the subscribed leader are ignored.
                    if (!string.Equals(order.Account.DisplayName, subscribedLeader.DisplayName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Skip copies we created ourselves (defensive — leader is a different account).
                    if (!string.IsNullOrEmpty(order.Name) &&
                        order.Name.StartsWith(CopyNamePrefix, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // All tracking is keyed by order id, so an event without one cannot be tracked
                    // and is dropped.
                    string leaderOrderId = order.OrderId;
                    if (string.IsNullOrWhiteSpace(leaderOrderId))
                        return;

                    if (config.VerboseLogging)
                        Log("Leader: " + DescribeOrder(order));

                    // The leader position is remembered on every event so a Close that arrives
                    // after the leader is already flat can still be recognised; a fill forgets it.
                    RememberLeaderPosition(order.Instrument, IsTerminalFilledState(order.OrderState));

                    // ----- ATM attached TP/SL children (never copied) -----
                    if (IsAtmChildOrderName(order.Name))
                    {
                        // ATM children are recorded as exits but never captured as mirror legs,
                        // because the ATM strategy on each follower supplies its own.
                        knownExitOrderIds.Add(leaderOrderId);
                        if (config.VerboseLogging)
                            Log("Ignored leader ATM child: " + DescribeOrder(order));
                        return;
                    }

                    // ----- Exits: track only, never copy as standalone orders -----
                    if (order.OrderState == OrderState.TriggerPending)
                    {
                        // Any order waiting on its trigger is treated as an exit, whatever its
                        // side. In mirror mode its prices are captured again on every such event,
                        // but the armed message is logged only the first time the id is seen.
                        bool firstTimeExit = knownExitOrderIds.Add(leaderOrderId);
                        if (UsesMirrorLeaderOnFill())
                        {
                            CaptureExitLeg(order);
                            if (firstTimeExit)
                            {
                                Log($"Armed bracket leg {order.Instrument?.FullName} {order.OrderAction} " +
                                    $"{DescribePrice(order)} — will apply to followers when their entry fills.");
                            }
                        }
                        return;
                    }

                    // Later events for a known exit either drop it on cancel or fill, removing its
                    // captured leg so it is no longer mirrored, or refresh its prices in mirror
                    // mode.
                    if (knownExitOrderIds.Contains(leaderOrderId))
                    {
                        if (IsCancelLikeState(order.OrderState) || IsTerminalFilledState(order.OrderState))
                        {
                            exitLegsByOrderId.Remove(leaderOrderId);
                            knownExitOrderIds.Remove(leaderOrderId);
                        }
                        else if (UsesMirrorLeaderOnFill())
                        {
                            CaptureExitLeg(order);
                        }
                        return;
                    }

                    // A stop or limit that reduces the leader's current position is an exit leg,
                    // even if it was never trigger-pending.
                    if (LooksLikeBracketExit(order))
                    {
                        knownExitOrderIds.Add(leaderOrderId);
                        if (UsesMirrorLeaderOnFill())
                            CaptureExitLeg(order);
                        if (config.VerboseLogging)
                            Log("Ignored leader exit leg (not copied as entry): " + DescribeOrder(order));
                        return;
                    }

                    // Types switched off in the config, and types outside market, limit and stop,
                    // are not copied.
                    if (!IsSupportedOrderType(order.OrderType))
                        return;

                    if (IsCancelLikeState(order.OrderState))
                    {
                        // Runs under sync, since it changes orderMap and reads the config.
                        HandleLeaderCancel(leaderOrderId);
                        return;
                    }

                    // A filled leader order only drops its links; the follower copies are left as
                    // they are.
                    if (IsTerminalFilledState(order.OrderState))
                    {
                        orderMap.Remove(leaderOrderId);
                        return;
                    }

                    // Other states, such as PartFilled, are ignored here.
                    if (!IsWorkingState(order.OrderState))
                        return;

                    // Computed once and shared by every follower's plan, so each link can be
                    // compared with the same leader fields.
                    string signature = BuildSignature(order);
                    pendingCopies = new List<PendingFollowerCopy>();

                    // Every configured slot is planned, disabled ones included; PlanFollowerCopy
                    // rejects those.
                    foreach (var follower in config.Followers ?? Array.Empty<FollowerConfig>())
                    {
                        var plan = PlanFollowerCopy(order, leaderOrderId, signature, follower);
                        if (plan != null)
                            pendingCopies.Add(plan);
                    }
                }

                // Orders are sent outside sync, so router calls never block other events or the
                // timer.
                if (pendingCopies != null)
                {
                    foreach (var copy in pendingCopies)
                        ExecuteFollowerCopy(copy);
                }
            }
            catch (Exception ex)
            {
                Log("Order copy error: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores or overwrites the leg for this leader order id, using the leader's instrument and
        /// prices, then may log that a full bracket is ready.
        /// </summary>
        private void CaptureExitLeg(Order order)
        {
            if (order.Instrument == null)
                return;

            exitLegsByOrderId[order.OrderId] = new ExitLeg
            {
                InstrumentFullName = order.Instrument.FullName,
                OrderType = order.OrderType,
                Action = order.OrderAction,
                LimitPrice = order.LimitPrice,
                StopPrice = order.StopPrice,
                TimeInForce = order.TimeInForce
            };

            TryLogBracketReady(order.Instrument.FullName);
        }

        /// <summary>
        /// Logs only in mirror mode, once a target and a stop both exist for the instrument, and
        /// only once for each distinct pair of prices.
        /// </summary>
        private void TryLogBracketReady(string instrumentFullName)
        {
            if (!UsesMirrorLeaderOnFill())
                return;

            if (!TrySummarizeBracket(instrumentFullName, out string tpSummary, out string slSummary))
                return;

            string key = instrumentFullName + "|" + tpSummary + "|" + slSummary;
            if (!loggedBracketSummaries.Add(key))
                return;

            Log($"Bracket ready for {instrumentFullName}: TP {tpSummary}, SL {slSummary}. " +
                "Followers will receive these exits when their entry fills (not while pending).");
        }

        /// <summary>
        /// Scans every captured leg on the instrument. A Limit leg sets the target price and a
        /// StopMarket or StopLimit leg sets the stop price, with later legs overwriting earlier
        /// ones in dictionary order. Succeeds only when both were found. Example: a Limit at 5010
        /// and a StopMarket at 4990 on the same instrument give 5010 and 4990.
        /// </summary>
        private bool TrySummarizeBracket(string instrumentFullName, out string takeProfit, out string stopLoss)
        {
            takeProfit = null;
            stopLoss = null;

            if (string.IsNullOrWhiteSpace(instrumentFullName))
                return false;

            foreach (var leg in exitLegsByOrderId.Values)
            {
                if (!string.Equals(leg.InstrumentFullName, instrumentFullName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (leg.OrderType == OrderType.Limit)
                    takeProfit = leg.LimitPrice.ToString();
                else if (leg.OrderType == OrderType.StopMarket || leg.OrderType == OrderType.StopLimit)
                    stopLoss = leg.StopPrice.ToString();
            }

            return !string.IsNullOrEmpty(takeProfit) && !string.IsNullOrEmpty(stopLoss);
        }

        /// <summary>
        /// Decides what one follower should do for a working leader order. Returns a plan, or null
        /// with the reason saved as the follower's last action. Runs under sync and must not send
        /// orders. Checks run in this order: slot and connection, self-copy, symbol filter,
        /// instrument map, existing link, explicit Close, flat-follower exit, entry locks, sizing,
        /// exit clamp, Max Net cap.
        /// </summary>
        private PendingFollowerCopy PlanFollowerCopy(
            Order leaderOrder,
            string leaderOrderId,
            string signature,
            FollowerConfig follower)
        {
            if (follower == null || !follower.Enabled || string.IsNullOrWhiteSpace(follower.AccountName))
                return null;

            Account followerAccount = ResolveAccount(follower.AccountName);
            if (followerAccount == null)
            {
                if (loggedMissingFollowers.Add(follower.AccountName))
                    Log("Follower '" + follower.AccountName + "' not connected; cannot copy.");
                return null;
            }

            if (string.Equals(followerAccount.DisplayName, leaderOrder.Account.DisplayName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The filter is tested against the leader's instrument, before any mapping to the
            // follower's contract.
            if (!AllowsInstrument(follower, leaderOrder.Instrument))
            {
                SetFollowerAction(
                    follower.AccountName,
                    "Skipped " + InstrumentRoot(leaderOrder.Instrument) + " (symbol filter)");
                return null;
            }

            // Map leader contract root to follower's contract month.
            if (!TryResolveFollowerInstrument(follower, leaderOrder.Instrument, out Instrument followerInstrument, out string mapError))
            {
                SetFollowerAction(follower.AccountName, mapError ?? "Instrument map failed");
                return null;
            }

            // A link means this follower already got a copy of this leader order; only a changed
            // signature with SyncModifications on produces a Modify, and only while the copy has
            // not filled.
            FollowerOrderLink existingLink = GetLink(leaderOrderId, follower.AccountName);
            bool hasExistingLink = existingLink != null;

            if (hasExistingLink)
            {
                if (!config.SyncModifications)
                    return null;

                if (string.Equals(existingLink.Signature, signature, StringComparison.Ordinal))
                    return null;

                // A filled copy cannot be replaced, so a leader change after that point is dropped
                // for this follower.
                if (IsTerminalFilledState(existingLink.FollowerOrder.OrderState))
                    return null;
            }

            // ----- Leader Close / flatten -----
            // Use UI CLOSE (explicit orderName) — never infer from leader sign flips.
            if (IsExplicitCloseOrderName(leaderOrder.Name))
            {
                // Example: leader order id A and follower F give the key A|F. Each later event for
                // the same Close order is then skipped for F.
                string closeKey = leaderOrderId + "|" + follower.AccountName;
                if (!handledLeaderFlattenKeys.Add(closeKey))
                    return null;

                // Quantity stays zero because the flatten sizes itself from the follower's live
                // position on the mapped instrument.
                return new PendingFollowerCopy
                {
                    Action = FollowerCopyAction.FlattenInstrument,
                    LeaderOrder = leaderOrder,
                    LeaderOrderId = leaderOrderId,
                    Signature = signature,
                    Follower = follower,
                    ExistingLink = existingLink,
                    Quantity = 0,
                    FollowerInstrument = followerInstrument
                };
            }

            // Exit detection uses the follower's own position on its mapped instrument, not the
            // leader's.
            int currentSigned = GetSignedPosition(followerAccount, followerInstrument);
            bool isExit = ReducesExposure(leaderOrder.OrderAction, currentSigned);
            // True for any Sell or BuyToCover, or for an order that reduces the leader's current
            // or remembered position.
            bool isLeaderClose = IsLeaderCloseOrder(leaderOrder);
            bool isExitOrder = isExit || isLeaderClose;

            // An exit is pointless when the follower has nothing open, so it is skipped instead of
            // opening a new position the other way.
            if (isExitOrder && currentSigned == 0)
            {
                SetFollowerAction(follower.AccountName, "Skipped close — follower already flat");
                return null;
            }

            // Manual lock, risk lock and exits-only mode block only entries. Exits and closes
            // still pass, so a locked follower can still leave its position.
            if (!isExitOrder)
            {
                var runtime = GetRuntime(follower.AccountName);
                if (follower.ManualLock)
                {
                    SetFollowerAction(follower.AccountName, "Entry blocked (manual lock)");
                    return null;
                }
                if (runtime.RiskLocked)
                {
                    SetFollowerAction(follower.AccountName, "Entry blocked (" + runtime.RiskReason + ")");
                    return null;
                }
                if (follower.CopyMode == CopyMode.ExitsOnly)
                {
                    SetFollowerAction(follower.AccountName, "Entry blocked (exits only)");
                    return null;
                }
            }

            // Sizing applies to exits as well; a follower whose mode gives zero is skipped even
            // for a close.
            int quantity = CalculateQuantity(leaderOrder, follower, followerAccount, out string sizeSkip);
            if (quantity <= 0)
            {
                if (!string.IsNullOrEmpty(sizeSkip))
                    SetFollowerAction(follower.AccountName, sizeSkip);
                return null;
            }

            string atmTemplateForFollower = null;
            if (isExitOrder)
            {
                // Exits never exceed the follower's open position.
                int flatQty = Math.Abs(currentSigned);
                // Example: follower long 2, leader sells 5 at multiplier 1. Quantity 5 is cut to
                // 2, leaving the follower flat instead of short 3.
                if (quantity > flatQty)
                    quantity = flatQty;
            }
            else
            {
                // Follower trade: always use follower ATM/bracket settings even when
                // the leader did not use an ATM template.
                atmTemplateForFollower = ResolveAtmTemplateForFollower(follower);
            }

            // Max Net only gates entries; exits/closes ignore the cap.
            quantity = ApplyMaxNetGuard(follower, leaderOrder, currentSigned, quantity, out string capNote);
            // Entries fully blocked by Max Net record the cap note, or a generic reason when there
            // is none.
            if (quantity <= 0)
            {
                SetFollowerAction(follower.AccountName, capNote ?? "Blocked by Max Net");
                return null;
            }
            // A partial cap still copies the reduced size, and the cap note is saved as the last
            // action.
            if (!string.IsNullOrEmpty(capNote))
                SetFollowerAction(follower.AccountName, capNote);

            // An existing link turns the plan into a Modify; without one it is a Create.
            return new PendingFollowerCopy
            {
                Action = hasExistingLink ? FollowerCopyAction.Modify : FollowerCopyAction.Create,
                LeaderOrder = leaderOrder,
                LeaderOrderId = leaderOrderId,
                Signature = signature,
                Follower = follower,
                ExistingLink = existingLink,
                Quantity = quantity,
                FollowerInstrument = followerInstrument,
                AtmTemplateName = atmTemplateForFollower
            };
        }

        /// <summary>
        /// Carries out one plan outside sync. Dry run only logs. A flatten closes the follower's
        /// instrument. Create and Modify send an entry, then record the link under sync. A Modify
        /// cancels the old follower order and sends a new one instead of changing it in place, then
        /// points the existing link at the new order and signature.
        /// </summary>
        private void ExecuteFollowerCopy(PendingFollowerCopy pending)
        {
            if (pending == null || pending.Follower == null)
                return;

            try
            {
                // Resolved again by name; if the account has left the cached map since planning,
                // nothing is sent.
                Account followerAccount = ResolveAccount(pending.Follower.AccountName);
                if (followerAccount == null)
                    return;

                bool dryRun;
                // DryRun is read again under the lock, so a change applied between planning and
                // execution takes effect here.
                lock (sync) dryRun = config != null && config.DryRun;

                if (dryRun)
                {
                    if (pending.Action == FollowerCopyAction.FlattenInstrument)
                    {
                        Log($"[DRY RUN] would flatten {pending.FollowerInstrument?.FullName ?? "?"} on {followerAccount.DisplayName} (leader Close).");
                        SetFollowerAction(pending.Follower.AccountName, "[DRY RUN] Flatten (leader Close)");
                    }
                    else
                    {
                        string followerSym = pending.FollowerInstrument?.FullName ?? pending.LeaderOrder.Instrument?.FullName;
                        string mappedNote = string.Equals(followerSym, pending.LeaderOrder.Instrument?.FullName,
                            StringComparison.OrdinalIgnoreCase)
                            ? string.Empty
                            : " as " + followerSym;
                        Log($"[DRY RUN] would copy {pending.LeaderOrder.OrderAction} {pending.LeaderOrder.OrderType} x{pending.Quantity} " +
                            $"{pending.LeaderOrder.Instrument?.FullName}{mappedNote} {DescribePrice(pending.LeaderOrder)} -> {followerAccount.DisplayName}");
                        SetFollowerAction(pending.Follower.AccountName, $"[DRY RUN] {pending.LeaderOrder.OrderAction} x{pending.Quantity} {InstrumentRoot(pending.FollowerInstrument ?? pending.LeaderOrder.Instrument)}");
                    }
                    return;
                }

                if (pending.Action == FollowerCopyAction.FlattenInstrument)
                {
                    FlattenFollowerInstrument(
                        followerAccount,
                        pending.FollowerInstrument,
                        pending.Follower.AccountName);
                    return;
                }

                // Only a Modify with a stored link cancels first; a Create sends without touching
                // other orders.
                if (pending.Action == FollowerCopyAction.Modify && pending.ExistingLink != null)
                {
                    // Cancel the previous follower order before resubmitting.
                    router.Cancel(pending.ExistingLink.FollowerAccount, pending.ExistingLink.FollowerOrder, msg => Log(msg));
                }

                Order submitted = SubmitFollowerEntry(
                    pending.LeaderOrder,
                    followerAccount,
                    pending.Follower.AccountName,
                    pending.Quantity,
                    pending.FollowerInstrument,
                    pending.AtmTemplateName);

                // A null from the router means nothing was placed, so no link is recorded and the
                // next leader event can try again.
                if (submitted == null)
                {
                    SetFollowerAction(pending.Follower.AccountName, "Submit failed");
                    return;
                }

                string followerSymbol = pending.FollowerInstrument?.FullName ?? pending.LeaderOrder.Instrument?.FullName;
                string mappedTag = string.Equals(followerSymbol, pending.LeaderOrder.Instrument?.FullName,
                    StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : " as " + followerSymbol;

                // orderMap is shared with the leader handler, so links are written under sync.
                lock (sync)
                {
                    if (pending.Action == FollowerCopyAction.Modify && pending.ExistingLink != null)
                    {
                        pending.ExistingLink.FollowerOrder = submitted;
                        pending.ExistingLink.Signature = pending.Signature;
                        Log($"Updated {pending.LeaderOrder.Instrument?.FullName}{mappedTag} on {followerAccount.DisplayName} ({DescribePrice(pending.LeaderOrder)})");
                    }
                    else
                    {
                        UpsertLink(
                            pending.LeaderOrderId,
                            new FollowerOrderLink
                            {
                                FollowerName = pending.Follower.AccountName,
                                FollowerAccount = followerAccount,
                                FollowerOrder = submitted,
                                Signature = pending.Signature
                            });

                        Log($"Copied {pending.LeaderOrder.OrderAction} {pending.LeaderOrder.OrderType} x{pending.Quantity} " +
                            $"{pending.LeaderOrder.Instrument?.FullName}{mappedTag} {DescribePrice(pending.LeaderOrder)} -> {followerAccount.DisplayName}{DescribeAtmNote(pending.AtmTemplateName)}");
                    }
                }

                string verb = pending.Action == FollowerCopyAction.Modify ? "Updated" : "Copied";
                SetFollowerAction(pending.Follower.AccountName, $"{verb} {pending.LeaderOrder.OrderAction} x{pending.Quantity} {InstrumentRoot(pending.FollowerInstrument ?? pending.LeaderOrder.Instrument)}");
            }
            catch (Exception ex)
            {
                Log("Follower '" + (pending.Follower?.AccountName ?? "?") + "' copy error: " + ex.Message);
                SetFollowerAction(pending.Follower?.AccountName, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an instruction that repeats the leader's action, type, time in force and prices
        /// with the follower's quantity and instrument. Without a template, the name is the entry
        /// prefix plus the leader order's name, which OnFollowerOrderUpdate needs to attach
        /// mirrored exits. With a template, the order is named Entry and the template is passed to
        /// the router. No OCO is set.
        /// </summary>
        private Order SubmitFollowerEntry(Order leaderOrder, Account followerAccount, string followerName, int quantity, Instrument followerInstrument, string atmTemplate)
        {
            if (quantity <= 0)
                return null;

            Instrument instrument = followerInstrument ?? leaderOrder.Instrument;
            if (instrument == null)
                return null;

            var instruction = new CopyInstruction
            {
                FollowerAccount = followerAccount,
                Instrument = instrument,
                Action = leaderOrder.OrderAction,
                OrderType = leaderOrder.OrderType,
                TimeInForce = leaderOrder.TimeInForce,
                Quantity = quantity,
                LimitPrice = leaderOrder.LimitPrice,
                StopPrice = leaderOrder.StopPrice,
                Oco = string.Empty,
                Name = string.IsNullOrEmpty(atmTemplate) ? EntryCopyPrefix + leaderOrder.Name : "Entry",
                AtmTemplateName = atmTemplate
            };

            return router.Submit(instruction, msg => Log(msg));
        }

        /// <summary>
        /// Runs under sync. The links are dropped whether or not cancellations are synced, so with
        /// SyncCancellations off the follower orders keep working but are no longer tracked.
        /// </summary>
        private void HandleLeaderCancel(string leaderOrderId)
        {
            if (!orderMap.TryGetValue(leaderOrderId, out List<FollowerOrderLink> links))
                return;

            orderMap.Remove(leaderOrderId);

            if (!config.SyncCancellations)
                return;

            foreach (var link in links)
            {
                router.Cancel(link.FollowerAccount, link.FollowerOrder, msg => Log(msg));
                Log("Cancelled follower order on " + link.FollowerAccount.DisplayName + ".");
                SetFollowerAction(link.FollowerName, "Cancelled (leader cancel)");
            }
        }

        /// <summary>
        /// Turns the leader quantity into a follower quantity by sizing mode, then applies a
        /// positive MaxQuantity as a ceiling. Multiplier and BalanceRatio round down, so small
        /// results become zero and are skipped with a reason. Any other mode copies the leader
        /// quantity unchanged. Example: leader x3 at multiplier 0.5 gives floor(1.5) = 1; balance
        /// ratio 25,000 over 100,000 gives floor(0.75) = 0.
        /// </summary>
        private int CalculateQuantity(Order leaderOrder, FollowerConfig follower, Account followerAccount, out string skipReason)
        {
            skipReason = null;

            int leaderQty = leaderOrder.Quantity;
            if (leaderQty <= 0)
                return 0;

            int quantity;
            switch (follower.SizingMode)
            {
                case SizingMode.Off:
                    skipReason = "Sizing Off — no entry copied";
                    return 0;
                case SizingMode.Multiplier:
                    if (follower.Multiplier <= 0)
                    {
                        skipReason = "Multiplier is 0 — nothing copied";
                        return 0;
                    }
                    quantity = (int)Math.Floor(leaderQty * follower.Multiplier);
                    if (quantity <= 0)
                        skipReason = $"Multiplier {follower.Multiplier} on x{leaderQty} rounds to 0";
                    break;
                case SizingMode.Fixed:
                    quantity = follower.FixedQuantity;
                    if (quantity <= 0)
                        skipReason = "Fixed qty is 0 — nothing copied";
                    break;
                case SizingMode.BalanceRatio:
                    Account leaderAccount = leaderOrder.Account;
                    if (!TryGetSizingBalance(followerAccount, out double follBal) ||
                        !TryGetSizingBalance(leaderAccount, out double leadBal) || leadBal <= 0)
                    {
                        skipReason = "Balance ratio unavailable — nothing copied";
                        return 0;
                    }
                    quantity = (int)Math.Floor(leaderQty * (follBal / leadBal));
                    if (quantity <= 0)
                        skipReason = $"Balance ratio on x{leaderQty} rounds to 0";
                    break;
                default:
                    quantity = leaderQty;
                    break;
            }

            // Example: a multiplier result of 7 with MaxQuantity 4 gives 4. A MaxQuantity of zero
            // or less means no ceiling.
            if (quantity > 0 && follower.MaxQuantity > 0 && quantity > follower.MaxQuantity)
                quantity = follower.MaxQuantity;

            return quantity;
        }

        /// <summary>
        /// Caps entry size so follower net position stays within MaxNetPosition.
        /// Exits that reduce abs exposure are never capped.
        /// </summary>
        private int ApplyMaxNetGuard(FollowerConfig follower, Order leaderOrder, int signedPosition, int quantity, out string note)
        {
            note = null;
            if (follower.MaxNetPosition <= 0)
                return quantity;

            if (ReducesExposure(leaderOrder.OrderAction, signedPosition))
                return quantity;

            // Example: Max Net 3, follower long 2, leader buys 4. Remaining is 1, so the copy is
            // cut to 1. Long 3 leaves 0 and blocks the entry. Orders on the reducing side were
            // returned above uncapped; PlanFollowerCopy has already limited them to the open size.
            int currentAbs = Math.Abs(signedPosition);
            int remaining = follower.MaxNetPosition - currentAbs;
            if (remaining <= 0)
            {
                note = $"Blocked by Max Net {follower.MaxNetPosition} ({currentAbs} open)";
                return 0;
            }

            if (quantity > remaining)
            {
                note = $"Capped x{quantity} -> x{remaining} by Max Net {follower.MaxNetPosition}";
                return remaining;
            }

            return quantity;
        }

        /// <summary>
        /// Buy and BuyToCover reduce a short, and every other action reduces a long. A flat
        /// position is never reduced. Example: -2 with Buy gives true, +2 with Buy gives false.
        /// </summary>
        private static bool ReducesExposure(OrderAction action, int signedPosition)
        {
            if (signedPosition == 0)
                return false;

            bool isBuyAction = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            return isBuyAction ? signedPosition < 0 : signedPosition > 0;
        }

        /// <summary>
        /// Whether this leader event should close follower exposure on the instrument.
        /// Explicit CLOSE (user flatten) is treated as close even if signed position is
        /// already flat by the time the order event fires, or while the order is Working.
        /// Market actions that reduce the leader signed position also count as Close.
        /// </summary>
        private bool IsLeaderCloseOrder(Order order)
        {
            if (order == null || order.Instrument == null || subscribedLeader == null)
                return false;

            if (IsExplicitCloseOrderName(order.Name))
                return true;

            // Sell and BuyToCover count as closes by action alone, before any position is looked
            // at.
            if (order.OrderAction == OrderAction.BuyToCover || order.OrderAction == OrderAction.Sell)
                return true;

            int current = GetSignedPosition(subscribedLeader, order.Instrument);
            if (ReducesExposure(order.OrderAction, current))
                return true;

            // Falls back to the remembered position when the leader has already gone flat by the
            // time this event arrives.
            if (lastLeaderSignedByInstrument.TryGetValue(order.Instrument.FullName ?? string.Empty, out int prev)
                && prev != 0
                && ReducesExposure(order.OrderAction, prev))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches Close and Flatten exactly, names starting with Close followed by a space, and
        /// names starting with Flatten, all case-insensitively. Example: "close all" and "Flatten2"
        /// match, while "Closed" does not.
        /// </summary>
        private static bool IsExplicitCloseOrderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string trimmed = name.Trim();
            return string.Equals(trimmed, "Close", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Flatten", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Close ", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Flatten", StringComparison.OrdinalIgnoreCase);
        }

        // Remember the last signed leader position on an instrument so that we can still
        // translate a CLOSE event that fires after the leader is already flat. A filled order
        // ends that wait, so a later entry placed while flat is not taken for a close.
        private void RememberLeaderPosition(Instrument instrument, bool filled)
        {
            if (subscribedLeader == null || instrument == null)
                return;

            string key = instrument.FullName;
            if (string.IsNullOrWhiteSpace(key))
                return;

            // A flat reading leaves any earlier value in place. That is what lets a Close arriving
            // after the position is gone still see the old side.
            int current = GetSignedPosition(subscribedLeader, instrument);
            if (filled)
                lastLeaderSignedByInstrument.Remove(key);
            else if (current != 0)
                lastLeaderSignedByInstrument[key] = current;
        }

        // Leader ATM attaches "Stop*" / "Target*" child legs. Copying those as standalone
        // exits duplicates follower ATM brackets. Copy only the parent entry; ATM or bracket
        // mirror manages exits on each follower.
        private static bool IsAtmChildOrderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string trimmed = name.Trim();
            // Prefix match, so names such as Stop1 or Target2 qualify. ProfitTarget is listed
            // because it does not start with Target.
            return trimmed.StartsWith("Stop", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Target", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("ProfitTarget", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("StopLoss", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes a snapshot of the account's positions under the collection's own lock and returns
        /// the first non-flat position whose instrument full name matches, negative for short.
        /// Returns 0 when nothing matches or when reading throws. Example: a short position of 3
        /// gives -3.
        /// </summary>
        private static int GetSignedPosition(Account account, Instrument instrument)
        {
            if (account == null || instrument == null)
                return 0;

            try
            {
                Position[] snapshot;
                lock (account.Positions)
                    snapshot = account.Positions.ToArray();

                foreach (var pos in snapshot)
                {
                    if (pos.Instrument == null || pos.Quantity == 0)
                        continue;
                    if (pos.MarketPosition == MarketPosition.Flat)
                        continue;
                    if (!string.Equals(pos.Instrument.FullName, instrument.FullName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    return pos.MarketPosition == MarketPosition.Short
                        ? -Math.Abs(pos.Quantity)
                        : Math.Abs(pos.Quantity);
                }
            }
            catch
            {
                // ignore
            }

            return 0;
        }

        // ----- Instrument filter / symbol map parsing -----
        public static List<string> ParseInstrumentFilter(string filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
                return new List<string>();

            return filterText
                .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => token.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Parses leader=follower pairs separated by commas, semicolons or line breaks. Only the
        /// first word on each side of the first equals sign is kept, entries missing either side
        /// are skipped, and a repeated leader key keeps its last value. Example: "AA=BB, CC = DD
        /// EE" maps AA to BB and CC to DD.
        /// </summary>
        public static Dictionary<string, string> ParseInstrumentMap(string mapText)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(mapText))
                return result;

            foreach (string raw in mapText.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;

                int eq = line.IndexOf('=');
                if (eq <= 0 || eq >= line.Length - 1)
                    continue;

                string leader = line.Substring(0, eq).Trim();
                string follower = line.Substring(eq + 1).Trim();
                if (leader.Length == 0 || follower.Length == 0)
                    continue;

                leader = leader.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                follower = follower.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];

                result[leader] = follower;
            }

            return result;
        }

        /// <summary>
        /// Matches the filter against either the full instrument name or its root, the text before
        /// the first space, case-insensitively. Example: filter AA allows "AA X1"; filter "AA X1"
        /// allows only that contract.
        /// </summary>
        private static bool AllowsInstrument(FollowerConfig follower, Instrument instrument)
        {
            List<string> filter = ParseInstrumentFilter(follower?.InstrumentFilter);
            if (filter.Count == 0)
                return true;

            if (instrument == null)
                return false;

            string fullName = instrument.FullName ?? string.Empty;
            string root = InstrumentRoot(instrument);

            return filter.Any(f =>
                string.Equals(f, fullName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(f, root, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For close / flatten: include leader root even if an explicit symbol filter is set,
        /// when follower has a mapped contract on that root.
        /// </summary>
        private static bool AllowsFollowerSideInstrument(FollowerConfig follower, Instrument instrument)
        {
            if (AllowsInstrument(follower, instrument))
                return true;

            if (instrument == null)
                return false;

            Dictionary<string, string> map = ParseInstrumentMap(follower?.InstrumentMap);
            if (map.Count == 0)
                return false;

            string root = InstrumentRoot(instrument);
            List<string> filter = ParseInstrumentFilter(follower?.InstrumentFilter);

            // A map entry whose follower side equals this root lets the instrument through when
            // there is no filter, or when the filter names either side of that entry. Example: map
            // AA=BB with filter AA allows a follower position on BB.
            foreach (var kv in map)
            {
                if (!string.Equals(kv.Value, root, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (filter.Count == 0)
                    return true;

                if (filter.Any(f =>
                    string.Equals(f, kv.Key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f, kv.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With no map entry for the leader's root, or when an entry maps a root to itself, the
        /// leader's instrument is used unchanged. Otherwise the follower root is joined with the
        /// leader's expiry suffix and looked up. A missing instrument or an exception fails with a
        /// message. Example: leader "AA X1" and map AA=BB look up "BB X1".
        /// </summary>
        private bool TryResolveFollowerInstrument(
            FollowerConfig follower,
            Instrument leaderInstrument,
            out Instrument followerInstrument,
            out string error)
        {
            followerInstrument = leaderInstrument;
            error = null;

            if (leaderInstrument == null)
            {
                error = "Leader instrument missing";
                return false;
            }

            Dictionary<string, string> map = ParseInstrumentMap(follower?.InstrumentMap);
            string leaderRoot = InstrumentRoot(leaderInstrument);

            if (map.Count == 0 || string.IsNullOrEmpty(leaderRoot) || !map.TryGetValue(leaderRoot, out string followerRoot))
                return true;

            if (string.Equals(leaderRoot, followerRoot, StringComparison.OrdinalIgnoreCase))
                return true;

            string suffix = InstrumentExpirySuffix(leaderInstrument);
            string mappedFullName = string.IsNullOrEmpty(suffix) ? followerRoot : followerRoot + " " + suffix;

            try
            {
                Instrument mapped = Instrument.GetInstrument(mappedFullName, false);
                if (mapped == null)
                {
                    error = $"Map {leaderRoot}->{followerRoot}: instrument '{mappedFullName}' not found";
                    followerInstrument = null;
                    return false;
                }

                followerInstrument = mapped;
                return true;
            }
            catch (Exception ex)
            {
                error = $"Map {leaderRoot}->{followerRoot} failed: {ex.Message}";
                followerInstrument = null;
                return false;
            }
        }

        /// <summary>
        /// Text before the first space of the full name. Example: "AA X1" gives AA. A name without
        /// a space is returned whole; a missing name gives an empty string.
        /// </summary>
        private static string InstrumentRoot(Instrument instrument)
        {
            string full = instrument?.FullName;
            if (string.IsNullOrWhiteSpace(full))
                return string.Empty;

            string[] parts = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? full : parts[0];
        }

        /// <summary>
        /// Everything after the first space. Example: "AA X1" gives X1. A name without a space, or
        /// ending in its first space, gives an empty string.
        /// </summary>
        private static string InstrumentExpirySuffix(Instrument instrument)
        {
            string full = instrument?.FullName;
            if (string.IsNullOrWhiteSpace(full))
                return string.Empty;

            int space = full.IndexOf(' ');
            if (space < 0 || space >= full.Length - 1)
                return string.Empty;

            return full.Substring(space + 1).Trim();
        }

        // ----- Per-follower risk state -----

        private FollowerRuntime GetRuntime(string followerName)
        {
            if (string.IsNullOrWhiteSpace(followerName))
                return new FollowerRuntime();

            lock (sync)
            {
                if (!runtimeByFollower.TryGetValue(followerName, out FollowerRuntime runtime))
                {
                    runtime = new FollowerRuntime();
                    runtimeByFollower[followerName] = runtime;
                }

                return runtime;
            }
        }

        /// <summary>
        /// Prefixes the action with the local time. Blank names or actions are ignored.
        /// </summary>
        private void SetFollowerAction(string followerName, string action)
        {
            if (string.IsNullOrWhiteSpace(followerName) || string.IsNullOrWhiteSpace(action))
                return;

            FollowerRuntime runtime = GetRuntime(followerName);
            lock (sync)
                runtime.LastAction = DateTime.Now.ToString("HH:mm:ss") + "  " + action;
        }

        /// <summary>
        /// Runs on each timer tick, using cloned follower settings read under the lock. For each
        /// connected, enabled follower, session PnL is realized plus unrealized PnL minus the
        /// baseline taken at first sight or at the last reset. Limits are checked only while not
        /// yet locked, in the order max loss, max drawdown, profit target. The first one breached
        /// locks entries and, for AutoClose, flattens the follower's allowed instruments. Example:
        /// baseline 1,000 and current 700 give session -300.
        /// </summary>
        private void EvaluateRiskLimits()
        {
            List<FollowerConfig> followers;
            bool armed;
            lock (sync)
            {
                armed = config != null && config.Enabled;
                followers = (config?.Followers ?? Array.Empty<FollowerConfig>())
                    .Where(f => f != null && f.Enabled && !string.IsNullOrWhiteSpace(f.AccountName))
                    .Select(f => f.Clone())
                    .ToList();
            }

            if (!armed)
                return;

            foreach (var follower in followers)
            {
                Account account = ResolveAccount(follower.AccountName);
                if (account == null)
                    continue;

                var runtime = GetRuntime(follower.AccountName);
                double pnlNow = ReadAccountPnl(account);

                lock (sync)
                {
                    if (!runtime.BaselineCaptured)
                        runtime.ResetBaseline(pnlNow);
                }

                double sessionPnl = pnlNow - runtime.PnlBaseline;

                lock (sync)
                {
                    if (sessionPnl > runtime.PeakPnl)
                        runtime.PeakPnl = sessionPnl;
                }

                // PeakPnl starts at 0 after a reset, so drawdown is measured from the higher of
                // zero and the best session PnL. Example: peak 400 and session 100 give 300.
                double drawdown = Math.Max(0, runtime.PeakPnl - sessionPnl);

                if (!runtime.RiskLocked)
                {
                    string breached = null;

                    // The sign of MaxLoss is ignored, so 250 and -250 both trigger at a session
                    // PnL of -250 or lower. A limit of zero or less is off.
                    if (follower.MaxLoss > 0 && sessionPnl <= -Math.Abs(follower.MaxLoss))
                        breached = $"max loss {follower.MaxLoss:C0}";
                    else if (follower.MaxDrawdown > 0 && drawdown >= follower.MaxDrawdown)
                        breached = $"max drawdown {follower.MaxDrawdown:C0}";
                    else if (follower.ProfitTarget > 0 && sessionPnl >= follower.ProfitTarget)
                        breached = $"profit target {follower.ProfitTarget:C0}";

                    if (breached != null)
                    {
                        lock (sync)
                        {
                            runtime.RiskLocked = true;
                            runtime.RiskReason = breached;
                        }

                        Log($"RISK LOCK {follower.AccountName}: {breached} hit (session {sessionPnl:C0}). " +
                            $"Action: {(follower.LimitAction == RiskAction.AutoClose ? "auto-close" : "lock entries")}.");
                        SetFollowerAction(follower.AccountName, "Risk lock — " + breached);

                        if (follower.LimitAction == RiskAction.AutoClose)
                        {
                            lock (sync)
                                runtime.AutoCloseRequested = true;

                            FlattenAccountInternal(account, follower, "risk auto-close");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A value that cannot be read counts as 0, so a failed read can look like a flat session.
        /// </summary>
        private static double ReadAccountPnl(Account account)
        {
            double realized, unrealized;
            TryReadAccountValue(account, AccountItem.RealizedProfitLoss, out realized);
            TryReadAccountValue(account, AccountItem.UnrealizedProfitLoss, out unrealized);
            return realized + unrealized;
        }

        /// <summary>
        /// Balance for BalanceRatio sizing: NetLiquidation, then CashValue fallback.
        /// </summary>
        private static bool TryGetSizingBalance(Account account, out double balance)
        {
            balance = 0;
            if (account == null)
                return false;

            if (TryReadAccountValue(account, AccountItem.NetLiquidation, out balance) && balance > 0)
                return true;

            // A non-positive net liquidation falls through to cash value. The method fails when
            // neither value is positive.
            return TryReadAccountValue(account, AccountItem.CashValue, out balance) && balance > 0;
        }

        /// <summary>
        /// Reads the item in US dollars. A lookup or conversion failure returns false with the
        /// value left at 0.
        /// </summary>
        private static bool TryReadAccountValue(Account account, AccountItem item, out double value)
        {
            value = 0;
            if (account == null)
                return false;

            try
            {
                value = Convert.ToDouble(account.Get(item, Currency.UsDollar));
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ----- Risk commands (invoked from UI) -----

        public void ResetBaselines(IEnumerable<string> followerNames)
        {
            var targets = ResolveTargetNames(followerNames);
            foreach (var name in targets)
            {
                Account account = ResolveAccount(name);
                double pnl = account == null ? 0 : ReadAccountPnl(account);

                var runtime = GetRuntime(name);
                lock (sync)
                    runtime.ResetBaseline(pnl);

                SetFollowerAction(name, "Baseline reset");
            }

            if (targets.Count > 0)
                Log($"Reset risk baselines for {targets.Count} follower(s).");
        }

        /// <summary>
        /// Unlocks without touching baseline or peak, so a limit that is still breached locks again
        /// on the next timer tick.
        /// </summary>
        public void ClearRiskLocks(IEnumerable<string> followerNames)
        {
            var targets = ResolveTargetNames(followerNames);
            foreach (var name in targets)
            {
                var runtime = GetRuntime(name);
                lock (sync)
                {
                    runtime.RiskLocked = false;
                    runtime.RiskReason = string.Empty;
                    runtime.AutoCloseRequested = false;
                }

                SetFollowerAction(name, "Risk lock cleared");
            }

            if (targets.Count > 0)
                Log($"Cleared risk locks on {targets.Count} follower(s).");
        }

        /// <summary>
        /// Given names are cleaned of blanks and duplicates but not checked against the config.
        /// Null means every configured follower name, enabled or not.
        /// </summary>
        private List<string> ResolveTargetNames(IEnumerable<string> followerNames)
        {
            if (followerNames != null)
                return followerNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            lock (sync)
            {
                return (config?.Followers ?? Array.Empty<FollowerConfig>())
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.AccountName))
                    .Select(f => f.AccountName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>Flatten selected followers (or all configured followers when null).</summary>
        public int FlattenFollowers(IEnumerable<string> followerNames, string reason)
        {
            List<string> targets = ResolveTargetNames(followerNames);
            int flattened = 0;
            foreach (string name in targets)
            {
                Account account = ResolveAccount(name);
                if (account == null)
                {
                    Log("Flatten skipped — '" + name + "' is not connected.");
                    continue;
                }

                FollowerConfig follower;
                lock (sync)
                    follower = (config?.Followers ?? Array.Empty<FollowerConfig>())
                        .FirstOrDefault(f => f != null && string.Equals(f.AccountName, name, StringComparison.OrdinalIgnoreCase));

                // Passing the follower's config limits the flatten to its allowed instruments. A
                // name that is not in the config gets null and is flattened on every instrument.
                flattened += FlattenAccountInternal(account, follower, reason);
            }

            return flattened;
        }

        /// <summary>FLATTEN EVERYTHING: cancel workers and close leader + all configured followers.</summary>
        public int FlattenEverything(string reason)
        {
            var accountNames = new List<string>();

            lock (sync)
            {
                if (!string.IsNullOrWhiteSpace(config?.LeaderAccountName))
                    accountNames.Add(config.LeaderAccountName);

                accountNames.AddRange((config?.Followers ?? Array.Empty<FollowerConfig>())
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.AccountName))
                    .Select(f => f.AccountName));
            }

            int flattened = 0;
            foreach (string name in accountNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Account account = ResolveAccount(name);
                if (account == null)
                    continue;

                // A null config means no instrument filter, so every active order and open
                // position on each account is closed, the leader included. The total counts close
                // orders the router accepted.
                flattened += FlattenAccountInternal(account, null, reason);
            }

            return flattened;
        }

        /// <summary>
        /// Used for a leader Close. Cancels active orders on this one instrument, then sends a
        /// market order on the opposite side for the full open quantity. Runs outside sync. Dry run
        /// is handled by the caller, so this always acts.
        /// </summary>
        private void FlattenFollowerInstrument(
            Account account,
            Instrument instrument,
            string followerName)
        {
            if (account == null || instrument == null)
                return;

            int cancelled = 0;
            int closedQty = 0;
            string targetSymbol = instrument.FullName ?? string.Empty;

            try
            {
                Order[] orderSnapshot;
                lock (account.Orders)
                    orderSnapshot = account.Orders.ToArray();

                foreach (var order in orderSnapshot)
                {
                    if (!IsActiveOrder(order) || order.Instrument == null)
                        continue;
                    if (!string.Equals(order.Instrument.FullName, targetSymbol, StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        account.Cancel(new[] { order });
                        cancelled++;
                    }
                    catch (Exception ex)
                    {
                        Log("Cancel failed on " + account.DisplayName + ": " + ex.Message);
                    }
                }

                Position position = null;
                lock (account.Positions)
                {
                    foreach (var pos in account.Positions)
                    {
                        if (pos?.Instrument != null &&
                            string.Equals(pos.Instrument.FullName, targetSymbol, StringComparison.OrdinalIgnoreCase))
                        {
                            position = pos;
                            break;
                        }
                    }
                }

                // Example: long 3 gives a Sell market order for 3; short 2 gives BuyToCover for 2.
                if (position != null && position.Quantity != 0 && position.MarketPosition != MarketPosition.Flat)
                {
                    OrderAction closeAction = position.MarketPosition == MarketPosition.Long
                        ? OrderAction.Sell
                        : OrderAction.BuyToCover;

                    closedQty = Math.Abs(position.Quantity);

                    var closeOrder = new CopyInstruction
                    {
                        FollowerAccount = account,
                        Instrument = instrument,
                        Action = closeAction,
                        OrderType = OrderType.Market,
                        TimeInForce = TimeInForce.Day,
                        Quantity = closedQty,
                        Name = FlattenOrderName
                    };

                    router.Submit(closeOrder, msg => Log(msg));
                }

                Log($"Leader Close → flattened {targetSymbol} on {account.DisplayName}: " +
                    $"cancelled {cancelled} working, closed x{closedQty}.");
                SetFollowerAction(
                    followerName ?? account.DisplayName,
                    $"Flattened (leader Close) — cancelled {cancelled}");
            }
            catch (Exception ex)
            {
                Log("Flatten instrument failed on " + account.DisplayName + ": " + ex.Message);
                SetFollowerAction(followerName ?? account.DisplayName, "Flatten failed");
            }
        }

        /// <summary>
        /// Cancels active orders, then closes open positions on an account, limited to the
        /// follower's allowed instruments when a config is given. Returns how many close orders the
        /// router accepted. In dry run nothing is cancelled or sent, each position is only logged,
        /// and 0 is returned.
        /// </summary>
        private int FlattenAccountInternal(Account account, FollowerConfig follower, string reason)
        {
            if (account == null)
                return 0;

            bool dryRun;
            lock (sync) dryRun = config != null && config.DryRun;

            Func<Instrument, bool> instrumentFilter = follower == null
                ? null
                : (Func<Instrument, bool>)(instrument => AllowsFollowerSideInstrument(follower, instrument));

            int flattened = 0;
            try
            {
                Order[] orderSnapshot;
                lock (account.Orders)
                    orderSnapshot = account.Orders.ToArray();

                foreach (var order in orderSnapshot)
                {
                    if (!IsActiveOrder(order))
                        continue;

                    if (instrumentFilter != null && !instrumentFilter(order.Instrument))
                        continue;

                    if (dryRun)
                        continue;

                    try
                    {
                        account.Cancel(new[] { order });
                    }
                    catch (Exception ex)
                    {
                        Log("Cancel failed on " + account.DisplayName + ": " + ex.Message);
                    }
                }

                Position[] positionSnapshot;
                lock (account.Positions)
                    positionSnapshot = account.Positions.ToArray();

                foreach (var pos in positionSnapshot)
                {
                    if (pos.Quantity == 0 || pos.MarketPosition == MarketPosition.Flat)
                        continue;
                    if (instrumentFilter != null && !instrumentFilter(pos.Instrument))
                        continue;

                    OrderAction closeAction = pos.MarketPosition == MarketPosition.Long
                        ? OrderAction.Sell
                        : OrderAction.BuyToCover;

                    int qty = Math.Abs(pos.Quantity);

                    if (dryRun)
                    {
                        Log($"[DRY RUN] would flatten {closeAction} {pos.Instrument?.FullName} x{qty} on {account.DisplayName}.");
                        continue;
                    }

                    var closeOrder = new CopyInstruction
                    {
                        FollowerAccount = account,
                        Instrument = pos.Instrument,
                        Action = closeAction,
                        OrderType = OrderType.Market,
                        TimeInForce = TimeInForce.Day,
                        Quantity = qty,
                        Name = FlattenOrderName
                    };

                    if (router.Submit(closeOrder, msg => Log(msg)) != null)
                        flattened++;
                }

                Log($"{(dryRun ? "[DRY RUN] " : string.Empty)}Flatten requested on {account.DisplayName}" +
                    $"{(instrumentFilter == null ? string.Empty : " (symbol filter applied)")}: {reason}.");
                SetFollowerAction(account.DisplayName, (dryRun ? "[DRY RUN] " : string.Empty) + "Flatten — " + reason);
            }
            catch (Exception ex)
            {
                Log("Flatten failed on " + account.DisplayName + ": " + ex.Message);
                SetFollowerAction(account.DisplayName, "Flatten failed");
            }

            return flattened;
        }

        /// <summary>
        /// Unlike IsWorkingState, this includes PartFilled and ChangeSubmitted, and leaves out
        /// Initialized and TriggerPending.
        /// </summary>
        private static bool IsActiveOrder(Order order)
        {
            return order != null &&
                   (order.OrderState == OrderState.Working ||
                    order.OrderState == OrderState.Accepted ||
                    order.OrderState == OrderState.Submitted ||
                    order.OrderState == OrderState.ChangePending ||
                    order.OrderState == OrderState.PartFilled ||
                    order.OrderState == OrderState.ChangeSubmitted);
        }

        /// <summary>
        /// Builds one row per distinct configured follower name, disabled slots included, with the
        /// first slot winning when names repeat. Reading telemetry can capture a missing baseline,
        /// so the first view fixes the starting PnL just as a risk tick would. Drawdown uses the
        /// stored peak without raising it; only EvaluateRiskLimits updates the peak.
        /// </summary>
        public Dictionary<string, FollowerTelemetry> GetTelemetry()
        {
            List<FollowerConfig> followers;
            bool armed;
            lock (sync)
            {
                armed = config != null && config.Enabled;
                followers = (config?.Followers ?? Array.Empty<FollowerConfig>())
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.AccountName))
                    .Select(f => f.Clone())
                    .ToList();
            }

            var result = new Dictionary<string, FollowerTelemetry>(StringComparer.OrdinalIgnoreCase);

            foreach (var follower in followers)
            {
                if (result.ContainsKey(follower.AccountName))
                    continue;

                Account account = ResolveAccount(follower.AccountName);
                var runtime = GetRuntime(follower.AccountName);

                var telemetry = new FollowerTelemetry
                {
                    AccountName = follower.AccountName,
                    Connection = account == null ? "Offline" : account.ConnectionStatus.ToString(),
                    LastAction = runtime.LastAction,
                    RiskLocked = runtime.RiskLocked
                };

                if (account != null)
                {
                    double pnl = ReadAccountPnl(account);
                    if (!runtime.BaselineCaptured)
                    {
                        lock (sync)
                            runtime.ResetBaseline(pnl);
                    }

                    telemetry.SessionPnl = pnl - runtime.PnlBaseline;
                    telemetry.Drawdown = Math.Max(0, runtime.PeakPnl - telemetry.SessionPnl);
                    telemetry.PositionSummary = DescribePositions(account, follower);
                }

                telemetry.RiskNow = DescribeRiskProgress(follower, telemetry.SessionPnl, telemetry.Drawdown);
                telemetry.Status = DescribeFollowerStatus(follower, account, runtime, armed);
                result[follower.AccountName] = telemetry;
            }

            return result;
        }

        /// <summary>
        /// The first matching condition wins: connection problems come before risk locks, which
        /// come before manual lock, a disabled slot, sizing off and exits-only.
        /// </summary>
        private static string DescribeFollowerStatus(
            FollowerConfig follower,
            Account account,
            FollowerRuntime runtime,
            bool armed)
        {
            if (account == null)
                return "Offline";
            if (account.ConnectionStatus != ConnectionStatus.Connected)
                return "Disconnected";
            if (runtime.RiskLocked)
                return follower.LimitAction == RiskAction.AutoClose ? "Auto-close" : "Risk lock";
            if (follower.ManualLock)
                return "Manual lock";
            if (!follower.Enabled)
                return "Off";
            if (follower.SizingMode == SizingMode.Off)
                return "Sizing off";
            if (follower.CopyMode == CopyMode.ExitsOnly)
                return armed ? "Exits only" : "Ready (exits)";
            if (!armed)
                return "Ready";
            return "Active";
        }

        /// <summary>
        /// Example: MaxLoss 500, MaxDrawdown 300, session -120 and drawdown 150 give "loss 120/500
        /// dd 150/300". With no limits set it reports "no limits".
        /// </summary>
        private static string DescribeRiskProgress(FollowerConfig follower, double sessionPnl, double drawdown)
        {
            var parts = new List<string>();

            if (follower.MaxLoss > 0)
                parts.Add($"loss {Math.Max(0, -sessionPnl):0}/{Math.Abs(follower.MaxLoss):0}");
            if (follower.MaxDrawdown > 0)
                parts.Add($"dd {drawdown:0}/{follower.MaxDrawdown:0}");
            if (follower.ProfitTarget > 0)
                parts.Add($"tgt {Math.Max(0, sessionPnl):0}/{follower.ProfitTarget:0}");

            return parts.Count == 0 ? "no limits" : string.Join("  ", parts);
        }

        /// <summary>
        /// Lists non-flat positions as root, sign and size, for example "AA +2, BB -1". With a
        /// follower config, only that follower's allowed instruments are shown. Any failure shows
        /// "-".
        /// </summary>
        private static string DescribePositions(Account account, FollowerConfig follower)
        {
            try
            {
                Position[] snapshot;
                lock (account.Positions)
                    snapshot = account.Positions.ToArray();

                var parts = snapshot
                    .Where(p => p.Quantity != 0 && p.MarketPosition != MarketPosition.Flat)
                    .Where(p => follower == null || AllowsFollowerSideInstrument(follower, p.Instrument))
                    .Select(p =>
                        $"{InstrumentRoot(p.Instrument)} {(p.MarketPosition == MarketPosition.Short ? "-" : "+")}{Math.Abs(p.Quantity)}")
                    .ToList();

                return parts.Count == 0 ? "Flat" : string.Join(", ", parts);
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Acts only in MirrorLeaderOnFill mode, for a follower order named with the entry copy
        /// prefix that has reached Filled. A partial fill sends nothing until the order fully
        /// fills. The order id is recorded before submitting, so a repeated Filled event cannot
        /// place a second bracket. The exits are sent while sync is held.
        /// </summary>
        private void OnFollowerOrderUpdate(object sender, OrderEventArgs e)
        {
            if (e == null || e.Order == null)
                return;

            var order = e.Order;

            try
            {
                lock (sync)
                {
                    if (config == null || !config.Enabled || !UsesMirrorLeaderOnFill())
                        return;

                    if (order.Account == null || order.Instrument == null)
                        return;

                    string name = order.Name;
                    if (string.IsNullOrEmpty(name) || !name.StartsWith(EntryCopyPrefix, StringComparison.Ordinal))
                        return;

                    if (order.OrderState != OrderState.Filled)
                        return;

                    string parentOrderId = order.OrderId;
                    if (string.IsNullOrWhiteSpace(parentOrderId))
                        return;

                    if (!exitsSubmittedForFollowerEntry.Add(parentOrderId))
                        return;

                    SubmitBracketExits(order);
                }
            }
            catch (Exception ex)
            {
                Log("Bracket submit error: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the captured leader legs whose instrument, after the follower's map, equals the
        /// filled entry's instrument. Each is sent at the entry's filled quantity with the leader's
        /// action, type and prices. Only legs captured before the fill are used; a leg captured
        /// later is not sent to this entry.
        /// </summary>
        private void SubmitBracketExits(Order followerEntry)
        {
            string instrument = followerEntry.Instrument.FullName;

            // Legs are captured on the leader's contract, so each is taken through the
            // follower's instrument map before it is matched to the entry's contract.
            FollowerConfig follower = config.Followers?.FirstOrDefault(f => f != null &&
                string.Equals(f.AccountName, followerEntry.Account.DisplayName, StringComparison.OrdinalIgnoreCase));
            // A leg whose instrument cannot be looked up or mapped is skipped. A follower missing
            // from the config uses no map.
            var legs = exitLegsByOrderId.Values
                .Where(l => TryResolveFollowerInstrument(follower, Instrument.GetInstrument(l.InstrumentFullName, false), out Instrument mapped, out _)
                            && string.Equals(mapped.FullName, instrument, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (legs.Count == 0)
            {
                Log("Entry filled on " + followerEntry.Account.DisplayName +
                    " (" + instrument + ") but no leader TP/SL captured yet; no bracket submitted.");
                return;
            }

            // The filled count is used first; when Filled is zero it falls back to the order
            // quantity.
            int entryQty = followerEntry.Filled > 0 ? followerEntry.Filled : followerEntry.Quantity;
            if (entryQty <= 0)
                return;

            // One new OCO id per filled entry groups its legs, so a fill on one leg cancels the
            // others under standard OCO handling.
            string oco = "TCB_" + Guid.NewGuid().ToString("N");
            int submitted = 0;

            foreach (var leg in legs)
            {
                var instruction = new CopyInstruction
                {
                    FollowerAccount = followerEntry.Account,
                    Instrument = followerEntry.Instrument,
                    Action = leg.Action,
                    OrderType = leg.OrderType,
                    TimeInForce = leg.TimeInForce,
                    Quantity = entryQty,
                    LimitPrice = leg.LimitPrice,
                    StopPrice = leg.StopPrice,
                    Oco = oco,
                    Name = ExitCopyPrefix + followerEntry.OrderId
                };

                if (router.Submit(instruction, msg => Log(msg)) != null)
                    submitted++;
            }

            Log($"Bracket exits ({submitted} legs) placed on {followerEntry.Account.DisplayName} " +
                $"for {instrument} x{entryQty}.");
        }

        /// <summary>
        /// Runs under sync. Returns null when the leader order has no links or none for this
        /// follower.
        /// </summary>
        private FollowerOrderLink GetLink(string leaderOrderId, string followerName)
        {
            if (!orderMap.TryGetValue(leaderOrderId, out List<FollowerOrderLink> links))
                return null;

            return links.FirstOrDefault(l =>
                string.Equals(l.FollowerName, followerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces an existing link for the same follower name, so each leader order keeps at most
        /// one link per follower.
        /// </summary>
        private void UpsertLink(string leaderOrderId, FollowerOrderLink link)
        {
            if (!orderMap.TryGetValue(leaderOrderId, out List<FollowerOrderLink> links))
            {
                links = new List<FollowerOrderLink>();
                orderMap[leaderOrderId] = links;
            }

            for (int i = 0; i < links.Count; i++)
            {
                if (string.Equals(links[i].FollowerName, link.FollowerName, StringComparison.OrdinalIgnoreCase))
                {
                    links[i] = link;
                    return;
                }
            }

            links.Add(link);
        }

        /// <summary>
        /// A stop, stop-limit or limit that would reduce the leader's current position counts as an
        /// exit leg. When the leader is flat nothing qualifies. Example: leader long 1 with a Sell
        /// limit gives true; a Buy limit gives false.
        /// </summary>
        private bool LooksLikeBracketExit(Order order)
        {
            if (order == null || order.Instrument == null || subscribedLeader == null)
                return false;

            if (order.OrderType != OrderType.StopMarket &&
                order.OrderType != OrderType.StopLimit &&
                order.OrderType != OrderType.Limit)
            {
                return false;
            }

            int current = GetSignedPosition(subscribedLeader, order.Instrument);
            if (current == 0)
                return false;

            return ReducesExposure(order.OrderAction, current);
        }

        /// <summary>
        /// Follows the three copy switches in the config. Order types other than market, limit,
        /// stop-market and stop-limit are never copied.
        /// </summary>
        private bool IsSupportedOrderType(OrderType orderType)
        {
            if (orderType == OrderType.Market && config.CopyMarketOrders)
                return true;
            if (orderType == OrderType.Limit && config.CopyLimitOrders)
                return true;
            return (orderType == OrderType.StopMarket || orderType == OrderType.StopLimit) && config.CopyStopOrders;
        }

        /// <summary>
        /// States in which a leader entry is copied. Initialized is included, so a copy can be sent
        /// before the leader order is accepted.
        /// </summary>
        private static bool IsWorkingState(OrderState state)
        {
            return state == OrderState.Working ||
                   state == OrderState.Accepted ||
                   state == OrderState.Submitted ||
                   state == OrderState.ChangePending ||
                   state == OrderState.Initialized;
        }

        /// <summary>
        /// Pending cancels and rejections count too, so follower copies are cancelled as soon as
        /// the leader's cancel starts.
        /// </summary>
        private static bool IsCancelLikeState(OrderState state)
        {
            return state == OrderState.Cancelled ||
                   state == OrderState.Rejected ||
                   state == OrderState.CancelPending ||
                   state == OrderState.CancelSubmitted;
        }

        private static bool IsTerminalFilledState(OrderState state)
        {
            return state == OrderState.Filled;
        }

        /// <summary>
        /// Joins the fields that a change to the leader order can alter. Any difference from a
        /// link's stored signature makes PlanFollowerCopy plan a Modify. Example: Buy Limit Day,
        /// quantity 2, limit 100, stop 0 gives "Buy|Limit|Day|2|100|0".
        /// </summary>
        private static string BuildSignature(Order order)
        {
            return string.Format(
                "{0}|{1}|{2}|{3}|{4}|{5}",
                order.OrderAction,
                order.OrderType,
                order.TimeInForce,
                order.Quantity,
                order.LimitPrice,
                order.StopPrice);
        }

        private static string BuildFollowerOco(Order leaderOrder, string followerName)
        {
            return "TC_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// In an ATM mode it names the configured template. In mirror mode with an instrument it
        /// shows the captured TP and SL prices, or says they are still pending. Otherwise it is
        /// empty.
        /// </summary>
        private string DescribePendingBracketNote(string instrumentFullName)
        {
            if (config == null)
                return string.Empty;

            if (UsesAtmTemplate())
                return " (ATM " + config.AtmTemplateName + ")";

            if (!UsesMirrorLeaderOnFill() || string.IsNullOrWhiteSpace(instrumentFullName))
                return string.Empty;

            if (TrySummarizeBracket(instrumentFullName, out string tp, out string sl))
                return $" (TP {tp} / SL {sl} on fill)";

            return " (TP/SL on fill when leader bracket arrives)";
        }

        /// <summary>
        /// Example: a StopLimit with stop 99 and limit 98.5 gives "stop 99 limit 98.5". Any type
        /// other than the three listed is described as market.
        /// </summary>
        private static string DescribePrice(Order order)
        {
            if (order.OrderType == OrderType.StopMarket)
                return "stop " + order.StopPrice;
            if (order.OrderType == OrderType.Limit)
                return "limit " + order.LimitPrice;
            if (order.OrderType == OrderType.StopLimit)
                return "stop " + order.StopPrice + " limit " + order.LimitPrice;
            return "market";
        }

        /// <summary>
        /// One-line description used in verbose logging; a missing OCO or name is shown as "-".
        /// </summary>
        private static string DescribeOrder(Order order)
        {
            return string.Format(
                "{0} {1} {2} x{3} {4} state={5} oco={6} name={7}",
                order.Instrument?.FullName,
                order.OrderAction,
                order.OrderType,
                order.Quantity,
                DescribePrice(order),
                order.OrderState,
                string.IsNullOrEmpty(order.Oco) ? "-" : order.Oco,
                string.IsNullOrEmpty(order.Name) ? "-" : order.Name);
        }

        /// <summary>
        /// Returns a copy taken under statusLock, so callers can read it while new lines are being
        /// added.
        /// </summary>
        public List<string> GetStatusSnapshot()
        {
            lock (statusLock)
                return statusBuffer.ToList();
        }

        public void ClearStatus()
        {
            lock (statusLock)
                statusBuffer.Clear();
        }

        /// <summary>
        /// Adds a timestamp, appends the line to the bounded buffer, then raises StatusAppended and
        /// writes to the NinjaTrader output tab. The event and output calls run outside statusLock,
        /// and failures in either are swallowed.
        /// </summary>
        private void Log(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;

            lock (statusLock)
            {
                statusBuffer.Add(line);
                // Removes one line per addition, so the buffer stays at MaxStatusEntries once it
                // first fills.
                if (statusBuffer.Count > MaxStatusEntries)
                    statusBuffer.RemoveAt(0);
            }

            try
            {
                StatusAppended?.Invoke(line);
            }
            catch
            {
                // UI handlers may be disposed during close.
            }

            try
            {
                Code.Output.Process("[TaldetoCopier] " + line, PrintTo.OutputTab1);
            }
            catch
            {
                // ignore output failures
            }
        }

        /// <summary>
        /// One follower copy of a leader order. A Modify replaces FollowerOrder and Signature in
        /// place.
        /// </summary>
        private sealed class FollowerOrderLink
        {
            public string FollowerName;
            public Account FollowerAccount;
            public Order FollowerOrder;
            public string Signature;
        }

        /// <summary>
        /// Leader exit prices captured on the leader's contract. SubmitBracketExits maps the
        /// instrument for each follower.
        /// </summary>
        private sealed class ExitLeg
        {
            public string InstrumentFullName;
            public OrderType OrderType;
            public OrderAction Action;
            public double LimitPrice;
            public double StopPrice;
            public TimeInForce TimeInForce;
        }

        /// <summary>
        /// Mutable state for one follower. Fields are written under sync, and PnL values are
        /// relative to PnlBaseline.
        /// </summary>
        private sealed class FollowerRuntime
        {
            public double PnlBaseline;
            public bool BaselineCaptured;
            public double PeakPnl;
            public bool RiskLocked;
            public string RiskReason = string.Empty;
            public bool AutoCloseRequested;
            public string LastAction = string.Empty;

            /// <summary>
            /// Makes the current PnL the zero point and clears the peak and every lock flag.
            /// </summary>
            public void ResetBaseline(double currentPnl)
            {
                PnlBaseline = currentPnl;
                BaselineCaptured = true;
                PeakPnl = 0;
                RiskLocked = false;
                RiskReason = string.Empty;
                AutoCloseRequested = false;
            }
        }

        /// <summary>
        /// Create places a new copy, Modify replaces an existing one, and FlattenInstrument closes
        /// the follower's position on the mapped instrument.
        /// </summary>
        private enum FollowerCopyAction
        {
            Create,
            Modify,
            FlattenInstrument
        }

        /// <summary>
        /// Plan built under sync by PlanFollowerCopy and carried out after the lock by
        /// ExecuteFollowerCopy. Quantity is 0 for flatten plans, and AtmTemplateName is set only
        /// for entries.
        /// </summary>
        private sealed class PendingFollowerCopy
        {
            public FollowerCopyAction Action;
            public Order LeaderOrder;
            public string LeaderOrderId;
            public string Signature;
            public FollowerConfig Follower;
            public FollowerOrderLink ExistingLink;
            public int Quantity;
            public Instrument FollowerInstrument;
            public string AtmTemplateName;
        }
    }
}
