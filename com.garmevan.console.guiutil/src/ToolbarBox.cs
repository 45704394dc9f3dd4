/*
 * A vertical box holds one horizontal row of toolbars, and subclasses decide how those toolbars
 * look through the abstract hooks. Callers fill the row with Add, Replace or ReplaceLast. A
 * right-click, or the popup-menu key, on the row, a toolbar or an item opens a Style and Icon Size
 * menu. Choosing an entry calls SetToolbarStyle or SetIconSize, then OptionsChanged reapplies
 * properties to every registered box, and finally the constructor's callback is raised. A box is
 * registered only while it is realized, so an unrealized box misses option changes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Gtk;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// This class contains an Hbox that has holds your toolbars, and if all the toolbars
    /// fit inside the HBox then the empty space thatHBox doesn't need is used by a middle
    /// empty toolbar (the placeholder) to aggregate the right mouse click and convert it 
    /// to an Event that can process the custom Context Menu the user "may" have created.
    /// </summary>
    public abstract class ToolbarBox : VBox
    {
        /// <summary>
        /// The row that holds every toolbar. It also carries the popup-menu key handler.
        /// </summary>
        protected HBox _hBox;
        /// <summary>
        /// The placeholder is set only by the single-toolbar Replace, and is dropped again by the
        /// next Add.
        /// </summary>
        protected Gtk.Toolbar _placeHolder;
        /// <summary>
        /// A static registry shared by all instances, which lets OptionsChanged reach every
        /// realized box.
        /// </summary>
        private static readonly List<ToolbarBox> allBarBoxes = new List<ToolbarBox>();

        /// <summary>
        /// Raised at the end of OnItemClick, after all registered boxes have been updated.
        /// </summary>
        private readonly EventHandler onOptionsChanged;

        /// <summary>
        /// These handler instances are attached in SetToolbarProperties and Replace, and detached
        /// again in RemoveToolbarEvents.
        /// </summary>
        protected PopupContextMenuHandler contextMenuHandler;
        protected PopupMenuHandler menuHandler;
        /// <summary>
        /// If none is supplied, OnPopupContextMenu creates one on first use.
        /// </summary>
        protected UIManager uiManagerForPopup;

        protected abstract void SetToolbarStyle(ToolbarStyle toolbarStyle);
        protected abstract void SetIconSize(IconSize iconSize);
        protected abstract ToolbarStyle DefaultToolbarStyle();
        protected abstract IconSize DefaultIconSize();
        protected abstract void ApplyUIProperties(Gtk.Toolbar toolbar);

        protected ToolbarBox(UIManager uiManagerForPopup, EventHandler onOptionsChanged)
        {
            this.uiManagerForPopup = uiManagerForPopup;
            this.onOptionsChanged = onOptionsChanged;
            _hBox = new HBox(false, 0);
            contextMenuHandler = OnPopupContextMenu;
            menuHandler = OnPopupMenu;
            // The popup-menu key on the row opens the same menu as a right-click.
            _hBox.PopupMenu += (menuHandler);
            PackStart(_hBox, false, false, 0);
        }

        /// <summary>
        /// Every toolbar is removed except those named Image or InstallUpdate, and that includes
        /// the placeholder. Menu handlers are detached from each one before it is removed.
        /// </summary>
        public void RemoveAllToolBars()
        {
            // remove any existing toolbar/widget - except the Image and InstallUpdate ones, which persist in the HBox
            foreach (var w in _hBox.Children)
                if (w is Gtk.Toolbar && w.Name != "Image" && w.Name != "InstallUpdate")
                {
                    RemoveToolbarEvents((Gtk.Toolbar) w);
                    _hBox.Remove(w);
                }
        }

        /// <summary>
        /// Add runs first and drops any placeholder reference. A new expanding placeholder is then
        /// packed at the end so it takes up the width the toolbars leave.
        /// </summary>
        public void Replace(Gtk.Toolbar childToolbar)
        {
            RemoveAllToolBars();
            Add(childToolbar);
            _placeHolder = new Gtk.Toolbar();
            _placeHolder.Name = "PlaceHolder";
            _placeHolder.PopupContextMenu += (contextMenuHandler);
            _hBox.PackEnd(_placeHolder, true, true, 0);
            ShowAll();
        }

        /// <summary>
        /// A null toolbar only removes the placeholder. After any Add the row has no placeholder
        /// until the single-toolbar Replace is called again.
        /// </summary>
        public void Add(Gtk.Toolbar childToolbar)
        {
            if (_placeHolder != null)
            {
                _hBox.Remove(_placeHolder);
                _placeHolder = null;
            }

            if (childToolbar != null)
            {
                // GTK uses -1 for no explicit width. Such a toolbar expands to fill space and is
                // never resized by UpdateToolbarSize, while any other toolbar keeps the fixed
                // width that method computes.
                var expand = childToolbar.WidthRequest < 0;
                _hBox.PackStart(childToolbar, expand, expand, 0);
                SetToolbarProperties(childToolbar);
                ShowAll();
            }
        }

        /// <summary>
        /// The loop keeps overwriting its pick, so the last matching toolbar in child order is the
        /// one replaced.
        /// </summary>
        public void ReplaceLast(Gtk.Toolbar childToolbar)
        {
            Gtk.Toolbar existingToolbar = null;

            // remove the last toolbar - except the PlaceHolder, Image and InstallUpdate ones, which persist in the HBox
            foreach (var w in _hBox.Children)
                if (w is Gtk.Toolbar && w.Name != "PlaceHolder" && w.Name != "Image" && w.Name != "InstallUpdate")
                {
                    existingToolbar = (Gtk.Toolbar) w;
                }

            if (existingToolbar != null)
            {
                RemoveToolbarEvents(existingToolbar);
                _hBox.Remove(existingToolbar);
            }

            Add(childToolbar);
        }

        /// <summary>
        /// Unlike the single-toolbar form, this adds no placeholder.
        /// </summary>
        public void Replace(Gtk.Toolbar[] childToolbars)
        {
            RemoveAllToolBars();
            foreach (var c in childToolbars)
                Add(c);

            ShowAll();
        }

        /// <summary>
        /// Once realized, this box is registered so that option changes are applied to its toolbars.
        /// </summary>
        protected override void OnRealized()
        {
            base.OnRealized();

            // The Contains check stops a box that is realized again from being listed twice.
            if (!allBarBoxes.Contains(this))
                allBarBoxes.Add(this);
        }

        protected override void OnUnrealized()
        {
            allBarBoxes.Remove(this);
            base.OnUnrealized();
        }

        protected void SetToolbarProperties(Gtk.Toolbar toolbar)
        {
            // Properties are applied before the width is measured, so the new style and icon size
            // are reflected in the width.
            ApplyUIProperties(toolbar);

            UpdateToolbarSize(toolbar);
            toolbar.PopupContextMenu += (contextMenuHandler);

            // wire the toolbar children such that if Right Mouse Click touches the Button, a Context menu
            // is sent back up the chain where the app can popup the menu if it has one for the Button.
            for (var i = 0; i < toolbar.NItems; i++)
            {
                var item = toolbar.GetNthItem(i);
                item.PopupMenu += (menuHandler) ;
                // Trailing and leading dots are stripped from button labels, so "Open..." shows as
                // "Open". A null label is left as it is.
                if (item as ToolButton is { } tb)
                {
                    string l = tb.Label;
                    if (l != null)
                        tb.Label = l.Trim('.');
                }
            }
        }

        /// <summary>
        /// Only toolbars with a width of zero or more are resized. For example, two visible
        /// children 24 and 30 wide give 2 + (24+13) + (30+13) = 82. ShowAll runs before the loop
        /// because hidden children are skipped.
        /// </summary>
        private static void UpdateToolbarSize(Gtk.Toolbar toolbar)
        {
            // Now, make it the width of the contained widgets, to eliminate extra expansion space
            if (toolbar.WidthRequest >= 0)
            {
                toolbar.ShowArrow = false;
                toolbar.ShowAll();
                int width = 2;

                foreach (var c1 in toolbar.Children)
                    if (c1.Visible)
                    {
                        var request = c1.SizeRequest();
                        width += request.Width + 13;
                    }

                toolbar.WidthRequest = width;
            }
        }

        protected void RemoveToolbarEvents(Gtk.Toolbar toolbar)
        {
            toolbar.PopupContextMenu -= (contextMenuHandler);

            for (var i = 0; i < toolbar.NItems; i++)
            {
                var item = toolbar.GetNthItem(i);
                item.PopupMenu -= (menuHandler);
            }
        }

        /// <summary>
        /// Each action name has the form Category.Value, which OnItemClick splits and parses. The
        /// two submenu headers use a handler that does nothing.
        /// </summary>
        private void OnPopupContextMenu(object o, PopupContextMenuArgs args)
        {
            EventHandler DummyItemEvent = OnDummyItemClick;
            EventHandler ItemEvent = OnItemClick;

            ActionEntry[] entries = new ActionEntry[]
            {
                new ActionEntry("StyleMenu", "", "Style", "", "", DummyItemEvent),
                new ActionEntry("ToolbarStyle.Icons", "", "Icons Only", "", "", ItemEvent),
                new ActionEntry("ToolbarStyle.Text", "", "Text Only", "", "", ItemEvent),
                new ActionEntry("ToolbarStyle.Both", "", "Icons & Text", "", "", ItemEvent),
                new ActionEntry("SizeMenu", "", "Icon Size", "", "", DummyItemEvent),
                new ActionEntry("IconSize.SmallToolbar", "", "Small", "", "", ItemEvent),
                new ActionEntry("IconSize.Button", "", "Medium", "", "", ItemEvent),
                new ActionEntry("IconSize.LargeToolbar", "", "Large", "", "", ItemEvent),
                new ActionEntry("IconSize.Dnd", "", "Extra Large", "", "", ItemEvent),
            };

            var actionGroup = new ActionGroup("Toolbar Actions");
            actionGroup.Add(entries);

            if (uiManagerForPopup == null)
                uiManagerForPopup = new UIManager();

            uiManagerForPopup.InsertActionGroup(actionGroup, 0);
            uiManagerForPopup.AddUiFromString(
                "<ui>   <popup name = 'ToolbarMenu'>" +
                "       <menu name='StyleMenu' action='StyleMenu'>" +
                "           <menuitem action='ToolbarStyle.Icons' />" +
                "           <menuitem action='ToolbarStyle.Text' />" +
                "           <menuitem action='ToolbarStyle.Both' />" +
                "       </menu>" +
                "       <menu name='SizeMenu' action='SizeMenu'>" +
                "           <menuitem action='IconSize.SmallToolbar' />" +
                "           <menuitem action='IconSize.Button' />" +
                "           <menuitem action='IconSize.LargeToolbar' />" +
                "           <menuitem action='IconSize.Dnd' />" +
                "       </menu>\t</popup></ui>"
            );

            if (uiManagerForPopup.GetWidget("/ToolbarMenu") is Menu contextMenu)
                contextMenu.Popup();
        }

        /// <summary>
        /// This is the popup-menu key path. It passes null args, which OnPopupContextMenu never
        /// reads.
        /// </summary>
        private void OnPopupMenu(object sender, PopupMenuArgs args)
        {
            OnPopupContextMenu(sender, null);
        }

        /// <summary>
        /// Example: IconSize.Dnd splits into IconSize and Dnd, is parsed ignoring case into
        /// IconSize.Dnd, and is passed to SetIconSize. A name that does not split into exactly two
        /// parts, or has an unknown prefix, returns without notifying anyone.
        /// </summary>
        private void OnItemClick(object sender, EventArgs e)
        {
            var actionName = ((Gtk.Action) sender).Name;
            Console.WriteLine("{0}.OnItemClick({1})", GetType(), actionName);

            var tokens = actionName.Split('.');

            if (tokens.Length != 2)
                return;
            if (tokens[0].Equals("ToolbarStyle"))
            {
                var toolbarStyle = (ToolbarStyle) Enum.Parse(typeof(ToolbarStyle), tokens[1], true);

                SetToolbarStyle(toolbarStyle);
            }
            else if (tokens[0].Equals("IconSize"))
            {
                var iconSize = (IconSize) Enum.Parse(typeof(IconSize), tokens[1], true);

                SetIconSize(iconSize);
            }
            else
            {
                return;
            }

            // OptionsChanged is static, so the change reaches every registered box, not just this
            // one.
            OptionsChanged();

            onOptionsChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Styles outside the three handled here, such as BothHoriz, fall back to the subclass
        /// default.
        /// </summary>
        protected ToolbarStyle ValidToolbarStyle(ToolbarStyle toolbarStyle)
        {
            switch (toolbarStyle)
            {
                case ToolbarStyle.Icons:
                case ToolbarStyle.Text:
                case ToolbarStyle.Both:
                    return toolbarStyle;
                default:
                    return DefaultToolbarStyle();
            }
        }

        /// <summary>
        /// Any value not in this list falls back to the subclass default.
        /// </summary>
        protected IconSize ValidIconSize(IconSize iconSize)
        {
            switch (iconSize)
            {
                case IconSize.Menu:
                case IconSize.SmallToolbar:
                case IconSize.LargeToolbar:
                case IconSize.Button:
                case IconSize.Dialog:
                case IconSize.Dnd:
                    return iconSize;
                default:
                    return DefaultIconSize();
            }
        }

        /// <summary>
        /// This covers every toolbar in the row, including the placeholder and the Image and
        /// InstallUpdate toolbars.
        /// </summary>
        private void ApplyUIPropertiesToAllBars()
        {
            foreach (var w in _hBox.Children)
                if (w is Gtk.Toolbar bar)
                {
                    ApplyUIProperties(bar);
                    UpdateToolbarSize(bar);
                }
        }


        public static void OptionsChanged()
        {
            // Apply to all toolbars so we do not have to go through recreate
            foreach (var toolbarBox in allBarBoxes)
                toolbarBox.ApplyUIPropertiesToAllBars();
        }

        private static void OnDummyItemClick(object sender, EventArgs e)
        {
        }
    }
}
