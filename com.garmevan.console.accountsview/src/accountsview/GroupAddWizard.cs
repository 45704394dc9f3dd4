/*
 * Runs a wizard that collects the settings for a new backup group or a new collection of groups.
 * The constructor builds every page up front but shows only the grouping-type page and the group
 * details page. A change of grouping type swaps the group details page for the collection details
 * and pool configuration pages, or swaps them back. The public properties read each answer from
 * whichever page matches the chosen type. The pool page exists only when the active server user
 * holds the needed listing right.
 */
using System.Security.Cryptography;
using Gtk;
using com.garmevan.console.guiutil;
using System;
using com.garmevan.console.common;

namespace com.garmevan.console.accountsview
{
    /// <summary>
    /// Answers are read from these properties after the pages are filled in; the wizard itself
    /// stores no user input.
    /// </summary>
    public class GroupAddWizard : Wizard
    {
        private readonly SelectGroupingTypePage _selectGroupingTypePage;
        private readonly AddGroupDetailsPage _addGroupDetailsPage;
        private readonly AddCollectionDetailsPage _addCollectionDetailsPage;
        private readonly AddCollectionPoolConfigurationPage _addCollectionPoolConfigurationPage;
        /// <summary>
        /// Used as the account size for collections, whose details page does not ask for one.
        /// </summary>
        private readonly int _defaultAccountSize;

        public int MaxTotal
        {
            get
            {
                // Reads from the page that matches the current grouping type.
                return IsAdminGroup ? _addCollectionDetailsPage.MaxTotal : _addGroupDetailsPage.MaxTotal;
            }
            set
            {
                // Writes to both pages so that the value survives a switch of grouping type in
                // either direction.
                _addGroupDetailsPage.MaxTotal = value;
                _addCollectionDetailsPage.MaxTotal = value;
            }
        }

        public int AccountSize
        {
            get { return IsAdminGroup ? _defaultAccountSize : _addGroupDetailsPage.AccountSize; }
        }

        public string Password
        {
            get {
                    // Builds a fresh random value on every read, so two reads give different
                    // passwords: 10 random bytes encode to 16 Base64 characters, the last two
                    // being "=" padding.
                    byte[] data = new byte[10];
                    var random = new RNGCryptoServiceProvider();
                    random.GetBytes(data);
                    return Convert.ToBase64String(data);
            } 
        }

        public string CreateKey
        {
            // Collections have no create key, so an empty string is returned for them.
            get { return IsAdminGroup ? "" : _addGroupDetailsPage.CreateKey;  }
        }

        public bool IsAdminGroup
        {
            // The null check covers reads made while the constructor is still running; before its
            // radio buttons exist, the type page reports Group, which makes this false.
            get { return _selectGroupingTypePage != null && _selectGroupingTypePage.SelectedGroupType == Enums.GroupingType.GroupOfCollections; }
        }

        public string GroupName
        {
            get { return IsAdminGroup ? _addCollectionDetailsPage.CollectionName : _addGroupDetailsPage.GroupName; }
        }

        public Enums.GroupingType GroupingType
        {
            // Unlike the other properties this is not routed through IsAdminGroup, so it can also
            // return Default.
            get { return _selectGroupingTypePage.SelectedGroupType; }
        }

        public bool IsAutomatic
        {
            get { return IsAdminGroup ? _addCollectionDetailsPage.IsAutomatic : _addGroupDetailsPage.IsAutomatic; }
        }

        /// <summary>
        /// A collection takes its pools from the pool page. Without the server-listing right
        /// there is no such page, and it keeps the parent's location as a group does.
        /// </summary>
        private bool UsesPoolPage => IsAdminGroup && _addCollectionPoolConfigurationPage != null;

        public bool IsPoolSelectionAutomatic
        {
            get
            {
                // False for groups, and for collections when there is no pool page.
                return UsesPoolPage && _addCollectionPoolConfigurationPage.IsPoolSelectionAutomatic;
            }
        }

