using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>
    /// Manages NinjaTrader ATM (Advanced Trade Management) templates used by the
    /// Torvetia, so follower accounts get NinjaTrader-native brackets.
    ///
    /// The copier auto-generates one template per unique (SL ticks, TP ticks)
    /// pair on demand:
    ///
    ///     TaldetoCopy_5_3
    ///
    /// The file is written into the ATM template directory under the
    /// NinjaTrader user data folder (templates\AtmStrategy) and the
    /// <AtmSelector> GUID is preserved across updates so follower accounts
    /// don't churn a new ATM-strategy GUID every time a configured bracket is
    /// re-synced.
    /// </summary>
    internal static class AtmTemplateManager
    {
        /// <summary>
        /// Returns the auto-generated template name for a given bracket pair.
        /// Kept short + ASCII-only so it's safe on any file system and readable
        /// in the NT Trade ATM dropdown.
        /// </summary>
        public static string BuildAutoTemplateName(int stopLossTicks, int takeProfitTicks)
        {
            // Names like "TaldetoCopy_5_3" (SL ticks first, then TP ticks) — unique
            // per bracket pair.
            return string.Format("TaldetoCopy_{0}_{1}", stopLossTicks, takeProfitTicks);
        }

        /// <summary>
        /// Rebuilt on every call from Globals.UserDataDir, so it follows whatever user data folder
        /// NinjaTrader reports at that moment.
        /// </summary>
        public static string GetTemplatesDirectory()
        {
            return Path.Combine(
                Globals.UserDataDir,
                "templates",
                "AtmStrategy");
        }

        /// <summary>
        /// Returns an empty list, not null, when the directory is missing, so callers can bind or
        /// iterate without a check.
        /// </summary>
        public static List<string> ListTemplateNames()
        {
            string dir = GetTemplatesDirectory();
            if (!Directory.Exists(dir))
                return new List<string>();

            // Only the top-level "*.xml" files count, and names come back without the extension,
            // ordered case-insensitively to match how a Windows file system treats names.
            return Directory.GetFiles(dir, "*.xml")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static bool TemplateExists(string templateName)
        {
            // A null, empty or blank name is reported as missing, so Path.Combine never receives
            // it.
            if (string.IsNullOrWhiteSpace(templateName)) return false;
            string dir = GetTemplatesDirectory();
            // The lookup is name + ".xml", the same shape SyncTickTemplate writes, so a name from
            // BuildAutoTemplateName round-trips here.
            return File.Exists(Path.Combine(dir, templateName + ".xml"));
        }

        /// <summary>
        /// Ensures the auto template for the given (SL, TP) tick pair exists on
        /// disk and matches its input values. If the file already exists we
        /// preserve its GUID so previously-attached follower account ATM
        /// selectors don't drift; otherwise we mint a fresh GUID.
        ///
        /// Returns the template name.
        /// </summary>
        public static string SyncTickTemplate(int stopLossTicks, int takeProfitTicks, Action<string> log)
        {
            // Both tick counts must be 1 or more. A zero or negative value throws before any
            // directory or file is touched.
            if (stopLossTicks < 1 || takeProfitTicks < 1)
                throw new ArgumentException("Stop loss and take profit ticks must be at least 1.");

            // For example, 5 SL ticks and 3 TP ticks give "TaldetoCopy_5_3", so each pair always
            // maps to the same file and a re-sync overwrites it.
            string templateName = BuildAutoTemplateName(stopLossTicks, takeProfitTicks);
            string dir = GetTemplatesDirectory();
            // CreateDirectory does nothing if the folder already exists, so it is safe to call on
            // every sync, and it must run before the write below.
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, templateName + ".xml");

            // The old selector has to be read before WriteAllText replaces the file. Swapping
            // these two steps would always mint a new GUID.
            string atmSelector = ReadExistingSelector(path);
            // This also covers an existing file that cannot be parsed or has no AtmSelector
            // element; such a file gets a fresh GUID.
            if (atmSelector == null)
                atmSelector = Guid.NewGuid().ToString("N");

            // Stop loss and target go into the template as plain tick counts, matching the Ticks
            // calculation mode set in the XML.
            string xml = BuildTickTemplateXml(templateName, stopLossTicks, takeProfitTicks, atmSelector);
            // The file is overwritten in full each time, so any hand edits to an auto template are
            // lost on the next sync.
            File.WriteAllText(path, xml, Encoding.UTF8);

            // The log callback is optional, and a null callback skips logging.
            if (log != null)
                log(string.Format("ATM template '{0}' synced ({1} tick SL / {2} tick TP).",
                    templateName, stopLossTicks, takeProfitTicks));

            return templateName;
        }

        /// <summary>
        /// Returns the AtmSelector text of an existing template, or null when the file is absent,
        /// unreadable or lacks the element. Any load or parse exception is swallowed and treated as
        /// "no selector".
        /// </summary>
        private static string ReadExistingSelector(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                XDocument doc = XDocument.Load(path);
                // Descendants searches the whole document, so the first AtmSelector is found
                // whatever element nests it.
                XElement sel = doc.Descendants("AtmSelector").FirstOrDefault();
                return sel != null ? sel.Value : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the NT8 export-format ATM template XML for a fixed-tick
        /// Ticks/Ticks bracket.
        /// </summary>
        private static string BuildTickTemplateXml(string templateName, int stopLossTicks, int takeProfitTicks, string atmSelector)
        {
            // This is a string.Format template. Any literal brace added to the XML has to be
            // doubled ("{{" or "}}"), or Format throws at run time. Placeholders are {0} name, {1}
            // selector, {2} stop ticks and {3} target ticks, in the argument order below.
            return string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?>
<NinjaTrader>
  <AtmStrategy xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
    <IsVisible>true</IsVisible>
    <AreLinesConfigurable>true</AreLinesConfigurable>
    <ArePlotsConfigurable>true</ArePlotsConfigurable>
    <BarsToLoad>0</BarsToLoad>
    <DisplayInDataBox>true</DisplayInDataBox>
    <From>2099-12-01T00:00:00</From>
    <Panel>0</Panel>
    <ScaleJustification>Right</ScaleJustification>
    <ShowTransparentPlotsInDataBox>false</ShowTransparentPlotsInDataBox>
    <To>1800-01-01T00:00:00</To>
    <Calculate>OnBarClose</Calculate>
    <Displacement>0</Displacement>
    <IsAutoScale>true</IsAutoScale>
    <IsDataSeriesRequired>false</IsDataSeriesRequired>
    <IsOverlay>false</IsOverlay>
    <Lines />
    <MaximumBarsLookBack>TwoHundredFiftySix</MaximumBarsLookBack>
    <Name>AtmStrategy</Name>
    <Plots />
    <SelectedValueSeries>0</SelectedValueSeries>
    <BarsRequiredToTrade>0</BarsRequiredToTrade>
    <Category>Atm</Category>
    <ConnectionLossHandling>KeepRunning</ConnectionLossHandling>
    <DaysToLoad>1</DaysToLoad>
    <DefaultQuantity>1</DefaultQuantity>
    <DisconnectDelaySeconds>0</DisconnectDelaySeconds>
    <EntriesPerDirection>1</EntriesPerDirection>
    <EntryHandling>AllEntries</EntryHandling>
    <ExitOnSessionCloseSeconds>0</ExitOnSessionCloseSeconds>
    <IncludeCommission>false</IncludeCommission>
    <IsAggregated>false</IsAggregated>
    <IsExitOnSessionCloseStrategy>false</IsExitOnSessionCloseStrategy>
    <IsFillLimitOnTouch>false</IsFillLimitOnTouch>
    <IsOptimizeDataSeries>false</IsOptimizeDataSeries>
    <IsStableSession>false</IsStableSession>
    <IsTickReplay>false</IsTickReplay>
    <IsTradingHoursBreakLineVisible>false</IsTradingHoursBreakLineVisible>
    <IsWaitUntilFlat>false</IsWaitUntilFlat>
    <NumberRestartAttempts>0</NumberRestartAttempts>
    <OptimizationPeriod>10</OptimizationPeriod>
    <OrderFillResolution>High</OrderFillResolution>
    <OrderFillResolutionType>Tick</OrderFillResolutionType>
    <OrderFillResolutionValue>1</OrderFillResolutionValue>
    <RestartsWithinMinutes>0</RestartsWithinMinutes>
    <SetOrderQuantity>Strategy</SetOrderQuantity>
    <Slippage>0</Slippage>
    <StartBehavior>AdoptAccountPosition</StartBehavior>
    <StopTargetHandling>PerEntryExecution</StopTargetHandling>
    <SupportsOptimizationGraph>false</SupportsOptimizationGraph>
    <TestPeriod>28</TestPeriod>
    <TradingHoursSerializable />
    <Gtd>1800-01-01T00:00:00</Gtd>
    <Template>{0}</Template>
    <TimeInForce>Gtc</TimeInForce>
    <AtmSelector>{1}</AtmSelector>
    <OnBehalfOf />
    <ReverseAtStopStrategyId>-1</ReverseAtStopStrategyId>
    <ReverseAtTargetStrategyId>-1</ReverseAtTargetStrategyId>
    <ShadowStrategyStrategyId>-1</ShadowStrategyStrategyId>
    <ShadowTemplate />
    <Brackets>
      <Bracket>
        <Quantity>1</Quantity>
        <StopLoss>{2}</StopLoss>
        <Target>{3}</Target>
      </Bracket>
    </Brackets>
    <CalculationMode>Ticks</CalculationMode>
    <ChaseLimit>0</ChaseLimit>
    <EntryQuantity>1</EntryQuantity>
    <InitialTickSize>0</InitialTickSize>
    <IsChase>false</IsChase>
    <IsChaseIfTouched>false</IsChaseIfTouched>
    <IsTargetChase>false</IsTargetChase>
    <ReverseAtStop>false</ReverseAtStop>
    <ReverseAtTarget>false</ReverseAtTarget>
    <UseMitForProfit>false</UseMitForProfit>
    <UseStopLimitForStopLossOrders>false</UseStopLimitForStopLossOrders>
  </AtmStrategy>
</NinjaTrader>",
                templateName,
                atmSelector,
                stopLossTicks,
                takeProfitTicks);
        }
    }
}
