using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.TorveTia
{
    /// <summary>
    /// Hooks the copier into the NinjaTrader lifecycle. It starts and stops the shared controller
    /// and keeps exactly one Tools menu entry in the Control Center.
    /// </summary>
    public class TorveTiaAddOn : AddOnBase
    {
        /// <summary>
        /// Stale entries are found by matching this header exactly, so changing the text leaves
        /// older entries with the old header in place.
        /// </summary>
        private const string MenuHeader = "TorveTia";

        private NTMenuItem menuItem;
        private NTMenuItem toolsMenu;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "TorveTiaAddOn";
                Description = "Copies leader-account orders (incl. stop + TP/SL brackets) to follower accounts.";
                return;
            }

            // Start is tied to Active and Stop to Terminated, so the controller runs for the
            // add-on's active lifetime whether or not the window is ever opened.
            if (State == State.Active)
            {
                // Start the service as soon as the add-on becomes active.
                TradeCopierController.Instance.Start();
                return;
            }

            if (State == State.Terminated)
            {
                // The controller is stopped before the menu is torn down, so a late click cannot
                // open a window while the service is shutting down.
                TradeCopierController.Instance.Stop();
                RemoveMenuItem();
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            // Every NinjaTrader window passes through here. Only the Control Center carries the
            // Tools menu this entry goes into.
            ControlCenter cc = window as ControlCenter;
            if (cc == null) return;

            toolsMenu = cc.FindFirst("ControlCenterMenuItemTools") as NTMenuItem;
            if (toolsMenu == null) return;

            // Remove any duplicates left over from a previous assembly reload,
            // then create a fresh entry.
            RemoveExistingMenuItems(toolsMenu);

            // The Click handler is attached after the entry is added. RemoveMenuItem detaches it
            // again so the handler does not keep this instance alive.
            menuItem = new NTMenuItem();
            menuItem.Header = MenuHeader;
            // TryFindResource returns null rather than throwing if the style is absent. The entry
            // then falls back to default styling.
            menuItem.Style = Application.Current.TryFindResource("MainMenuItem") as Style;
            toolsMenu.Items.Add(menuItem);
            menuItem.Click += OnMenuItemClick;
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (window is ControlCenter)
                RemoveMenuItem();
        }

        /// <summary>
        /// Runs on both Control Center close and termination, so every step tolerates fields that
        /// are already null.
        /// </summary>
        private void RemoveMenuItem()
        {
            if (menuItem != null)
            {
                menuItem.Click -= OnMenuItemClick;
                if (toolsMenu != null && toolsMenu.Items.Contains(menuItem))
                    toolsMenu.Items.Remove(menuItem);
                menuItem = null;
            }

            // Sweep any copies left behind by other assembly generations too.
            if (toolsMenu != null)
                RemoveExistingMenuItems(toolsMenu);
            // The reference is cleared, so a later call does no work until OnWindowCreated finds
            // the menu again.
            toolsMenu = null;
        }

        /// <summary>
        /// Reloading this DLL can leave the previous generation's menu entries in
        /// place. Match by header so every stale copy is removed.
        /// </summary>
        private static void RemoveExistingMenuItems(NTMenuItem tools)
        {
            if (tools == null) return;
            // The loop walks backward so that RemoveAt does not shift the items still to be
            // visited.
            for (int i = tools.Items.Count - 1; i >= 0; i--)
            {
                NTMenuItem item = tools.Items[i] as NTMenuItem;
                // An entry whose Header is not a string compares as null and is kept.
                if (item != null && string.Equals(item.Header as string, MenuHeader, StringComparison.Ordinal))
                    tools.Items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Each click creates and shows a new window, so repeated clicks open several copies.
        /// </summary>
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Open the copier window on NinjaTrader's RandomDispatcher.
            Globals.RandomDispatcher.BeginInvoke(new Action(() =>
            {
                var window = new TorveTiaWindow();
                window.Show();
            }));
        }
    }
}
