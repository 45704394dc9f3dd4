/*
 * Builds a GTK properties dialog for one group and writes edits back. The constructor reads the
 * group's XML-RPC struct into a set of notebook pages and appends them under fixed keys in
 * tabNums. It adds the Licences, Features and Permissions pages only when their data or rights
 * exist, and for retention-enabled groups it fetches retention settings over the REST API. While
 * the dialog is open, handlers keep two cloned licence stores in step as licences are added,
 * removed or made unlimited, and they switch between the roll-up and retention pages.
 * SaveProperties validates the admin entries, confirms retention changes using the diff from
 * GetRetentionSettingsDifferences, writes retention settings and then raises SaveGroupProperties.
 * Server faults about storage pools are shown on the admin page.
 */
namespace com.garmevan.console.accountsview
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Xml;

  using CookComputing.XmlRpc;
  using Gtk;
  using NLog;
  using com.garmevan.console.accountsview.Enums;
  using com.garmevan.console.accountsview.Model;
  using com.garmevan.console.common;
  using com.garmevan.console.common.Enums;
  using com.garmevan.console.common.Telemetry;
  using com.garmevan.console.guiutil;
  using accountsview;

  using com.garmevan.REST;

  ///
  /// Dialog for viewing and possibly changing the group properties. All of
  /// the content of this dialog is in notebook pages.
  ///
  public class GroupPropertiesDialog : PropertiesDialog
  {
    /// <summary>
    /// Class logger; only the catch block in SaveProperties writes to it.
    /// </summary>
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    ///
    /// An event that is raised when the group properties have been saved. This
    /// may be expensive so it won't be raised if the call is cancelled.
    ///
    public EventHandler<SaveGroupPropertiesEventArgs> SaveGroupProperties;

    ///
    /// NotebookPage classes(i.e. Admin Page, Notification Page ,Expiry Page etc) have
    /// been added to the tab. The tabNums mapping helps to call appropriate event
    /// when user switches tabs on dialog window.
    ///
    private readonly Dictionary<int, PropertiesPage> tabNums = new Dictionary<int, PropertiesPage>();

    /// <summary>
    /// Supplies the group struct, the licence and feature models, the permissions response and the
    /// rights checks, and is handed on unchanged in the save event args.
    /// </summary>
    private readonly GroupData _groupData;
    /// <summary>
    /// When true, the constructor disables the main pages and hides OK, and SaveProperties returns
    /// true right after the retention step, without validating or raising the save event.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Clone of the group licence model that the licence handlers edit, so the live model changes
    /// only when a save subscriber commits it; null when the group has no licences.
    /// </summary>
    private readonly TreeStore _groupLicencesStore;
    /// <summary>
    /// Clone of the server licence model, created only when both group and server licences exist.
    /// The licence handlers are wired only in that same case, so they can rely on both stores being
    /// non-null.
    /// </summary>
    private readonly TreeStore _serverLicencesStore;
    /// <summary>
    /// Recomputed by OnGroupLicencesPageTreeActivated as the smallest column-4 value among server
    /// rows matching the selected group rows. It is the upper bound for Add.
    /// </summary>
    private int _licsAvailable;
    /// <summary>
    /// Recomputed by OnGroupLicencesPageTreeActivated as the smallest column-4 value among the
    /// selected group rows. It is the upper bound for Remove.
    /// </summary>
    private int _licsCanRemove;
    /// <summary>
    /// Retention settings fetched when the dialog opens, and only for groups that already have
    /// retention enabled. Null otherwise, which makes GetRetentionSettingsDifferences treat the
    /// save as a conversion from roll-ups and list every new value.
    /// </summary>
    private dtoRetentionSettings retentionSettings;

    /// <summary>
    /// Page widgets built by the constructor. groupLicencesPage, groupFeaturesPage and
    /// permissionsPage stay null when their optional page is not added, so code outside the
    /// constructor must check them.
    /// </summary>
    public GroupAdminPage adminPage;
    public GroupArchivePage groupArchivePage;
    public GroupRetentionPage groupRetentionPage;
    public GroupExpiryPage groupExpiryPage;
    public GroupLicencesPage groupLicencesPage;
    public GroupFeaturesPage groupFeaturesPage;
    public GroupMessagesPage groupMessagesPage;
    public GroupProfilingPage groupProfilingPage;
    public GroupUpdatesPage groupUpdatesPage;
    public GroupNotificationsPage notificationsPage;
    public PermissionsPage permissionsPage;


    /// <summary>
    /// Order matters here: every page is created and filled first, then appended with its key, then
    /// the switch handler is connected and Setup runs. The retention data and the read-only state
    /// are applied after that, and the choice of visible roll-up or retention page comes last.
    /// </summary>
    public GroupPropertiesDialog(
        string title, Gtk.Window parent, GroupData groupData, bool readOnly, bool parentIsRootCollection, bool canViewStorage)
        : base(title, parent)
    {
      _groupData = groupData;
      _readOnly = readOnly;
      // Values are unboxed with direct casts throughout, so each key read this way must hold a
      // value of exactly the cast type.
      XmlRpcStruct groupStruct = _groupData.Data;
      adminPage = CreateGroupAdminPage(groupStruct, parentIsRootCollection, canViewStorage);
      notificationsPage = CreateNotificationsPage(groupStruct);
      groupExpiryPage = CreateExpiryPage(groupStruct);
      groupUpdatesPage = new GroupUpdatesPage() { BorderWidth = 5 };
      // autoUpdate 0, 1 and 2 select the Default, Yes and No radios in turn; any other value
      // leaves the page's own initial selection.
      switch ((int)groupStruct["autoUpdate"])
      {
        case 0: groupUpdatesPage.radioDefault.Active = true; break;
        case 1: groupUpdatesPage.radioYes.Active = true; break;
        case 2: groupUpdatesPage.radioNo.Active = true; break;
      }
      // The profiling page is given this dialog at construction.
      groupProfilingPage = new GroupProfilingPage(this) { BorderWidth = 5 };
      // profiledSettings is parsed as an XML document and its root element is handed to the page.
      // A parse or load failure is only written to the console, so the page keeps its initial
      // values and the dialog still opens.
      string profiledSettings = (string)groupStruct["profiledSettings"];
      try
      {
        var xml = new XmlDocument { InnerXml = profiledSettings };
        groupProfilingPage.fromXML(xml.DocumentElement);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to load profiling XML: " + ex.Message);
            }

            // Runs whether or not the XML loaded, so the widget sensitivity matches whatever
            // values the page now holds.
            groupProfilingPage.GuiSensitiveRefresh();

            groupArchivePage = new GroupArchivePage { BorderWidth = 5 };
            // The roll-up window radio is chosen when RollupMonthly is false.
            groupArchivePage.rbRollupWindow.Active = !(bool) groupStruct["RollupMonthly"];
            // The link from roll-ups to retention is wired only when the active server reports the
            // GranularRetention capability; otherwise clicking it does nothing.
            if (AccountServerManager.Instance.ActiveServer.HasCapability(Capabilities.GranularRetention))
            {
                groupArchivePage.switchEventClickable.ButtonPressEvent += (s, a) => SwitchToRetention();
            }

            // A monthEndsToKeep of zero or less selects Keep All and leaves the spin at its
            // default. For example, 0 gives Keep All, and 12 sets the spin to 12.
            int monthEnds = (int) groupStruct["monthEndsToKeep"];

            if (monthEnds <= 0)
              groupArchivePage.rbRollupKeepAll.Active = true;
            else
              groupArchivePage.spinMonthEnds.Value = monthEnds;
            // Both window bounds are optional keys; when a key is absent its spin keeps its
            // initial value.
            if (groupStruct.ContainsKey("RollupWindowMin"))
              groupArchivePage.spinWindowMin.Value = (int)groupStruct["RollupWindowMin"];
            if (groupStruct.ContainsKey("RollupWindowMax"))
              groupArchivePage.spinRollupWhen.Value = (int)groupStruct["RollupWindowMax"];
            groupArchivePage.boxAdvanced.Visible = false;
            groupArchivePage.chkHSM.Active = (bool) groupStruct["hsmEnabled"];
            groupArchivePage.chkBackRef.Active = (bool) groupStruct["bakReferEnabled"];
            // RollupCountOnMirror chooses one of three mirror radios: -1 selects same as primary,
            // 0 selects keep all, and any other value such as 6 selects keep-X and puts 6 in the
            // mirror spin.
            int monthEndsMirror = (int) groupStruct["RollupCountOnMirror"];
            if (monthEndsMirror == -1)
                groupArchivePage.rbMirrorKeepSameAsSS.Active = true;
            else if (monthEndsMirror == 0)
              groupArchivePage.rbMirrorKeepAll.Active = true;
            else
            {
                groupArchivePage.rbMirrorKeepX.Active = true;
                groupArchivePage.spinMirrorMonthEnds.Value = monthEndsMirror;
            }

            // The page's enabled flag is true only when retentionEnabled is present and true; a
            // missing value counts as off.
            groupRetentionPage = new GroupRetentionPage(false, 5, groupStruct["retentionEnabled"] != null && (bool)groupStruct["retentionEnabled"]) { BorderWidth = 5 }; ;

            groupMessagesPage = new GroupMessagesPage { BorderWidth = 5 };
            // The group message text is copied into the message page's text buffer.
            groupMessagesPage.messageText.Buffer.Text = (string)groupStruct["groupMessage"];

            // The page keys are passed explicitly and don't follow physical notebook positions.
            // When Licences or Features is missing, later pages shift position while keeping their
            // keys; NotebookOnSwitchPage and SwitchTab therefore go by the page, not its position.
            AppendNotebookPage(adminPage, new Label(_("Admin")), 0);
            AppendNotebookPage(notificationsPage, new Label(_("Notification")), 1);
            AppendNotebookPage(groupExpiryPage, new Label(_("Expiry")), 2);
            AppendNotebookPage(groupArchivePage, new Label("Roll-ups"), 3);
            AppendNotebookPage(groupRetentionPage, new Label("Retention"), 4);
            AppendNotebookPage(groupMessagesPage, new Label(_("Messages")), 5);
            AppendNotebookPage(groupUpdatesPage, new Label(_("Updates")), 6);
            AppendNotebookPage(groupProfilingPage, new Label(_("Profiling")), 7);

            // The Licences page shows a cloned store, so additions and removals stay local to the
            // dialog until a save subscriber reads GroupLicencesStore.
            if (_groupData.GroupLicences != null)
            {
                groupLicencesPage = new GroupLicencesPage(_groupData.ParentFeatures) { BorderWidth = 5 };
                _groupLicencesStore = CloneStore(_groupData.GroupLicences);
                groupLicencesPage.licencesGroupTree.Model = _groupLicencesStore;
                // Editing handlers are connected only when server licences are also known. Without
                // them the page only displays the group's licences.
                if (_groupData.ServerLicences != null)
                {
                    _serverLicencesStore = CloneStore(_groupData.ServerLicences);
                    groupLicencesPage.licencesGroupTree.Selection.Changed += OnGroupLicencesPageTreeActivated;
                    groupLicencesPage.spinAdd.ValueChanged += OnGroupLicencesPageSpinAddChanged;
                    // Both ValueChanged and Changed are handled, so spinning and typing each
                    // re-check which of Add and Remove may be pressed.
                    groupLicencesPage.spinAdd.Changed += OnGroupLicencesPageSpinAddChanged;
                    groupLicencesPage.btnAdd.Clicked += OnGroupLicencesPageBtnAddClicked;
                    groupLicencesPage.btnRemove.Clicked += OnGroupLicencesPageBtnRemoveClicked;
                    groupLicencesPage.btnUnlimited.Clicked += OnGroupLicencesPageBtnUnlimitedClicked;
                }
                AppendNotebookPage(groupLicencesPage, new Label(_("Licences")), 8);
            }

            // The Features page is added only when group features exist; its values are loaded
            // read-only when the dialog is read-only.
            if (_groupData.GroupFeatures != null)
            {
                groupFeaturesPage = new GroupFeaturesPage(_groupData.ParentFeatures) { BorderWidth = 5 };
                groupFeaturesPage.LoadFeatureValues(_groupData.GroupFeatures, _readOnly);
                AppendNotebookPage(groupFeaturesPage, new Label(_("Features")), 9);
            }

            // The Permissions page is added only with this right and starts empty;
            // NotebookOnSwitchPage fills it when its tab is shown.
            if (_groupData.UserHasRight("service.GetBackupGroupsPermissions"))
            {
                permissionsPage = new PermissionsPage { BorderWidth = 5, Sensitive = !readOnly };
                AppendNotebookPage(permissionsPage, new Label("Permissions"), 10);
            }

            // Connected after every page is appended; the handler maps the shown widget back to
            // its page through tabNums.
            notebook.SwitchPage += this.NotebookOnSwitchPage;

            WidthRequest  = 590;
            HeightRequest = 620;
            Setup();
            adminPage.CheckIfValueExceedsLimit();
            if (groupLicencesPage != null)
            {
              // The available-count and add rows appear only when the dialog is editable and
              // server licences exist, the same case in which the licence handlers were wired.
              groupLicencesPage.licsAvailHBox.Visible = !readOnly && _groupData.ServerLicences != null;
              groupLicencesPage.licsAddHBox.Visible = !readOnly && _groupData.ServerLicences != null;
            }
            // The link back to roll-ups is wired only for groups that opened with retention off,
            // so a user can undo a switch made in this session. A group that opened with retention
            // on has no way back, and a missing flag wires neither link.
            if (groupStruct["retentionEnabled"] != null && !(bool)groupStruct["retentionEnabled"])
            {
                groupRetentionPage.switchEventClickable.ButtonPressEvent += (s, a) => SwitchToRollup();
            }

            // For retention-enabled groups the settings are fetched from the server by groupId
            // while the dialog is being built. Each tier's count and detail values are copied only
            // when that tier is enabled, so disabled tiers keep the page's initial values.
            if (groupStruct["retentionEnabled"] != null && (bool)groupStruct["retentionEnabled"])
            {
                AsGroupsApi groupsApi = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
                retentionSettings = groupsApi.GetRetentionSettingsForGroup((int)groupStruct["groupId"]);
                // Loads the time zone list before TimeZoneSelection is assigned, so the list
                // already holds its entries when the selection is set.
                AddTimeZonesToRetentionTab();
                groupRetentionPage.TimeZoneSelection = retentionSettings.TimeZone;
                groupRetentionPage.AllBackupsEnabled = retentionSettings.AllBackupsDayEnabled;
                if (groupRetentionPage.AllBackupsEnabled)
                {
                    groupRetentionPage.AllBackupsDayCount = retentionSettings.AllBackupsDayCount;
                }
                groupRetentionPage.DailyBackupsEnabled = retentionSettings.DailyBackupEnabled;
                if (groupRetentionPage.DailyBackupsEnabled)
                {
                    groupRetentionPage.DailyBackupCount = retentionSettings.DailyBackupCount;
                }
                groupRetentionPage.MonthlyBackupsEnabled = retentionSettings.MonthlyBackupEnabled;
                if (groupRetentionPage.MonthlyBackupsEnabled)
                {
                    groupRetentionPage.MonthlyBackupCount = retentionSettings.MonthlyBackupCount;
                    groupRetentionPage.MonthlyBackupMode = retentionSettings.MonthlyBackupMode; 
                    groupRetentionPage.MonthlyBackupRank = retentionSettings.MonthlyBackupRank;
                    groupRetentionPage.MonthlyBackupRankDayOfWeek = retentionSettings.MonthlyBackupRankDayOfWeek;
                    groupRetentionPage.MonthlyBackupDayOfMonth = retentionSettings.MonthlyBackupDayOfMonth;
                }
                groupRetentionPage.YearlyBackupsEnabled = retentionSettings.YearlyBackupEnabled;
                if (groupRetentionPage.YearlyBackupsEnabled)
                {
                  groupRetentionPage.YearlyBackupCount = retentionSettings.YearlyBackupCount;
                  groupRetentionPage.YearlyBackupMonth = retentionSettings.YearlyBackupMonth;

                }
                // Called after all enabled flags are set, so the sensitivity of each tier's
                // widgets follows the loaded flags.
                groupRetentionPage.UpdateSensitivities();
                // HSM is read from the group struct, not from the fetched retention settings.
                groupRetentionPage.HsmEnabled = (bool)groupStruct["hsmEnabled"];
                groupRetentionPage.AdvancedVisible = false;
            }
            
          // Read-only mode disables the eight main pages, hides OK and relabels Cancel as Close.
          // The optional pages were handled when they were built: Permissions through Sensitive,
          // Features through LoadFeatureValues and Licences through its hidden add rows.
          if (readOnly)
            {
                adminPage.Sensitive =
                    groupExpiryPage.Sensitive =
                        groupArchivePage.Sensitive =
                          groupRetentionPage.Sensitive =
                        groupMessagesPage.Sensitive =
                            groupUpdatesPage.Sensitive =
                                groupProfilingPage.Sensitive =
                                  notificationsPage.Sensitive
                            = false;
                SetResponseSensitive(ResponseType.Ok, false);
                okBtn.Visible = false;
                cancelBtn.Label = Gtk.Stock.Close;
            }

            // Exactly one of the roll-up and retention pages is visible, and a missing
            // retentionEnabled counts as roll-up. SwitchToRetention and SwitchToRollup flip this
            // later, and SaveProperties decides what to save from groupRetentionPage.Visible.
            groupArchivePage.Visible = groupStruct["retentionEnabled"] == null || !(bool)groupStruct["retentionEnabled"];
            groupRetentionPage.Visible = !groupArchivePage.Visible;

    }

    /// <summary>
    /// Fetches the server's time zone names once. If the page already holds any, it returns, so
    /// switching to retention again neither refetches nor adds duplicates.
    /// </summary>
    private void AddTimeZonesToRetentionTab()
    {
      if (groupRetentionPage.TimeZonesCount > 0)
      {
        return;
      }

      AsTimeZoneApi timezoneApi = new AsTimeZoneApi(AccountServerManager.Instance.ActiveServer);
      var timezones = timezoneApi.GetTimeZone().TimeZones.Select(x => x.TimeZone).ToArray();
      groupRetentionPage.addTimezones(timezones);
    }

    /// <summary>
    /// Keys must be unique, because Dictionary.Add throws ArgumentException on a repeated key. The
    /// key is stored apart from the page's position in the notebook.
    /// </summary>
    private void AppendNotebookPage(PropertiesPage page, Label label, int pageNumber)
    {
        notebook.AppendPage(page, label);
        tabNums.Add(pageNumber, page);
    }

    /// <summary>
    /// The demo and freeAccounts flags each drive a pair of radios set to opposite values.
    /// disableDate fills both date entries in the current culture's short date format, or leaves
    /// them blank when null, and advertUrl fills both URL entries. Sensitivity is updated once
    /// every value is in place.
    /// </summary>
    private GroupExpiryPage CreateExpiryPage(XmlRpcStruct data)
    {
        var expiry = new GroupExpiryPage { BorderWidth = 5 };
        expiry.rbEvaluation.Active = (bool)data["demo"];
        expiry.rbRegistered.Active = !(bool)data["demo"];
        expiry.rbEvalDisabAfter.Active = (bool)data["freeAccounts"];
        expiry.rbevalGrpDisabledOn.Active = !(bool)data["freeAccounts"];
        expiry.chkClientBanner.Active = (bool)data["forceAdvert"];
        expiry.spinEvalDays.Value = (int)data["freeDisable"];
        expiry.spinDeletedDays.Value = (int)data["freeDelete"];
        expiry.entRegGrpDisabledOnDate.Text = data["disableDate"] == null ? "" : ((DateTime)data["disableDate"]).ToString("d");
        expiry.entEvalGrpDisabledOnDate.Text = data["disableDate"] == null ? "" : ((DateTime)data["disableDate"]).ToString("d");
        expiry.entURL.Text = (string)data["advertUrl"];
        expiry.entURL2.Text = (string)data["advertUrl"];
        expiry.chkGroupDisabled.Active = (bool)data["disabled"];
        expiry.UpdateExpiryGuiSensivity();

        return expiry;
    }

    private GroupNotificationsPage CreateNotificationsPage(XmlRpcStruct data)
    {

        // overLimitNotifyType is cast from int to NotificationType; a number with no named member
        // is kept as that number.
        var expiry = new GroupNotificationsPage { BorderWidth = 5,
            entNotificationEmails = { Text = (string)data["notificationEmails"] },
            OverlimitNotificationType = (NotificationType)(int)data["overLimitNotifyType"],
            entOne = { Text = (string)data["overLimitField1"] },
            entTwo = { Text = (string)data["overLimitField2"] },
            entThree = { Text = (string)data["overLimitField3"] }
        };


        return expiry;
    }

        /// <summary>
        /// A maxTotalSpace of zero or less means the group uses automatic storage; groupLimit is
        /// then the parsed allocatedSpace, and otherwise it is maxTotalSpace. maxFreeSpace is the
        /// struct's maxFreeSpace plus groupLimit. For example, maxTotal 500 and maxFreeSpace 200
        /// give 700, while maxTotal 0, allocated "120.5" and maxFreeSpace 200 give 320.5.
        /// </summary>
        private GroupAdminPage CreateGroupAdminPage(XmlRpcStruct data, bool root, bool canViewStorage)
        {
            int maxTotal = (int)data["maxTotalSpace"];
            bool groupIsFree = maxTotal <= 0;
            double allocatedSpace;
            // Parsed in the current culture; if parsing fails, allocatedSpace is left at 0.
            double.TryParse((string)data["allocatedSpace"], out allocatedSpace);
            double groupLimit = groupIsFree ? allocatedSpace : maxTotal;

            // Only groupType 2 is treated as a backup group, which decides whether the create key
            // is shown or disabled.
            bool isBackupGroup = (int)data["groupType"] == 2;

            var admin = new GroupAdminPage(root, isBackupGroup, canViewStorage)
            {
                BorderWidth = 5,
                entMaxTotal = { Value = (int)data["maxTotalSpace"] },
                maxFreeSpace = (int)data["maxFreeSpace"] + groupLimit
            };

            admin.groupStorageAuto.Active = groupIsFree;
            admin.groupStorageManual.Active = !groupIsFree;

            admin.SetAutoStorageSensitivity();
            admin.SetManualStorageSensitivity();

            // A negative ceiling, or a total of 0, sets maxFreeSpace to int.MaxValue, which turns
            // off the limit check in SaveProperties. Because entMaxTotal holds maxTotalSpace, an
            // automatic group with 0 also lands here.
            if (admin.maxFreeSpace < 0 || admin.entMaxTotal.ValueAsInt == 0)
            {
                admin.maxFreeSpace = int.MaxValue;
            }

            if (data.ContainsKey("overspill"))
            {
                // maxOverspill comes from its own key when present and otherwise equals the
                // current overspill, so the value can stay but not grow. When overspill is absent,
                // the entry shows 0 and maxOverspill keeps the page's initial value.
                int overspill = (int)data["overspill"];
                admin.entOverspill.Text = overspill.ToString();
                admin.maxOverspill = data.ContainsKey("maxOverspill")
                                        ? (int)data["maxOverspill"]
                                        : overspill;
            }
            else
            {
                admin.entOverspill.Text = "0";
            }

            // defaultAccountSize is divided by 1024 and shown with up to three decimals in the
            // invariant culture: 5120 gives "5", 1536 gives "1.5" and 100 gives "0.098".
            // SaveProperties parses it back in the same culture.
            int accountSizeKB = (int)data["defaultAccountSize"];
            admin.entAccSize.Text = (accountSizeKB / 1024.0).ToString("######0.###", System.Globalization.CultureInfo.InvariantCulture);

            if (admin.IsBackupGroup)
            {
                admin.entCreateKey.Text = (string)data["createKey"];
            }
            else
            {
                admin.entCreateKey.Sensitive = admin.lblCreateKey.Sensitive = false;
            }

            admin.chkMirror.Active = (bool)data["mirrorEnabled"];

            // The data sovereignty check box is shown only when the server sent the key.
            if (data.ContainsKey("dataSovereignty"))
            {
                admin.chkDataSovereignty.Active = (bool)data["dataSovereignty"];
                admin.chkDataSovereignty.Visible = true;
            }
            else
            {
                admin.chkDataSovereignty.Visible = false;
            }

            admin.notesText.Buffer.Text = (string)data["groupContact"];

            if (data.ContainsKey("mirrorPriority")) //It may not exist
            {
                admin.mirrorPriority.Text = ((int)data["mirrorPriority"]).ToString();
            }
            else
            {
                admin.mirrorPriority.Text = "0";
            }

            admin.UpdateExpiryGuiSensivity();

            return admin;
        }

    /// <summary>
    /// Fetches the group's licence details and refuses to switch when any Desktop and Laptop or
    /// Server Edition licences are assigned. Count throws if either entry or its assigned value is
    /// missing or not an integer, and that exception leaves this handler. Otherwise it shows key 4
    /// and hides key 3 by key, so missing optional pages don't matter, then seeds the retention
    /// page from the roll-up values.
    /// </summary>
    public void SwitchToRetention()
    {
        var details = AccountsView.fetchGroupLicenceDetails(_groupData.GroupPath);

        if (Count(details, "Desktop and Laptop") > 0 || Count(details, "Server Edition") > 0)
        {
            DialogUtils.ShowErrorDialog((Gtk.Window)Toplevel, "This Group contains an SE/DL account.");
        }
        else
        {
            tabNums[4].Visible = true;
            tabNums[3].Visible = false;
            AddTimeZonesToRetentionTab();
            groupRetentionPage.UpdateSensitivities();
            groupRetentionPage.AdvancedVisible = false;
            ConvertRollupSettingsToRetention();
        }
    }

    /// <summary>
    /// Seeds the retention page from the roll-up page: the daily and monthly tiers are enabled, and
    /// the monthly count is copied from the month-ends spin, so 12 month-ends become 12 monthly
    /// backups. HSM is copied from the roll-up page and the time zone is set to UTC. The other
    /// tiers keep whatever the page already held.
    /// </summary>
    private void ConvertRollupSettingsToRetention()
    {
        groupRetentionPage.DailyBackupsEnabled = true;
        groupRetentionPage.DailyBackupCount = 62;
        groupRetentionPage.MonthlyBackupsEnabled = true;
        groupRetentionPage.MonthlyBackupCount = groupArchivePage.spinMonthEnds.ValueAsInt;
        groupRetentionPage.MonthlyBackupMode = MonthlyBackupModeEnum.FixedDay;
        groupRetentionPage.MonthlyBackupDayOfMonth = 31; 
        groupRetentionPage.HsmEnabled = groupArchivePage.chkHSM.Active;
        groupRetentionPage.TimeZoneSelection = "UTC";
    }

    /// <summary>
    /// The roll-up page (key 3) was appended straight before the retention page (key 4). Showing it
    /// first lets PrevPage move off the retention page before that page is hidden. The retention
    /// page's values are left as they are.
    /// </summary>
    public void SwitchToRollup()
    {
        tabNums[3].Visible = true;
        notebook.PrevPage();
        tabNums[4].Visible = false;
    }

    /// <summary>
    /// Shows the page recorded under this key (a GroupDialoguePages value). The key is not the
    /// page's position: without the optional Licences or Features page the later pages sit
    /// earlier. A key with no page leaves the current page as it is.
    /// </summary>
    public new void SwitchTab(int key)
    {
        if (tabNums.TryGetValue(key, out PropertiesPage page))
            notebook.CurrentPage = notebook.PageNum(page);
    }

    private void NotebookOnSwitchPage(object o, SwitchPageArgs args)
    {
        // The page is found by its widget, not by taking its position as its key (the keys are
        // fixed while positions shift when optional pages are absent).
        Widget shown = notebook.GetNthPage((int) args.PageNum);
        // Matched by reference, so the lookup finds the very page object stored under its key.
        PropertiesPage notebookPage = tabNums.Values.FirstOrDefault(page => page == shown);
        if (notebookPage == null)
            return;

        // The Permissions page is filled from the permissions data already held in the group data
        // each time its tab is shown, without a new server call. Each entry goes through
        // AddOrEditObjectWithRole again on every visit.
        if (notebookPage == permissionsPage && _groupData.UserHasRight("service.GetBackupGroupsPermissions"))
        {
           XmlRpcStruct response = _groupData.Permissions;
           // A null permissions array adds nothing; each element must be an XmlRpcStruct with an
           // int permType and string name and role.
           var permArr = ((object[])response["permissions"]);
           if (permArr != null)
           {
              foreach (XmlRpcStruct permStruct in permArr)
              {
                 int type = (int)permStruct["permType"];
                 switch ((UserGroupAccessVBox.ObjectType)type)
                 {
                    // Inherited permissions go in the inherited-access box. Every other object
                    // type goes in the user and group access box.
                    case UserGroupAccessVBox.ObjectType.inherited:
                       permissionsPage.inheritAccessVBox.AddOrEditObjectWithRole((string)permStruct["name"], (string)permStruct["role"], (UserGroupAccessVBox.ObjectType)type, true);
                       break;

                    default:
                       permissionsPage.userGroupAccessVBox.AddOrEditObjectWithRole((string)permStruct["name"], (string)permStruct["role"], (UserGroupAccessVBox.ObjectType)type, true);
                       break;
                 }
              }
           }
        }

        // Telemetry records the page's class name, such as GroupRetentionPage, for every tab
        // switch that maps to a known page.
        var type1 = notebookPage.GetType().Name;
        TelemetryHelper.RecordTabSwitch("GroupConfig", type1);
    }

    /// <summary>
    /// Exposes the edited licence clones to whoever commits the save; each is null when its store
    /// was not created.
    /// </summary>
    public TreeStore GroupLicencesStore
    {
        get { return _groupLicencesStore; }
    }

    public TreeStore ServerLicencesStore
    {
        get { return _serverLicencesStore; }
    }

    /// <summary>
    /// Hook from the base dialog; only the roll-up page has state to finalise here.
    /// </summary>
    protected override void Completed()
    {
      groupArchivePage.SetState();
    }

    /// <summary>
    /// Produce a copy of a instance of (a subclass of) TreeModel to allow the licences to be changed without
    /// updating the live model until changes are committed.
    /// </summary>
    private static TreeStore CloneStore(TreeModel model)
    {
      // Copies the column types and then each top-level row's values into a new store. Child rows
      // are not copied, because IterNext walks siblings and AppendNode adds top-level rows. An
      // empty model gives an empty store with the same columns.
      GLib.GType[] types = new GLib.GType[model.NColumns];
      for (int i = 0; i < model.NColumns; i++)
      {
        types[i] = model.GetColumnType(i);
      }
      TreeStore store = new TreeStore(types);
      TreeIter iter;
      if (model.GetIterFirst(out iter))
      {
        do
        {
          TreeIter newIter = store.AppendNode();
          for (int i = 0; i < model.NColumns; i++)
          {
            store.SetValue(newIter, i, model.GetValue(iter, i));
          }
        }
        while (model.IterNext(ref iter));
      }

      return store;
    }

    private void OnGroupLicencesPageBtnAddClicked(object sender, EventArgs e)
    {
      // For each selected group row, adds the spin amount to columns 2 and 4. Each server row
      // whose column 0 equals the group row's column 0 gains the amount in column 3 and loses it
      // in column 4. For example, with spin 5, a group row (2:10, 4:3) becomes (15, 8) and its
      // server row (3:20, 4:8) becomes (25, 3).
      _groupLicencesStore.GetIterFirst(out var iter);
      do
      {
        if (groupLicencesPage.licencesGroupTree.Selection.IterIsSelected(iter))
        {
          _groupLicencesStore.SetValue(iter, 2, (int)_groupLicencesStore.GetValue(iter, 2) + groupLicencesPage.spinAdd.ValueAsInt);
          _groupLicencesStore.SetValue(iter, 4, (int)_groupLicencesStore.GetValue(iter, 4) + groupLicencesPage.spinAdd.ValueAsInt);
          _serverLicencesStore.GetIterFirst(out var serverIter);
          do
          {
            if ((int)_groupLicencesStore.GetValue(iter, 0) == (int)_serverLicencesStore.GetValue(serverIter, 0))
            {
              _serverLicencesStore.SetValue(serverIter, 3, (int)_serverLicencesStore.GetValue(serverIter, 3) + groupLicencesPage.spinAdd.ValueAsInt);
              _serverLicencesStore.SetValue(serverIter, 4, (int)_serverLicencesStore.GetValue(serverIter, 4) - groupLicencesPage.spinAdd.ValueAsInt);
            }
          }
          while (_serverLicencesStore.IterNext(ref serverIter));
        }
      }
      while (_groupLicencesStore.IterNext(ref iter));
      // Recomputes the limits for the new values. Setting the spin text to 0 then fires its
      // Changed handler, which disables both buttons until a new amount is entered.
      OnGroupLicencesPageTreeActivated(this, new EventArgs());
      groupLicencesPage.spinAdd.Text= "0";
    }

    private void OnGroupLicencesPageBtnRemoveClicked(object sender, EventArgs e)
    {
      // Reverses Add for each selected row. As a special case, a row with column 2 at int.MaxValue
      // and column 3 at 0 has columns 2 and 4 reset to 0 first.
      _groupLicencesStore.GetIterFirst(out var iter);
      do
      {
        if (groupLicencesPage.licencesGroupTree.Selection.IterIsSelected(iter))
        {
          var lics = (int)_groupLicencesStore.GetValue(iter, 2);
          var inher = (int)_groupLicencesStore.GetValue(iter, 3);
          if (lics == int.MaxValue && inher == 0)
          {
            _groupLicencesStore.SetValue(iter, 2, 0);
            _groupLicencesStore.SetValue(iter, 4, 0);
          }
          else
          {
            _groupLicencesStore.SetValue(iter, 2, lics - groupLicencesPage.spinAdd.ValueAsInt);
          }
          _groupLicencesStore.SetValue(iter, 4, (int)_groupLicencesStore.GetValue(iter, 4) - groupLicencesPage.spinAdd.ValueAsInt);
          _serverLicencesStore.GetIterFirst(out var serverIter);
          do
          {
            if ((int)_groupLicencesStore.GetValue(iter, 0) == (int)_serverLicencesStore.GetValue(serverIter, 0))
            {
              _serverLicencesStore.SetValue(serverIter, 3, (int)_serverLicencesStore.GetValue(serverIter, 3) - groupLicencesPage.spinAdd.ValueAsInt);
              _serverLicencesStore.SetValue(serverIter, 4, (int)_serverLicencesStore.GetValue(serverIter, 4) + groupLicencesPage.spinAdd.ValueAsInt);
            }
          }
          while (_serverLicencesStore.IterNext(ref serverIter));
        }
      }
      while (_groupLicencesStore.IterNext(ref iter));
      OnGroupLicencesPageTreeActivated(this, new EventArgs());
      groupLicencesPage.spinAdd.Text = "0";
    }

    private void OnGroupLicencesPageBtnUnlimitedClicked(object sender, EventArgs e)
    {
      // Sets columns 2 and 4 of each selected row to int.MaxValue; the server store is not
      // touched.
      _groupLicencesStore.GetIterFirst(out var iter);
      do
      {
        if (!groupLicencesPage.licencesGroupTree.Selection.IterIsSelected(iter))
        {
          // In a do-while loop, continue jumps to the IterNext condition, so unselected rows are
          // still stepped past.
          continue;
        }
        _groupLicencesStore.SetValue(iter, 2, int.MaxValue);
        _groupLicencesStore.SetValue(iter, 4, int.MaxValue);
      }
      while (_groupLicencesStore.IterNext(ref iter));
      OnGroupLicencesPageTreeActivated(this, EventArgs.Empty);
      groupLicencesPage.spinAdd.Text = "0";
    }

    private void OnGroupLicencesPageSpinAddChanged(object sender, EventArgs e)
    {
      // Text that does not parse as an integer leaves the buttons as they are. A positive amount
      // enables Add only up to _licsAvailable and Remove only up to _licsCanRemove; zero or less
      // disables both. With an available count of 4, a removable count of 2 and an amount of 3,
      // Add is enabled and Remove is not.
      if (int.TryParse(groupLicencesPage.spinAdd.Text, out var val))
      {
        if (val > 0)
        {
          groupLicencesPage.btnRemove.Sensitive = (val <= _licsCanRemove);
          groupLicencesPage.btnAdd.Sensitive = (val <= _licsAvailable);
        }
        else
        {
          groupLicencesPage.btnRemove.Sensitive = false;
          groupLicencesPage.btnAdd.Sensitive = false;
        }
      }
    }

    private void OnGroupLicencesPageTreeActivated(object sender, EventArgs e)
    {
      // Walks the selected group rows to work out the counts that bound the spin and the buttons.
      // first1 seeds _licsAvailable from the first matching server row, and first2 seeds the
      // group-side values from the first selected row. If no selected row has a matching server
      // row, _licsAvailable keeps its earlier value.
      _groupLicencesStore.GetIterFirst(out var iter);
      bool first1 = true, first2 = true;
      int maxLics = 0, maxInher = 0;
      do
      {
        if (groupLicencesPage.licencesGroupTree.Selection.IterIsSelected(iter))
        {
          _serverLicencesStore.GetIterFirst(out var serverIter);
          do
          {
            if ((int)_groupLicencesStore.GetValue(iter, 0) == (int)_serverLicencesStore.GetValue(serverIter, 0))
            {
              // Keeps the smallest column-4 value over all matching server rows. For example, 7
              // followed by 3 leaves 3.
              if (first1 || ((int) _serverLicencesStore.GetValue(serverIter, 4) < _licsAvailable))
              {
                _licsAvailable =
                  (int) _serverLicencesStore.GetValue(serverIter, 4);
                first1 = false;
              }
            }
          }
          while (_serverLicencesStore.IterNext(ref serverIter));
          if (first2)
          {
            _licsCanRemove = (int)_groupLicencesStore.GetValue(iter, 4);
            maxInher = (int)_groupLicencesStore.GetValue(iter, 3);
            maxLics = (int)_groupLicencesStore.GetValue(iter, 2);
            first2 = false;
          }
          else
          {
            int i = (int)_groupLicencesStore.GetValue(iter, 4);
            // maxInher ends up as column 3 of the last selected row, not a maximum.
            maxInher = (int)_groupLicencesStore.GetValue(iter, 3);
            if (i < _licsCanRemove)
            {
              _licsCanRemove = i;
            }
            i = (int)_groupLicencesStore.GetValue(iter, 2);
            // Once any selected row has column 2 at int.MaxValue, maxLics stays int.MaxValue;
            // otherwise it is the minimum. Values 10, MaxValue, 5 give MaxValue, while 10, 5 give
            // 5.
            if ((maxLics != int.MaxValue) && ((i == int.MaxValue) || (i < maxLics)))
            {
              maxLics = i;
            }
          }
        }
      } while (_groupLicencesStore.IterNext(ref iter));

      // Any value above int.MaxValue / 2 or at or below int.MinValue / 2 counts as unlimited. An
      // unlimited server count stays unlimited after licences are added, because MaxValue - 5 is
      // still above 1073741823.
      bool unlim = ((_licsAvailable <= (int.MinValue / 2)) || (_licsAvailable > (int.MaxValue / 2)));
      groupLicencesPage.lblLics.Text = unlim ? "Unlimited" : _licsAvailable.ToString();
      // When any selected row is already unlimited, both counts are zeroed so the spin range
      // collapses to 0. The label was set before this, so it still shows the server-side figure.
      if (maxLics == int.MaxValue)
      {
        _licsAvailable = 0;
        _licsCanRemove = 0;
      }
      // Unlimited can be pressed only when the server side is unlimited and no selected row
      // already is.
      groupLicencesPage.btnUnlimited.Sensitive = unlim && !(maxLics == int.MaxValue);
      // The spin's upper bound is the larger of the two counts, and each button checks its own
      // count. With 4 available and 9 removable the range is 0..9, but Add is enabled only up to
      // 4.
      int adjMax = (_licsAvailable >= _licsCanRemove) ? _licsAvailable : _licsCanRemove;
      groupLicencesPage.spinAdd.SetRange(0, adjMax);
      if (groupLicencesPage.spinAdd.ValueAsInt > 0)
      {
        groupLicencesPage.btnAdd.Sensitive = (groupLicencesPage.spinAdd.ValueAsInt <= _licsAvailable);
      }
      else
      {
        groupLicencesPage.btnAdd.Sensitive = false;
      }
      if (groupLicencesPage.spinAdd.ValueAsInt > 0)
      {
        groupLicencesPage.btnRemove.Sensitive = (groupLicencesPage.spinAdd.ValueAsInt <= _licsCanRemove);
      }
      else
      {
        // With the spin at 0, Remove is enabled only to clear an unlimited row that has no
        // inherited amount, which is the special case in OnGroupLicencesPageBtnRemoveClicked.
        groupLicencesPage.btnRemove.Sensitive = ((maxLics == int.MaxValue) && (maxInher == 0));
      }
    }

    /// <summary>
    /// Steps run in a fixed order: the retention diff and its confirmation come first, then the
    /// read-only exit, then the admin and licence checks. Retention settings are written next, and
    /// the save event is raised last. Returning false tells the caller the save was cancelled or
    /// failed.
    /// </summary>
    public override bool SaveProperties()
    {
        var retentionSettingsToSave = new dtoRetentionSettings();

        var changesMade = false;

        // Retention values are read from the page only while it is visible; otherwise the new
        // settings object is never used.
        if (groupRetentionPage.Visible)
        {
            retentionSettingsToSave.AllBackupsDayEnabled = groupRetentionPage.AllBackupsEnabled;
            retentionSettingsToSave.AllBackupsDayCount = groupRetentionPage.AllBackupsDayCount;
            retentionSettingsToSave.DailyBackupEnabled = groupRetentionPage.DailyBackupsEnabled;
            retentionSettingsToSave.DailyBackupCount = groupRetentionPage.DailyBackupCount;
            retentionSettingsToSave.MonthlyBackupEnabled = groupRetentionPage.MonthlyBackupsEnabled;
            retentionSettingsToSave.MonthlyBackupCount = groupRetentionPage.MonthlyBackupCount;
            retentionSettingsToSave.MonthlyBackupMode = groupRetentionPage.MonthlyBackupMode;
            retentionSettingsToSave.MonthlyBackupRank = groupRetentionPage.MonthlyBackupRank;
            retentionSettingsToSave.MonthlyBackupDayOfMonth = groupRetentionPage.MonthlyBackupDayOfMonth;
            retentionSettingsToSave.MonthlyBackupRankDayOfWeek = groupRetentionPage.MonthlyBackupRankDayOfWeek;
            retentionSettingsToSave.YearlyBackupEnabled = groupRetentionPage.YearlyBackupsEnabled;
            retentionSettingsToSave.YearlyBackupCount = groupRetentionPage.YearlyBackupCount;
            retentionSettingsToSave.YearlyBackupMonth = groupRetentionPage.YearlyBackupMonth;
            retentionSettingsToSave.TimeZone = groupRetentionPage.TimeZoneSelection;

            var settings = GetRetentionSettingsDifferences(retentionSettingsToSave);
            // A non-empty diff needs the user's approval. Cancel or closing the window aborts the
            // save, and any other answer sets changesMade, which later allows the retention write.
            if (settings.Count > 0)
            {
                var response = global::accountsview.UiUtilities.ShowGroupDifferences(settings, (Gtk.Window)Toplevel,
                     "The following retention settings have been changed:\n",
                     "\nWould you like to apply these new settings?", "Group Setting", "Current Settings", "New Settings", "Apply", "Cancel");

                if (response == ResponseType.Cancel || response == ResponseType.DeleteEvent)
                    return false;
                changesMade = true;
            }
        }

            if (_readOnly)
                return true;

            // Clears any earlier storage pool message; DisplayPoolsValidationMessage shows it
            // again if the save fails the same way.
            adminPage.lblValidationMessage.Hide();

            int maxOver = 0;
            // Overspill must be a whole number no greater than maxOverspill. With a limit of 20,
            // an entry of 25 fails. Page 0 is the Admin page because it was appended first.
            if (!int.TryParse(adminPage.entOverspill.Text, out maxOver))
            {
                notebook.CurrentPage = 0;
                adminPage.entOverspill.GrabFocus();
                DialogUtils.ShowErrorDialog((Gtk.Window)Toplevel, string.Format("Invalid overspill value", adminPage.maxOverspill));
                return false;
            }
            if (maxOver > adminPage.maxOverspill)
            {
                notebook.CurrentPage = 0;
                adminPage.entOverspill.GrabFocus();
                DialogUtils.ShowErrorDialog((Gtk.Window)Toplevel, string.Format("The parent Collection restricts overspill to {0}% or less. Please adjust.", adminPage.maxOverspill));
                return false;
            }

            var newVal = adminPage.entMaxTotal.Value;
            // Skipped for automatic limits and whenever maxFreeSpace is int.MaxValue. With a
            // ceiling of 700 and a new total of 750, the message reports the 50 over.
            if (newVal > adminPage.maxFreeSpace && !adminPage.GroupLimitIsAuto)
            {
                notebook.CurrentPage = 0;
                adminPage.entMaxTotal.GrabFocus();
                DialogUtils.ShowErrorDialog((Gtk.Window)Toplevel, string.Format(_("Group_Limit_Exceeds"), (newVal - adminPage.maxFreeSpace)));
                return false;
            }
            // Add, Remove and Unlimited each reset the spin to 0, so a positive value here is an
            // amount that was entered but not applied; the user must confirm before continuing.
            if (groupLicencesPage != null && int.TryParse(groupLicencesPage.spinAdd.Text, out int val))
            {
                if (val > 0)
                {
                    ResponseType r = DialogUtils.ConfirmDialog((Gtk.Window)Toplevel, _("Lics_warning"));
                    if (r != ResponseType.Yes)
                    {
                        return false;
                    }
                }
            }
            double newAcc;
            // Parsed in the invariant culture, the same culture used to format the value when the
            // page was built.
            if (!double.TryParse(adminPage.entAccSize.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out newAcc))
            {
                notebook.CurrentPage = 0;
                adminPage.entAccSize.GrabFocus();
                DialogUtils.ShowWarningDialog((Gtk.Window)Toplevel, "The default account size is not valid.");
                return false;
            }

            // An explicit positive group limit must be at least the default account size. A limit
            // of 2 with a size of 5 is refused.
            if (!adminPage.GroupLimitIsAuto && adminPage.entMaxTotal.Value > 0 && adminPage.entMaxTotal.Value < newAcc)
            {
                notebook.CurrentPage = 0;
                adminPage.entAccSize.GrabFocus();
                DialogUtils.ShowWarningDialog((Gtk.Window)Toplevel, _("Account_Limit_Exceeds"));
                return false;
            }

            // With no subscriber the method returns true before the try block, so retention
            // settings are not written either.
            if (SaveGroupProperties == null)
                return true;

            var args = new SaveGroupPropertiesEventArgs { GroupData = _groupData };
            try
            {
                if (groupRetentionPage.Visible)
                {
                    // Refuses to save when the roll-up and retention pages are both visible.
                    if (groupArchivePage.Visible)
                    {
                        DialogUtils.ShowWarningDialog((Gtk.Window)Toplevel, "Unable to save retention settings while roll-up page is visible. Please contact you administrator.");
                        return false;
                    }
                    if (changesMade)
                    {
                        var groupsApi = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
                        // The write is keyed by groupGuid, while the read in the constructor used
                        // groupId.
                        groupsApi.PutRetentionSettingsForGroup((string)_groupData.Data["groupGuid"], retentionSettingsToSave);
                    }
                }

                SaveGroupProperties(this, args);
                // Retention settings were already written before the event was raised. A
                // subscriber that sets Cancel, or one that throws, leaves them written.
                return !args.Cancel;
            }
            catch (Exception ex)
            {
                // Every failure is logged. XML-RPC faults that begin with the storage pool prefix
                // are shown on the admin page; anything else gets the general exception dialog.
                logger.Error(ex, "Failed to save group properties for {0}", _groupData.GroupPath);
                XmlRpcFaultException fault = ex as XmlRpcFaultException;
                if (fault != null && fault.FaultString.StartsWith("The Storage Pool(s)", StringComparison.Ordinal))
                {
                    DisplayPoolsValidationMessage(fault.FaultString);
                }
                else
                {
                    DialogUtils.ShowException((Gtk.Window)this.Toplevel, ex, false);
                }

                return false;
            }
        }

        private Dictionary<string, string> GetRetentionSettingsDifferences(dtoRetentionSettings retentionSettingsToSave)
        {
            // Maps each display name to "old;new", where an empty side means the value does not
            // apply on that side. When nothing was fetched, the three roll-up values are listed as
            // old with an empty new. Every property of the new settings is listed as new, under
            // its RetentionAttribute description or else its property name.
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (this.retentionSettings == null)
            {
                settings.Add("Roll-up to keep", _groupData.Data["monthEndsToKeep"]?.ToString() + ";");
                settings.Add("Roll-up monthly", _groupData.Data["RollupMonthly"]?.ToString() + ";");
                settings.Add("Roll-up to keep on mirror", _groupData.Data["RollupCountOnMirror"]?.ToString() + ";");
                retentionSettingsToSave.GetType().GetProperties().ToList().ForEach((item) =>
                {
                    var newValue = item.GetValue(retentionSettingsToSave)?.ToString();
                    var niceName = ((RetentionAttribute)item.GetCustomAttributes(typeof(RetentionAttribute)).FirstOrDefault())?.Description;
                    settings.Add(niceName ?? item.Name, $";{newValue}");
                }); 
            }
            else
            {
            // Per tier: a change of the enabled flag lists the flag plus that tier's detail values
            // on whichever side has the tier enabled. Count and detail changes are listed only
            // when the tier was enabled before. For example, a daily count changing from 30 to 62
            // with daily retention already on gives "30;62".
            if (retentionSettings.AllBackupsDayEnabled != retentionSettingsToSave.AllBackupsDayEnabled)
            {
                settings.Add(GetRetentionAttributeDescription("AllBackupsDayEnabled"), $"{retentionSettings.AllBackupsDayEnabled};{retentionSettingsToSave.AllBackupsDayEnabled}");
                if (retentionSettings.AllBackupsDayEnabled)
                {
                    settings.Add(GetRetentionAttributeDescription("AllBackupsDayCount"), $"{retentionSettings.AllBackupsDayCount};");
                }
                else
                {
                    settings.Add(GetRetentionAttributeDescription("AllBackupsDayCount"), $";{retentionSettingsToSave.AllBackupsDayCount}");
                }
            }
            if (retentionSettings.AllBackupsDayEnabled && (retentionSettings.AllBackupsDayCount != retentionSettingsToSave.AllBackupsDayCount))
            {
                settings.Add(GetRetentionAttributeDescription("AllBackupsDayCount"), $"{retentionSettings.AllBackupsDayCount};{retentionSettingsToSave.AllBackupsDayCount}");
            }
            if (retentionSettings.DailyBackupEnabled != retentionSettingsToSave.DailyBackupEnabled)
            {
               settings.Add(GetRetentionAttributeDescription("DailyBackupEnabled"), $"{retentionSettings.DailyBackupEnabled};{retentionSettingsToSave.DailyBackupEnabled}");
                if (retentionSettings.DailyBackupEnabled)
                {
                    settings.Add(GetRetentionAttributeDescription("DailyBackupCount"), $"{retentionSettings.DailyBackupCount};");
                }
                else
                {
                    settings.Add(GetRetentionAttributeDescription("DailyBackupCount"), $";{retentionSettingsToSave.DailyBackupCount}");
                }
            }
            if (retentionSettings.DailyBackupEnabled && (retentionSettings.DailyBackupCount != retentionSettingsToSave.DailyBackupCount))
            {
                settings.Add(GetRetentionAttributeDescription("DailyBackupCount"), $"{retentionSettings.DailyBackupCount};{retentionSettingsToSave.DailyBackupCount}");
            }
            if (retentionSettings.MonthlyBackupEnabled != retentionSettingsToSave.MonthlyBackupEnabled)
            {
                settings.Add(GetRetentionAttributeDescription("MonthlyBackupEnabled"), $"{retentionSettings.MonthlyBackupEnabled};{retentionSettingsToSave.MonthlyBackupEnabled}");
                if (retentionSettings.MonthlyBackupEnabled)
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupMode"), $"{retentionSettings.MonthlyBackupMode};");
                    if (retentionSettings.MonthlyBackupMode == MonthlyBackupModeEnum.FixedDay)
                    {
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupDayOfMonth"), $"{retentionSettings.MonthlyBackupDayOfMonth};");
                    }
                    else
                    {
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupRank"), $"{retentionSettings.MonthlyBackupRank};");
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupRankDayOfWeek"), $"{retentionSettings.MonthlyBackupRankDayOfWeek};");
                    }

                }
                else
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupMode"), $";{retentionSettingsToSave.MonthlyBackupMode}");
                    if (retentionSettings.MonthlyBackupMode == MonthlyBackupModeEnum.FixedDay)
                    {
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupDayOfMonth"), $";{retentionSettingsToSave.MonthlyBackupDayOfMonth}");
                    }
                    else
                    {
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupRank"), $";{retentionSettingsToSave.MonthlyBackupRank}");
                        settings.Add(GetRetentionAttributeDescription("MonthlyBackupRankDayOfWeek"), $";{retentionSettingsToSave.MonthlyBackupRankDayOfWeek}");
                    }
                }
            }
            if (retentionSettings.MonthlyBackupEnabled && (retentionSettings.MonthlyBackupCount != retentionSettingsToSave.MonthlyBackupCount))
            {
                settings.Add(GetRetentionAttributeDescription("MonthlyBackupCount"), $"{retentionSettings.MonthlyBackupCount};{retentionSettingsToSave.MonthlyBackupCount}");
            }

            // A monthly mode change lists the mode and the new mode's detail values. With no mode
            // change, only the detail values that belong to the current mode are compared.
            if (retentionSettings.MonthlyBackupEnabled && (retentionSettings.MonthlyBackupMode != retentionSettingsToSave.MonthlyBackupMode))
            {
                settings.Add(GetRetentionAttributeDescription("MonthlyBackupMode"), $"{retentionSettings.MonthlyBackupMode};{retentionSettingsToSave.MonthlyBackupMode}");

                if (retentionSettingsToSave.MonthlyBackupMode == MonthlyBackupModeEnum.FixedDay)
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupDayOfMonth"), $";{retentionSettingsToSave.MonthlyBackupDayOfMonth}");
                }
                else
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupRank"), $";{retentionSettingsToSave.MonthlyBackupRank}");
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupRankDayOfWeek"), $";{retentionSettingsToSave.MonthlyBackupRankDayOfWeek}");
                }
            }
            else
            {
                if (retentionSettings.MonthlyBackupEnabled && (retentionSettings.MonthlyBackupMode == MonthlyBackupModeEnum.FixedDay) && (retentionSettings.MonthlyBackupDayOfMonth != retentionSettingsToSave.MonthlyBackupDayOfMonth))
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupDayOfMonth"), $"{retentionSettings.MonthlyBackupDayOfMonth};{retentionSettingsToSave.MonthlyBackupDayOfMonth}");
                }
                if (retentionSettings.MonthlyBackupEnabled && (retentionSettings.MonthlyBackupMode == MonthlyBackupModeEnum.Rank) && (retentionSettings.MonthlyBackupRank != retentionSettingsToSave.MonthlyBackupRank))
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupRank"), $"{retentionSettings.MonthlyBackupRank};{retentionSettingsToSave.MonthlyBackupRank}");
                }

                if (retentionSettings.MonthlyBackupEnabled && (retentionSettings.MonthlyBackupMode == MonthlyBackupModeEnum.Rank) && (retentionSettings.MonthlyBackupRankDayOfWeek != retentionSettingsToSave.MonthlyBackupRankDayOfWeek))
                {
                    settings.Add(GetRetentionAttributeDescription("MonthlyBackupRankDayOfWeek"), $"{retentionSettings.MonthlyBackupRankDayOfWeek};{retentionSettingsToSave.MonthlyBackupRankDayOfWeek}");
                }
            }
            if (retentionSettings.YearlyBackupEnabled != retentionSettingsToSave.YearlyBackupEnabled)
            {
                settings.Add(GetRetentionAttributeDescription("YearlyBackupEnabled"), $"{retentionSettings.YearlyBackupEnabled};{retentionSettingsToSave.YearlyBackupEnabled}");
                if (retentionSettings.YearlyBackupEnabled)
                {
                    settings.Add(GetRetentionAttributeDescription("YearlyBackupCount"), $"{retentionSettings.YearlyBackupCount};");
                    settings.Add(GetRetentionAttributeDescription("YearlyBackupMonth"), $"{retentionSettings.YearlyBackupMonth};");
                }
                else
                {
                    settings.Add(GetRetentionAttributeDescription("YearlyBackupCount"), $";{retentionSettingsToSave.YearlyBackupCount}");
                    settings.Add(GetRetentionAttributeDescription("YearlyBackupMonth"), $";{retentionSettingsToSave.YearlyBackupMonth}");
                }
            }
            if (retentionSettings.YearlyBackupEnabled && (retentionSettings.YearlyBackupCount != retentionSettingsToSave.YearlyBackupCount))
            {
                settings.Add(GetRetentionAttributeDescription("YearlyBackupCount"), $"{retentionSettings.YearlyBackupCount};{retentionSettingsToSave.YearlyBackupCount}");
            }
            if (retentionSettings.YearlyBackupEnabled && (retentionSettings.YearlyBackupMonth != retentionSettingsToSave.YearlyBackupMonth))
            {
               settings.Add(GetRetentionAttributeDescription("YearlyBackupMonth"), $"{retentionSettings.YearlyBackupMonth};{retentionSettingsToSave.YearlyBackupMonth}");
            }
            }

            // HSM is compared between the group struct and the retention page in both branches and
            // listed under the plain key "HSM".
            if ((bool)_groupData.Data["hsmEnabled"] != groupRetentionPage.HsmEnabled)
            {
                settings.Add("HSM", $"{_groupData.Data["hsmEnabled"]};{groupRetentionPage.HsmEnabled}");
            }

            return settings;
        }

        /// <summary>
        /// Looks up the named property on the fetched settings' type and returns its
        /// RetentionAttribute description, or null for an unknown name. Because it reads the type
        /// from retentionSettings, it is called only in the branch where that field is set.
        /// </summary>
        private string GetRetentionAttributeDescription(string settingName)
        {
            var retentionSetting = retentionSettings.GetType().GetProperties().FirstOrDefault(x => x.Name == settingName);
            return retentionSetting != null ? retentionSetting.GetCustomAttribute<RetentionAttribute>().Description : null;
        }

        public override void Destroy()
        {
            // The Licences page is optional, so its tree is unmapped only when the page exists,
            // and before the base teardown.
            groupLicencesPage?.UnmapTree();
            base.Destroy();
        }

        private void DisplayPoolsValidationMessage(string faultString)
        {
            string message;
            // check whether there are multiple parts to the error message
            string[] parts = faultString.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                // e.g. faultString = "The Storage Pool(s) cannot be deselected because it is assigned to a group within this collection: \r\n\r\n/repos/Bogusville/BogusGroup\r\n"
                // Just use the first part as the main message
                adminPage.lblValidationMessage.Text = AccountUtils.AddLineBreaksToValidationMessage(GetValidationMessage(parts[0]), adminPage.lblValidationMessage.MaxWidthChars);

                string tooltip;
                // The path list is split into lines. Beyond 20 paths, the tooltip lists them all
                // plus "(more)". Otherwise the tooltip is the list with trailing line breaks
                // removed and the popup shows the whole fault.
                string[] paths = parts[1].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (paths.Length > 20)        // we don't have room to show them all
                {
                    StringBuilder sb = new StringBuilder();
                    Array.ForEach(paths, (string x) => sb.AppendLine(x));
                    sb.AppendLine("(more)");
                    tooltip = sb.ToString();            // use this as the tooltip

                    // Inserting at index 0 in reverse order leaves the first part, two line breaks
                    // and then the list.
                    sb.Insert(0, Environment.NewLine);
                    sb.Insert(0, Environment.NewLine);
                    sb.Insert(0, parts[0]);
                    message = sb.ToString();            // and use this as the message in the popup
                }
                else
                {
                    tooltip = parts[1].TrimEnd(new char[] { '\r', '\n' });
                    message = faultString.TrimEnd(new char[] { '\r', '\n' });
                }
                
                // The tooltip is attached to the event box around the validation label, because
                // the label is placed inside that event box.
                adminPage.Tooltips.SetTip(adminPage.validationMessageEventBox, tooltip, null);
                adminPage.Tooltips.Enable();
            }
            else
            {
                // A fault with no path list is shown unchanged on both the label and the popup.
                adminPage.lblValidationMessage.Text = AccountUtils.AddLineBreaksToValidationMessage(faultString, adminPage.lblValidationMessage.MaxWidthChars);
                message = faultString;
            }

            adminPage.lblValidationMessage.Show();

            DialogUtils.ShowDialog((Gtk.Window)Toplevel, MessageType.Error, ButtonsType.Ok, message, false, false);
        }

        /// <summary>
        /// Convert faultString into a message suitable for display to the user.
        /// </summary>
        /// <param name="errorMessage">The fault string.</param>
        /// <returns>The derived validation message.</returns>
        private string GetValidationMessage(string errorMessage)
        {
            // Storage Pool(s) cannot be deselected because it is assigned to a group within this collection: ...
            // -> Storage Pool(s) cannot be deselected because it is assigned to a group within this collection.
            const string pattern1 = "The Storage Pool(s) cannot be deselected because it is assigned to";
            // Prefixes are checked in order with ordinal comparison, and the first match returns
            // its fixed text.
            if (errorMessage.StartsWith(pattern1, StringComparison.Ordinal))
            {
                return "The Storage Pool(s) cannot be deselected because it is assigned to a group within this collection.";
            }

            // This prefix yields the same text as the first one.
            const string pattern1a = "The Storage Pool(s) cannot be deselected because the location for new accounts";
            if (errorMessage.StartsWith(pattern1a, StringComparison.Ordinal))
            {
                return "The Storage Pool(s) cannot be deselected because it is assigned to a group within this collection.";
            }

            // The Storage Pool(s) cannot be deselected because there are accounts in: ...
            // -> The Storage Pool(s) cannot be deselected because there are accounts in it that need to be moved first.
            const string pattern2 = "The Storage Pool(s) cannot be deselected because there are accounts in";
            if (errorMessage.StartsWith(pattern2, StringComparison.Ordinal))
            {
                return "The Storage Pool(s) cannot be deselected because there are accounts in it that need to be moved first.";
            }

            // Strip off the path(s) from the end of the message - the full list will be displayed in the tooltip
            return errorMessage.EndsWith(":") ? errorMessage.TrimEnd(new char[] { ':' }) + "." : errorMessage;
        }
        
        /// <summary>
        /// Returns the assigned count of the first struct whose name matches; every struct must
        /// have a name. It throws when no entry matches, when assigned is missing, or when assigned
        /// is not an integer. "3" gives 3, while "3.5" throws.
        /// </summary>
        internal static int Count(XmlRpcStruct[] details, string pluginName)
        {
            List<XmlRpcStruct> list = details.Where(x => x["name"].ToString() == pluginName).ToList();
            string assigned = list.FirstOrDefault()?["assigned"]?.ToString();
            if (assigned == null)
            {
                throw new Exception("Assigned count missing for " + pluginName);
            }

            if (!int.TryParse(assigned, out int result))
            {
                throw new Exception("Assigned value '" + assigned + "' is not an int for " + pluginName);
            }

            return result;
        }
    }
}
