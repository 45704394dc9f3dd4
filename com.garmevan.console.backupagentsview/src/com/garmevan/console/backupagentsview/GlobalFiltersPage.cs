/*
 * Edits global backup filters: file patterns excluded from selection, a cutoff date for old files,
 * folder names excluded wherever they occur (client major version 6 or later only), and file
 * patterns stored without compression. buildPanel creates the frames and loads current values from
 * two stores. SystemSettings holds the active file exclusions and the date, and AgentSettings
 * holds the rest. The caller's exclSettings list supplies "folder=name" entries.
 * ValidateProperties checks and writes each section in turn and throws PropertyException with a
 * message at the first invalid one. When a section is switched off, its text is often kept in an
 * AgentSettings "spec" key so it shows again, unchecked, next time.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections;

using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
    public class GlobalFiltersPage : PropertiesPage
    {
        /// <summary>
        /// Caller-owned list of "folder=name" strings. buildPanel reads it, and ValidateProperties
        /// clears and refills it in place, so the caller sees the change through the same
        /// reference.
        /// </summary>
        private readonly IList exclSettings;
        private readonly AgentSettings settings;
        private readonly SystemSettings systemSettings;
        private Button dateBt;
        private CheckButton dateCb;
        private Entry datesEntry;
        private CheckButton doNotCompressCb;
        private CheckButton exclusionsCb;
        private CheckButton exclusionsFolderCb;
        private TextView exclusionsEntry;
        private TextView exclusionsFolderEntry;
        private Entry noCompFilterEntry;
        /// <summary>
        /// Gates the folder frame: below major version 6 the folder widgets are never created, so
        /// every use of them sits behind the same version check.
        /// </summary>
        private Version clientVersion;
        public GlobalFiltersPage(AgentSettings settings, SystemSettings systemSettings, IList exclSettings, Version clientVersion)
        {
            this.settings = settings;
            this.systemSettings = systemSettings;
            this.exclSettings = exclSettings;
            this.clientVersion = clientVersion;
            var bs = this.buildPanel();
            var hb = new HBox();
            hb.PackStart(bs, true, true, 0);
            this.PackStart(hb, false, false, 0);
        }
        /// <summary>
        /// Validates the properties.
        /// </summary>
        public override void ValidateProperties()
        {
            //exclusions
            if (this.exclusionsCb.Active)
            {
                // Checkbox on: the text must pass Filter.isValidFilterSpec and then becomes the
                // active system "filetypes" value.
                if (Filter.isValidFilterSpec(this.exclusionsEntry.Buffer.Text))
                {
                    this.systemSettings.setString("filetypes", this.exclusionsEntry.Buffer.Text);
                }
                else
                {
                    throw new PropertyException("The file exclusion filter is invalid.");
                }
            }
            else
            {
                // Checkbox off: the active exclusions are cleared, but non-blank text is kept in
                // the agent spec key. buildPanel reloads it into the box whenever "filetypes" is
                // empty. Blank text leaves the previous spec unchanged.
                this.systemSettings.setString("filetypes", string.Empty);
                var temp = this.exclusionsEntry.Buffer.Text.Trim();
                if (!temp.Equals(string.Empty))
                {
                    this.settings.setString("backup.exclusion.filters.spec", temp);
                }
            }
            //exclusions folder
            if (this.clientVersion.Major >= 6)
            {
                // This check runs whether or not the folder box is checked. '*' is also the
                // separator used when the list is kept below, so rejecting it keeps that round
                // trip exact. A throw here leaves the file-exclusion values above already stored.
                if (this.exclusionsFolderEntry.Buffer.Text.Contains("*") || this.exclusionsFolderEntry.Buffer.Text.Contains(@"\") || this.exclusionsFolderEntry.Buffer.Text.Contains("/"))
                {
                    throw new PropertyException("The folder exclusion filter is invalid.");
                }
                // first clear
                this.exclSettings.Clear();
                if (this.exclusionsFolderCb.Active)
                {
                    // Each line is one entry; a GTK text buffer breaks lines with "\n" alone. Blank
                    // lines are skipped, and duplicates are added twice.
                    var folders = this.exclusionsFolderEntry.Buffer.Text.Trim().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var folder in folders)
                    {
                        // For example, the lines My Music and Data give folder=My Music and
                        // folder=Data.
                        this.exclSettings.Add("folder=" + folder);
                    }
                }
                else
                {
                    // Checkbox off: exclSettings stays empty, and the text is kept with its line
                    // breaks turned into '*'. Data and Photos on two lines become Data*Photos,
                    // which buildPanel splits back into lines.
                    var temp = this.exclusionsFolderEntry.Buffer.Text.Trim();
                    if (temp.Length > 0)
                    {
                        this.settings.setString("backup.exclusion.folders.spec", temp.Replace("\r\n", "*").Replace("\n", "*"));
                    }
                }
            }
            //dates
            if (this.dateCb.Active)
            {
                try
                {
                    // The entry must match dd-MM-yyyy exactly under the invariant culture, and it
                    // is stored as yyyy-MM-dd. Any other shape raises FormatException, which is
                    // rethrown as PropertyException.
                    DateTime dt = DateTime.ParseExact(this.datesEntry.Text, "dd-MM-yyyy", DateTimeFormatInfo.InvariantInfo);
                    this.systemSettings.setString("excludedate", dt.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo));
                }
                catch (FormatException)
                {
                    throw new PropertyException("The exclusion date is invalid.");
                }
            }
            else
            {
                // Unchecking removes the cutoff date.
                this.systemSettings.setString("excludedate", string.Empty);
            }
            //nocompression
            if (this.doNotCompressCb.Active)
            {
                // Unlike the file exclusions, the filter text is kept even when the box is off;
                // only the ".on" flag changes.
                if (Filter.isValidFilterSpec(this.noCompFilterEntry.Text))
                {
                    this.settings.setString("backup.nocompression.filter", this.noCompFilterEntry.Text);
                    this.settings.setBoolean("backup.nocompression.filter.on", true);
                }
                else
                {
                    throw new PropertyException("The no compression filter is invalid.");
                }
            }
            else
            {
                this.settings.setBoolean("backup.nocompression.filter.on", false);
            }
        }
        /// <summary>
        /// Builds three frames in a vertical box, or two below version 6, and only then loads the
        /// stored values. The input boxes start insensitive, and their checkboxes' Toggled handlers
        /// enable them. Setting Active to true while loading therefore also enables the matching
        /// box.
        /// </summary>
        private Container buildPanel()
        {
            var vb = new VBox();
            // 1st
            Frame fr = new Frame(" Exclude Files ");
            fr.BorderWidth = 10;
            Table table = new Table(5, 2, false);
            table.BorderWidth = 15;
            //label
            string excludeFileMsg = "You can specify file extensions that must be excluded from the selection list at all times. Files can also be excluded according to their modified date.";
            Label label = new WrapLabel(excludeFileMsg);
            label.SetAlignment(0f, 0.5f);
            table.Attach(label, 0, 2, 0, 1);
            // The underscore pattern underlines the label's first five characters, the word Note:.
            label = new WrapLabel("Note: System exclusion filters are marked with a different icon in the Backup Client and cannot be selected for backup. You can specify file extensions that must be excluded from the selection list at all times.")
            {
                Pattern = "_____"
            };
            label.SetAlignment(0f, 0.5f);
            table.Attach(label, 0, 2, 1, 2, AttachOptions.Fill, AttachOptions.Fill, 0, 5);
            //left
            this.exclusionsCb = new CheckButton("Exclude these files:");
            this.exclusionsCb.Toggled += this.OnExclusionsToggled;
            table.Attach(this.exclusionsCb, 0, 1, 2, 3);
            // Example patterns for display only; nothing reads them back.
            Table helpT = new Table(4, 2, false);
            helpT.Attach(new Label("Example:"), 0, 1, 0, 1);
            helpT.Attach(new WrapLabel("file?.doc"), 1, 2, 0, 1);
            helpT.Attach(new WrapLabel("video*.*"), 1, 2, 1, 2);
            helpT.Attach(new WrapLabel("*.mp3"), 1, 2, 2, 3);
            helpT.Attach(new WrapLabel("specific.avi"), 1, 2, 3, 4);
            ScrolledWindow helpSw = new ScrolledWindow();
            helpSw.Add(helpT);
            ScrolledWindow sw = helpSw;
            sw.ShadowType = ShadowType.EtchedIn;
            HBox hbox = new HBox();
            hbox.PackStart(sw, true, true, 10);
            table.Attach(hbox, 0, 1, 3, 4);
            //right
            this.exclusionsEntry = new TextView();
            this.exclusionsEntry.Sensitive = false;
            var swx = new ScrolledWindow();
            swx.Add(this.exclusionsEntry);
            sw = swx;
            sw.ShadowType = ShadowType.EtchedIn;
            sw.WidthRequest = 300;
            // Spans rows 2 to 4, so the text box sits beside both the checkbox and the examples.
            table.Attach(sw, 1, 2, 2, 4, AttachOptions.Fill, AttachOptions.Fill, 10, 0);
            //bottom
            this.dateCb = new CheckButton("Do not back up files older than:");
            this.dateCb.Toggled += this.OnDatesToggled;
            table.Attach(this.dateCb, 0, 1, 4, 5);
            hbox = new HBox();
            this.datesEntry = new Entry();
            this.datesEntry.Sensitive = false;
            hbox.PackStart(this.datesEntry, false, true, 10);
            this.dateBt = new Button("_Select Date");
            this.dateBt.Clicked += this.OnSelectDateClicked;
            this.dateBt.Sensitive = false;
            hbox.PackStart(this.dateBt, false, false, 5);
            table.Attach(hbox, 1, 2, 4, 5, AttachOptions.Fill, AttachOptions.Fill, 0, 10);
            //addd
            fr.Add(table);
            vb.Add(fr);
            // 2nd
            if (this.clientVersion.Major >= 6)
            {
                fr = new Frame(" Excluded Folders ");
                fr.BorderWidth = 10;
                table = new Table(3, 3, false);
                table.BorderWidth = 15;
                label = new WrapLabel("File and Folder Exclusions can be specified. These files and folders excluded from the backup selection, no matter where they are located on the available drives or volumes. Note: these entries are case sensitive; you have to ensure that you specify exact matches.");
                label.Justify = Justification.Fill;
                label.SetAlignment(0f, 0.5f);
                table.Attach(label, 0, 3, 0, 1, AttachOptions.Fill, AttachOptions.Fill, 0, 5);
                //left
                this.exclusionsFolderCb = new CheckButton("Exclude these folders:");
                this.exclusionsFolderCb.Toggled += this.OnExclusionsFolderToggled;
                table.Attach(this.exclusionsFolderCb, 0, 1, 1, 2);
                helpT = new Table(3, 2, false);
                helpT.Attach(new Label("Example:"), 0, 1, 0, 1);
                helpT.Attach(new WrapLabel("My Music"), 1, 2, 0, 1);
                helpT.Attach(new WrapLabel("Data"), 1, 2, 1, 2);
                helpT.Attach(new WrapLabel("Photos"), 1, 2, 2, 3);
                helpSw = new ScrolledWindow();
                helpSw.Add(helpT);
                sw = helpSw;
                sw.ShadowType = ShadowType.EtchedIn;
                hbox = new HBox();
                hbox.PackStart(sw, true, true, 10);
                table.Attach(hbox, 0, 1, 2, 3);
                //right
                this.exclusionsFolderEntry = new TextView();
                this.exclusionsFolderEntry.Sensitive = false;
                swx = new ScrolledWindow();
                swx.Add(this.exclusionsFolderEntry);
                sw = swx;
                sw.ShadowType = ShadowType.EtchedIn;
                sw.WidthRequest = 300;
                table.Attach(sw, 1, 2, 1, 3, AttachOptions.Fill, AttachOptions.Fill, 10, 0);
                //addd
                fr.Add(table);
                vb.Add(fr);
            }
            // 3rd
            fr = new Frame(" No Compression Filter ");
            fr.BorderWidth = 10;
            table = new Table(2, 1, false);
            table.BorderWidth = 15;
            label = new WrapLabel("You can specify file extensions for which no compression will be used. This is a global setting.");
            label.SetAlignment(0f, 0.5f);
            table.Attach(label, 0, 2, 0, 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 5);
            this.doNotCompressCb = new CheckButton("Do not compress these file types:");
            this.doNotCompressCb.Toggled += this.OnDoNotCompressToggled;
            this.noCompFilterEntry = new Entry();
            this.noCompFilterEntry.Sensitive = false;
            table.Attach(this.doNotCompressCb, 0, 1, 1, 2);
            table.Attach(this.noCompFilterEntry, 1, 2, 1, 2);
            //added
            fr.Add(table);
            vb.Add(fr);
            //settings
            SettingsFilter sf = SettingsFilter.GetInstance();
            try
            {
                sf.SuspendNotification();
                sf.AddSetting("backup.exclusion.filters.spec");
                sf.AddSetting("backup.nocompression.filter");
                sf.AddSetting("backup.nocompression.filter.on");
            }
            finally
            {
                sf.ResumeNotification();
            }
            // first exclusions
            string exFiller;
            // The system "filetypes" value takes precedence. If it has text the box is checked;
            // otherwise the kept agent spec is shown with the box left unchecked.
            this.exclusionsEntry.Buffer.Text = this.systemSettings.getString("filetypes", string.Empty);
            if (this.exclusionsEntry.Buffer.Text.Trim().Length != 0)
            {
                this.exclusionsCb.Active = true;
            }
            else
            {
                exFiller = this.settings.getString("backup.exclusion.filters.spec", string.Empty);
                this.exclusionsEntry.Buffer.Text = exFiller;
            }
            // then dates
            String excDate;
            // A stored yyyy-MM-dd value is shown as dd-MM-yyyy. An empty value leaves the box
            // unchecked and pre-fills the date one year before today.
            excDate = this.systemSettings.getString("excludedate", string.Empty);
            if (excDate.Trim().Length != 0)
            {
                this.dateCb.Active = true;
                this.datesEntry.Text = DateTime.ParseExact(excDate, "yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo).ToString("dd-MM-yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                this.datesEntry.Text = DateTime.Now.AddYears(-1).ToString("dd-MM-yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            //no compression
            this.doNotCompressCb.Active = this.settings.getBoolean("backup.nocompression.filter.on", true);
            this.noCompFilterEntry.Text = this.settings.getString("backup.nocompression.filter", "*.zip;*.cab;*.gz;*.bz2;*.rpm;*.jpg");
            //exclusions folder
            if (this.clientVersion.Major >= 6)
            {
                // The stored list takes precedence. The text after each entry's first '=' becomes
                // one line, so folder=Data shows as Data, and the box is checked.
                if (this.exclSettings.Count > 0)
                {
                    var exclFolderFiller = new StringBuilder();
                    foreach (string exclTypeValue in this.exclSettings)
                    {
                        // folder=value
                        int pos = exclTypeValue.IndexOf('=');
                        string exclType = exclTypeValue.Substring(0, pos);
                        string exclValue = exclTypeValue.Substring(pos + 1);
                        exclFolderFiller.AppendLine(exclValue);
                    }
                    this.exclusionsFolderEntry.Buffer.Text = exclFolderFiller.ToString();
                    this.exclusionsFolderCb.Active = true;
                }
                else
                {
                    // Otherwise the kept spec is split on '*' back into lines, and the box stays
                    // unchecked.
                    string exclValue = this.settings.getString("backup.exclusion.folders.spec", string.Empty);
                    if (exclValue.Length > 0)
                    {
                        string[] exclSplit = exclValue.Split('*');
                        var exclFolderFiller = new StringBuilder();
                        foreach (string spec in exclSplit)
                        {
                            exclFolderFiller.AppendLine(spec);
                        }
                        this.exclusionsFolderEntry.Buffer.Text = exclFolderFiller.ToString();
                        this.exclusionsFolderCb.Active = false;
                    }
                }
            }
            return vb;
        }
        private void OnDoNotCompressToggled(object src, EventArgs args)
        {
            this.noCompFilterEntry.Sensitive = this.doNotCompressCb.Active;
        }
        private void OnExclusionsToggled(object src, EventArgs args)
        {
            this.exclusionsEntry.Sensitive = this.exclusionsCb.Active;
        }
        private void OnExclusionsFolderToggled(object src, EventArgs args)
        {
            this.exclusionsFolderEntry.Sensitive = this.exclusionsFolderCb.Active;
        }
        /// <summary>
        /// The date checkbox enables or disables both the entry and the picker button.
        /// </summary>
        private void OnDatesToggled(object src, EventArgs args)
        {
            if (this.dateCb.Active)
            {
                this.datesEntry.Sensitive = true;
                this.dateBt.Sensitive = true;
            }
            else
            {
                this.datesEntry.Sensitive = false;
                this.dateBt.Sensitive = false;
            }
        }
        /// <summary>
        /// On OK the picked date is written in the same dd-MM-yyyy form that ValidateProperties
        /// parses.
        /// </summary>
        private void OnSelectDateClicked(object src, EventArgs args)
        {
            CalendarDialog cd = new CalendarDialog("Select Date", (Window)this.Toplevel);
            ResponseType rt = (ResponseType)cd.Run();
            cd.Destroy();
            if (rt == ResponseType.Ok)
            {
                this.datesEntry.Text = cd.calendar.GetDate().ToString("dd-MM-yyyy", DateTimeFormatInfo.InvariantInfo);
            }
        }
    }
}
