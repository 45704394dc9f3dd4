using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace tests
{
    /// <summary>
    /// The stand-in platform server (stubs/PlatformServer) started for the tests on a free loopback
    /// port, with its certificate trusted by Mono for this user (cert-sync, as the README's start does).
    /// </summary>
    public sealed class PlatformServerProcess : IDisposable
    {
        public static readonly string ServerDir = Path.GetFullPath(Path.Combine(Program.BinDir, "..", "stubs", "PlatformServer", "bin"));
        public int Port { get; private set; }
        private Process process;
        private readonly ManualResetEventSlim listening = new ManualResetEventSlim();

        /// <param name="sessionTimeoutSeconds">when given, a copy of the seed with this session timeout is used</param>
        /// <param name="tenants">false: a copy of the seed without the tenant users' capability is used</param>
        public PlatformServerProcess(int? sessionTimeoutSeconds = null, bool tenants = true)
        {
            string seed = Path.Combine(ServerDir, "seed.json");
            if (sessionTimeoutSeconds != null || !tenants)
            {
                string text = File.ReadAllText(seed);
                if (sessionTimeoutSeconds != null)
                    text = text.Replace("\"SessionTimeoutSeconds\": 1800", "\"SessionTimeoutSeconds\": " + sessionTimeoutSeconds);
                if (!tenants)
                    text = text.Replace("\"AuthTenantUsers\", ", "");
                seed = Path.Combine(Program.TempFolder(), "seed.json");
                File.WriteAllText(seed, text);
            }
            // a free port may be taken by another server starting at the same time: then it ends and
            // is started again on another
            for (int attempt = 1; !Start(seed); attempt++)
                if (attempt == 3)
                    throw new TimeoutException("The stand-in platform server did not start");
            // where Mono trusts an earlier certificate of the same name, cert-sync's first run only
            // takes that one out, and its second puts this one in
            for (int run = 0; run < 2; run++)
                Process.Start(new ProcessStartInfo("cert-sync", $"--quiet --user \"{Path.Combine(ServerDir, "platform-cert.pem")}\"") { UseShellExecute = false }).WaitForExit();
            // the server ends with the tests, also when a run stops before the console exits
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Dispose();
        }

        private bool Start(string seed)
        {
            Port = FreePort();
            lock (servers) servers.Clear();
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(ServerDir, "PlatformServer.dll")}\" --port {Port} --seed \"{seed}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // the server watches no files; without polling each one would take inotify instances
            start.EnvironmentVariables["DOTNET_USE_POLLING_FILE_WATCHER"] = "1";
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                if (e.Data.StartsWith("PlatformServer listening"))
                    listening.Set();
                else if (e.Data.Contains(" listening on https://"))
                    lock (servers) servers.Add(e.Data.Split(' ')); // "<Kind> server <Name> listening on https://<address>"
                else if (e.Data.StartsWith("CALL "))
                    lock (calls) calls.Add(e.Data.Substring(5));
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int waited = 0; waited < 60000 && !process.HasExited; waited += 200)
                if (listening.Wait(200))
                    return true;
            Dispose();
            return false;
        }

        public string Address => "127.0.0.1:" + Port;

        private readonly System.Collections.Generic.List<string> calls = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string[]> servers = new System.Collections.Generic.List<string[]>();

        /// <summary>The addresses ("127.0.0.1:port") a server of the seed's "Servers" answers at, in the seed's order.</summary>
        public string[] ServerAddresses(string name)
        {
            lock (servers) return servers.Where(s => s.Length == 6 && s[2] == name).Select(s => s[5].Substring("https://".Length)).ToArray();
        }

        /// <summary>The calls the server has answered so far, as "user call outcome".</summary>
        public string[] Calls { get { lock (calls) return calls.ToArray(); } }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
