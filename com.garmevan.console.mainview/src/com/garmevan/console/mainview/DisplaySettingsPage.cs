/*
 * Builds a properties page of display settings: a table of colour settings, two radio-button
 * choices, and the main toolbar style and size. The widgets are held in public fields so callers
 * can read and set their values. Apart from the toolbar options, which start from AppSettings, the
 * constructor puts no values into them. The widgets are nested as table, frames, a vertical box
 * and an outer horizontal box, and only the outermost box is packed into the page.
 */
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;

namespace com.garmevan.console.mainview {
    public class DisplaySettingsPage : PropertiesPage {
        public ComboBox cmbToolbarSize;
        public ComboBox cmbToolbarStyle;
        public ColorButton colBDisabledGroup;
        public ColorButton colBDisabledUser;
        public ColorButton colBGridLines;
        public ColorButton colBLastBackup;
        public ColorButton colBOverLimit;
        public ColorButton colBPerc;
        public RadioButton rbPluginsMultipleLine;
        public RadioButton rbPluginsOneLine;
        public RadioButton reportLastEmailSaveYes;
        public RadioButton reportLastEmailSaveNo;
        public SpinButton spinLastBackup;
        public SpinButton spinPerc;
        public ToolbarOptionsWidget toolbarOptions;


        /// <summary>
        /// Defaults to a non-homogeneous page with 5 pixels between children.
        /// </summary>
        public DisplaySettingsPage() : this(false, 5) { }

        public DisplaySettingsPage(bool homogeneous, int spacing) : base(homogeneous, spacing) {
            // This vertical box holds the four option groups in order; it is wrapped in hbox1,
            // which is what gets packed into the page at the end.
            VBox vbox = new VBox(false, 0);
            var hbox1 = new HBox(false, 0);
            hbox1.PackStart(vbox, true, true, 0);

            VBox vBox6 = new VBox(false, 0);
            // Six rows, one per colour setting, and three columns: label, optional spin button,
            // colour button. Rows 2 to 5 leave the middle column empty.
            Table tab = new Table(6, 3, false) {
                BorderWidth = 5,
                RowSpacing = 1,
                ColumnSpacing = 5
            };
            Label lbl1 = new Label("Number of days since last backup");
            // Alignment (0, 1) places the text at the left and bottom of its cell.
            lbl1.SetAlignment(0, 1);
            // Accepts whole days from 1 to 500 in steps of 1.
            spinLastBackup = new SpinButton(1, 500, 1);
            colBLastBackup = new ColorButton();
            Label lbl2 = new Label("Percentage of account limit used");
            lbl2.SetAlignment(0, 1);
            // Accepts 1 to 100 percent.
            spinPerc = new SpinButton(1, 100, 1);
            colBPerc = new ColorButton();
            Label lbl3 = new Label("Disabled group");
            lbl3.SetAlignment(0, 1);
            colBDisabledGroup = new ColorButton();
            Label lbl4 = new Label("Disabled account");
            lbl4.SetAlignment(0, 1);
            colBDisabledUser = new ColorButton();
            Label lbl5 = new Label("User over limit");
            lbl5.SetAlignment(0, 1);
            colBOverLimit = new ColorButton();
            Label lbl6 = new Label("Grid Lines");
            lbl6.SetAlignment(0, 1);
            colBGridLines = new ColorButton();

            // Labels fill horizontally and expand vertically; the other cells use the Table's
            // default attach options.
            tab.Attach(lbl1, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(spinLastBackup, 1, 2, 0, 1);
            tab.Attach(colBLastBackup, 2, 3, 0, 1);
            tab.Attach(lbl2, 0, 1, 1, 2, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(spinPerc, 1, 2, 1, 2);
            tab.Attach(colBPerc, 2, 3, 1, 2);
            tab.Attach(lbl3, 0, 1, 2, 3, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(colBDisabledGroup, 2, 3, 2, 3);
            tab.Attach(lbl4, 0, 1, 3, 4, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(colBDisabledUser, 2, 3, 3, 4);
            tab.Attach(lbl5, 0, 1, 4, 5, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(colBOverLimit, 2, 3, 4, 5);
            tab.Attach(lbl6, 0, 1, 5, 6, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            tab.Attach(colBGridLines, 2, 3, 5, 6);
            // Packing the table without expand or fill keeps it at its natural width instead of
            // stretching it across the frame.
            HBox hbtab = new HBox(false, 0);
            hbtab.PackStart(tab, false, false, 0);
            vBox6.PackStart(hbtab, false, false, 0);

            rbPluginsOneLine = new RadioButton("Combo box (one line)");
            // Passing the first button puts this one in the same group, so selecting either clears
            // the other.
            rbPluginsMultipleLine = new RadioButton(rbPluginsOneLine, "List (multiple lines)");
            VBox pluginItems = new VBox(false, 0);
            pluginItems.PackStart(rbPluginsOneLine);
            pluginItems.PackStart(rbPluginsMultipleLine);
            HBox pluginHBox = new HBox(false, 0);
            pluginHBox.PackStart(pluginItems, false, false, 0);
            pluginHBox.BorderWidth = 10;

            reportLastEmailSaveYes = new RadioButton("Yes");
            // Same grouping: selecting Yes or No clears the other.
            reportLastEmailSaveNo = new RadioButton(reportLastEmailSaveYes, "No");
            VBox reportItems = new VBox(false, 0);
            reportItems.PackStart(reportLastEmailSaveYes);
            reportItems.PackStart(reportLastEmailSaveNo);
            HBox reportHBox = new HBox(false, 0);
            reportHBox.PackStart(reportItems, false, false, 0);
            reportHBox.BorderWidth = 10;

            // The only widget given an initial value here: its style and size come from the stored
            // main-toolbar settings.
            toolbarOptions = new ToolbarOptionsWidget(" Main Toolbar ",
                AppSettings.Instance.toolbarStyle, AppSettings.Instance.toolbarSize);

            Frame colourOptionsFrame = new Frame(" Colour Options ") { BorderWidth = 5 };
            colourOptionsFrame.Add(vBox6);
            Frame pluginOptionsFrame = new Frame(" Plug-ins & Features ") { BorderWidth = 5 };
            pluginOptionsFrame.Add(pluginHBox);
            Frame reportOptionsFrame = new Frame(" Reports - New Schedules Default to Previous Addresses ") { BorderWidth = 5 };
            reportOptionsFrame.Add(reportHBox);

            vbox.PackStart(colourOptionsFrame);
            vbox.PackStart(pluginOptionsFrame);
            vbox.PackStart(reportOptionsFrame);
            vbox.PackStart(toolbarOptions);
            // Only hbox1 is added to the page; every other widget reaches the page through it.
            base.PackStart(hbox1);
        }
    }
}
