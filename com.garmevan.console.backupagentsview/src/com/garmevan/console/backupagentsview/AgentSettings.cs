/*
 * Gives names to the keys of a flat Hashtable of backup agent settings and wraps that table for
 * typed access. The class adds only a constructor, so every read and write goes through the
 * inherited SettingsWrapper accessors, which keep all values as strings and convert them on the
 * way in and out. Keys are dotted lowercase strings, grouped by comment as boolean, number and
 * string properties. Code such as AdvancedPropertiesPage passes these constants to getBoolean,
 * setInt and similar calls and registers them with SettingsFilter.
 */
using System;
using System.Collections;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Settings of a backup agent.
	/// </summary>
	public class AgentSettings : SettingsWrapper
	{
		//Boolean properties
		public const string ALLOW_SERVER_SETTINGS_CHANGE_BOOL = "server.settings.changeable";
		/// <summary>
		/// AdvancedPropertiesPage reads this with a default of true when the entry is missing or
		/// unrecognised, and writes its checkbox state back as "true" or "false".
		/// </summary>
		public const string BACKUP_ALWAYS_CONNECT_BOOL = "backup.always.connect";
		public const string BACKUP_BACKGROUND_BOOL = "backup.threading.background";
		public const string BACKUP_ENABLE_BACKUPAPI_BOOL = "backup.enable.backupapi";
		/// <summary>
		/// Holds the same string as the literal "backup.enable.vss" that AdvancedPropertiesPage
		/// reads and writes. The constant registered with SettingsFilter and that literal therefore
		/// name one entry, and changing this value alone would split them.
		/// </summary>
		public const string BACKUP_ENABLE_VSS_BOOL = "backup.enable.vss";
		/// <summary>
		/// AdvancedPropertiesPage reads and writes this only when its SE flag is set, with a
		/// default of false.
		/// </summary>
		public const string BACKUP_FINISH_COMPRESSION_BOOL = "backup.finish.compression";
		public const string BACKUP_NO_COMPRESSION_FILTER_ON_BOOL = "backup.nocompression.filter.on";
		/// <summary>
		/// AdvancedPropertiesPage stores its verify-account-size checkbox state under this key as
		/// is, and reads it back with a default of true; it does both only when SE is set.
		/// </summary>
		public const string BACKUP_PERFORM_PREBACKUP_CHECK_BOOL = "backup.disable.prebackup.check";
		public const string BACKUP_RETRY_FAILED_BOOL = "backup.retry.failed";
		public const string BACKUP_SEGMENTED_BOOL = "backup.segmented_backup";
		public const string BACKUP_SEGMENTED_LOOP_BOOL = "backup.segmented.loop";
		public const string BACKUPSET_EMPTY = "temp.backupset.empty"; //temporary flag for storing emptiness of an incremental backupset
		/// <summary>
		/// When SE is set, every AdvancedPropertiesPage.ValidateProperties call writes "false"
		/// here, whatever the previous value was.
		/// </summary>
		public const string CONNECTION_DISABLE_SSL_ENCRYPTION_BOOL = "connection.disable.ssl.encryption";
		public const string CONNECTION_TX_LIMIT_BOOL = "connection.tx.limit.on";
		public const string CONNECTION_USE_DEFAULT_PROXY_BOOL = "connection.use_default_proxy";
		public const string CONNECTION_USE_HTTP_AUTH_BOOL = "connection.use_http_auth";
		public const string CONNECTION_USE_HTTP_PROXY_BOOL = "connection.use_http_proxy";
		public const string CONNECTION_USE_PROXY_BOOL = "connection.use_proxy";
		public const string CONNECTION_USE_SOCKS_PROXY_BOOL = "connection.use_socks_proxy";
		public const string CONNECTION_USE_SOCKS5_AUTH_BOOL = "connection.use_socks5_auth";
		public const string DR_BACKUP_BOOL = "dr.backup";
		public const string DR_BACKUP_REBUILD_IDX_BOOL = "dr.backup.rebuildidx";
		public const string DR_DISK_BACKUP_BOOL = "dr.disk.backup";
		public const string DR_SERVER_BACKUP_BOOL = "dr.server.backup";
		public const string DR_SERVER_BACKUP_USE_PROXY = "dr.server.backup.use.proxy";
		public const string DR_SERVER_RESTORE_BOOL = "dr.server.restore";
		public const string DR_SERVER_RESTORE_USE_PROXY = "dr.server.restore.use.proxy";
		public const string LOG_DELETE_OLD = "log.deleteold";
		public const string LOG_FLUSH = "log.flush";
		public const string LOG_INCLUDE_DATE = "log.includedate";
		public const string LOG_VERBOSE_BOOL = "log.verbose";
		public const string PATCH_ABORT_BAD_BOOL = "patch.abort_bad";
		public const string PATCH_DELTA_COND_OR_BOOL = "patch.delta.cond.or";
		public const string PATCH_DELTA_FILE_EXT_BOOL = "patch.delta.file.ext.on";
		public const string PATCH_DELTA_FILE_SIZE_BOOL = "patch.delta.file.size.on";
		public const string PATCH_ENABLE_DELTA_BLOCKING_BOOL = "patch.enable.delta.blocking";
		/// <summary>
		/// Unlike most of the other keys, this value ends with a dot.
		/// </summary>
		public const string PLUGINS_ENABLED_UID_BOOL = "plugins.enabled.uid.";
		public const string PROFILING_ON_BOOL = "profiling.on";
		public const string RESTORE_COMPRESSION_BOOL = "restore.compression";
		public const string RESTORE_HOT_DECOMPRESS_BOOL = "restore.hot.decompress";
		public const string RPC_ALLOW_CUSTOM_ACCESS = "service.rpc-server.allowcustomaccess";
		public const string RPC_ALLOW_SP_ACCESS = "service.rpc-server.allowspaccess";
		public const string RPC_SERVER_BIND_ALL_BOOL = "service.rpc-server.bindall";
		public const string RPC_START_SERVER_BOOL = "service.rpc-server.start";
		public const string SCHEDULER_ADVANCED_SCHEDULE_BOOL = "scheduler.advancedschedule";
		public const string SCHEDULER_DISPLAY_WARNING_BOOL = "scheduler.displaywarning";
		public const string SCHEDULER_IS_ACTIVE_BOOLEAN = "scheduler.active";
		public const string SECURITY_LAST_LEVEL_INT = "security.last_level";
		public const string SECURITY_SSL_CIPHER_STR = "security.ssl.cipher";
		public const string SECURITY_SSL_NO_ENCRYPTION_CIPHER_STR = "security.ssl.no.encryption.cipher";

		//Number properties
		public const string BACKUP_ACCOUNT_LIMIT = "backup.account.limit";
		public const string BACKUP_ACCOUNT_HARD_LIMIT = "backup.account.hard.limit";
		public const string BACKUP_CACHE_TIME_INT = "backup.cache_time";
		public const string BACKUP_FREESPACE_THRESHOLD_INT = "backup.freespace.threshold";
		public const string BACKUP_IO_DELAY_INT = "backup.io.delay";
		/// <summary>
		/// The name ends in LONG; SettingsWrapper.getLong parses text with the invariant culture,
		/// while getInt uses the current culture.
		/// </summary>
		public const string BACKUP_LAST_CACHE_CLEANUP_LONG = "backup.cache.cleanup_date";
		public const string BACKUP_LAST_CREATE_DATE = "backup.last.created";
		/// <summary>
		/// AdvancedPropertiesPage edits this with a spin button limited to 0..100, and falls back
		/// to 4 when the entry is missing or not a number.
		/// </summary>
		public const string BACKUP_MAX_RETRY_INT = "backup.max_retry";
		public const string BACKUP_MEMORY_LAST_FREE = "backup.memory.last.free";
		public const string BACKUP_MEMORY_LAST_FREE_EVENTID = "backup.memory.last.eventid";
		public const string BACKUP_MEMORY_LAST_MAX = "backup.memory.last.max";
		public const string BACKUP_MEMORY_LAST_TOTAL = "backup.memory.last.total";
		public const string BACKUP_MEMORY_LAST_TOTAL_EVENTID = "backup.memory.last.total.eventid";
		public const string BACKUP_MEMORY_MAX_MAX = "backup.memory.max.max";
		public const string BACKUP_MEMORY_MAX_TOTAL = "backup.memory.max.total";
		public const string BACKUP_MEMORY_MAX_TOTAL_EVENTID = "backup.memory.max.total.eventid";
		public const string BACKUP_MEMORY_MIN_FREE = "backup.memory.max.free";
		public const string BACKUP_MEMORY_MIN_FREE_EVENTID = "backup.memory.max.free.eventid";
		public const string BACKUP_PRIORITY_INT = "backup.priority";
		public const string BACKUP_RESUME_PROMPT_TIMEOUT_INT = "backup.resume.prompt.timeout";
		public const string BACKUP_SEGMENT_LIMIT_INT = "backup.segment_limit";
		public const string BACKUP_TESTFILE_SIZE_INT = "backup.testfile.size";
		/// <summary>
		/// Stored in milliseconds while the page shows seconds: the page divides the stored value
		/// by 1000 on load and multiplies by 1000 on save. The default of 60000 shows as 60, and a
		/// stored 1500 shows as 1 and is saved back as 1000.
		/// </summary>
		public const string CONNECTION_RETRIES_DELAY = "connection.retries.delay";
		public const string CONNECTION_RX_LIMIT_INT = "connection.rx.limit";
		/// <summary>
		/// Also held in milliseconds: the default of 120000 shows as 120 seconds, and the spin
		/// button caps input at 999, which is saved as 999000.
		/// </summary>
		public const string CONNECTION_SOCKET_TIMEOUT = "connection.timeout";
		public const string CONNECTION_SPEEDTEST_TIMESPAN_INT = "connection.speedtest.timespan";
		public const string CONNECTION_TX_LIMIT_INT = "connection.tx.limit";
		public const string DR_SERVER_PORT_INT = "dr.server.backup.port";
		public const string DR_SERVER_RECOVER_PORT_INT = "dr.server.recover.port";
		public const string LOG_DELETE_OLD_DAYS = "log.deleteold.days";
		public const string PATCH_BAD_BLOCK_THRESHOLD_INT = "patch.bad_block_threshold";
		public const string PATCH_BAD_MATCH_THRESHOLD_INT = "patch.bad_match_threshold";
		public const string PATCH_NO_CACHE_ALGO_START_INT = "patch.nocache_algo_start";
		public const string PATCH_NO_CACHE_MIN_BLOCK_INT = "patch.nocache_algo.blocksize";
		public const string RPC_SERVER_LOCALHOST_PORT_INT = "service.rpc-server.localhost.port";
		public const string RPC_SERVER_PORT_INT = "service.rpc-server.port";
		public const string SCHEDULER_DAYS_WARNING_INT = "scheduler.dayswarning";
		public const string SCHEDULER_TIME_INT = "scheduler.time";

		//String properties
		public const string BACKUP_CACHE_DIR_STR = "backup.cache.dir"; //path to cache directory
		public const string BACKUP_NO_COMPRESSION_FILTER_STR = "backup.nocompression.filter";
		public const string BACKUP_EXCLUSION_FILTERS_SPEC_STR = "backup.exclusion.filters.spec";
		public const string BACKUP_EXCLUSION_FOLDERS_SPEC_STR = "backup.exclusion.folders.spec";
		public const string BACKUP_SIZE = "backup.size";
		public const string BACKUP_TOBACKUP_DIR_STR = "backup.tobackup.dir";
		public const string CONNECTION_HTTP_PROXY_STR = "connection.http_proxy";
		public const string CONNECTION_HTTP_PROXY_PASS_STR = "connection.http_proxy_pass";
		public const string CONNECTION_HTTP_PROXY_USER_STR = "connection.http_proxy_user";
		public const string CONNECTION_SLAVE_NS_STR = "connection.slave_ns";
		public const string CONNECTION_SOCKS_PROXY_STR = "connection.socks_proxy";
		public const string CONNECTION_SOCKS_PROXY_PASS_STR = "connection.socks_proxy_pass";
		public const string CONNECTION_SOCKS_PROXY_USER_STR = "connection.socks_proxy_user";
		public const string DB_DIR_STR = "db.dir"; //path to the agent's databases directory
		public const string DR_DISK_BACKUP_PATH_STR = "dr.disk.backup.path";
		public const string DR_SERVER_ADDRESS_STR = "dr.server.backup.address";
		public const string DR_SERVER_RECOVER_ADDRESS_STR = "dr.server.recover.address";
		public const string LOCALE_LANG_CODE = "locale.lang.code";
		public const string LOG_DIR_STR = "log.dir";
		/// <summary>
		/// AdvancedPropertiesPage recognises exactly "FINE", "INFO" and "WARN" and maps them to
		/// combo entries 0, 1 and 2, with case-sensitive matching. Any other stored text leaves the
		/// combo unselected. Saving with nothing selected (index -1) leaves this entry untouched.
		/// </summary>
		public const string LOG_LEVEL = "log.level";
		public const string PATCH_DELTA_FILE_EXT_STR = "patch.delta.file.ext.str";
		public const string RESTORE_DEFAULT_PATH_STR = "restore.default.path";
		public const string RPC_PASSWD_STR = "service.rpc-server.pass";
		public const string RPC_SERVER_BIND_ADDR_STR = "service.rpc-server.address";
		public const string RPC_USER_NAME_STR = "service.rpc-server.user";
		/// <summary>
		/// Ends with a dot, as PLUGINS_ENABLED_UID_BOOL does.
		/// </summary>
		public const string SCHEDULER_SETTINGS = "scheduler.";
		/// <summary>
		/// The given table is wrapped by reference, not copied, so changes made through the
		/// accessors show up for every other holder of props, and the reverse.
		/// </summary>
		public AgentSettings(Hashtable props) : base(props) {}
	}
}
