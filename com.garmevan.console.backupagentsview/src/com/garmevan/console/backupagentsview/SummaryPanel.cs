/*
 * Builds and fills a scrolling summary pane for one backup agent. createSummaryPanel has to run
 * first: it creates every value label and the four frames (general, last backup, schedule,
 * plug-ins), stacks them in a VBox and wraps that in a Viewport inside a ScrolledWindow. ShowInfo
 * then combines the details Hashtable with data fetched through the current agent's RPC caller
 * (account settings, an XML app descriptor, user settings) and writes the results into those
 * labels. Each ShowInfo call replaces the schedule and plug-in tables. SoftwareVersion reads back
 * the text ShowInfo put into its label.
 */
using System;
using System.Collections;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.backupagentsview
{
    public class SummaryPanel
    {
        /// <summary>
        /// Supplies the current agent, the main window used as the dialog parent, and the
        /// busy-section calls.
        /// </summary>
        private readonly BackupAgentsView _view;
        /// <summary>
        /// These two frames get a new child table on every ShowInfo call. The others keep the
        /// tables built once in createSummaryPanel.
        /// </summary>
        private AlignedLayoutFrame frBackupSchedule;
        private AlignedLayoutFrame frPluginInfo;
        /// <summary>
        /// All label fields stay null until createSummaryPanel assigns them.
        /// </summary>
        private Label lblAccLimitV;
        private Label lblAccountNameV;
        private Label lblAccountUsageV;
        private Label lblAmountBackupsV;
        private Label lblDataSelectedV;
        private Label lblFileSelectedV;
        private Label lblGroupNameV;
        private Label lblLastBackupTimeV;
        private Label lblOperatingSysV;
        private Label lblSoftVerV;
        private Label lblSoftwareVersion;

        public SummaryPanel(BackupAgentsView view)
        {
            _view = view;
        }

        /// <summary>
        /// Holds version.build plus a service pack suffix. For example, version " 5.2", build "100"
        /// and no servicepack attribute give "5.2.100 Service Pack 0". It is empty until ShowInfo
        /// finds an app title containing a space.
        /// </summary>
        public string SoftwareVersion
        {
            get { return lblSoftwareVersion.Text; }
        }

        /// <summary>
        /// Needs createSummaryPanel to have run. It reads the details keys account, group, guid,
        /// acclimit, lastbacktime, dataselected, filesselected, accusage, arccount and plugins.
        /// </summary>
        public void ShowInfo(Hashtable details)
        {
            var caller = _view.CurrentAgent.getAgentRpc();
            // Pending GUI events are processed before the RPC calls that follow.
            Utils.ProccesPendingsEvents();

            var accountSettings = (Hashtable)caller.getAccountSettings();
     

            string acc = (string)details["account"];
            string accountName = (string)accountSettings["accountname"];
            string studio = (string)details["group"];
            string studioName = (string)accountSettings["groupname"];

            // The dialog only appears when the details guid differs from the agent's accountGuid.
            // Any answer other than Yes throws InitCancelledException before any label is written.
            // The message puts the agent-side names first and the console-side names second.
            if (string.Compare((string)details["guid"], (string)accountSettings["accountGuid"]) != 0 && (int)DialogUtils.ShowDialog(_view.MainWindow, MessageType.Warning, ButtonsType.YesNo, string.Format("The account you are connecting to '{0}\\{1}' does not match the account name in the console '{2}\\{3}', do you want to continue?", studioName, accountName, studio, acc), false, false) != (int)ResponseType.Yes)
                throw new InitCancelledException("Cancelled");

            lblGroupNameV.Text = studioName;
            lblAccountNameV.Text = accountName;
            // N0 gives whole numbers with group separators, so 2048 is shown as "2,048 MB" (the
            // separator depends on culture).
            lblAccLimitV.Text = string.Format("{0:N0} MB", details["acclimit"]);

            string appDesc;

            // Only the descriptor fetch is wrapped in the busy section. The finally block ends the
            // section even if the call throws.
            _view.StartBusySection(_view.window);
            try
            {
                appDesc = caller.getAppDescriptor();
            }
            finally
            {
                _view.StopBusySection(_view.window);
            }

            var reader = new System.IO.StringReader(appDesc);
            var xmlReader = new System.Xml.XmlTextReader(reader);
            // A null resolver keeps the reader from fetching any external resource the descriptor
            // refers to.
            xmlReader.XmlResolver = null;

            // Every element is visited. If several app or vminfo elements appear, the last one
            // sets the labels.
            while (xmlReader.Read())
            {

                if (xmlReader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (xmlReader.Name == "app")
                    {
                        string productName = xmlReader.GetAttribute("title");
                        if (productName != null)
                        {
                            // The title is cut at its last space, and everything before it goes
                            // into the product name label. For example, "Backup Agent 5" yields
                            // "Backup Agent".
                            var lastIndex = productName.LastIndexOf(' ');
                            if (lastIndex > -1)
                            {
                                var productVersion = productName.Substring(0, lastIndex);
                                var versionNumber = xmlReader.GetAttribute("version").Trim() + "." +
                                                    xmlReader.GetAttribute("build");

                                lblSoftVerV.Text = productVersion;

                                var spString = " Service Pack ";
                                // A missing or empty servicepack attribute is shown as 0.
                                if (xmlReader.GetAttribute("servicepack") == null || xmlReader.GetAttribute("servicepack").Equals(string.Empty))
                                    spString += "0";
                                else
                                    spString += xmlReader.GetAttribute("servicepack");
                                lblSoftwareVersion.Text = versionNumber + spString;
                            }
                            else
                            {
                                // A title with no space is shown whole with ".build" appended, and
                                // the software version label keeps its earlier text.
                                lblSoftVerV.Text = productName + "." + xmlReader.GetAttribute("build");
                            }
                        }
                    }

                    if (xmlReader.Name == "vminfo")
                    {
                        lblOperatingSysV.Text = xmlReader.GetAttribute("os");
                    }
                }
            }


       

            // The label is cleared first so that a stale value from a previous agent cannot
            // remain.
            lblLastBackupTimeV.Text = string.Empty;


            // The agent's own LastBackupDate takes priority. Otherwise the details value is
            // converted to local time, or "Never" is shown when it is absent.
            if (_view.CurrentAgent.LastBackupDate != null)
            {
                lblLastBackupTimeV.Text = _view.CurrentAgent.LastBackupDate.ToString();
            }
            else
            {
                if (details["lastbacktime"] == null)
                {
                    lblLastBackupTimeV.Text = "Never";
                }
                else
                {
                
                    lblLastBackupTimeV.Text = ((DateTime)details["lastbacktime"]).ToLocalTime().ToString();
                }
            }

            // The byte count is rendered by ByteFormatter using its "K" format.
            lblDataSelectedV.Text = string.Format(new ByteFormatter(), "{0:K}", details["dataselected"]);
            lblFileSelectedV.Text = details["filesselected"].ToString();
            // N1 keeps one decimal, so 12.34 is shown as "12.3%".
            lblAccountUsageV.Text = string.Format("{0:N1}%", details["accusage"]);

            // Once the agent has retrieved its backup dates, its own count is used instead of the
            // arccount value in details.
            if (_view.CurrentAgent.DatesRetrieved)
            {
                lblAmountBackupsV.Text = _view.CurrentAgent.BackupCount.ToString();
            }
            else
            {
                lblAmountBackupsV.Text = details["arccount"].ToString();
            }


            var userSettingsHashtable = (Hashtable)caller.getUserSettings();
            var settings = new AgentSettings(userSettingsHashtable);

            // The previous schedule table is removed so that repeated calls do not stack tables in
            // the frame.
            if (frBackupSchedule.Child != null)
            {
                frBackupSchedule.Remove(frBackupSchedule.Child);
            }

            var left = frBackupSchedule.NewHeaderLabel("Daily Backup Schedule :", 1);
            var right = frBackupSchedule.NewValueLabel("", 0);
            var advancedSchedule = frBackupSchedule.NewHeaderLabel("Advanced Schedule :", 1);

            var timesList = new System.Collections.Specialized.StringCollection();

            // Enum.GetNames gives Sunday through Saturday, so the keys read are "scheduler.Sunday"
            // and so on. A missing key yields an empty string, which produces no entries.
            foreach (var day in Enum.GetNames(typeof(DayOfWeek)))
            {
                var time = settings.getString("scheduler." + day, string.Empty);
                foreach (var timeStr in time.Split(','))
                {
                    // A value such as "8h30,14" is split on commas and then on H or h. "8h30"
                    // becomes hour 8, minute 30, and "14" becomes 14:00. A FormatException is
                    // logged and that entry is skipped.
                    var split = timeStr.Split(new[] { 'H', 'h' });

                    if (timeStr.Length > 0)
                    {
                        try
                        {
                            // The fixed date is only a carrier so that ToShortTimeString can
                            // format the hour and minute.
                            var dateTime = new DateTime(2000, 1, 1, int.Parse(split[0]),
                                                        split.Length > 1 ? int.Parse(split[1]) : 0, 0);
                            timesList.Add((day + " @ " + dateTime.ToShortTimeString()));
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine("Failed to parse hour str: " + timeStr);
                        }
                    }
                }
            }

            // The table has 2 + max(count - 1, 0) rows. Row 0 holds the daily schedule, and the
            // advanced entries start in row 1. Three times give 4 rows (rows 1 to 3), and no times
            // give 2 rows with "None" in row 1.
            var row = (uint) (timesList.Count > 0 ? timesList.Count - 1 : 0);
            var schedule = new Table(2 + row, 2, false) {BorderWidth = 5, ColumnSpacing = 10, RowSpacing = 5};
            schedule.Attach(left, 0, 1, 0, 1);
            left.SetAlignment(1, 0);

            schedule.Attach(right, 1, 2, 0, 1);
            right.SetAlignment(0, 0);

            schedule.Attach(advancedSchedule, 0, 1, 1, 2);
            advancedSchedule.SetAlignment(1, 0);

            if (settings.getBoolean("scheduler.active", false))
            {
                // When the schedule is active, the stored scheduler.time is shown raw, defaulting
                // to "19h00". Otherwise the label shows "None".
                var value = settings.getString("scheduler.time", "19h00");
                right.Text = "Daily @ " + value;
            }
            else
            {
                right.Text = "None";
            }

            // Counting starts at 1 so that the first advanced entry sits beside its header in row
            // 1.
            uint count = 1;
            if (timesList.Count > 0)
            {
                foreach (var s in timesList)
                {
                    var label = frBackupSchedule.NewValueLabel(s, 0);
                    label.SetAlignment(0, 0);
                    schedule.Attach(label, 1, 2, count, count + 1);
                    count++;
                }
            }
            else
            {
                var label = frBackupSchedule.NewValueLabel("None", 0);
                label.SetAlignment(0, 0);
                schedule.Attach(label, 1, 2, count, count + 1);
            }
            frBackupSchedule.Add(schedule);

            frBackupSchedule.ShowAll();

            // An empty collection gets "Not Available" added to the collection inside details
            // itself, so the caller's data is changed.
            var collection = (System.Collections.Specialized.StringCollection)details["plugins"];
            if (collection.Count == 0)
            {
                collection.Add("Not Available");
            }
            if (frPluginInfo.Child != null)
            {
                frPluginInfo.Remove(frPluginInfo.Child);
            }
            left = frPluginInfo.NewHeaderLabel("Installed Plug-ins :", 1);
            // One row per plug-in, with the header only in row 0.
            row = (uint) collection.Count;
            var table = new Table(row, 2, false) {BorderWidth = 5, ColumnSpacing = 10, RowSpacing = 5};
            table.Attach(left, 0, 1, 0, 1);
            left.SetAlignment(1, 0);
            count = 0;
            foreach (var s in collection)
            {
                right = frPluginInfo.NewValueLabel(s, 0);
                right.SetAlignment(0, 0);
                table.Attach(right, 1, 2, count, count + 1);
                count++;
            }
            frPluginInfo.Add(table);
            frPluginInfo.ShowAll();
        }

        /// <summary>
        /// Puts a right-aligned caption in column 0 and a left-aligned value in column 1 of the
        /// given row.
        /// </summary>
        protected static void AttachLabels(Table table, uint row, Label leftLabel, Label rightLabel)
        {
            leftLabel.SetAlignment(1, 0);
            rightLabel.SetAlignment(0, 0);

            table.Attach(leftLabel, 0, 1, row, row + 1);
            table.Attach(rightLabel, 1, 2, row, row + 1);
        }

        /// <summary>
        /// Captions and labels are paired by index, so labels needs at least as many entries as
        /// captions. A " :" is appended to each caption.
        /// </summary>
        protected static Table CreateNewTable(AlignedLayoutFrame frame, string[] captions, Label[] labels)
        {
            var table = new Table((uint) captions.Length, 2, false) {BorderWidth = 10, ColumnSpacing = 10, RowSpacing = 5};
            for (uint i = 0; i < captions.Length; i++)
            {
                AttachLabels(table, i, frame.NewHeaderLabel(captions[i] + " :", 1), labels[i]);
            }
            return table;
        }

        /// <summary>
        /// Must run before ShowInfo, because this is where every label field and both rebuilt
        /// frames are created.
        /// </summary>
        public Container createSummaryPanel()
        {
            var vBox = new VBox(false, 5) {BorderWidth = 10};

            var frGeneralInfo = new AlignedLayoutFrame(null) {LabelWidget = new Label {Markup = " <b>General Information</b> "}};

            lblGroupNameV = frGeneralInfo.NewValueLabel("", 0);
            lblAccountNameV = frGeneralInfo.NewValueLabel("", 0);
            lblAccLimitV = frGeneralInfo.NewValueLabel("", 0);

            lblSoftVerV = frGeneralInfo.NewValueLabel("", 0);
            lblSoftwareVersion = frGeneralInfo.NewValueLabel("", 0);
            lblOperatingSysV = frGeneralInfo.NewValueLabel("", 0);

            var table = CreateNewTable(frGeneralInfo,
                                       new[] { "Group Name", "Account Name", "Account Limit", "Product Name", "Software Version", "Operating System" },
                                       new[] { lblGroupNameV, lblAccountNameV, lblAccLimitV, lblSoftVerV, lblSoftwareVersion, lblOperatingSysV });

            frGeneralInfo.Add(table);


            var frLastBackupInfo = new AlignedLayoutFrame(frGeneralInfo) { LabelWidget = new Label { Markup = " <b>Last Backup Information</b> " } };

            lblLastBackupTimeV = frLastBackupInfo.NewValueLabel("", 0);
            lblDataSelectedV = frLastBackupInfo.NewValueLabel("", 0);
            lblFileSelectedV = frLastBackupInfo.NewValueLabel("", 0);
            lblAccountUsageV = frLastBackupInfo.NewValueLabel("", 0);
            lblAmountBackupsV = frLastBackupInfo.NewValueLabel("", 0);


            var table2 = CreateNewTable(frLastBackupInfo,
                                        new[]
                                   {
                                       "Last Backup Time", "Data Selected", "Files Selected", "Account Usage",
                                       "Amount of Backups Available"
                                   },
                                        new[]
                                   {
                                       lblLastBackupTimeV, lblDataSelectedV, lblFileSelectedV, lblAccountUsageV,
                                       lblAmountBackupsV
                                   }
                );

            frLastBackupInfo.Add(table2);

            // The schedule and plug-in frames start empty. ShowInfo supplies their tables.
            frBackupSchedule = new AlignedLayoutFrame(frLastBackupInfo) {LabelWidget = new Label {Markup = " <b>Backup Schedule</b> "}};

            frPluginInfo = new AlignedLayoutFrame(frBackupSchedule) { LabelWidget = new Label { Markup = " <b>Plug-in Information</b> " } };

            vBox.PackStart(frGeneralInfo, false, false, 0);
            vBox.PackStart(frLastBackupInfo, false, false, 0);
            vBox.PackStart(frBackupSchedule, false, false, 0);
            vBox.PackStart(frPluginInfo, false, false, 0);
            vBox.ShowAll();

            var hBox = new HBox();
            hBox.PackStart(vBox, false, false, 0);

            // Scrollbars appear in either direction only when the content overflows.
            var scrolled = new ScrolledWindow();
            scrolled.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);

            var vPort = new Viewport { ShadowType = ShadowType.None };
            vPort.Add(hBox);

            // The viewport's base and background are set to the default style's base colour, so
            // the pane is painted in that colour rather than the usual window background.
            vPort.ModifyBase(StateType.Normal, Widget.DefaultStyle.Base(StateType.Normal));
            vPort.ModifyBg(StateType.Normal, Widget.DefaultStyle.Base(StateType.Normal));

            scrolled.Add(vPort);

            return scrolled;
        }
    }
}
