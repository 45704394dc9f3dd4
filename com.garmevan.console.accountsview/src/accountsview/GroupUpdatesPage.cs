namespace com.garmevan.console.accountsview
{
    using guiutil;
    using Gtk;

    /// <summary>
    /// Group updates page
    /// </summary>
    public class GroupUpdatesPage : PropertiesPage
    {
        public RadioButton radioDefault;
        public RadioButton radioNo;
        public RadioButton radioYes;

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupUpdatesPage" /> class. 
        /// </summary>
        public GroupUpdatesPage() : this(false, 5)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupUpdatesPage" /> class. 
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="homogeneous">If set to <c>true</c> [homogeneous].</param>
        /// <param name="spacing">The space to leave between items.</param>
        public GroupUpdatesPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
        {
            var updateStatusTbl = new Table(3, 2, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};
            radioDefault = new RadioButton(_("Storage_Platform_Default"));
            updateStatusTbl.Attach(radioDefault, 0, 1, 0, 1);

            // Yes and No join radioDefault's group, so exactly one of the three is active.
            // radioDefault is active first because it starts the group.
            radioYes = new RadioButton(radioDefault, _("Yes"));
            updateStatusTbl.Attach(radioYes, 0, 1, 1, 2);
            radioNo = new RadioButton(radioDefault, _("No"));
            updateStatusTbl.Attach(radioNo, 0, 1, 2, 3);

            var autoUpdFrame = new Frame(_("Auto_Update_Backup_Client"));
            autoUpdFrame.Add(updateStatusTbl);
            // The frame is wrapped in an HBox packed without expansion, so it keeps its natural
            // width instead of stretching across the page.
            var updatesContainer = new HBox(false, 5);
            updatesContainer.PackStart(autoUpdFrame, false, false, 0);
            PackStart(updatesContainer, false, false, 5);
        }

        /// <summary>
        /// Updates the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public int UpdateType()
        {
            if (radioDefault.Active)
            {
                return 0;
            }
            if (radioYes.Active)
            {
                return 1;
            }
            // Any state other than default or yes maps to 2, which is normally radioNo, since all
            // three buttons share one group.
            return 2;
        }

        /// <summary>
        /// Validate properties
        /// </summary>
        /// <exception cref="PropertyException"> Error message if the validation was not successful </exception>
        public override void ValidateProperties()
        {
            // This group does not implement this method.
        }
    }
}
