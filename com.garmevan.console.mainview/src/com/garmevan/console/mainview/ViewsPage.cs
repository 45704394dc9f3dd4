/*
 * Builds a properties page with the fixed-view toolbar options, which start from the small-toolbar
 * style and size in AppSettings. It also adds an orientation frame whose two radio buttons start
 * from the stored dockViewsVertically flag. Callers read the choices back through
 * DockViewsVertically and the public smallToolbarOptions widget.
 */
using Gtk;
using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.framework;

namespace com.garmevan.console.mainview {
    public class ViewsPage : PropertiesPage {

        private readonly RadioButton horizontalOrientationBtn;
        private readonly string[] configurableViews = {
            "com.garmevan.console.debugview.DebugView",
            "com.garmevan.console.progressview.ProgressView" };
        public readonly ToolbarOptionsWidget smallToolbarOptions;
        private readonly RadioButton verticalOrientationBtn;
        private readonly Dictionary<CheckButton, ViewPlugin> viewWidgets;

        public ViewsPage() : this(false, 5) { }

        public ViewsPage(bool homogeneous, int spacing) : base(homogeneous, spacing) {
            viewWidgets = new Dictionary<CheckButton, ViewPlugin>(ViewPlugin.AllViewPlugins.Count);
            smallToolbarOptions = new ToolbarOptionsWidget(" Fixed-View Toolbars ",
                AppSettings.Instance.smallToolbarStyle, AppSettings.Instance.smallToolbarSize);
            base.PackStart(smallToolbarOptions, false, false, 0);
            
            VBox optionsVBox;
            // The spacing argument also sets the border width of the frame and of the box inside
            // it.
            Frame orientationBox = new Frame(" Orientation ") { BorderWidth = (uint)spacing };
            optionsVBox = new VBox { BorderWidth = (uint)spacing };
            orientationBox.Add(optionsVBox);
            horizontalOrientationBtn = new RadioButton("Horizontal") { Active = !AppSettings.Instance.dockViewsVertically };
            optionsVBox.Add(horizontalOrientationBtn);
            // Joining the horizontal button's group makes the two buttons exclusive, so when the
            // flag is true, activating this button clears the horizontal one.
            verticalOrientationBtn = new RadioButton(horizontalOrientationBtn, "Vertical") { Active = AppSettings.Instance.dockViewsVertically };
            optionsVBox.Add(verticalOrientationBtn);
            base.PackStart(orientationBox, false, false, 0);
        }

        /// <summary>
        /// True only when the Vertical button is active; the Horizontal state is implied by false.
        /// </summary>
        public bool DockViewsVertically => verticalOrientationBtn.Active;
    }
}
