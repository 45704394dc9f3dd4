namespace com.garmevan.console.accountsview
{
    using com.garmevan.console.accountsview.Enums;
    using com.garmevan.console.guiutil;
    using Gtk;

    /// <summary>
    /// Group notifications page
    /// </summary>
    public class GroupNotificationsPage : PropertiesPage
    {
        readonly Label _lblOne;
        readonly Label _lblThree;
        readonly Label _lblTwo;
        readonly ComboBox notificationType;
        public Entry entNotificationEmails;
        public Entry entOne;
        public Entry entThree;
        public Entry entTwo;

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupNotificationsPage" /> class. 
        /// </summary>
        public GroupNotificationsPage() : this(false, 5)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupNotificationsPage" /> class. 
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="homogeneous">If set to true [homogeneous].</param>
        /// <param name="spacing"> The space to leave between items </param>
        public GroupNotificationsPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
        {
            //Upper Pane - Administrator E-Mail Address(es)
            var frm = new Frame(" " + _("Group_Admin") + " ");
            var tblAdInfo = new Table(2, 1, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};

            // Row 0 holds the explanation and row 1 holds the administrator address entry.
            var lblInfo = new WrapLabel(_("Info_Group_Admin"));
            lblInfo.SetAlignment(0, 1);
            tblAdInfo.Attach(lblInfo, 0, 1, 0, 1);
            entNotificationEmails = new Entry();
            tblAdInfo.Attach(entNotificationEmails, 0, 1, 1, 2);
            entNotificationEmails.ActivatesDefault = true;
            frm.Add(tblAdInfo);

            //Lower Pane - Over Limit Notification parameters
            var frmOvrlmtNotif = new Frame(" " + _("Over_Limit_Notification") + " ");
            var tblOvrlmtNotif = new Table(8, 1, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};

            var lblTop = new WrapLabel(_("Info_users_exceeding_account"));
            lblTop.SetAlignment(0, 1);
            tblOvrlmtNotif.Attach(lblTop, 0, 1, 0, 1);
            // Item order must stay None, Telephone, Email, Telephone and Email, Website, because
            // OverlimitNotificationType casts the active index to NotificationType.
            notificationType = new ComboBox(new[] {_("None"), _("Telephone"), _("Email"), _("Telephone and Email"), _("Website")});
            notificationType.Changed += OverlimitNotificationTypeChanged;
            tblOvrlmtNotif.Attach(notificationType, 0, 1, 1, 2);

            var tblNotif = new Table(3, 2, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};

            // Labels start as "None" and are replaced by OverlimitNotificationTypeChanged once a
            // type is chosen.
            _lblOne = new Label(_("None"));
            _lblOne.SetAlignment(0, 1);
            tblOvrlmtNotif.Attach(_lblOne, 0, 1, 2, 3);
            entOne = new Entry {ActivatesDefault = true};
            entOne.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            tblOvrlmtNotif.Attach(entOne, 0, 1, 3, 4);
            entOne.PopulatePopup += PropertiesPage.PopulatePopupHandler;

            _lblTwo = new Label(_("None"));
            _lblTwo.SetAlignment(0, 1);
            tblOvrlmtNotif.Attach(_lblTwo, 0, 1, 4, 5);
            entTwo = new Entry {ActivatesDefault = true};
            entTwo.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            tblOvrlmtNotif.Attach(entTwo, 0, 1, 5, 6);

            _lblThree = new Label(_("None"));
            _lblThree.SetAlignment(0, 1);
            tblOvrlmtNotif.Attach(_lblThree, 0, 1, 6, 7);
            entThree = new Entry {ActivatesDefault = true};
            entThree.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            tblOvrlmtNotif.Attach(entThree, 0, 1, 7, 8);
            frmOvrlmtNotif.Add(tblOvrlmtNotif);

            PackStart(frm, false, false, 0);
            PackStart(frmOvrlmtNotif, false, false, 0);
        }

        /// <summary>
        /// Gets or sets the type of the overlimit notification.
        /// </summary>
        /// <value>
        /// The type of the overlimit notification.
        /// </value>
        public NotificationType OverlimitNotificationType
        {
            get
            {
                // The combo's item order matches the NotificationType values, so the active index
                // casts directly to the enum. Unselected (-1) matches no case in
                // OverlimitNotificationTypeChanged.
                return (NotificationType) notificationType.Active;
            }
            set
            {
                // The cast relies on the same order as the combo items built in the constructor.
                // Reordering either one breaks the mapping.
                notificationType.Active = (int) value;
                // Setting Active to its current value raises no Changed signal, so the handler is
                // called directly to keep the labels and entry sensitivity in step with the value.
                OverlimitNotificationTypeChanged(this, null);
            }
        }

        /// <summary>
        /// Validate properties
        /// </summary>
        /// <exception cref="PropertyException"> Error message if the validation was not successful </exception>
        public override void ValidateProperties()
        {
            // This group does not implement this method.
        }

        /// <summary>
        /// Handles changes to the type of notification, and enables and disables the inputs, and re-labels them
        /// accordingly.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">EventArgs for this event</param>
        void OverlimitNotificationTypeChanged(object sender, System.EventArgs e)
        {
            // The three entries are shared across all notification types. Each case relabels them
            // and enables only the ones it uses, so the meaning of entOne, entTwo and entThree
            // depends on the selected type. For example, entOne holds a person for Telephone or
            // Email but a URL for Website.
            switch (OverlimitNotificationType)
            {
                case NotificationType.None:
                    entOne.Sensitive = false;
                    entTwo.Sensitive = false;
                    entThree.Sensitive = false;
                    _lblOne.Text = _("None");
                    _lblTwo.Text = _("None");
                    _lblThree.Text = _("None");
                    break;
                case NotificationType.Telephone:
                    entOne.Sensitive = true;
                    entTwo.Sensitive = true;
                    entThree.Sensitive = false;
                    _lblOne.Text = _("Person");
                    _lblTwo.Text = _("Tel_no");
                    _lblThree.Text = _("None");
                    break;
                case NotificationType.Email:
                    entOne.Sensitive = true;
                    entTwo.Sensitive = false;
                    entThree.Sensitive = true;
                    _lblOne.Text = _("Person");
                    _lblTwo.Text = _("None");
                    _lblThree.Text = _("Email");
                    break;
                case NotificationType.TelephoneAndEmail:
                    entOne.Sensitive = true;
                    entTwo.Sensitive = true;
                    entThree.Sensitive = true;
                    _lblOne.Text = _("Person");
                    _lblTwo.Text = _("Tel_no");
                    _lblThree.Text = _("Email");
                    break;
                // Website uses only the first entry, relabelled as the URL.
                case NotificationType.Website:
                    entOne.Sensitive = true;
                    entTwo.Sensitive = false;
                    entThree.Sensitive = false;
                    _lblOne.Text = _("URL");
                    _lblTwo.Text = _("None");
                    _lblThree.Text = _("None");
                    break;
            }
        }
    }
}
