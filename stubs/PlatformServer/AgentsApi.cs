// Stand-in for a backup agent (a device-side program, not available): a plain replacement that
// answers the agent's XML-RPC calls the console's agent jobs make, from state kept in memory.
using System.Text;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// The backup agents of the seed's "Agents" section, each played on a listener of its own at
/// /RPC2 (service.* and selection.* calls), and the file server's backupclient.* calls on the
/// storage servers, which list an account's stored backups for a restore. Callers of an agent log
/// in with the agent's own user and password, with a remote session of the account server
/// ("remotesid_&lt;id&gt;" as user and password) or with a console user's credentials; callers
/// of backupclient.* with the account guid and the account's key. selection.* calls need the
/// session id from service.login, else they fail with a SessionExpiredException fault.
/// </summary>
public static class AgentsApi
{
    public const string Kind = "Agent";
    public const int AgentFault = 20;

    /// <summary>Adds a server of kind "Agent" for each seeded agent, so that it gets a listener.</summary>
    public static void AddServers(Seed seed)
    {
        foreach (AgentSeed agent in seed.Section<AgentsSeed>("Agents").Agents)
        {
            seed.Servers.Add(new ServerSeed { Name = agent.Name, Kind = Kind, Port = agent.Port });
        }
    }

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        void Agent(string method, Func<XmlRpcCall, AgentState, object> handler) =>
            methods.AddOwnAuth(Kind, method, call => handler(call, Authorized(call)));
        void Selection(string method, Func<XmlRpcCall, AgentState, object> handler) =>
            Agent(method, (call, agent) => agent.HasSession(call.Arg<int>(0)) ? handler(call, agent)
                : throw new XmlRpcFault(AgentFault, "com.backup.SessionExpiredException: no such session"));

        Agent("service.login", (call, agent) => agent.Login());
        Agent("service.getAccountSettings", (call, agent) => new XmlRpcStruct
        {
            ["accountname"] = agent.Seed.Account, ["groupname"] = agent.Seed.Group, ["accountGuid"] = agent.Guid, ["key"] = agent.Seed.Key
        });
        Agent("service.getAppDescriptor", (call, agent) =>
            $"<descriptor><app title=\"{agent.Seed.Title}\" version=\"{agent.Seed.Version}\" build=\"{agent.Seed.Build}\" servicepack=\"\"/><vminfo os=\"{agent.Seed.Os}\"/></descriptor>");
        Agent("service.hasMultipleBackupSets", (call, agent) => false);
        Agent("service.getUserSettings", (call, agent) => Struct(agent.Settings));
        Agent("service.setUserSettings", (call, agent) =>
        {
            foreach (var pair in Strings(call.Arg<XmlRpcStruct>(0)))
            {
                agent.Settings[pair.Key] = pair.Value;
            }
            return true;
        });
        Agent("service.getAllSettings", (call, agent) => new XmlRpcStruct
        {
            ["usersettings"] = Struct(agent.Settings), ["systemsettings"] = Struct(agent.SystemSettings), ["excluded"] = agent.Excluded.ToArray()
        });
        Agent("service.setAllSettings", (call, agent) =>
        {
            XmlRpcStruct all = call.Arg<XmlRpcStruct>(0);
            agent.Settings = Strings(all["usersettings"] as XmlRpcStruct);
            agent.SystemSettings = Strings(all["systemsettings"] as XmlRpcStruct);
            agent.Excluded = ((all["excluded"] as Array) ?? Array.Empty<object>()).Cast<object>().Select(e => e.ToString()).ToList();
            return true;
        });
        Agent("service.clearCache", (call, agent) => "Cache cleared");
        Agent("service.startBackup", (call, agent) => agent.Start(AgentState.BackingUp, agent.SelectedFiles(), Now()));
        Agent("service.stopBackup", (call, agent) => agent.Stop(AgentState.BackingUp));
        Agent("service.stopRestore", (call, agent) => agent.Stop(AgentState.Restoring));
        Agent("service.getServiceStatusBean", (call, agent) =>
        {
            agent.Advance(DateTime.Now);
            return new XmlRpcStruct
            {
                ["taskID"] = agent.TaskId, ["taskCurrentPos"] = agent.TaskPosition, ["taskMaximum"] = agent.TaskFiles.Count,
                ["messageCount"] = agent.Messages.Count, ["submessage"] = agent.SubMessage
            };
        });
        Agent("service.getMessage", (call, agent) => call.Arg<int>(0) < agent.Messages.Count ? agent.Messages[call.Arg<int>(0)]
            : throw new XmlRpcFault(AgentFault, "No message " + call.Arg<int>(0)));
        Agent("service.getLastError", (call, agent) => new XmlRpcStruct
        {
            ["code"] = agent.LastErrors.Count, ["summary"] = new XmlRpcStruct { ["errors"] = agent.LastErrors.ToArray() }
        });
        Agent("service.startRestoreListener", StartRestore);
        Agent("service.getLogfileList", (call, agent) => agent.Logs.Select(l => new XmlRpcStruct
        {
            ["name"] = l.Name, ["date"] = l.Date, ["size"] = (l.Text.Length + 1023) / 1024
        }).ToArray());
        Agent("service.getLogfileSummary", (call, agent) =>
        {
            AgentLog log = Log(agent, call.Arg<string>(0));
            return new XmlRpcStruct
            {
                ["errors"] = log.Lines.Where(l => l.StartsWith("Error")).ToArray(),
                ["warnings"] = log.Lines.Where(l => l.StartsWith("Warning")).ToArray(),
                ["lastLines"] = log.Lines.TakeLast(5).ToArray()
            };
        });
        Agent("service.getLogfile", (call, agent) => Log(agent, call.Arg<string>(0)).Compressed());

