/*
 * Keeps the console's options as one object whose public fields XmlSerializer writes to
 * settings.xml, with the saved server list stored apart in servers.xml. AppDataDir resolves the
 * folder, Instance loads both files on first access and hands the servers to AccountServerManager,
 * and Save writes both back through a temporary file. Read and Save log failures instead of
 * throwing, so a missing or broken file just means defaults. Set AppDataDir before anything
 * touches Instance, because the loaded object is cached and never reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Serialization;
using NLog;

namespace com.garmevan.console.common
{
    /// <summary>
    /// The console's options, window layout and saved servers. The options are kept in
    /// settings.xml and the server list in servers.xml, both in the settings folder
    /// (AppDataDir); Instance loads them on first use and Save writes them back.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Shared by Save and Read, which log their failures here instead of passing them to the
        /// caller.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string SettingsFileName = "settings.xml";
        private const string ServersFileName = "servers.xml";

        private static AppSettings instance;
        private static string appDataDir;

        /// <summary>
        /// The settings folder. A relative name (as the branding gives) is taken under the user's
        /// application data folder; by default it is the application's SettingsFolder resource.
        /// </summary>
        public static string AppDataDir
        {
            // The first read falls back to the branding's folder name and caches the result, so
            // later changes to the resource have no effect.
            get { return appDataDir ?? (appDataDir = ApplicationDataPath(DefaultSettingsFolder())); }
            // Path.Combine returns a rooted second argument unchanged, so an absolute folder is
            // used as it is, while a name like "Console" lands under ApplicationData.
            set { appDataDir = ApplicationDataPath(value); }
        }

        public static AppSettings Instance
        {
            get { return instance ?? (instance = Load()); }
        }

        /// <summary>
        /// These helpers go through Instance, so the first call loads the settings files, and what
        /// they store in windowLayouts is written to settings.xml by Save like any other public
        /// field.
        /// </summary>
        public static bool IsLayoutStored(Gtk.Window window)
        {
            return Instance.windowLayouts.IsLayoutStored(window);
        }

        public static bool RestoreLayout(Gtk.Window window)
        {
            return Instance.windowLayouts.RestoreLayout(window);
        }

        public static void SaveLayout(Gtk.Window window)
        {
            Instance.windowLayouts.SaveLayout(window);
        }

        // connection
        public ProxyType proxyType = ProxyType.Auto;
        /// <summary>
        /// XmlSerializer fills only the elements present in settings.xml, so the initial values on
        /// these fields are the defaults for anything the file lacks.
        /// </summary>
        public string proxyHost;
        public int proxyPort = 8080;
        public bool proxyByPassLocal = true;
        public string proxyUsername;
        public string proxyPassword;
        public LoginBrowser loginBrowser = LoginBrowser.SystemDefault;
        public bool reconnectOnStartUp = true;
        public string defaultNameServer;
        public string defaultView;
        public List<AgentModel> AgentModels = new List<AgentModel>();
        public FriendlyNames friendlyNames = new FriendlyNames();

        // main window and docked views
        public bool mainMaximised;
        public int mainX;
        public int mainY;
        public int mainWidth = 1024;
        public int mainHeight = 768;
        public int helpPanelWidth = 250;
        public bool helpPanelVisible;
        public int fixedPluginsHeight;
        public bool dockViewsVertically;
        public string dockSizes;
        public List<string> hiddenDockedViews = new List<string>();
        public WindowLayouts windowLayouts = new WindowLayouts();

        // toolbars
        public Gtk.ToolbarStyle toolbarStyle = Gtk.ToolbarStyle.Both;
        public Gtk.IconSize toolbarSize = Gtk.IconSize.LargeToolbar;
        public Gtk.ToolbarStyle smallToolbarStyle = Gtk.ToolbarStyle.Icons;
        public Gtk.IconSize smallToolbarSize = Gtk.IconSize.SmallToolbar;

        // display
        public string gridLinesColor = "#F0F0F0";
        public string daysBackupWarningColor = "#FF8000";
        public string percAccountLimitColor = "#C00000";
        public string disabledGroupColor = "#808080";
        public string disabledUserColor = "#A0A0A0";
        public string overLimitColor = "#FF0000";
        public string seRightsColor = "#0000C0";
        public string animationColor = "#4060A0";
        public string animationStyle = "Default";
        public int daysWarning = 7;
        public int accLimitWarning = 90;
        public int sortColumnID;
        public Gtk.SortType sortOrder = Gtk.SortType.Ascending;
        public PluginDisplay pluginDisplay = PluginDisplay.MultipleLines;
        public bool displayStoragePercentages = true;
        public bool backupOperator;

        // reports
        public bool reportLastEmailSave;
        public string reportLastEmailFrom;
        public string reportLastEmailTo;
        public string reportLastEmailCc;

        // column layouts
        public TreeSettings groupSpecificTree = new TreeSettings();
        public TreeSettings groupSummaryTree = new TreeSettings();
        public TreeSettings groupSpecificTreeCustomFields = new TreeSettings();
        public TreeSettings progressTree = new TreeSettings();
        public TreeSettings reportTemplateColumns = new TreeSettings();
        public TreeSettings reportRequestColumns = new TreeSettings();

        /// <summary>
        /// Writes the settings and the account server list into the settings folder.
        /// </summary>
        public void Save()
        {
            // Any failure, including one while writing the second file, is logged and swallowed,
            // so the caller cannot tell whether the save succeeded.
            try
            {
                Directory.CreateDirectory(AppDataDir);
                // settings.xml is written before servers.xml, so a failure on the servers leaves
                // the new settings saved beside the old server list.
                Write(Path.Combine(AppDataDir, SettingsFileName), this);
                var servers = new List<AccountServerInfo>();
                foreach (AccountServerInfo server in AccountServerManager.Instance)
                    servers.Add(server);
                Write(Path.Combine(AppDataDir, ServersFileName), servers);
            }
            catch (Exception e)
            {
                logger.Error(e, "Saving the settings failed");
            }
        }

        private static AppSettings Load()
        {
            // A missing or unreadable settings.xml yields a fresh object that carries the field
            // defaults.
            AppSettings settings = Read<AppSettings>(Path.Combine(AppDataDir, SettingsFileName)) ?? new AppSettings();
            List<AccountServerInfo> servers = Read<List<AccountServerInfo>>(Path.Combine(AppDataDir, ServersFileName));
            // Servers from the file are added only when the manager is still empty, so servers
            // already registered are neither duplicated nor replaced.
            if (servers != null && AccountServerManager.Instance.Count == 0)
                servers.ForEach(server => AccountServerManager.Instance.Add(server));
            return settings;
        }

        private static void Write<T>(string path, T value)
        {
            // Serializing into a .tmp file first means an exception during serialization leaves
            // the existing file untouched.
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            // File.Move throws when the target exists, so the old file is deleted just before the
            // move.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        private static T Read<T>(string path) where T : class
        {
            // Returns null for a missing file without logging, and for a corrupt one after
            // logging; both callers treat null as "use defaults" or "nothing to add".
            if (!File.Exists(path))
                return null;
            try
            {
                using (var stream = File.OpenRead(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (Exception e)
            {
                logger.Error(e, "Reading {0} failed", path);
                return null;
            }
        }

        private static string ApplicationDataPath(string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
        }

        private static string DefaultSettingsFolder()
        {
            try
            {
                Assembly entry = Assembly.GetEntryAssembly();
                // Reads the SettingsFolder string from the entry assembly's
                // mainapp.Properties.Resources; with no entry assembly or an empty value, the
                // default below applies.
                string folder = entry == null ? null : new ResourceManager("mainapp.Properties.Resources", entry).GetString("SettingsFolder");
                if (!string.IsNullOrEmpty(folder))
                    return folder;
            }
            catch (MissingManifestResourceException)
            {
            }
            // Used when the resource is missing, empty, or its resource set cannot be found.
            return "Console";
        }
    }
}
