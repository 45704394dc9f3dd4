using System;
using System.IO;
using System.Linq;

namespace tests
{
    /// <summary>
    /// Stands in for the system's browser while the console runs: an xdg-open first on the PATH
    /// that only records the address it is asked to open.
    /// </summary>
    public sealed class BrowserStandIn
    {
        private readonly string record;

        public BrowserStandIn()
        {
            string dir = Program.TempFolder();
            record = Path.Combine(dir, "opened.txt");
            string script = Path.Combine(dir, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> '" + record + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>The addresses opened so far.</summary>
        public string[] Opened => File.Exists(record) ? File.ReadAllLines(record).Where(l => l.Length > 0).ToArray() : new string[0];
    }
}
