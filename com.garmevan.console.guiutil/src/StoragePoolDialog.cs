/*
 * Builds the add or edit form for a storage pool: name, owner, upgrade start time, a password row
 * when the title starts with "Add", and a Manual/Threshold radio pair with a percentage spin
 * button. The constructor lays out rows by advancing top and bot, then SetDefaults puts the form
 * in a new-pool state. LoadData then overwrites that state from an existing StoragePoolInfo and
 * adds a Custom radio for type 2. Radio clicks keep ThresholdType and the spin button's
 * sensitivity in step, and name edits strip characters and enable or disable OK. After OK,
 * GetStoragePool gathers the current values into a REST StoragePool.
 */
using System;
using com.garmevan.REST.Structs;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class StoragePoolDialog : SaveLayoutDialog, IWindowLayout
    {
        protected const int padTotal = 20;

        protected EventHandler entryChanged;

        protected Label lblName;
        protected Label lblSpaceManagement;

        protected Entry nameEntry;
        protected Entry ownerEntry;
        protected Entry upgradeTimeEntry;
        protected Entry passwordEntry;
        protected SpinButton thresholdValue;

        protected RadioButton manualRadioBtn;
        protected RadioButton thresholdRadioBtn;
        protected RadioButton customRadioBtn;

        protected Label lblThreshold;

        protected Button saveBtn;

        private Table table;

        /// <summary>
        /// Bounds of the current table row; bot is always top + 1. Both advance after each row, so
        /// after the constructor they point at the first free row, which LoadData uses for the
        /// Custom button.
        /// </summary>
        private uint top;
        private uint bot;

        public StoragePoolDialog(string title, Window owner, int count = 1) : base(title, owner)
        {

            saveBtn = new Button(Stock.Ok);
            saveBtn.Clicked += OnSaveBtnClicked;
            saveBtn.CanDefault = true;

            Default = saveBtn;
            ActionArea.PackStart(saveBtn);

            Button cancelBtn = new Button(Stock.Cancel);
            cancelBtn.Clicked += OnCancelBtnClicked;
            ActionArea.PackStart(cancelBtn);

            HBox hbox = new HBox(false, 8) {BorderWidth = 8};

            VBox.PackStart(hbox, false, false, 0);

            var icon = Utils.GetIconName(NodeType.StoragePool);
            var image = new Image(icon, IconSize.Dialog);

            hbox.PackStart(image, false, false, 0);

            // Has room for 13 rows. The constructor fills 6 rows, or 7 with the password row, and
            // LoadData may add one more.
            table = new Table(13, 2, false) {RowSpacing = 4, ColumnSpacing = 4};

            hbox.PackStart(table, true, true, 0);

            top = 0;
            bot = 1;

            Label label = new Label("Pool Name:");
            label.SetAlignment(1, 0.5f);
            table.Attach(label, 0, 1, top, bot);

            nameEntry = new Entry {ActivatesDefault = true, MaxLength = 50};
            nameEntry.Changed += OnNameEntryChanged;

            nameEntry.WidthRequest = 300;
            table.Attach(nameEntry, 1, 2, top, bot);
            label.MnemonicWidget = nameEntry;
            top++;
            bot++;

            label = new Label("Owner:");
            label.SetAlignment(1, 0.5f);
            table.Attach(label, 0, 1, top, bot);

            ownerEntry = new Entry {ActivatesDefault = true, MaxLength = 50};

            ownerEntry.WidthRequest = 300;
            table.Attach(ownerEntry, 1, 2, top, bot);
            label.MnemonicWidget = ownerEntry;
            top++;
            bot++;

            label = new Label("Upgrade Start Time:");
            label.SetAlignment(1, 0.5f);
            table.Attach(label, 0, 1, top, bot);

            upgradeTimeEntry = new Entry {ActivatesDefault = true, MaxLength = 50};

            upgradeTimeEntry.WidthRequest = 300;
            table.Attach(upgradeTimeEntry, 1, 2, top, bot);
            label.MnemonicWidget = upgradeTimeEntry;
            top++;
            bot++;

            // Only titles beginning with "Add" get a password row. Otherwise passwordEntry stays
            // null and PoolPassword returns null.
            if (title.StartsWith("Add"))
            {
                label = new Label("Pool Password:");
                label.SetAlignment(1, 0.5f);
                table.Attach(label, 0, 1, top, bot);

                passwordEntry = new Entry {MaxLength = 50, Visibility = false};

                passwordEntry.WidthRequest = 300;
                table.Attach(passwordEntry, 1, 2, top, bot);
                label.MnemonicWidget = passwordEntry;
                top++;
                bot++;
            }

            label = new Label("Space Management:");
            label.SetAlignment(1, 0.5f);
            table.Attach(label, 0, 1, top, bot);

            manualRadioBtn = new RadioButton("Manual");
            manualRadioBtn.Clicked += managementRadioBtn_Clicked;
            table.Attach(manualRadioBtn, 1, 2, top, bot);
            top++;
            bot++;


            // Joins manualRadioBtn's group, so at most one management choice is active.
            thresholdRadioBtn = new RadioButton(manualRadioBtn, "Threshold");
            thresholdRadioBtn.Clicked += managementRadioBtn_Clicked;
            table.Attach(thresholdRadioBtn, 1, 2, top, bot);
            top++;
            bot++;

            HBox hboxthreshold = new HBox(false, 5);
            // A left padding of 21 indents the spin button under the radio labels.
            Alignment al = new Alignment(0, 0, 0, 0) {LeftPadding = 21};
            // Limits the threshold to 10 through 99 in steps of 1.
            thresholdValue = new SpinButton(10, 99, 1);
            al.Add(thresholdValue);
            hboxthreshold.PackStart(al, false, false, 0);
            lblThreshold = new Label("%");
            lblThreshold.SetAlignment(1, 0.5f);
            hboxthreshold.PackStart(lblThreshold, false, false, 0);

            table.Attach(hboxthreshold, 1, 2, top, bot);
            FocusChild = thresholdValue;
            top++;
            bot++;

            TypeHint = Gdk.WindowTypeHint.Menu;
            DefaultResponse = ResponseType.Ok;

            // Must run after every widget exists, because it writes to them. customRadioBtn is
            // still null here, so its branch is skipped.
            SetDefaults(count);
        }

        public void LoadData(StoragePoolInfo data)
        {
            // Assigning a different name next raises Changed, which sets OK's sensitivity again
            // from the name length.
            saveBtn.Sensitive = true;
            nameEntry.Text = data.Name;
            // Copied straight from the data, so type 2 (Custom) is kept even before the Custom
            // button exists.
            ThresholdType = data.SpaceManagementType;
            thresholdRadioBtn.Active = data.SpaceManagementType == 1;
            thresholdValue.Text = data.Threshold.ToString();
            // A null threshold falls back to 80, the same default as a new pool.
            thresholdValue.Value = data.Threshold == null ? 80 : data.Threshold.Value;
            thresholdValue.Sensitive = thresholdRadioBtn.Active;
            lblThreshold.Sensitive = thresholdRadioBtn.Active;
            ownerEntry.Text = data.Owner;
            upgradeTimeEntry.Text = data.UpgradeTime;


            // A Custom button is created only for type 2 pools. It is placed in the first free
            // row, active, and in the same group.
            if (data.SpaceManagementType == 2) //Custom
            {
                customRadioBtn = new RadioButton(manualRadioBtn, "Custom") { Active = true };
                customRadioBtn.Clicked += managementRadioBtn_Clicked;
                table.Attach(customRadioBtn, 1, 2, top, bot);
            }

            // Replaces the -1 set by SetDefaults with the loaded pool's id.
            PoolId = data.PoolId;
        }

        private void SetDefaults(int count)
        {
            // Builds the default name from count; for example, count 3 gives "Storage Pool 3".
            nameEntry.Text = $"Storage Pool {count}";
            nameEntry.GrabFocus();
            manualRadioBtn.Active = true;
            thresholdRadioBtn.Active = false;
            // Null when called from the constructor, since the Custom button exists only after
            // LoadData.
            if (customRadioBtn != null)
            {
                customRadioBtn.Active = false;
                customRadioBtn.HideAll();
                customRadioBtn.Visible = false;
            }
            thresholdValue.Text = "80";
            thresholdValue.Value = 80;
            thresholdValue.Sensitive = false;
            lblThreshold.Sensitive = false;
            PoolId = -1;
        }

        /// <summary>
        /// Reads the Active states rather than the sender, so the result is the same whichever
        /// button in the group raised Clicked. Threshold maps to 1, Manual to 0 and anything else
        /// (Custom) to 2. Only Threshold enables the spin button and "%" label.
        /// </summary>
        private void managementRadioBtn_Clicked(object sender, EventArgs e)
        {


            if (thresholdRadioBtn.Active)
            {
                ThresholdType = 1;
                thresholdValue.Sensitive = true;
                lblThreshold.Sensitive = true;
                return;
            }

            if (manualRadioBtn.Active)
                ThresholdType = 0;
            else
                ThresholdType = 2;

            thresholdValue.Sensitive = false;
            lblThreshold.Sensitive = false;
        }

        public REST.Structs.StoragePool GetStoragePool()
        {
            // The int ThresholdType is cast to the enum, and the spin value is sent even when
            // management is Manual.
            return new REST.Structs.StoragePool()
            {
                Id = PoolId,
                Name = PoolName,
                SpaceManagementType = (SpaceManagementType) ThresholdType,
                Threshold = ThresholdValue,
                UpgradeStartTime = UpgradeStartTime,
                Owner = Owner,
                Password = PoolPassword
            };
        }

        private int PoolId { get; set; }

        /// <summary>
        /// Returns null both when there is no password row and when the password is empty;
        /// otherwise returns the typed text.
        /// </summary>
        public string PoolPassword => passwordEntry?.Text?.Length == 0 ? null : passwordEntry?.Text;

        /// <summary>
        /// These accessors tolerate missing entries by returning null or ignoring the assignment.
        /// </summary>
        public string PoolName
        {
            get => nameEntry?.Text;
            set
            {
                if (nameEntry != null)
                    nameEntry.Text = value;
            }
        }

        public string UpgradeStartTime
        {
            get => upgradeTimeEntry?.Text;
            set
            {
                if (upgradeTimeEntry != null)
                    upgradeTimeEntry.Text = value;
            }
        }

        public string Owner
        {
            get => ownerEntry?.Text;
            set
            {
                if (ownerEntry != null)
                    ownerEntry.Text = value;
            }
        }

        public int ThresholdType { get; private set; }

        /// <summary>
        /// Strips &lt;, &gt;, &amp;, ' and ". For example, "A&amp;B &lt;1&gt;" becomes "AB 1".
        /// </summary>
        private string FilterChars(string s)
        {
            s = s.Replace("<", "");
            s = s.Replace(">", "");
            s = s.Replace("&", "");
            s = s.Replace("'", "");
            s = s.Replace("\"", "");
            return s;
        }

        public int ThresholdValue
        {
            // Casting truncates the spin button's double value to an int.
            get => (int) thresholdValue.Value;
            set => thresholdValue.Value = value;
        }

        /// <summary>
        /// The title serves as the layout key, so dialogs with different titles get separate IDs.
        /// </summary>
        public string GetWindowID()
        {
            return Title;
        }

        private void OnSaveBtnClicked(object sender, EventArgs e)
        {
            // Trims before responding, so PoolName gives the caller the trimmed name.
            nameEntry.Text = nameEntry.Text.Trim();
            Respond(ResponseType.Ok);
        }

        private void OnCancelBtnClicked(object sender, EventArgs e)
        {
            Respond(ResponseType.Cancel);
        }

        private void OnNameEntryChanged(object sender, EventArgs e)
        {
            // Writing back the filtered text raises Changed once more; that pass finds nothing to
            // strip, so it stops.
            var filteredText = FilterChars(nameEntry.Text);

            if (filteredText != nameEntry.Text)
            {
                nameEntry.Text = filteredText;
            }

            // Only want a name with characters
            saveBtn.Sensitive = nameEntry.Text.Length > 0;
        }
    }
}
