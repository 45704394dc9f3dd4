// Stand-in for a backup agent (a device-side program, not available): the agents' answer to the
// console's discovery request on the LAN, from state kept in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PlatformServer;

/// <summary>
/// The agents' discovery: a datagram "command=RSVP\nreplyto=&lt;address&gt;\nport=&lt;port&gt;\n..."
/// to UDP port 34566 (a broadcast, or sent to this machine) is answered by every agent with one
/// datagram to replyto:port from 127.0.0.1, where the agents listen: NUL-terminated "key=value"
/// lines with what the console lists, shows in the agent's summary and restores from. Stand-ins
/// started together on one machine share the port, so each hears a broadcast.
/// </summary>
public static class AgentsDiscovery
{
    public const int Port = 34566;

    public static void Start(PlatformState state)
    {
        var socket = new UdpClient();
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try
        {
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine("Agent discovery is not answered: " + e.Message);
            return;
        }
        new Thread(() => Listen(state, socket)) { IsBackground = true }.Start();
    }

    private static void Listen(PlatformState state, UdpClient socket)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            Dictionary<string, string> request = Encoding.ASCII.GetString(socket.Receive(ref from)).Split('\n')
                .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2).GroupBy(pair => pair[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            if (request.GetValueOrDefault("command") != "RSVP" || !IPAddress.TryParse(request.GetValueOrDefault("replyto"), out IPAddress replyTo)
                || !int.TryParse(request.GetValueOrDefault("port"), out int port))
            {
                continue;
            }
            try
            {
                List<string> answers;
                lock (state)
                {
                    answers = AgentsApi.Agents(state).Agents.Values.Select(agent => Answer(state, agent)).ToList();
                    state.CallLog.Add(new CallRecord(DateTime.UtcNow, null, "RSVP " + replyTo + ":" + port, "OK"));
                }
                Console.WriteLine("CALL - RSVP {0}:{1} OK", replyTo, port);
                // sent from the address the agents listen on, which the console connects to
                using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                foreach (byte[] answer in answers.Select(a => Encoding.ASCII.GetBytes(a + "\0")))
                {
                    sender.Send(answer, answer.Length, new IPEndPoint(replyTo, port));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Agent discovery from " + from + " not answered: " + e.Message);
            }
        }
    }

    /// <summary>An agent's answer: its listener, its account (as the account server has it), its version and its selection.</summary>
    private static string Answer(PlatformState state, AgentState agent)
    {
        var groups = state.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));
        BackupGroup group = state.Seed.Groups.First(g => AgentState.Same(g.GroupPath, agent.Seed.Group));
        GroupAccountRecord account = groups.Account(group, group.Accounts.First(a => AgentState.Same(a.Guid, agent.Guid)));
        List<string> selected = agent.SelectedFiles();
        var answer = new Dictionary<string, object>
        {
            ["host"] = agent.Seed.Name, ["group"] = agent.Seed.Group, ["account"] = agent.Seed.Account,
            ["rpcport"] = state.ServerNamed(agent.Seed.Name).Port, ["nsip"] = "127.0.0.1:" + state.Port,
            ["appver"] = agent.Seed.Version, ["build"] = agent.Seed.Build, ["os"] = agent.Seed.Os, ["os.version"] = "",
            ["guid"] = agent.Guid, ["fsIP"] = account.FsIpOverride ?? account.FsIP,
            ["client"] = account.Licences.Contains(3) ? "ESE" : account.Licences.Contains(0) ? "DL" : "SE",
            ["acclimit"] = account.Limit, ["dataselected"] = selected.Sum(f => agent.Files[f] * 1024L), ["filesselected"] = selected.Count,
            ["accusage"] = (account.DataProtected * 100.0 / (account.Limit * 1048576L)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            ["arccount"] = agent.Backups.Count, ["plugins"] = ""
        };
        return string.Join("\n", answer.Select(pair => pair.Key + "=" + pair.Value)) + "\n";
    }
}
