/*
 * Extends the toolbar box with a logo at the far right and an Install Update button beside it.
 * ShowUpdateAction shows or hides that button and records the downloaded update's path and the
 * callback to run. Clicking the button passes the stored path to that callback. The overrides read
 * and write toolbar style and icon size through AppSettings, so changes made through the base
 * class are saved as the main toolbar settings.
 */
using Gtk;
using System;
using System.IO;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.mainview {
    public class MainToolbarBox : ToolbarBox {
        /// <summary>
        /// A separate toolbar holding only the update button, so the whole toolbar can be shown or
        /// hidden at once.
        /// </summary>
        private readonly Toolbar update;
        private readonly ToolButton updateAction;
        private Action<string> installAction;
        private string updatePath;
        private Tooltips tooltips = new Tooltips();


        public MainToolbarBox() : base(null, null) { }
        public MainToolbarBox(UIManager uiManagerForPopup, EventHandler onOptionsChanged) : base(uiManagerForPopup, onOptionsChanged) {
            
            Image logo = new Image(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/pba5.png"));
            Toolbar brand = new Toolbar();
            brand.Add(logo);
            brand.Name = "Image";
            // PackEnd places the first child packed at the far end, so the logo sits to the right
            // of the update toolbar that is packed after it.
            _hBox.PackEnd(brand, false, false, 0);

            update = new Toolbar() {
                ToolbarStyle = ValidToolbarStyle(AppSettings.Instance.toolbarStyle),
                Tooltips = true,
                IconSize = IconSize.LargeToolbar,
                WidthRequest = -1,
                ShowArrow = false,
                Name = "InstallUpdate",
            };
            Image update_ico = new Image(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images/" + ImageStock.Update.Filename));
            updateAction = new ToolButton(update_ico, "Install Update");
            updateAction.Clicked += OnInstallUpdate;
            updateAction.SetTooltip(tooltips, "An update has been downloaded", "An update has been downloaded");
            update.Add(updateAction);
            _hBox.PackEnd(update, false, false, 0);
        }

        public Action<bool> EnableDiagnostics { get; set; }
        public Action<bool> ShowDiagnostics { get; set; }

        public void ShowUpdateAction(bool show, string path, Action<string> installAction) {
            // Returns early when the visibility already matches and the call is either hiding or
            // has no path. A call on an already visible button with a non-empty path still falls
            // through and can record a new path.
            if (update.Visible == show)
                if (!show || string.IsNullOrEmpty(path))
                    return;

            update.Visible = show;
            update.ChildVisible = show;
            if (show)
                if (string.IsNullOrEmpty(updatePath) || !updatePath.Equals(path)) {
                    updatePath = path;
                    this.installAction = installAction;
                }
        }
        private void OnInstallUpdate(object sender, EventArgs e) {
            // Showing with an empty path leaves updatePath empty, so a click then does nothing.
            if (string.IsNullOrWhiteSpace(updatePath))
                return;
            installAction?.Invoke(updatePath);
        }

        protected override void ApplyUIProperties(Toolbar toolbar) {
            if (toolbar != null) {
                toolbar.IconSize = ValidIconSize(AppSettings.Instance.toolbarSize);
                toolbar.ToolbarStyle = ValidToolbarStyle(AppSettings.Instance.toolbarStyle);
                toolbar.Tooltips = true;
            }
        }
        protected override void SetToolbarStyle(ToolbarStyle toolbarStyle) {
            AppSettings.Instance.toolbarStyle = toolbarStyle;
        }
        protected override void SetIconSize(IconSize iconSize) {
            AppSettings.Instance.toolbarSize = iconSize;
        }
        protected override ToolbarStyle DefaultToolbarStyle() {
            return ToolbarStyle.Both;
        }
        protected override IconSize DefaultIconSize() {
            return IconSize.Dnd;
        }
    }
}
