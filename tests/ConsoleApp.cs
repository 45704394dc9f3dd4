using System;
using System.IO;
using System.Threading;

namespace tests
{
    /// <summary>
    /// The console started as `mono Console.exe` would start it: its Main runs on its own thread in
    /// an application domain whose base folder is bin/, with its settings in a folder of the
    /// test's own. A ConsoleDriver made inside that domain works its windows.
    /// </summary>
    public sealed class ConsoleApp
    {
        private static ConsoleApp instance;
        public readonly string SettingsDir;
        public readonly PlatformServerProcess Server;
        public readonly BrowserStandIn Browser;
        public readonly ConsoleDriver Driver;
        private readonly AppDomain domain;
        private readonly Thread main;

        /// <summary>True once the console's Main has returned.</summary>
        public bool Exited(int milliseconds) => main.Join(milliseconds);

        /// <summary>True while a started console has not ended.</summary>
        public static bool Running
        {
            get
            {
                lock (typeof(ConsoleApp))
                    return instance != null && !instance.Exited(0);
            }
        }

        public static ConsoleApp Instance
        {
            get
            {
                lock (typeof(ConsoleApp))
                    return instance ?? (instance = new ConsoleApp(null));
            }
        }

        /// <summary>
        /// Starts the console (once a process) against a server whose sessions expire after the
        /// given time, with Saving as Percentage on or off in its settings.
        /// </summary>
        public static ConsoleApp Start(int? sessionTimeoutSeconds, bool savingAsPercentage = true)
        {
            lock (typeof(ConsoleApp))
                return instance = new ConsoleApp(sessionTimeoutSeconds, savingAsPercentage);
        }

        private ConsoleApp(int? sessionTimeoutSeconds, bool savingAsPercentage = true)
        {
            Server = new PlatformServerProcess(sessionTimeoutSeconds);
            SettingsDir = Program.TempFolder();
            Browser = new BrowserStandIn();
            var setup = new AppDomainSetup
            {
                ApplicationBase = Program.BinDir,
                ConfigurationFile = Path.Combine(Program.BinDir, "Console.exe.config")
            };
            domain = AppDomain.CreateDomain("console", null, setup);
            Driver = (ConsoleDriver)domain.CreateInstanceAndUnwrap(typeof(ConsoleDriver).Assembly.FullName, typeof(ConsoleDriver).FullName);
            // the settings of an earlier run: the stand-in server is the default connection, to be
            // reconnected on start
            Driver.PrepareSettings(SettingsDir, Server.Port, savingAsPercentage);
            // started as `mono Console.exe OverrideSSIP`, which offers the accounts' storage-server address override
            main = new Thread(() => domain.ExecuteAssembly(Path.Combine(Program.BinDir, "Console.exe"), new[] { "OverrideSSIP" })) { IsBackground = true };
            main.Start();
            Driver.WaitForMainWindow();
        }
    }
}