        public int[] SelectedPools
        {
            // Gives an empty array rather than null when no pools were chosen on a pool page.
            get { return UsesPoolPage ? _addCollectionPoolConfigurationPage.SelectedPools : new int[0]; }
        }

        public string SelectedDefaultBackupServer
        {
            // Without the pool page, collections also take this value from the group details page.
            get { return UsesPoolPage ? _addCollectionPoolConfigurationPage.SelectedDefaultBackupServer : _addGroupDetailsPage.SelectedDefaultBackupServer; }
        }

        public int? SelectedDefaultPool
        {
            get {
                    return UsesPoolPage
                               ? _addCollectionPoolConfigurationPage.SelectedDefaultStoragePoolId
                               : _addGroupDetailsPage.SelectedDefaultStoragePoolId;
            }
        }

        public bool SelectedDefaultBackupServerIsPool
        {
            get
            {
                return UsesPoolPage ? _addCollectionPoolConfigurationPage.SelectedDefaultBackupServerIsPool : _addGroupDetailsPage.SelectedDefaultBackupServerIsPool;
            }
        }

        public GroupAddWizard(Gtk.Window parent, int parentGroupId,
                              string title, string selectedDefaultBackupServer, int? selectedDefaultStoragePoolId, int defaultAccountSize)
            : base(title, parent, false, true)
        {
            var activeServer = AccountServerManager.Instance.ActiveServer;
            // Each right check first tests for an active server, so with no server every check is
            // false and no pool page is built.
            bool poolsSupported = activeServer != null && activeServer.IsPoolsSupported;
            bool defHasGetStorageServersRight = activeServer != null && activeServer.UserHasRight("service.getstorageservers");
            bool defHasGetFileServersRight = activeServer != null && activeServer.UserHasRight("service.getfileservers");
            _defaultAccountSize = defaultAccountSize;
            _selectGroupingTypePage = new SelectGroupingTypePage(this, Enums.GroupingType.Default);
            _addGroupDetailsPage = new AddGroupDetailsPage(this, parentGroupId, selectedDefaultBackupServer, selectedDefaultStoragePoolId, defaultAccountSize);
            
            _addCollectionDetailsPage = new AddCollectionDetailsPage(this);
            // With pools supported the storage-servers right decides; otherwise the file-servers
            // right does. For example, a server without pool support whose user holds only the
            // storage-servers right gets no pool page.
            if (poolsSupported ? defHasGetStorageServersRight : defHasGetFileServersRight)
            {
                _addCollectionPoolConfigurationPage = new AddCollectionPoolConfigurationPage(this, parentGroupId, selectedDefaultBackupServer, selectedDefaultStoragePoolId);
            }
            // Only these two pages are shown at start; the collection pages are added by the
            // grouping-type handler.
            AddWizardPage(_selectGroupingTypePage);
            AddWizardPage(_addGroupDetailsPage);

            _selectGroupingTypePage.GroupingTypeChanged += selectGroupingTypePage_GroupingTypeChanged;
            Resize(380, 557);
        }

        void selectGroupingTypePage_GroupingTypeChanged(object sender, System.EventArgs e)
        {
            // Any type other than Group, Default included, takes the collection branch.
            if (_selectGroupingTypePage.SelectedGroupType == Enums.GroupingType.Group)
            {
                RemoveWizardPage(_addCollectionDetailsPage);
                RemoveWizardPage(_addCollectionPoolConfigurationPage);
                AddWizardPage(_addGroupDetailsPage);
            }
            else
            {
                RemoveWizardPage(_addGroupDetailsPage);
                AddWizardPage(_addCollectionDetailsPage);
                AddWizardPage(_addCollectionPoolConfigurationPage);
            }
        }
    }

    /// <summary>
    /// Holds one location choice as a storage-pool flag, a pool id and a backup server name.
    /// </summary>
    public class SelectedLocation
    {
        public bool IsStoragePool;
        public int SelectedPoolId;
        public string SelectedBackupServer;
    }
} 
