using System;
using System.Threading;

namespace tests
{
    /// <summary>
    /// When tests.exe is run as a program: starts the console against a stand-in server whose
    /// sessions expire after a few seconds, logs in, lets the session expire and refreshes the
    /// storage view. The console is expected to end the process itself (exit code 1). With the
    /// argument "exit" it chooses File → Exit instead, after which the process must end. With
    /// "saving-hidden" it runs ConsoleTests.StorageSavingAsPercentageOffAtStartSteps.
    /// </summary>
    public static class SessionExpiryHost
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "exit")
                return Exit();
            if (args.Length > 0 && args[0] == "saving-hidden")
            {
                ConsoleApp.Start(null, savingAsPercentage: false);
                new ConsoleTests().StorageSavingAsPercentageOffAtStartSteps();
                Console.WriteLine("Saving  % shown again");
                return 0;
            }
            ConsoleApp app = ConsoleApp.Start(sessionTimeoutSeconds: 4);
            var tests = new ConsoleTests();
            tests.OnStartTheDefaultPlatformIsReconnectedOnceThePasswordIsGiven();
            ConsoleDriver ui = app.Driver;
            // the docked Diagnostics view polls the server while shown, which keeps the session alive
            ui.Diagnostics();
            for (int i = 0; i < 100 && ui.DiagnosticsActive(); i++)
                Thread.Sleep(100);
            Thread.Sleep(6000);
            string dialog = ui.Open("Tools", "Go to Account...");
            ui.Press(dialog, "...");
            ui.WaitForWindow("Search");
            ui.TypeKeys("Search", 0, "bluebird");
            ui.Press("Search", "Search");
            string expired = ui.WaitForNewWindowAfter("Search", dialog);
            Console.WriteLine(ui.Labels(expired));
            ui.Click(expired, "OK");
            // the console ends the process; still running after this is a failure
            Thread.Sleep(30000);
            return 0;
        }

        /// <summary>With "exit": logs in, chooses File → Exit and waits for the console's Main to end.</summary>
        private static int Exit()
        {
            ConsoleApp app = ConsoleApp.Start(null);
            new ConsoleTests().OnStartTheDefaultPlatformIsReconnectedOnceThePasswordIsGiven();
            app.Driver.Menu("File", "Exit");
            Console.WriteLine("File > Exit chosen");
            Console.WriteLine(app.Exited(10000) ? "Main ended" : "Main still running");
            return 0;
        }
    }
}
