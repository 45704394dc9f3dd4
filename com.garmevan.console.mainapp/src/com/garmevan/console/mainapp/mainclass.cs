/*
 * Entry point: it reads the tenant-user beta switch before FeatureFlags is built from the args,
 * and sets up telemetry only when both AppSettings keys are non-blank. It then either uninstalls
 * or hands the args to FrameworkContext and loads plugins from the executable's base directory.
 * The uninstall path silently runs InstantData.exe in each subfolder of the InstantData folder and
 * waits for each one. It then deletes that folder and the settings folder and returns without
 * loading plugins. All uninstall errors are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using com.garmevan.console.common;
using com.garmevan.console.common.Telemetry;
using com.garmevan.console.framework;
using System.Configuration;
using System.Diagnostics;

namespace com.garmevan.console.mainapp
{
    class MainClass
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Process the beta argument from command line BEFORE FeatureFlags is initialized
            SetCapabilityAllowBetaFromCommandlineArgs(Capabilities.AuthTenantUsers, args);

            // Initialize FeatureFlags with command-line args
            FeatureFlags.Instance = new FeatureFlags(args);

            // Initialize telemetry configuration from AppSettings
            string instrumentationKey = ConfigurationManager.AppSettings["TelemetryInstrumentationKey"];
            string apiKey = ConfigurationManager.AppSettings["TelemetryApiKey"];

            // If either key is missing or whitespace, telemetry configuration is skipped entirely.
            if (!string.IsNullOrWhiteSpace(instrumentationKey) && !string.IsNullOrWhiteSpace(apiKey))
            {
                TelemetryHelper.InitializeConfiguration(instrumentationKey, apiKey);
            }

            // Matches only a whole argument equal to "-uninstall", case-sensitive.
            if (args.Contains("-uninstall"))
            {
                try
                {
                    string settingsFolder = MyClass.GetResourceString("SettingsFolder");
                    string instantDataSettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), settingsFolder);
                    // The InstantData root sits beside the settings folder under the same parent,
                    // e.g. a SettingsFolder of "X\Settings" gives AppData\X\InstantData.
                    string instantDataRootFolder = Path.Combine(Path.GetDirectoryName(instantDataSettingsFolder), "InstantData");

                    if (Directory.Exists(instantDataRootFolder))
                    {
                        // Find instances of InstantData.exe
                        string[] instantDataProviders = Directory.GetDirectories(instantDataRootFolder);

                        foreach (var instantDataProvider in instantDataProviders)
                        {
                            var instantDataProviderExe = Path.Combine(instantDataProvider, "InstantData.exe");

                            if (File.Exists(instantDataProviderExe))
                            {
                                try
                                {
                                    // The "runas" verb asks Windows to run the uninstaller
                                    // elevated, and the arguments keep it silent.
                                    Process instantDataUninstallProcess = new Process
                                    {
                                        StartInfo =
                                    {
                                        FileName = instantDataProviderExe,
                                        Verb = "runas",
                                        Arguments = "-Uninstall -Silent"
                                    },
                                    };

                                    // start InstantData silently
                                    instantDataUninstallProcess.Start();
                                    // Waiting keeps the uninstallers one at a time and ensures
                                    // they finish before their folders are deleted below.
                                    instantDataUninstallProcess.WaitForExit();
                                }
                                catch (Exception)
                                {
                                    /*Dont handle*/
                                }
                            }
                        }
                    }

                    // Delete Settings and InstantData folders
                    DeleteDirectory(instantDataSettingsFolder, true);
                    // This runs after the uninstallers exit, so their files are no longer in use.
                    DeleteDirectory(instantDataRootFolder, true);
                }
                catch (Exception)
                {
                    /*Dont handle*/
                }

                // Returning here means an uninstall run never loads plugins.
                return;
            }

            FrameworkContext.Args = args;
            string path = AppDomain.CurrentDomain.BaseDirectory;
            PluginLoader loader = new PluginLoader();
            loader.load(path);
        }

        #region Helpers
        static void SetCapabilityAllowBetaFromCommandlineArgs(Capability capability, string[] args)
        {
            // The beta flag is set to true or false on every start, e.g. a beta key "k" is enabled
            // only when "-k" appears among the args.
            capability.SetAllowBeta(args.Contains($"-{capability.GetBetaKey()}"));
        }

        /// <summary>
        /// With recursive false, the folder must have no subdirectories, because the final
        /// non-recursive Directory.Delete fails on a non-empty folder. A missing path is a no-op.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive = false)
        {
            // Check if the directory exists
            if (!Directory.Exists(path))
            {
                return;
            }

            // If recursive, delete subdirectories first
            if (recursive)
            {
                var subDirs = Directory.GetDirectories(path);
                foreach (var subDir in subDirs)
                {
                    // Depth-first recursion empties each child before its parent is deleted.
                    DeleteDirectory(subDir, true);
                }
            }

            // Remove read-only attributes from files
            var files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // XOR clears the read-only bit here because it is known to be set. Otherwise
                    // File.Delete would fail on a read-only file.
                    File.SetAttributes(file, attributes ^ FileAttributes.ReadOnly);
                }
                File.Delete(file);
            }

            // Delete the directory
            Directory.Delete(path);
        }
        #endregion Helpers
    }
}
