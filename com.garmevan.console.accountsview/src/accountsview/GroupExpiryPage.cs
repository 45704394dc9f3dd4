/*
 * Builds a properties page that sets whether a group is registered or evaluation-only, along with
 * the disable dates, day counts, client banner URLs and disabled flag for each mode. The
 * constructor lays every control out in one single-column table. The toggle handlers all feed into
 * SetGuiSensitivity, so only the controls for the selected mode and its selected sub-option stay
 * editable. The two Test URL buttons share one handler that opens the entered URL in a browser;
 * when the entry reads default, it first asks the active server for its advert URL.
 * ValidateProperties checks only the evaluation-mode inputs and throws PropertyException on the
 * first problem it finds.
 */
namespace com.garmevan.console.accountsview
{
    using System;
    using System.Collections;
    using System.Globalization;
    using com.garmevan.console.common;
    using com.garmevan.console.guiutil;
    using com.garmevan.rpc;
    using CookComputing.XmlRpc;
    using Gtk;

    /// <summary>
    /// Group expiry page
    /// </summary>
    public class GroupExpiryPage : PropertiesPage
    {
        /// <summary>
        /// Each HBox holds one row's label, input and helper widget, so SetGuiSensitivity can
        /// enable or disable a whole row with a single Sensitive assignment.
        /// </summary>
        readonly HBox _clientBannerHBox;
        readonly HBox _clientBannerHBox2;
        readonly HBox _evalDeletedAfterHBox;
        readonly HBox _evalDisabledAfterHBox;
        readonly HBox _evalGrpDateHBox;
        readonly HBox _regGrpDateHBox;
        /// <summary>
        /// Both Test URL buttons share btnTestURL_Clicked, which compares the sender by reference
        /// to decide whether to read entURL or entURL2.
        /// </summary>
        readonly Button btnTestURL;
        readonly Button btnTestURL2;
        public CheckButton chkClientBanner;
        public CheckButton chkGroupDisabled;
        public Entry entEvalGrpDisabledOnDate;
        public Entry entRegGrpDisabledOnDate;
        public Entry entURL;
        public Entry entURL2;
        /// <summary>
        /// rbevalGrpDisabledOn and rbEvalDisabAfter form their own radio group, separate from the
        /// rbRegistered/rbEvaluation pair, so the chosen evaluation sub-option is kept while
        /// registered mode is selected.
        /// </summary>
        public RadioButton rbEvalDisabAfter;
        public RadioButton rbevalGrpDisabledOn;
        public RadioButton rbEvaluation;
        public RadioButton rbRegistered;
        public SpinButton spinDeletedDays;
        public SpinButton spinEvalDays;

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupExpiryPage" /> class. 
        /// </summary>
        public GroupExpiryPage() : this(false, 5)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupExpiryPage" /> class. 
        /// Creates a new instance of this class
        /// </summary>
        /// <param name="homogeneous">If set to true [homogeneous].</param>
        /// <param name="spacing"> The space to leave between items </param>
        public GroupExpiryPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
        {
            //Group type section
            var tblGrpType = new Table(20, 1, false);
            // rbRegistered starts a new radio group and, as its first member, starts active, so
            // the page opens in registered mode.
            rbRegistered = new RadioButton(_("This_registered_group"));
            // Only rbRegistered has a Toggled handler. In a two-button GTK radio group, switching
            // to or from rbEvaluation also toggles rbRegistered, so this one handler sees every
            // mode change.
            rbRegistered.Toggled += OnRbRegisteredToggled;
            tblGrpType.Attach(rbRegistered, 0, 1, 0, 1);
            _regGrpDateHBox = new HBox(false, 0);
            var lblRegGrpDate = new Label(_("Registered_group_disabled_on"));
            var lblRegGrpDateAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 23};
            lblRegGrpDateAlign.Add(lblRegGrpDate);
            entRegGrpDisabledOnDate = new Entry {ActivatesDefault = true};
            entRegGrpDisabledOnDate.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            // Shows the current culture's short date pattern beside the entry as a format hint,
            // for example M/d/yyyy under en-US.
            var lblDateFormat1 = new Label(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
            _regGrpDateHBox.PackStart(lblRegGrpDateAlign, false, false, 0);
            _regGrpDateHBox.PackStart(entRegGrpDisabledOnDate, false, false, 5);
            _regGrpDateHBox.PackStart(lblDateFormat1, false, false, 0);
            tblGrpType.Attach(_regGrpDateHBox, 0, 1, 1, 2);

            //Client Banner
            chkClientBanner = new CheckButton(_("Enable_Client_Banner"));
            chkClientBanner.Toggled += OnChkClientBannerToggled;
            var chkClientBannerAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 20};
            chkClientBannerAlign.Add(chkClientBanner);
            tblGrpType.Attach(chkClientBannerAlign, 0, 1, 2, 3);
            _clientBannerHBox = new HBox(false, 0);
            var lblURL = new Label(_("Client_Banner_URL") + ":");
            var lblURLAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 50};
            lblURLAlign.Add(lblURL);
            entURL = new Entry {ActivatesDefault = true};
            entURL.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            btnTestURL = new Button(_("Test_URL"));
            btnTestURL.Clicked += btnTestURL_Clicked;
            _clientBannerHBox.PackStart(lblURLAlign, false, false, 0);
            _clientBannerHBox.PackStart(entURL, false, false, 5);
            _clientBannerHBox.PackStart(btnTestURL, false, false, 0);
            tblGrpType.Attach(_clientBannerHBox, 0, 1, 3, 4);
            // Rows 4 and 5 stay empty, and this row spacing, like the later SetRowSpacing calls,
            // opens vertical gaps between the sections of the 20-row table.
            tblGrpType.SetRowSpacing(5, 15);
            // Joining rbRegistered's group makes the two mode buttons mutually exclusive.
            rbEvaluation = new RadioButton(rbRegistered, _("This_is_eval_group"));
            tblGrpType.Attach(rbEvaluation, 0, 1, 6, 7);
            tblGrpType.SetRowSpacing(8, 5);
            _evalGrpDateHBox = new HBox(false, 0);
            rbevalGrpDisabledOn = new RadioButton(_("Eval_group_disabled_on"));
            // As with the mode pair, one handler on the first sub-option covers changes to both
            // sub-options, since rbEvalDisabAfter has no handler of its own.
            rbevalGrpDisabledOn.Toggled += OnRbEvaluationToggled;
            var rbevalGrpDisabledOnAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 20};
            rbevalGrpDisabledOnAlign.Add(rbevalGrpDisabledOn);
            entEvalGrpDisabledOnDate = new Entry {ActivatesDefault = true};
            entEvalGrpDisabledOnDate.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            var lblDateFormat2 = new Label(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
            _evalGrpDateHBox.PackStart(rbevalGrpDisabledOnAlign, false, false, 0);
            _evalGrpDateHBox.PackStart(entEvalGrpDisabledOnDate, false, false, 5);
            _evalGrpDateHBox.PackStart(lblDateFormat2, false, false, 0);
            tblGrpType.Attach(_evalGrpDateHBox, 0, 1, 9, 10);
            tblGrpType.SetRowSpacing(11, 5);

            //Evaluation accounts disabled after HBox
            _evalDisabledAfterHBox = new HBox(false, 0);
            rbEvalDisabAfter = new RadioButton(rbevalGrpDisabledOn, _("Eval_accounts_disabled_after"));
            var rbEvalDisabAfterAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 20};
            rbEvalDisabAfterAlign.Add(rbEvalDisabAfter);
            // The spin range is 0 to 1,000,000 in steps of 1; when this option is selected,
            // ValidateProperties also rejects 0.
            spinEvalDays = new SpinButton(0.0, 1000000, 1) {ActivatesDefault = true};
            var lblDays1 = new Label(_("days"));
            _evalDisabledAfterHBox.PackStart(rbEvalDisabAfterAlign, false, false, 0);
            _evalDisabledAfterHBox.PackStart(spinEvalDays, false, false, 5);
            _evalDisabledAfterHBox.PackStart(lblDays1, false, false, 0);
            tblGrpType.Attach(_evalDisabledAfterHBox, 0, 1, 12, 13);

            //Evaluation accounts deleted after HBox
            _evalDeletedAfterHBox = new HBox(false, 0);
            var lblEvalDeletedAfter = new Label(_("and_deleted_after_further"));
            var lblEvalDeletedAfterAlign = new Alignment(0, 0, 0, 1) {LeftPadding = 41};
            lblEvalDeletedAfterAlign.Add(lblEvalDeletedAfter);
            // 0 is accepted here, and the label beside it states that 0 days leaves disabled
            // accounts undeleted.
            spinDeletedDays = new SpinButton(0.0, 1000000, 1) {ActivatesDefault = true};
            var lblDays2 = new Label(_("days") + ". (0 days will not delete disabled accounts)");
            _evalDeletedAfterHBox.PackStart(lblEvalDeletedAfterAlign, false, false, 0);
            _evalDeletedAfterHBox.PackStart(spinDeletedDays, false, false, 5);
            _evalDeletedAfterHBox.PackStart(lblDays2, false, false, 0);
            tblGrpType.Attach(_evalDeletedAfterHBox, 0, 1, 13, 14);
            tblGrpType.SetRowSpacing(15, 5);

            //Client Banner
            _clientBannerHBox2 = new HBox(false, 0);
            var lblURL2 = new Label(_("Client_Banner_URL") + ":");
            var lblURLAlign2 = new Alignment(0, 0, 0, 1) {LeftPadding = 23};
            lblURLAlign2.Add(lblURL2);
            entURL2 = new Entry {ActivatesDefault = true};
            entURL2.PopulatePopup += PropertiesPage.PopulatePopupHandler;
            btnTestURL2 = new Button(_("Test_URL"));
            btnTestURL2.Clicked += btnTestURL_Clicked;
            _clientBannerHBox2.PackStart(lblURLAlign2, false, false, 0);
            _clientBannerHBox2.PackStart(entURL2, false, false, 5);
            _clientBannerHBox2.PackStart(btnTestURL2, false, false, 0);
            tblGrpType.Attach(_clientBannerHBox2, 0, 1, 16, 17);
            tblGrpType.SetRowSpacing(18, 15);

            //Disable Group
            chkGroupDisabled = new CheckButton(_("Group_is_disabled"));
            // SetGuiSensitivity never changes this checkbox, so it stays editable in both modes.
            tblGrpType.Attach(chkGroupDisabled, 0, 1, 19, 20);

            //Add everything to the page
            PackStart(tblGrpType, false, false, 5);
        }

        /// <summary>
        /// Sets the GUI sensitivity.
        /// </summary>
        /// <param name="registeredGroup">If set to true [registered group].</param>
        void SetGuiSensitivity(bool registeredGroup)
        {
            //Registered Group
            _regGrpDateHBox.Sensitive = registeredGroup;
            chkClientBanner.Sensitive = registeredGroup;
            // The banner URL row needs both registered mode and a ticked banner checkbox. For
            // example, registered mode with the box cleared leaves the checkbox usable but greys
            // the URL row.
            _clientBannerHBox.Sensitive = registeredGroup && chkClientBanner.Active;

            //Eval Group
            _evalGrpDateHBox.Sensitive = !registeredGroup;
            _evalDisabledAfterHBox.Sensitive = !registeredGroup;
            _evalDeletedAfterHBox.Sensitive = !registeredGroup;
            _clientBannerHBox2.Sensitive = !registeredGroup;

            //deeper gui sensitivities
            entEvalGrpDisabledOnDate.Sensitive = !registeredGroup && rbevalGrpDisabledOn.Active;
            spinEvalDays.Sensitive = !registeredGroup && rbEvalDisabAfter.Active;
            // spinDeletedDays lives in a different row but follows the same radio button as
            // spinEvalDays.
            spinDeletedDays.Sensitive = !registeredGroup && rbEvalDisabAfter.Active;
        }

        /// <summary>
        /// Handles the Toggled event of the OnRbRegisteredToggled control.
        /// </summary>
        /// <param name="sender"> Object that fired this event. </param>
        /// <param name="e"> EventArgs for this event </param>
        void OnRbRegisteredToggled(object sender, EventArgs e)
        {
            // The sender here is rbRegistered, so its Active state after the toggle is exactly the
            // registered flag.
            SetGuiSensitivity(((RadioButton) sender).Active);
        }

        /// <summary>
        /// Handles the Toggled event of the OnRbEvaluationToggled control.
        /// </summary>
        /// <param name="sender">Object that fired this event.</param>
        /// <param name="e">EventArgs for this event </param>
        void OnRbEvaluationToggled(object sender, EventArgs e)
        {
            // The mode is read from rbRegistered rather than from sender, because the sender here
            // is an evaluation sub-option.
            SetGuiSensitivity(rbRegistered.Active);
        }

        /// <summary>
        /// called when the client banner checkbox is toggled
        /// </summary>
        /// <param name="sender"> Object that fired this event. </param>
        /// <param name="e"> EventArgs for this event </param>
        void OnChkClientBannerToggled(object sender, EventArgs e)
        {
            // In a two-button group, !rbEvaluation.Active equals rbRegistered.Active, so the
            // result matches the rule in SetGuiSensitivity.
            _clientBannerHBox.Sensitive = ((CheckButton) sender).Active && !rbEvaluation.Active;
        }

        /// <summary>
        /// Used to set sensitivity of Expiry UI controls  
        /// based on whether or not this is for an evaluation Group or Registered group
        /// </summary>
        public void UpdateExpiryGuiSensivity()
        {
            // Recomputes all sensitivities from the current radio state without needing a toggle.
            // This matters whenever states are set in a way that raises no Toggled event, such as
            // setting the already-active rbRegistered active again.
            SetGuiSensitivity(!rbEvaluation.Active);
        }

        /// <summary>
        /// Called when the load url (http://) button is clicked.
        /// </summary>
        /// <param name="sender"> Object that fired this event. </param>
        /// <param name="e"> EventArgs for this event </param>
        void btnTestURL_Clicked(object sender, EventArgs e)
        {
            // The location stays empty if the sender is neither button.
            string browserLocation = string.Empty;
            if (sender == btnTestURL)
            {
                browserLocation = entURL.Text;
            }
            else if (sender == btnTestURL2)
            {
                browserLocation = entURL2.Text;
            }

            // The comparison ignores case, so Default or DEFAULT also trigger the server lookup,
            // but surrounding spaces prevent a match.
            if (string.Compare("default", browserLocation, true) == 0)
            {
                try
                {
                    var serverInfo = AccountServerManager.Instance.ActiveServer;
                    // Connects using the active server's URL and stored credentials, then requests
                    // only the AdvertURL variable.
                    var defaultClientBannerFetch = new NSServiceXmlRPC(serverInfo.Url, serverInfo.UserName, serverInfo.Password, false);
                    const string advertUrlString = "AdvertURL";
                    XmlRpcStruct defaultClientBannerUrl = defaultClientBannerFetch.getVariableValues(new[] {advertUrlString});
                    // The reply struct is read as a Hashtable keyed by variable name, and its
                    // value replaces the literal default.
                    browserLocation = ((Hashtable) defaultClientBannerUrl)[advertUrlString].ToString();
                }
                catch (Exception ex)
                {
                    // Any failure during the lookup, including a missing key whose null value
                    // fails on ToString, shows the message and returns without opening a browser.
                    DialogUtils.ShowErrorDialog((Window) Toplevel, ex.Message);
                    return;
                }
            }

            try
            {
                Utils.OpenInBrowser(browserLocation);
            }
            catch (Exception ex)
            {
                // The error message puts the attempted URL in quotes on its own line, ahead of the
                // exception message.
                DialogUtils.ShowErrorDialog((Window) Toplevel, "Could not open url " + ($"'{browserLocation}'\n") + ex.Message);
            }
        }

        /// <summary>
        /// Validate properties
        /// </summary>
        /// <exception cref="PropertyException"> Error message if the validation was not successful </exception>
        public override void ValidateProperties()
        {
            // Only evaluation mode is checked, so registered-mode inputs are never validated. Only
            // an exactly empty entry fails; the text is not parsed as a date at this point.
            if (rbEvaluation.Active && rbevalGrpDisabledOn.Active && entEvalGrpDisabledOnDate.Text == string.Empty)
            {
                // Focus moves to the offending input before throwing, so it is ready for
                // correction.
                entEvalGrpDisabledOnDate.GrabFocus();
                throw new PropertyException("Please enter a valid disable date.");
            }

            // A ValueAsInt below 1 fails; given the spin's lower bound of 0, that means only 0 is
            // rejected.
            if (rbEvaluation.Active && rbEvalDisabAfter.Active && spinEvalDays.ValueAsInt < 1)
            {
                spinEvalDays.GrabFocus();
                throw new PropertyException("Please enter a value greater than zero for disabled days.");
            }
        }
    }
}
