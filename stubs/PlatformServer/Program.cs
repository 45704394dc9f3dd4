// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Net;
using System.Security.Authentication;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace PlatformServer;

/// <summary>
/// Start: PlatformServer --port n [--seed file] [--cert pfx] [--cert-pem pem]. Listens with HTTPS
/// (TLS 1.2) on 127.0.0.1 only; seed, pfx and pem default to files beside the program.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        Dictionary<string, string> options;
        try
        {
            options = ParseOptions(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: PlatformServer --port <n> [--seed <file>] [--cert <pfx path>] [--cert-pem <pem path>]");
            return 2;
        }
        string baseDir = AppContext.BaseDirectory;
        int port = int.Parse(options["--port"]);
        Seed seed = Seed.Load(options.GetValueOrDefault("--seed") ?? Path.Combine(baseDir, "seed.json"));
        var certificate = Certificates.LoadOrCreate(
            options.GetValueOrDefault("--cert") ?? Path.Combine(baseDir, "platform-cert.pfx"),
            options.GetValueOrDefault("--cert-pem") ?? Path.Combine(baseDir, "platform-cert.pem"));

        var state = new PlatformState(seed, port);
        var xmlRpc = new XmlRpcMethods();
        var rest = new RestRoutes();
        // Every area is a static class with Register(XmlRpcMethods, RestRoutes) that adds its calls.
        foreach (var register in typeof(Program).Assembly.GetTypes()
                     .Select(t => t.GetMethod("Register", new[] { typeof(XmlRpcMethods), typeof(RestRoutes) }))
                     .Where(m => m != null && m.IsStatic))
        {
            register.Invoke(null, new object[] { xmlRpc, rest });
        }
        var dispatcher = new Dispatcher(state, xmlRpc, rest);

        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = baseDir });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        AgentsApi.AddServers(seed);
        foreach (ServerSeed server in seed.Servers.Where(s => s.Port == 0))
        {
            server.Port = FreePort();
        }
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (int listenPort in seed.Servers.Select(s => s.Port).Prepend(port))
            {
                kestrel.Listen(IPAddress.Loopback, listenPort, listen =>
                {
                    listen.Protocols = HttpProtocols.Http1;
                    listen.UseHttps(https =>
                    {
                        https.ServerCertificate = certificate;
                        https.SslProtocols = SslProtocols.Tls12;
                    });
                });
            }
        });
        WebApplication app = builder.Build();
        app.Run(dispatcher.HandleAsync);

        await app.StartAsync();
        AgentsDiscovery.Start(state);
        foreach (ServerSeed server in seed.Servers)
        {
            Console.WriteLine("{0} server {1} listening on https://{2}", server.Kind, server.Name, server.Address);
        }
        Console.WriteLine("PlatformServer listening on https://127.0.0.1:" + port);
        await app.WaitForShutdownAsync();
        return 0;
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return free;
    }

    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        string[] known = { "--port", "--seed", "--cert", "--cert-pem" };
        var options = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (!known.Contains(args[i]) || i + 1 >= args.Length)
            {
                throw new ArgumentException("Unknown option or missing value: " + args[i]);
            }
            options[args[i]] = args[i + 1];
        }
        if (!options.TryGetValue("--port", out string port) || !int.TryParse(port, out _))
        {
            throw new ArgumentException("--port <n> is required");
        }
        return options;
    }
}
