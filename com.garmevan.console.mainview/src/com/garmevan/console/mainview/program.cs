/*
 * Provides two GTK toolbar pieces for the main view. SideBar is a vertical strip of toggle
 * buttons, one per ActionPanel, kept in two tables keyed by the panel's Name; toggling a button
 * shows or hides the matching panel. SmallToolbarBox is a ToolbarBox whose icon size and style are
 * read from and written back to the small-toolbar fields of AppSettings, with small icons as the
 * default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using Gtk;
using Action = Gtk.Action;
using Timer = System.Timers.Timer;
using Stock = Gtk.Stock;
using Task = System.Threading.Tasks.Task;
using xmlrpc;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;

namespace com.garmevan.console.mainview
{
    public class SideBar : Toolbar
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both tables are keyed by ActionPanel.Name, so panel names must be unique; Hashtable.Add
        /// throws on a duplicate key.
        /// </summary>
        private readonly Hashtable buttons;
        private readonly Hashtable panels;
        private readonly Tooltips tooltips;

        public SideBar()
        {
            WidthRequest = 15;
            HeightRequest = 15;
            Orientation = Orientation.Vertical;

            buttons = new Hashtable();
            panels = new Hashtable();
            tooltips = new Tooltips();
        }

        public void AddItem(ActionPanel panel, string stockId)
        {
            var button = new ToggleToolButton
            {
                Name = panel.Name
            };
            button.Clicked += OnButtonClicked;
            button.IconWidget = new Image(stockId);
            button.Show();

            // Inserting at index 0 puts each new button first, so the most recently added panel
            // appears at the start of the strip.
            base.Insert(button, 0);
            buttons.Add(panel.Name, button);
            panels.Add(panel.Name, panel);

            // The panel title is used as both the tip text and the private tip text.
            tooltips.SetTip(button, panel.Title, panel.Title);

            ShowAll();
        }

        /// <summary>
        /// The panel must have been added first: an unknown name gives a null button from the
        /// table, and the cast result is then dereferenced.
        /// </summary>
        public void RemoveItem(ActionPanel panel)
        {
            var button = (ToggleToolButton) buttons[panel.Name];
            button.Clicked -= OnButtonClicked;
            base.Remove(button);
            buttons.Remove(panel.Name);
            panels.Remove(panel.Name);
        }

        private void OnButtonClicked(object sender, EventArgs e)
        {
            var button = sender as ToggleToolButton;
            if (button != null)
            {
                logger.Debug("OnButtonClicked({0}) called", button.Name);
                var panel = (ActionPanel) panels[button.Name];
                // Active is the toggle state after the click: pressed shows the panel, released
                // hides it.
                if (button.Active)
                {
                    panel.ShowAll();
                }
                else
                {
                    panel.Hide();
                }
            }
        }
        protected override void OnSizeRequested(ref Requisition requisition)
        {
            base.OnSizeRequested(ref requisition);
            // Forces the requested width to 6 after the base computes it, whatever the buttons
            // would need.
            requisition.Width = 6;
        }

    }
    public class SmallToolbarBox : ToolbarBox
    {
        /// <summary>
        /// Passing null for both means no UIManager for a popup and no options-changed handler.
        /// </summary>
        public SmallToolbarBox() : base(null, null) {}
        public SmallToolbarBox(UIManager uiManagerForPopup, EventHandler onOptionsChanged) : base(uiManagerForPopup, onOptionsChanged)
        {
        }

        protected override void ApplyUIProperties(Toolbar toolbar)
        {
            if (toolbar != null)
            {
                // Stored settings go through ValidIconSize and ValidToolbarStyle before use, so a
                // stale value in AppSettings is not applied as stored.
                toolbar.IconSize = ValidIconSize(AppSettings.Instance.smallToolbarSize);
                toolbar.ToolbarStyle = ValidToolbarStyle(AppSettings.Instance.smallToolbarStyle);
                toolbar.Tooltips = true;
            }
        }

        /// <summary>
        /// The base calls these when the user changes the style or size, so the choice persists in
        /// AppSettings.
        /// </summary>
        protected override void SetToolbarStyle(ToolbarStyle toolbarStyle)
        {
            AppSettings.Instance.smallToolbarStyle = toolbarStyle;
        }

        protected override void SetIconSize(IconSize iconSize)
        {
            AppSettings.Instance.smallToolbarSize = iconSize;
        }

        protected override ToolbarStyle DefaultToolbarStyle()
        {
            return ToolbarStyle.Icons;
        }

        protected override IconSize DefaultIconSize()
        {
            return IconSize.SmallToolbar;
        }
    }
}