        Selection("selection.setActiveBackupset", (call, agent) => true);
        Selection("selection.getFilesystemRoots", (call, agent) => agent.Roots.OrderBy(r => r).Select(r => Folder(agent, r)).ToArray());
        Selection("selection.getDirs", (call, agent) => agent.ChildFolders(Path(call, agent, 1)).Select(f => Folder(agent, f)).ToArray());
        Selection("selection.getFolderAttributes", (call, agent) => Folder(agent, Path(call, agent, 1)));
        Selection("selection.getFiles", (call, agent) => agent.FilesIn(Path(call, agent, 1)).Select(f => File(agent, f)).ToArray());
        Selection("selection.setFolderSelection", (call, agent) =>
        {
            agent.Mark(Path(call, agent, 1), call.Arg<string>(2));
            return Folder(agent, Path(call, agent, 1));
        });
        Selection("selection.clearSelection", (call, agent) =>
        {
            agent.Clear(Path(call, agent, 1));
            return true;
        });
        Selection("selection.setFileListSelection", (call, agent) =>
        {
            string folder = Path(call, agent, 1);
            var files = call.Arg<Array>(3).Cast<object>().Select(n => AgentState.Normal(folder).TrimEnd('\\') + "\\" + n).ToList();
            files.ForEach(f => agent.Mark(f, call.Arg<string>(2)));
            return files.Where(agent.Files.ContainsKey).Select(f => File(agent, f)).ToArray();
        });
        Selection("selection.getIconsAlongNodePath", (call, agent) =>
        {
            var icons = new List<string>();
            for (string p = Path(call, agent, 1); p != null; p = AgentState.Parent(p))
            {
                icons.Add((string)Folder(agent, p)["icon"]);
            }
            return icons.ToArray();
        });
        Selection("selection.getFilters", (call, agent) =>
            agent.Filters.Select(f => new XmlRpcStruct { ["name"] = f.Key, ["definition"] = f.Value }).ToArray());
        Selection("selection.addFilterSpec", (call, agent) =>
        {
            agent.Filters[call.Arg<string>(1)] = call.Arg<string>(2);
            return true;
        });
        Selection("selection.removeFilterSpec", (call, agent) => agent.RemoveFilterSpec(call.Arg<string>(1)));
        Selection("selection.applyFilter", (call, agent) => agent.ApplyFilter(Path(call, agent, 1), call.Arg<string>(2), true));
        Selection("selection.removeFilter", (call, agent) => agent.ApplyFilter(Path(call, agent, 1), call.Arg<string>(2), false));
        Selection("selection.addNetworkVolume", (call, agent) =>
        {
            string path = call.Arg<string>(1);
            if (!path.StartsWith(@"\\") || AgentState.Normal(path).Count(c => c == '\\') != 4)
            {
                throw new XmlRpcFault(AgentFault, "Not a network volume: " + path);
            }
            return agent.AddNetworkVolume(path, call.Arg<bool>(2));
        });

