using System;
using Gtk;

namespace com.garmevan.console.common
{
	/// <summary>
	/// This class is used to access known images that are stored on the User Interface.
	/// </summary>
	public class ImageStock {
		/// <summary>
		/// Key used to register and look the image up in the image store. Several entries share a
		/// filename under different names, so this name, not the file, identifies an icon.
		/// </summary>
		readonly string filename;
		/// <summary>
		/// Usually a bare file name. ClearSearchFilter is the one entry that holds a full path
		/// built from the application base directory.
		/// </summary>
		readonly string name;
		///<summary>
		///Instanciates a new imagestock, requires a name and a filename
		///</summary>
		public ImageStock(string name,string filename) {

			this.name=name;

			this.filename=filename;

		}

		///<summary>
		///Returns the name of the image in the image store
		///</summary>
		public string Name {

			get {

				return name;

			}

		}

		///<summary>
		///Returns the filename of the image in the image store
		///</summary>
		public string Filename {

			get {

				return filename;

			}

		}
		#region Gui
		/// <summary>
		/// This image is used in the "server_advanced_toolstrip_model" and identifies the "AddNetworkVolumeItem" event.
		/// </summary>
		public static ImageStock AddNetworkVolumeItemIcon = new ImageStock ("agents-addnetworkvolumeitem", "server_add.png");
		/// <summary>
		/// The seesions clipboard and mount toolbars in the Session area needs this image!
		/// </summary>
		public static ImageStock StoragePlatform = new ImageStock ("storage-platform", "storage_platform.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model"
		/// </summary>
		public static ImageStock AccountServers = new ImageStock ("account-servers", "accountservers.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model"
		/// </summary>
		public static ImageStock AppConnect = new ImageStock ("appconnect", "application_connection.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AppDisconnect" event.
		/// </summary>
		public static ImageStock AppDisconnect = new ImageStock ("appdisconnect", "application_delete.png");
		/// <summary>
		/// Icon for the console application itself. It is the only .ico file in the catalogue.
		/// </summary>
		public static ImageStock AppIcon = new ImageStock ("console-app-icon", "app.ico");

		public static ImageStock ArrowIcon = new ImageStock ("snapshot-import-arrow", "arrow.png");

		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "Backup" event.
		/// </summary>
		public static ImageStock Backup = new ImageStock ("console-backup", "backup.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "BackupCancel" event.
		/// </summary>
		public static ImageStock BackupCancel = new ImageStock ("console-backup-cancel", "backup_cancel.png");
		/// <summary>
		/// This image is used in "group_toolstrip_model" & ""
		/// </summary>
		public static ImageStock BackupLogIcon = new ImageStock ("agents-backuplog", "server_from_client.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "ChangeFSPassword" event.
		/// </summary>
		public static ImageStock ChangeFSPassword = new ImageStock ("change-fs-password", "change_fs_pwd.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "ChangeNSPassword" event.
		/// </summary>
		public static ImageStock ChangeNSPassword = new ImageStock ("change-ns-password", "change_ns_pwd.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AddComputer" event.
		/// </summary>
		public static ImageStock Computer = new ImageStock ("accounts-computer", "computer.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "DeleteComputer" event.
		/// </summary>
		public static ImageStock ComputerX = new ImageStock ("accounts-computerx", "computerx.png");
		public static ImageStock Configure = new ImageStock ("configure", "preferences.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "DeployInstaller" method.
		/// </summary>
		public static ImageStock Deploy = new ImageStock ("accounts-deploy", "deploy.png");
		public static ImageStock GroupMove = new ImageStock ("group-move", "GroupMove.png");

		/// <summary>
		/// Image used in "backuprestoreselectfset_window"
		/// </summary>
		public static ImageStock DeselectItemIcon = new ImageStock ("agents-deselectitem", "directory.gif");
		/// <summary>
		/// DirExcludedIcon and ExcludeItemIcon point at the same file, so changing that file
		/// changes both icons.
		/// </summary>
		public static ImageStock DirExcludedIcon = new ImageStock ("agents-direxcluded", "excludeddirectory.gif");
		public static ImageStock DirFilteredIcon = new ImageStock ("agents-dirfiltered", "filtereddirectory.gif");
		public static ImageStock DirIcon = new ImageStock ("agents-dir", "rights_folder.png");
		public static ImageStock DirProfilingExcludedIcon = new ImageStock ("agents-dirprofilingexcluded", "folder_prof_excl.gif");
		public static ImageStock DirProfilingFilterIncludedIcon = new ImageStock ("agents-dirprofilingfilterincluded", "folder_prof_filter_inc.gif");
		public static ImageStock DirProfilingIncludedIcon = new ImageStock ("agents-dirprofilingincluded", "folder_prof_inc.gif");
		/// <summary>
		/// IncludeItemIcon reuses this file. Keep the two in step if either changes.
		/// </summary>
		public static ImageStock DirSelectedIcon = new ImageStock ("agents-dirselected", "checkeddirectory.gif");
		public static ImageStock DriveExcludedIcon = new ImageStock ("agents-drive-excluded", "diskexcluded.gif");
		public static ImageStock DriveIcon = new ImageStock ("agents-drive", "disk.gif");
		public static ImageStock DriveProfiledExcluded = new ImageStock ("agents-drive-profiledexcluded","disk_prof_excl.gif");
		public static ImageStock DriveProfiledIncluded = new ImageStock ("agents-drive-profiledincluded", "disk_prof_inc.gif");
		public static ImageStock DriveSelectedIcon = new ImageStock ("agents-drive-selected", "diskselected.gif");
		public static ImageStock DriveSomeSelectedIcon = new ImageStock ("agents-drive-someselected", "disksomeselected.gif");
		public static ImageStock EditFilterItemIcon = new ImageStock ("agents-editfilteritem","filter.png");

		/// <summary>
		/// This image is used in the "Gtk-dialog-error" used in ConsoleHelper.
		/// </summary>
		public static ImageStock Error = new ImageStock ("gtk-dialog-error", "error.png");
		public static ImageStock ExcludeItemIcon = new ImageStock ("agents-excludeitem", "excludeddirectory.gif");
		public static ImageStock FileDeniedIcon = new ImageStock ("agents-filedenied", "denied.gif");
		public static ImageStock FileExcludedIcon = new ImageStock ("agents-fileexcluded", "excluded.gif");
		public static ImageStock FileIcon = new ImageStock ("agents-file", "box.gif");

        /// <summary>
        /// Backup result states. Each needs its own name, because a screen picks the icon by the
        /// state it shows.
        /// </summary>
        public static ImageStock BackupStatusUnknown = new ImageStock("backup-status-unknown", "backup-status_unknown.png");
        public static ImageStock BackupStatusFailed = new ImageStock("backup-status-failed", "backup-failed.png");
        public static ImageStock BackupStatusCompletedErrors = new ImageStock("backup-status-completed-errors", "backup-completed-with-errors.png");
        public static ImageStock BackupStatusSuccessful = new ImageStock("backup-status-successful", "backup-successful.png");
        public static ImageStock BackupStatusCompleteWarnings = new ImageStock("backup-status-complete-warnings", "backup-completed-with-warnings.png");

		public static ImageStock FileProfiledExcludedIcon = new ImageStock ("agents-fileprofilingexcluded", "file_prof_excl.gif");
		public static ImageStock FileProfiledFilterIncludedIcon = new ImageStock ("agents-fileprofilingfilterincluded", "file_prof_filter_inc.gif");
		public static ImageStock FileProfiledIncludedIcon = new ImageStock ("agents-fileprofilingincluded", "file_prof_inc.gif");
		public static ImageStock FileSelectedIcon = new ImageStock ("agents-fileselected", "checked.gif");
		public static ImageStock Region = new ImageStock ("console-region", "region.png");
		public static ImageStock FileServer = new ImageStock ("console-file-server", "file_server.png");
		public static ImageStock FileServers = new ImageStock ("console-file-servers", "storage_pool.png");
		public static ImageStock StoragePools = new ImageStock ("console-storage-pools", "storage_pools.png");
		public static ImageStock ServerWaring = new ImageStock ("console-server-waring", "server_warning.png");
		public static ImageStock RollupStart = new ImageStock ("console-rollup-start", "rollup_start.png");
		public static ImageStock CleanupStart = new ImageStock ("console-cleanup-start", "cleanup_start.png");
		public static ImageStock FilteredFileIcon = new ImageStock("agents-filteredfile", "filter_included_file.gif");
		public static ImageStock FilterItemIcon = new ImageStock ("agents-filteritem", "server_to_client.png");
		public static ImageStock Group = new ImageStock ("console-group", "environment.png");
		public static ImageStock GroupDelete = new ImageStock("console-group-delete", "environment_delete32.png");
		public static ImageStock GroupRename = new ImageStock("console-group-rename", "pencil.png");
		public static ImageStock GroupDisabled = new ImageStock ("console-groupdisabled", "environment_error32.png");
		public static ImageStock GroupExport = new ImageStock ("console-group-export", "server_document.png");
		public static ImageStock InstantData = new ImageStock ("console-live-restore", "export.png");
		public static ImageStock RemoteClient = new ImageStock ("client-remote", "remote.png");
		public static ImageStock InstantDataShare = new ImageStock ("console-share-id", "share.png");
		public static ImageStock GroupNew = new ImageStock ("console-group-add", "environment_add32.png");
		public static ImageStock Groups = new ImageStock ("console-groups", "environment_network.png");
		public static ImageStock GroupCollection=new ImageStock("console-group-collection","GroupCollection.png");
		public static ImageStock Iconify = new ImageStock ("panels-iconify", "panels_iconify.png");
		public static ImageStock IncludedExcludedIcon = new ImageStock ("agents-includedexcluded", "selectexclude.gif");
		public static ImageStock IncludeItemIcon = new ImageStock ("agents-includeitem", "checkeddirectory.gif");

		/// <summary>
		/// This image is used in the "Gtk-dialog-info" used in ConsoleHelper.
		/// </summary>
		public static ImageStock Info = new ImageStock ("gtk-dialog-info", "toggle.png");
		public static ImageStock Keys = new ImageStock ("keys", "encryption_key.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock LogDelete = new ImageStock ("accounts-logdelete", "log_delete.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "LogSummary" event.
		/// </summary>
		public static ImageStock LogSummary = new ImageStock ("accounts-logsummary", "log_summary.png");
		public static ImageStock MirrorCancel = new ImageStock ("console-mirror-cancel", "mirror_cancel.png");
		public static ImageStock MirrorServer = new ImageStock ("console-mirror-server", "mirror_server.png");
		public static ImageStock MirrorStart = new ImageStock ("console-mirror-start", "mirror_start.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "NameServer" method.
		/// </summary>
		public static ImageStock NameServer = new ImageStock ("console-name-server", "name_server.png");
		public static ImageStock ConnectionFolder = new ImageStock ("console-conn-folder", "folder_connection.png");

		public static ImageStock NetworkDriveExcludedIcon = new ImageStock ("agents-networkdrive-excluded", "nwshare_ex.gif");
		public static ImageStock NetworkDriveIcon = new ImageStock ("agents-networkdrive", "nwshare.gif");
		public static ImageStock NetworkDriveProfiledExcludedIcon = new ImageStock ("agents-networkdrive-profiledexcluded", "nwshare_prof_excl.gif");
		public static ImageStock NetworkDriveProfiledIncludedIcon = new ImageStock ("agents-networkdrive-profiledincluded", "nwshare_prof_inc.gif");
		public static ImageStock NetworkDriveSelectedIcon = new ImageStock ("agents-networkdrive-selected", "nwshare_inc.gif");
		public static ImageStock NetworkDriveSomeSelectedIcon = new ImageStock ("agents-networkdrive-someselected", "nwshare_some.gif");
		/// <summary>
		/// EditFilterItemIcon, NewFilterItemIcon, ProgressFilter and UserFilterLic all use
		/// filter.png under separate names.
		/// </summary>
		public static ImageStock NewFilterItemIcon = new ImageStock ("agents-newfilteritem", "filter.png");
		public static ImageStock ProgressAccMoves = new ImageStock ("progress-account-moves", "progress_account_moves.png");
		public static ImageStock ProgressAll = new ImageStock ("progress-all", "progress_all.png");
		/// <summary>
		/// This image is used in "ClipboardRowItem.cs" 
		/// </summary>
		public static ImageStock ProgressColumns = new ImageStock ("progress-columns", "columns.png");
		/// <summary>
		/// This image is used in "ClipboardRowItem.cs" 
		/// </summary>
		public static ImageStock ProgressFilter = new ImageStock ("progress-filter", "filter.png");
		public static ImageStock ProgressMirroring = new ImageStock ("progress-mirroring", "progress_mirroring.png");
		public static ImageStock ProgressMonthEnds = new ImageStock ("progress-month-ends", "progress_month_ends.png");
		public static ImageStock ProgressSanityChk = new ImageStock ("progress-sanity-checks", "server_ok.png");
		/// <summary>
		/// This image is used in the "Gtk-dialog-question" used in ConsoleHelper.
		/// </summary>
		public static ImageStock Question = new ImageStock ("gtk-dialog-question", "question.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "Refresh" event.
		/// </summary>
		public static ImageStock Refresh = new ImageStock ("refresh", "refresh32.png");
		public static ImageStock RemoveNetworkVolumeItemIcon = new ImageStock ("agents-removenetworkvolumeitem", "server_remove.png");
		public static ImageStock RemoveSnapshot = new ImageStock ("snapshot-remove", "removesnapshot.png");
		public static ImageStock ReportAdd = new ImageStock ("reports-report-add", "report_add.png");
		public static ImageStock Retry = new ImageStock ("snapshots-retry", "loading.gif");
		public static ImageStock ReportDisabled = new ImageStock ("reports-report-disabled", "report_disabled.png");
		public static ImageStock ReportEnabled = new ImageStock ("reports-report-enabled", "report_enabled.png");
		public static ImageStock ReportEnterprise = new ImageStock ("reports-enterprise", "report_enterprise.png");
		public static ImageStock ReportRefresh = new ImageStock ("reports-report-refresh", "report_refresh.png");
		public static ImageStock ReportRemove = new ImageStock ("reports-report-remove", "report_remove.png");
		public static ImageStock ReportRun = new ImageStock ("reports-run", "report_run.png");
		public static ImageStock Reports = new ImageStock ("reports-reports", "reports.png");
		public static ImageStock Restore = new ImageStock ("console-restore", "restore.png");
		/// <summary>
		/// This reuses the BackupCancel file under a name of its own.
		/// </summary>
		public static ImageStock RestoreCancel = new ImageStock ("console-restore-cancel", "backup_cancel.png");
		public static ImageStock RestoreLogIcon = new ImageStock ("agents-restorelog", "server_to_client.png");
		public static ImageStock StoragePoolAdd = new ImageStock ("console-pool-add", "storage_pool_add.png");

		public static ImageStock UploadSnapshotsAction = new ImageStock("snapshot-action", "snapshot_import.png");
		public static ImageStock UploadSnapshotsMenu =
			new ImageStock("snapshot-menu", "snapshot_import_s.png");

		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "Server" event.
		/// </summary>
		public static ImageStock Server = new ImageStock ("accounts-server", "server.png");
		public static ImageStock ServerAdd = new ImageStock ("console-server-add", "server_add.png");
		public static ImageStock MirrorServerAdd = new ImageStock ("console-mirror-server-add", "mirror_server_add.png");
		public static ImageStock SlaveServerAdd = new ImageStock ("console-slave-server-add", "slave_server_add.png");
		public static ImageStock SlaveServer = new ImageStock ("console-slave-server", "server_slave.png");
		public static ImageStock OtherServer = new ImageStock ("console-other-server", "server_other.png");
		public static ImageStock TapeServer = new ImageStock ("console-tape-server", "tape_server.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AddClient" event.
		/// </summary>
		public static ImageStock DlClient = new ImageStock ("accounts-dl-client", "client_dl.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AddClient" event.
		/// </summary>
		public static ImageStock SeClient = new ImageStock ("accounts-se-client", "client_se.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AddClient" event.
		/// </summary>
		public static ImageStock EseClient = new ImageStock ("accounts-ese-client", "client_ese.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AddClient" event.
		/// </summary>
		public static ImageStock CbClient = new ImageStock ("accounts-cb-client", "client_cb.png");
		public static ImageStock ServerCert = new ImageStock ("accounts-servercert", "server_certificate.png");
		public static ImageStock ServerConnected = new ImageStock ("console-serverconnected", "server_connection.png");
		public static ImageStock ServerInformation = new ImageStock ("console-serverinformation", "server_information.png");
		public static ImageStock ServerError = new ImageStock ("console-server-error", "server_error.png");
		public static ImageStock ServerIcon = new ImageStock ("agents-server", "server.gif");
		public static ImageStock ServerRemove = new ImageStock ("console-server-remove", "server_remove.png");
		public static ImageStock ServerStop = new ImageStock ("console-server-stop", "server_stop.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "DeleteServer" event.
		/// </summary>
		public static ImageStock ServerX = new ImageStock ("accounts-serverx", "serverx.png");
		public static ImageStock ShowDebugInfo = new ImageStock ("console-show-debug-info", "show_debug_info.png");
		public static ImageStock SomeSelectedIcon = new ImageStock ("agents-someselected", "someselected.gif");
		public static ImageStock Toggle = new ImageStock ("console-toggle", "toggle.png");
		public static ImageStock Change = new ImageStock ("console-change", "change.png");
		public static ImageStock ServerLock = new ImageStock ("console-server-lock", "storageserver_lock.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "Update" event.
		/// </summary>
		public static ImageStock Update = new ImageStock ("update", "install_update.png");

		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserAccessAdd" event.
		/// </summary>
		public static ImageStock UserAccessAdd = new ImageStock ("useraccess-add", "user1_add.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserAccessDelete" event.
		/// </summary>
		public static ImageStock UserAccessDelete = new ImageStock ("useraccess-delete", "user1_delete.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock UserAccessRight = new ImageStock ("useraccessright", "right.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock UserAccessRole = new ImageStock ("useraccessrole", "role.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "RoleAdd" event.
		/// </summary>
		public static ImageStock UserAccessRoleAdd = new ImageStock ("useraccessrole-add", "role_add.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "RoleDelete" event.
		/// </summary>
		public static ImageStock UserAccessRoleDel = new ImageStock ("useraccessrole-del", "role_delete.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock UserAccessUser = new ImageStock ("useraccess-user", "user1_monitor.png");
		public static ImageStock UserAccessMigratedTenant = new ImageStock("useraccess-migrated-tenant", "user_migrated_tenant.png");
		public static ImageStock UserAccessPendingTenant = new ImageStock("useraccess-pending-tenant", "user_pending_tenant.png");
		/// <summary>
		/// UserAccessTenant has the same name and file as UserAccessPendingTenant.
		/// </summary>
		public static ImageStock UserAccessTenant = new ImageStock("useraccess-pending-tenant", "user_pending_tenant.png");
		public static ImageStock UserAccessSwitchToTenant = new ImageStock("useraccess-switch-to-tenant", "user_switch_to_tenant.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AccessView" event.
		/// </summary>
		public static ImageStock UserAccessView = new ImageStock ("useraccessview", "application_view.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock UserAccessWorld = new ImageStock ("useraccess-world", "user1_earth.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AccessGroupAdd" event.
		/// </summary>
		public static ImageStock UserAccessWorldAdd = new ImageStock ("useraccessworld-add", "group_add.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "AccessGroupDel" event.
		/// </summary>
		public static ImageStock UserAccessWorldDel = new ImageStock ("useraccessworld-del", "group_delete.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserLicenceAllocate" event.
		/// </summary>
		public static ImageStock UserAllocateLic = new ImageStock ("accounts-userlicences", "form_blue.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserPropertyColor" event.
		/// </summary>
		public static ImageStock UserColor = new ImageStock ("accounts-colors", "colours.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserPropertyColumns" event.
		/// </summary>
		public static ImageStock UserColumns = new ImageStock ("accounts-columns", "columns.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "DeleteNode" event.
		/// </summary>
		public static ImageStock UserDelete = new ImageStock ("accounts-userdelete", "delete.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "DisableNode" event.
		/// </summary>
		public static ImageStock UserDisable = new ImageStock ("accounts-userdisable", "disable.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "EnableNode" event.
		/// </summary>
		public static ImageStock UserEnable = new ImageStock ("accounts-userenable", "enable.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" 
		/// </summary>
		public static ImageStock UserFilterLic = new ImageStock ("accounts-filter", "filter.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "UserPropertyLimits" event.
		/// </summary>
		public static ImageStock UserLimit = new ImageStock ("accounts-userlimit", "limit.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "NormalUserUpgrade" event.
		/// </summary>
		public static ImageStock UserUpgrade = new ImageStock ("accounts-userupgrade", "upgrade.png");
		/// <summary>
		/// This image is used in the "account_toolstrip_model" and identifies the "NormalUserDowngrade" event.
		/// </summary>
		public static ImageStock UserDowngrade = new ImageStock ("accounts-downupgrade", "downgrade.png");
		/// <summary>
		/// This image is used in the "Gtk-dialog-warning" used in ConsoleHelper.
		/// </summary>
		public static ImageStock Warning = new ImageStock ("gtk-dialog-warning", "warning.png");
		public static ImageStock RollupAnimation = new ImageStock ("rollupanimation", "RollupAnimation.gif");
		public static ImageStock RollupRed = new ImageStock ("rollupred", "RollupRed.gif");
		public static ImageStock RollupBlue = new ImageStock ("rollupblue", "RollupBlue.gif");

		public static ImageStock MandatoryFile = new ImageStock("agents-mandatory-file", "mandatory_file.gif");
        public static ImageStock DocumentsSomeSelect = new ImageStock("agents-documentssomeselect", "documentssomeselect.png");
		public static ImageStock DocumentsSelected = new ImageStock("agents-documentsselected", "documentsselected.gif");
		public static ImageStock DocumentsSelectExclude = new ImageStock("agents-documentsselectexclude", "documentsselectexclude.png");
		public static ImageStock DocumentsExcluded = new ImageStock("agents-documentsexcluded", "documentsexcluded.gif");
        public static ImageStock DocumentsFilter = new ImageStock("agents-documentsfilter", "documentsfilter.png");
		public static ImageStock FileUserFilterExcl = new ImageStock("agents-file-user-filter-excl", "file_user_filter_excl.gif");
        public static ImageStock DocumentsFilterExcluded = new ImageStock("agents-documentsfilterexcluded", "documentsfilterexcluded.png");
        public static ImageStock FolderUserInclPartialPif = new ImageStock("agents-folder-user-incl-partial-pif", "folder_user_incl_partial_pif.png");
        public static ImageStock FolderUserInclPif = new ImageStock("agents-folder-user-incl-pif", "folder_user_incl_pif.png");
        public static ImageStock FolderUserInclFilterExclPif = new ImageStock("agents-folder-user-incl-filter-excl-pif", "folder_user_incl_filter_excl_pif.png");
        public static ImageStock FolderUserExclPif = new ImageStock("agents-folder-user-excl-pif", "folder_user_excl_pif.png");
        public static ImageStock FolderUserInclFilterPif = new ImageStock("agents-folder-user-incl-filter-pif", "folder_user_incl_filter_pif.png");
        public static ImageStock FolderUserExclFilterPif = new ImageStock("agents-folder-user-excl-filter-pif", "folder_user_excl_filter_pif.png");
        public static ImageStock FolderGlobalExcl = new ImageStock("agents-folder-global-excl", "folder_global_excl.gif");
        public static ImageStock PluginDes = new ImageStock("agents-plugin-des", "plugin_des.png");
        public static ImageStock PluginErr = new ImageStock("agents-plugin-err", "plugin_err.png");
        public static ImageStock PluginExc = new ImageStock("agents-plugin-exc", "plugin_exc.png");
        public static ImageStock PluginFil = new ImageStock("agents-plugin-fil", "plugin_fil.png");
        public static ImageStock PluginFilExc = new ImageStock("agents-plugin-fil-exc", "plugin_fil_exc.png");
        public static ImageStock PluginInc = new ImageStock("agents-plugin-inc", "plugin_inc.png");
        public static ImageStock PluginIncExc = new ImageStock("agents-plugin-inc-exc", "plugin_inc_exc.png");
        public static ImageStock PluginSel = new ImageStock("agents-plugin-sel", "plugin_sel.png");
        public static ImageStock CheckedExcludedDirectory = new ImageStock("agents-checkedexcludeddirectory", "checkedexcludeddirectory.png");
        public static ImageStock DeniedDirectory = new ImageStock("agents-denieddirectory", "denieddirectory.png");
        public static ImageStock Documents = new ImageStock("agents-documents", "documents.png");
        public static ImageStock DocumentsProfExcl = new ImageStock("agents-documents-prof-excl", "documents_prof_excl.png");
        public static ImageStock DocumentsProfIncl = new ImageStock("agents-documents-prof-incl", "documents_prof_incl.png");
        public static ImageStock FilteredExcludedDirectory = new ImageStock("agents-filteredexcludeddirectory", "filteredexcludeddirectory.png");
        public static ImageStock FolderUserExclFilterIncl = new ImageStock("agents-folder-user-excl-filter-incl", "folder_user_excl_filter_incl.gif");
        public static ImageStock FolderUserExclFilterInclPif = new ImageStock("agents-folder-user-excl-filter-incl-pif", "folder_user_excl_filter_incl_pif.png");
        public static ImageStock FolderUserFilter_excl = new ImageStock("agents-folder-user-filter-excl", "folder_user_filter_excl.gif");
        public static ImageStock FolderUserInclFilter = new ImageStock("agents-folder-user-incl-filter", "folder_user_incl_filter.png");
        public static ImageStock FolderUserInclFilterExcl = new ImageStock("agents-folder-user-incl-filter-excl", "folder_user_incl_filter_excl.png");

		/// <summary>
		/// Built at startup from the application base directory. Unlike the other entries, the
		/// filename here is not a bare file name.
		/// </summary>
		public static ImageStock ClearSearchFilter = new ImageStock ("clear_search_filter", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "clear_filter.png"));

		public static ImageStock RestartService = new ImageStock("restart_service", "restart.png");

		public static ImageStock Rename = new ImageStock("rename", "rename.png");

		public static ImageStock Search = new ImageStock("search", "search.png");

		/// <summary>
		/// The names are spelled exactly as the group type, and each disabled variant adds the
		/// suffix "disabled". Keep this pattern so each pair stays matched.
		/// </summary>
		public static ImageStock GroupTypeRoot = new ImageStock("Root","root.png");
		public static ImageStock GroupTypeMarketplace = new ImageStock("Marketplace","marketplace.png");
		public static ImageStock GroupTypeReseller = new ImageStock("Reseller","reseller.png");
		public static ImageStock GroupTypeCompany = new ImageStock("Company","company.png");
		public static ImageStock GroupTypeBaseProduct = new ImageStock("BaseProduct","base_product.png");
		public static ImageStock GroupTypeBlank = new ImageStock("Blank","blank.png");
		public static ImageStock GroupTypeRootDisabled = new ImageStock("Rootdisabled","root_disabled.png");
		public static ImageStock GroupTypeMarketplaceDisabled = new ImageStock("Marketplacedisabled","marketplace_disabled.png");
		public static ImageStock GroupTypeResellerDisabled = new ImageStock("Resellerdisabled","reseller_disabled.png");
		public static ImageStock GroupTypeCompanyDisabled = new ImageStock("Companydisabled","company_disabled.png");
		public static ImageStock GroupTypeBaseProductDisabled = new ImageStock("BaseProductdisabled","base_product_disabled.png");
		public static ImageStock GroupTypeBlankDisabled = new ImageStock("Blankdisabled","blank_disabled.png");
		#endregion
	}
}
