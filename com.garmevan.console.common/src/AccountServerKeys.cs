/*
 * Defines the setting names exchanged with an account server and the fixed key lists used to
 * request or send groups of them. The string constants are the wire names matched by the mapper's
 * handler table and by its Servers and Regions branches, so changing a value changes what is sent
 * and recognised. The static arrays bundle these names, together with some from ServerKeys, into
 * the sets handed out through the getter-only properties at the end.
 */
namespace com.garmevan.console.common
{
    public class AccountServerKeys : ServerKeys
    {
        public const string Activation = "Activation";

        public const string ActivationKey = "ActivationKey";

        public const string AdvertURL = "AdvertURL";
        
        public const string AutoUpdateBackupClient = "AutoUpdateBackupClient";

        public const string GetLatestClientUpdatesFromLS = "GetLatestClientUpdatesFromLS";

        public const string GetLatestSPUpdatesFromLS = "GetLatestSPUpdatesFromLS";

        public const string NotifyOfLatestSPUpdates = "NotifyOfLatestSPUpdates";
        
        public const string CreateIPFilter = "CreateIPFilter";

        public const string CurClientVersion = "CurClientVersion";

        public const string GroupAdminIPFilter = "GroupAdminIPFilter";

        public const string GroupLockPassword = "GroupLockPassword";

        public const string GroupMessage = "GroupMessage";

        public const string MasterAdminName = "MasterAdminName";

        public const string MaxThreads = "MaxThreads";

        public const string NotifyFromAddress = "NotifyFromAddress";

        public const string NotifyToAddress = "NotifyToAddress";

        public const string Slave = "Slave";

        public const string SlaveNS = "SlaveNS";

        /// <summary>
        /// The constant name and the wire value differ (FS against SS), as they also do for
        /// SmtpFSDownReport. Only the string value travels, so code that compares keys must use the
        /// constant, not text spelled from the identifier.
        /// </summary>
        public const string SmtpFSDiskSpaceReport = "SmtpSSDiskSpaceReport";

        public const string SmtpFSDownReport = "SmtpSSDownReport";

        public const string SmtpGroupExpiryReport = "SmtpGroupExpiryReport";

        public const string SmtpLicenceReport = "SmtpLicenceReport";

        public const string SmtpMirrorDoneReport = "SmtpMirrorDoneReport";

        public const string SMTPNotifications = "SMTPNotifications";

        public const string SmtpOverviewReport = "SmtpOverviewReport";

        public const string SMTPsettings = "SMTPsettings";

        public const string SmtpSPExpiryReport = "SmtpSPExpiryReport";

        public const string SmtpSPUpdateAvailableReport = "SmtpSPUpdateAvailableReport";

        public const string UniqueNames = "UniqueNames";

        public const string UpdateFile = "UpdateFile";

        public const string UpdateSearchPath = "UpdateSearchPath";

        public const string UpdateURL = "UpdateURL";

        public const string UseCRL = "UseCRL";

        public const string UpdateCRLFromLS = "UpdateCRLFromLS";

        public const string DbBackupServer = "DbBackupServer";

        public const string Servers = "Servers";
        
        public const string Regions = "Regions";

        public const string PlatformUpdateEnabled = "PlatformUpdateEnabled";
        
        public const string PlatformUpdateReleaseType = "PlatformUpdateReleaseType";
        
        public const string PlatformUpdateAction = "PlatformUpdateAction";
        
        public const string DownloadConsoleInstaller = "DownloadConsoleInstaller";
        
        public const string PlatformUpdateEmailAddress = "PlatformUpdateEmailAddress";

        /// <summary>
        /// General key list: base-server keys, account settings, the literal "cert", and the
        /// Servers and Regions arrays. When this list is passed to MapToXmlRpcStruct, its order is
        /// the order in which members are emitted.
        /// </summary>
        private static readonly string[] keys =
        {
            ServerKeys.ServerGuid,
            ServerKeys.IPList,
            MasterAdminName,
            GroupMessage,
            AdvertURL,
            ServerKeys.Bindings,
            UseCRL,
            UpdateCRLFromLS,
            ServerKeys.Version,
            ServerKeys.Platform,
            ServerKeys.Processor,
            Activation,
            "cert",
            UpdateSearchPath,
            AutoUpdateBackupClient,
            ActivationKey,
            NotifyFromAddress,
            NotifyToAddress,
            DbBackupServer,
            Servers,
            GetLatestClientUpdatesFromLS,
            PlatformUpdateEnabled,
            PlatformUpdateReleaseType,
            PlatformUpdateAction,
            DownloadConsoleInstaller,
            PlatformUpdateEmailAddress,
            Regions,
        };
        
        /// <summary>
        /// Holds the same entries as keys, in the same order, but as a separate array, so this set
        /// can change without affecting the general one.
        /// </summary>
        private static readonly string[] storageAdminKeys =
        {
            ServerKeys.ServerGuid,
            ServerKeys.IPList,
            MasterAdminName,
            GroupMessage,
            AdvertURL,
            ServerKeys.Bindings,
            UseCRL,
            UpdateCRLFromLS,
            ServerKeys.Version,
            ServerKeys.Platform,
            ServerKeys.Processor,
            Activation,
            "cert",
            UpdateSearchPath,
            AutoUpdateBackupClient,
            ActivationKey,
            NotifyFromAddress,
            NotifyToAddress,
            DbBackupServer,
            Servers,
            GetLatestClientUpdatesFromLS,
            PlatformUpdateEnabled,
            PlatformUpdateReleaseType,
            PlatformUpdateAction,
            DownloadConsoleInstaller,
            PlatformUpdateEmailAddress,
            Regions,
        };
        
        /// <summary>
        /// SMTP header keys, kept apart from the individual report keys below.
        /// </summary>
        private static readonly string[] reportHeaderKeys =
        {
            SMTPsettings,
            SMTPNotifications,
        };


        /// <summary>
        /// Individual SMTP report settings. Because the constants are used, two of these entries
        /// carry SS wire values.
        /// </summary>
        private static readonly string[] reportKeys =
        {
            SmtpOverviewReport,
            SmtpLicenceReport,
            SmtpFSDiskSpaceReport,
            SmtpMirrorDoneReport,
            SmtpSPExpiryReport,
            SmtpGroupExpiryReport,
            SmtpFSDownReport
        };

        /// <summary>
        /// Each getter returns the stored array itself, not a copy, so a caller that writes into it
        /// changes the list for every later caller.
        /// </summary>
        public static string[] StorageAdminKeys
        {
            get { return storageAdminKeys; }
        }

        public static string[] Keys
        {
            get { return keys; }
        }

        public static string[] ReportHeaderKeys
        {
            get { return reportHeaderKeys; }
        }


        public static string[] ReportKeys
        {
            get { return reportKeys; }
        }
    }
}
