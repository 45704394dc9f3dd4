namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// Column numbers of the view's stores under the names the handlers use. The stores are the
	/// left tree (12 columns, see LeftTreeMap), the groups store (26 columns, see GroupSummaryMap),
	/// the account store (46 columns and the custom fields, see GroupSpecificMap) and the licence
	/// stores (id, name, total, assigned, remaining).
	/// </summary>
	public partial class AccountsView
	{
		/// <summary>
		/// Columns of the account store; GroupName, Level and GroupPath are left-tree columns,
		/// ExpiryDate and BusinessName (the company) are groups-store columns.
		/// </summary>
		internal enum TreeViewColumnsEnum
		{
			Name = 0,
			GroupName = 1,
			Level = 2,
			GroupPath = 5,
			ServerComp = 9,
			ExpiryDate = 9,
			CreateDate = 13,
			LastBackupDate = 14,
			Licenses = 19,
			HasStorage = 20,
			BackupSize = 21,
			OnPercentage = 22,
			Version = 23,
			OS = 24,
			VMwareVersion = 25,
			BusinessName = 25,
			BrandName = 26,
			Guid = 27,
			FsIpOverride = 28,
			dataprotectedAll = 29,
			DataprotectedDup = 30,
			SavingLocalSize = 31,
			SavingLocalPerc = 32,
			RowId = 33,
			LastBackupStatus = 34,
			LastBackupMessage = 35,
			OnDiskFootprint = 36,
			ArchiveSize = 37,
			ArchiveCount = 38,
			LastArchiveDate = 39,
			LastSearchDate = 40,
			SearchIndexPerc = 41,
			MaxVersion = 42,
			MirrorPriority = 43,
			Decommissioned = 44,
			Locale = 45
		}

		/// <summary>Account store (account name, storage server, GUID, IP override), groups store (path) and left tree (level).</summary>
		private enum ColumnIds
		{
			accountName = 0,
			userGuid = 0,
			level = 2,
			serverSize = 4,
			dataRecoveryIPPort = 11,
			accountGroupIdentifier = 17,
			AccountGUID = 27,
			UseTemporaryIPAddress = 28
		}

		/// <summary>Groups store: group id and GUID (oemId has no column of its own).</summary>
		private enum GroupTreeColumn
		{
			guid = 21,
			oemId = 21,
			id = 22
		}

		private enum LeftTreeColumn
		{
			Hierarchy = 2,
			DisabledStatus = 3
		}

		private enum LeftTreeColumns
		{
			Name = 1,
			Level = 2,
			Path = 5
		}

		private enum LeftTreePrivateColumns
		{
			FriendlyCompanyPath = 11
		}

		/// <summary>Left tree: icon, level, enabled state and the group path (GroupName).</summary>
		private enum LeftTreeCols
		{
			PixBuf = 0,
			Level = 2,
			Sensitive = 3,
			GroupName = 5
		}

		/// <summary>
		/// Groups store columns the properties dialog updates. Enabled is the "not a collection"
		/// flag (true: 1, a collection of groups; false: 2, a backup group), Type the group level
		/// and GroupPath the company name shown for reseller and company rows.
		/// </summary>
		private enum LeftTreeGroupCols
		{
			TotalLics = 1,
			AccSize = 3,
			ArchiveMonthEnds = 4,
			GroupEnabled = 5,
			Mirror = 6,
			HSM = 7,
			AutoUpdate = 8,
			DisabledOn = 9,
			GroupKey = 10,
			Profiling = 12,
			Eval = 13,
			GroupCollectionImage = 14,
			OverSpill = 15,
			Enabled = 16,
			Features = 18,
			UseCollections = 20,
			Type = 24,
			GroupPath = 25
		}

		/// <summary>Licence stores: licence id and the group's total (int.MaxValue: unlimited).</summary>
		private enum LicencesGroupColumns
		{
			LicNr = 0,
			Used = 2
		}

		/// <summary>Archive and search columns of the account store.</summary>
		private enum GroupSummaryTreeCol
		{
			OnDiskFootprintInBytes = 36,
			ArchiveSizeInBytes = 37,
			ArchiveCount = 38,
			LastArchiveDate = 39,
			LastSearchDate = 40
		}

		/// <summary>Account store: name (col 0 is also the group name in the groups store), storage server, licences, status and GUID.</summary>
		private enum GroupSpecificTreeCol
		{
			UserName = 0,
			CompatibleBackupAgents = 9,
			Server = 11,
			UserId = 27,
			LastBackupStatus = 34
		}

		private enum GroupSpecificCols
		{
			Path = 17
		}

		private enum Objects
		{
			groupId = 22
		}

		/// <summary>The one column of a PluginsListStore.</summary>
		private enum BackupAgentsCol
		{
			Description = 0
		}

		/// <summary>Pages of the groups notebook: the groups list, then the licences.</summary>
		private enum TabSelections
		{
			Summary = 0
		}

		/// <summary>The kind of a group in GetGroupsInfo's groupType.</summary>
		private enum GroupType
		{
			AdminGroup = 1,
			Collection = 2
		}
	}
}
