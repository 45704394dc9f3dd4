using System;
using System.Collections;
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.console.reportsview;
using com.garmevan.REST;

namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// The fields and helpers the other pieces of the view use but do not declare.
	/// </summary>
	public partial class AccountsView
	{
		private UIManager _uim;

		// the left tree of collections and groups, the groups summary, the account list and the
		// licence lists
		private A5TreeView _leftTree;
		private A5TreeView _groupSummaryTree;
		private A5TreeView _groupSpecificTree;
		private A5TreeView _licencesTree;
		private A5TreeView _licencesGroupTree;
		private TreeStore _leftTreeStore;
		private TreeStore _currentGroupsStore;
		private TreeStore _spLicencesStore;
		private TreeIter _groupRootIter;
		private TreeModel _currentAccountsModel;

		private HBox _mainContainer;
		private Notebook _noteBookGroupSummary;
		private Notebook _noteBookGroupSpecific;
		private ScrolledWindow _groupSummaryTreeSW;
		private ScrolledWindow _licencesTreeSW;
		private TabLabelDouble _usersTabLabel;
		private CertificateDisplay _certificateDisplay;
		private VBox certificateVBox;

		// the agent panel shown at Agent level, from the backup agents view
		private BackupAgentsView _BackupAgentsView;
		private Container _backupAgentsViewPanel;

		// columns of the groups summary
		private GroupSummaryDefaultColumn _groupSummaryTreeGroupNameCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeMaxLimitCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeMaxUsersCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeDefAccSizeCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeMonthEndsCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeMirrorEnabledCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeOverSpillCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeDisabledDateCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeTypeCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeUpdateCol;
		private GroupSummaryDefaultColumn _groupSummaryTreeGroupEnabled;
		private GroupSummaryDefaultColumn _groupSummaryTreeHSMEnabled;
		private GroupSummaryDefaultColumn _groupSummaryTreeProfiling;
		private GroupSummaryDefaultColumn _groupSummaryTreeMaxVersion;
		private GroupSummaryDefaultColumn _groupSummaryTreeGroupLevel;

		// columns of the account list
		private GroupSpecificTwinIconColumn _groupSpecificTreeMachineImageCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeAccNameCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLimitCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeActiveCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeTypeCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeOnDiskCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeArcCountCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeFilesSelectedCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeMirrorEnabledCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeFilesProtectedCol;
		private GroupSpecificDefaultColumn _groupSpecificTreePluginsCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeOverlimitCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeFileServerCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLastIPCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeCreateDateCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLastBackupDateCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeDataSelectedCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeDataProtectedCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeDataProtectedAllCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeDataProtectedDupCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeSavingLocalSizeCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeSavingLocalPercCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeAccUsageCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeVersionCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeMaxVersionCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeOSCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeJavaCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeBrandCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeAccGuidCol;
		private GroupSpecificDefaultColumn _groupSpecificTreefsIpOverrideCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeOnDiskFootprintCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeArchiveSizeCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeArchiveCountCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLastArchiveDateCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeStatusMessageCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLastSearchDate;
		private GroupSpecificDefaultColumn _groupSpecificTreeSearchIndexedPerc;
		private GroupSpecificDefaultColumn _groupSpecificTreeDecomissionedCol;
		private GroupSpecificDefaultColumn _groupSpecificTreeLocaleCol;
		private List<CustomFieldTreeColumn> _currentCustomFieldTreeColumns;

		// action groups, by level and selection
		private ActionGroup alwaysOnActionGroup;
		private ActionGroup groupsLevelAlwaysOnActionGroup;
		private ActionGroup groupsLevelSingleSelectionActionGroup;
		private ActionGroup groupsLevelMultipleSelectionActionGroup;
		private ActionGroup groupsAndAccountsLevelAlwaysOnActionGroup;
		private ActionGroup accountsLevelAlwaysOnActionGroup;
		private ActionGroup accountsLevelSingleSelectionActionGroup;
		private ActionGroup accountsLevelMultipleSelectionActionGroup;

		// open dialogs and the access lists they offer
		private GroupPropertiesDialog _groupPropertiesDialog;
		private GroupsPermissionsDialog _groupsPermissionsDialog;
		private UserGroupAccessVBox _userGroupAccessVBox;
		private bool _accessUsersFetched;
		private bool _accessGroupsFetched;
		private bool _accessRolesFetched;

		private PluginContext _pluginContext;
		private string _spLicenceFeatures;
		private EventHandler leftTreeSelectionChangedHandler;
		private string[] autoUpdateStrings;

		private bool _autoloaded;
		private bool _isBusy;
		private bool _promptForNewAccount;
		private bool AskedBefore;
		private bool sortOrderChanged;
		private bool showAccountsBusy;
		private bool showLicsAfterNewGroup;
		private bool licencesWereVisible;
		private bool showExtraFields;
		/// <summary>The account list has the last backup status column (store columns 34 and 35).</summary>
		private bool showBackupStatus = true;

		// storage servers of the groups, by group id
		private Dictionary<int, string[]> serversForGroups = new Dictionary<int, string[]>();
		private string[] serversForLastGroup;
		private int lastGroupId;

		// the account opened at Agent level
		private TreeIter currAgentIter;
		private Hashtable currAgentSettings;
		private int[] currAgentLicences;
		private string currSelectedGroup;
		private string currUsername;

		private EnterpriseReportList entReportList;
		private AsReportApi _reportApi;

		/// <summary>The level of the row selected in the left tree; Invalid when none is.</summary>
		private Level SelectedLevel
		{
			get
			{
				TreeIter iter;
				if (_leftTree == null || !_leftTree.Selection.GetSelected(out iter))
				{
					return Level.Invalid;
				}
				return (Level)_leftTreeStore.GetValue(iter, (int)LeftTreeCols.Level);
			}
		}

		/// <summary>
		/// The root row's display name: the root group's path as the server gave it at login, or
		/// null (the row then shows its name) for a user without a root group.
		/// </summary>
		private static string GetFriendlyRootCompanyPath(AccountServerInfo acct)
		{
			return acct.RootGroupPath == null ? null : string.Join("\\", acct.RootGroupPath);
		}

		/// <summary>
		/// Shows the Licencing tab of the groups notebook only to admins and group admins. The
		/// first call comes before createMainPanel has built the notebook.
		/// </summary>
		private void UpdateLicencingTabVisibility()
		{
			if (_licencesTreeSW != null)
			{
				_licencesTreeSW.Visible = AccountServerManager.ActiveUserIsAdmin || AccountServerManager.ActiveUserIsGroupAdmin;
			}
		}

		/// <summary>
		/// Shows the group's Licencing tab only to users who may read its licences
		/// (group.GetPluginInformation).
		/// </summary>
		private void UpdateGUIVisibleForPermissions()
		{
			_noteBookGroupSpecific.GetNthPage(1).Visible = AccountServerManager.ActiveUserHasRight("group.GetPluginInformation");
		}

		/// <summary>Further licence actions of a single group: none in this console.</summary>
		private IEnumerable<ActionEntry> otherLicenceActionEntries()
		{
			return new ActionEntry[0];
		}

		/// <summary>Account store columns written by the account jobs.</summary>
		private static class UserDetail
		{
			/// <summary>A backup snapshot import was queued for the account (the spare int column 18).</summary>
			public const int snapshot = 18;
		}
	}
}