        foreach (string method in new[] { "backupclient.getDates", "backupclient.getDirs", "backupclient.getFiles" })
        {
            methods.AddOwnAuth("Storage", method, FileServer);
        }
    }

    /// <summary>The address the account's agent was last seen at: this machine when the stand-in plays an agent for it, else "".</summary>
    public static string LastIp(PlatformState state, string accountGuid) =>
        Agents(state).Agents.Values.Any(a => AgentState.Same(a.Guid, accountGuid)) ? "127.0.0.1" : "";

    public static AgentsState Agents(PlatformState state) => state.Area(seed => new AgentsState(seed));

    /// <summary>The user and password of a Basic Authorization header; nulls for any other.</summary>
    public static (string User, string Password) Basic(string authorization)
    {
        if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }
        try
        {
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim()));
            int colon = pair.IndexOf(':');
            return colon < 0 ? (null, null) : (pair[..colon], pair[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return (null, null);
        }
    }

    /// <summary>The agent the call is for, when the caller may use it.</summary>
    private static AgentState Authorized(XmlRpcCall call)
    {
        AgentState agent = Agents(call.State).Agents[call.Server.Name];
        var (user, password) = Basic(call.Authorization);
        bool own = user != null && user == agent.Seed.User && password == agent.Seed.Password;
        bool remote = user != null && user == password && user.StartsWith("remotesid_")
                      && call.State.RemoteSessions.TryGetValue(user["remotesid_".Length..], out HttpSessionRecord session) && session.Expire > DateTime.UtcNow;
        User console = user == null ? null : call.State.FindUser(user);
        if (!own && !remote && (console == null || console.Password != password))
        {
            throw new XmlRpcUnauthorized();
        }
        return agent;
    }

    /// <summary>Argument index as a path of the agent's tree, or a fault.</summary>
    private static string Path(XmlRpcCall call, AgentState agent, int index)
    {
        string path = AgentState.Normal(call.Arg<string>(index));
        return agent.IsFolder(path) || agent.Files.ContainsKey(path) ? path : throw new XmlRpcFault(AgentFault, "No such folder: " + path);
    }

    private static DateTime Now() => DateTime.Now.AddTicks(-(DateTime.Now.Ticks % TimeSpan.TicksPerSecond));

    private static XmlRpcStruct Struct(Dictionary<string, string> values)
    {
        var result = new XmlRpcStruct();
        foreach (var pair in values)
        {
            result[pair.Key] = pair.Value;
        }
        return result;
    }

    private static Dictionary<string, string> Strings(XmlRpcStruct values)
    {
        var result = new Dictionary<string, string>();
        foreach (System.Collections.DictionaryEntry entry in values ?? new XmlRpcStruct())
        {
            result[entry.Key.ToString()] = entry.Value?.ToString() ?? "";
        }
        return result;
    }

    private static AgentLog Log(AgentState agent, string name) =>
        agent.Logs.FirstOrDefault(l => l.Name == name) ?? throw new XmlRpcFault(AgentFault, "No such log file: " + name);

    /// <summary>
    /// A folder as the agent lists it: attribs D (drive) or N (network volume), then S (selected),
    /// E (excluded) or SH (something below selected), I when the mark is inherited, F when filters
    /// are applied; the icon follows.
    /// </summary>
    private static XmlRpcStruct Folder(AgentState agent, string path)
    {
        bool root = AgentState.Parent(path) == null, network = agent.IsNetworkVolume(path);
        var (mark, inherited) = agent.Selection(path);
        string state = mark == "included" ? "S" : mark == "excluded" ? "E" : agent.SomeSelected(path) ? "SH" : "";
        string filters = string.Join(";", agent.AppliedFilters(path));
        string attribs = (network ? "N" : root ? "D" : "") + state + (inherited ? "I" : "") + (filters != "" ? "F" : "");
        string icon = root
            ? (network ? "nwshare" : "disk") + (state == "S" ? (network ? "_inc" : "selected") : state == "E" ? (network ? "_ex" : "excluded") : state == "SH" ? (network ? "_some" : "someselected") : "") + ".gif"
            : state == "S" ? "checkeddirectory.gif" : state == "E" ? "excludeddirectory.gif" : state == "SH" ? "someselected.gif" : filters != "" ? "filtereddirectory.gif" : "directory.gif";
        return new XmlRpcStruct { ["name"] = path, ["attribs"] = attribs, ["filter"] = filters, ["icon"] = icon, ["id"] = path };
    }

    /// <summary>A file as the agent lists it: usersel 1 included or 2 excluded by its own mark, and the icon of its state.</summary>
    private static XmlRpcStruct File(AgentState agent, string path)
    {
        string own = agent.OwnMark(path);
        var (mark, _) = agent.Selection(path);
        string icon = mark == "excluded" ? "excluded.gif" : mark == "included" ? "checked.gif" : agent.Filtered(path) ? "filter_included_file.gif" : "box.gif";
        return new XmlRpcStruct
        {
            ["name"] = path[(path.LastIndexOf('\\') + 1)..], ["size"] = agent.Files[path], ["date"] = new DateTime(2024, 5, 1, 9, 0, 0),
            ["usersel"] = own == "included" ? 1 : own == "excluded" ? 2 : 0, ["icon"] = icon
        };
    }

    /// <summary>
    /// Restores from one stored backup the files under the folders given, plus the files included
    /// and less the files excluded; a fault while a task runs or when the backup does not exist.
    /// </summary>
    private static object StartRestore(XmlRpcCall call, AgentState agent)
    {
        XmlRpcStruct request = call.Arg<XmlRpcStruct>(0);
        if (request["date"] is not DateTime date || !agent.Backups.TryGetValue(date, out List<string> backedUp))
        {
            throw new XmlRpcFault(AgentFault, "No backup of that date");
        }
        string[] Paths(string key) => ((request[key] as Array) ?? Array.Empty<object>()).Cast<object>().Select(p => p.ToString()).ToArray();
        string[] dirs = Paths("dirs").Select(AgentState.Normal).ToArray(), included = Paths("incFiles"), excluded = Paths("excFiles");
        var files = backedUp.Where(f => (dirs.Any(d => f.StartsWith(d.EndsWith('\\') ? d : d + "\\", StringComparison.OrdinalIgnoreCase)) || included.Contains(f, StringComparer.OrdinalIgnoreCase))
                                        && !excluded.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        if (!agent.Start(AgentState.Restoring, files, Now(), request["original"] is true ? null : request["extractpath"] as string))
        {
            throw new XmlRpcFault(AgentFault, "A backup or restore is already running");
        }
        return "Restore started";
    }

    /// <summary>backupclient.getDates/getDirs/getFiles: the stored backups of the account whose guid and key log in.</summary>
    private static object FileServer(XmlRpcCall call)
    {
        var (guid, key) = Basic(call.Authorization);
        AgentState agent = Agents(call.State).Agents.Values.FirstOrDefault(a => AgentState.Same(a.Guid, guid) && a.Seed.Key == key)
                           ?? throw new XmlRpcUnauthorized();
        if (call.Method == "backupclient.getDates")
        {
            return agent.Backups.Keys.ToArray();
        }
        List<string> files = agent.Backups.TryGetValue(call.Arg<DateTime>(0), out var backedUp) ? backedUp : throw new XmlRpcFault(AgentFault, "No backup of that date");
        if (call.Method == "backupclient.getDirs")
        {
            return files.Select(AgentState.Parent).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(d => d).Select(d => d.TrimEnd('\\')).ToArray();
        }
        string folder = AgentState.Normal(call.Arg<string>(1));
        return files.Where(f => AgentState.Same(AgentState.Parent(f), folder)).Select(f => new XmlRpcStruct
        {
            ["name"] = f[(f.LastIndexOf('\\') + 1)..], ["size"] = agent.Files.GetValueOrDefault(f), ["date"] = new DateTime(2024, 5, 1, 9, 0, 0)
        }).ToArray();
    }
}
