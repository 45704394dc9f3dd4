// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Text;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC of the storage and mirror servers (reached through the account server with Host-SS, or
/// directly): their variables, the mirror they send to and the accounts they take mirrors with,
/// starting and cancelling a mirror, roll-ups and cleanups, catch-ups, restart and status. REST:
/// the InstantData launcher download (/api/agents/weblaunch, no login). Anyone logged in may read;
/// changes are for administrators who are not read-only.
/// </summary>
public static partial class StorageServerApi
{
    private static readonly string[] Kinds = { "Storage", "Mirror" };
    private static readonly string[] FixedSettings = { "ServerGuid", "IPList", "Version", "Platform", "Processor", "cert" };
    private static readonly string[] YesNoSettings = { "MirroringEnabled", "MirrorAllowAdminAccount", "MirrorAllowMirrorAccounts", "HsmEnabled" };
    private static readonly string[] TextSettings = { "MirrorName", "MirrorPassword", "HsmExportFolder", "HsmImportFolder" };

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        foreach (string kind in Kinds)
        {
            methods.Add(kind, "service.GetVariableValues", GetVariableValues);
            methods.Add(kind, "service.SetVariableValues", SetVariableValues);
            methods.Add(kind, "service.SetMirrorServer", SetMirrorServer);
            methods.Add(kind, "service.OverrideMirrorIp", OverrideMirrorIp);
            methods.Add(kind, "service.StartMirror", StartMirror);
            methods.Add(kind, "service.AbortMirror", AbortMirror);
            methods.Add(kind, "service.IsMirrorActive", call => Machine(call).MirrorActive);
            methods.Add(kind, "service.StartRollup", call => StartMaintenance(call, "roll-up"));
            methods.Add(kind, "service.StartCleanup", call => StartMaintenance(call, "cleanup"));
            methods.Add(kind, "service.StartMirrorCatchup", StartMirrorCatchup);
            methods.Add(kind, "service.ReceiveMirrorCatchup", ReceiveMirrorCatchup);
            methods.Add(kind, "service.Restart", Restart);
            methods.Add(kind, "service.Status", Status);
            routes.Add(kind, "GET", "/api/agents/weblaunch", WebLaunch, anonymous: true);
            RegisterAccountJobs(methods, kind);
        }
    }

    private static StorageState Storage(XmlRpcCall call) => StorageApi.Storage(call.State);

    private static StorageState.Machine Machine(XmlRpcCall call) =>
        Storage(call).MachineOf(call.Server) ?? throw new XmlRpcFault(StorageApi.RefusedFault, "Unknown server " + call.Server.Name);

    private static XmlRpcFault Refused(string reason) => new(StorageApi.RefusedFault, reason);

    private static void CheckChange(XmlRpcCall call)
    {
        if (!call.User.Admin && !call.User.StorageAdmin || call.User.ReadOnly)
        {
            throw new XmlRpcFault(StorageApi.NotAllowedFault, "Only administrators may change a StorageServer");
        }
    }

    private static bool IsYesNo(string text) =>
        text.Equals("True", StringComparison.OrdinalIgnoreCase) || text.Equals("False", StringComparison.OrdinalIgnoreCase);

    // ---- variables -------------------------------------------------------------------------

    /// <summary>The asked-for variables the server has; others are left out (no keys: an empty struct).</summary>
    private static object GetVariableValues(XmlRpcCall call)
    {
        StorageState.Machine machine = Machine(call);
        var result = new XmlRpcStruct();
        foreach (string key in StorageApi.Strings(call, 0))
        {
            switch (key)
            {
                case "ServerGuid":
                    result[key] = machine.Guid;
                    break;
                case "Version":
                    result[key] = machine.Version;
                    break;
                case "cert":
                    if (StorageApi.CertificateSubject.Value != null)
                    {
                        result[key] = StorageApi.CertificateSubject.Value;
                    }
                    break;
                case "MirrorIP":
                    result[key] = machine.MirrorAddress ?? "";
                    break;
                case "MirrorList":
                    // the accounts' passwords stay on the server
                    result[key] = machine.MirrorAccounts.Select(a => new XmlRpcStruct { ["Name"] = a.Name }).ToArray();
                    break;
                case "MirrorSpeedLimits":
                    result[key] = machine.MirrorSpeedLimits;
                    break;
                case "MirrorSpeedLimitSchedule":
                    result[key] = machine.MirrorSpeedLimitSchedule;
                    break;
                default:
                    if (machine.Settings.TryGetValue(key, out string value))
                    {
                        result[key] = value;
                    }
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Changes the given variables, all or none. Text variables must be text; MirrorList is an array
    /// of {Name, Password} (a known account may leave its password out to keep it), the speed limits
    /// up to six ints and their schedule seven arrays of limit indexes. AdminPass sets the server's
    /// master password.
    /// </summary>
    private static object SetVariableValues(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call);
        StorageState.Machine machine = Machine(call);
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(0);
        var settings = new Dictionary<string, string>(machine.Settings);
        var changes = new List<Action>();
        string mirrorAddress = machine.MirrorAddress;
        foreach (DictionaryEntry entry in values)
        {
            string key = (string)entry.Key;
            object value = entry.Value;
            if (FixedSettings.Contains(key))
            {
                throw Refused(key + " cannot be changed");
            }
            switch (key)
            {
                case "MirrorList":
                    List<StorageSeed.MirrorAccountSeed> accounts = MirrorAccounts(machine, value);
                    changes.Add(() => machine.MirrorAccounts = accounts);
                    continue;
                case "MirrorSpeedLimits":
                    int[] limits = Ints(value, "MirrorSpeedLimits");
                    if (limits.Length > 6 || limits.Any(l => l < 0))
                    {
                        throw Refused("Up to six speed limits of 0 or more are kept");
                    }
                    changes.Add(() => machine.MirrorSpeedLimits = limits.Concat(new int[6 - limits.Length]).ToArray());
                    continue;
                case "MirrorSpeedLimitSchedule":
                    int[][] schedule = value is Array days ? days.Cast<object>().Select(day => Ints(day, "MirrorSpeedLimitSchedule")).ToArray() : null;
                    if (schedule == null || schedule.Length is not (0 or 7) || schedule.Any(day => day.Any(index => index is < 0 or > 5)))
                    {
                        throw Refused("A speed limit schedule has seven days of limit numbers 0 to 5");
                    }
                    changes.Add(() => machine.MirrorSpeedLimitSchedule = schedule);
                    continue;
            }
            if (value is not string text)
            {
                throw Refused("The value of " + key + " must be text");
            }
            switch (key)
            {
                case "AdminPass":
                    if (text.Trim().Length < 4)
                    {
                        throw Refused("The master password must have at least 4 characters");
                    }
                    changes.Add(() => machine.AdminPassword = text);
                    continue;
                case "MirrorIP":
                    if (text.Length > 0 && storage.MachineAt(text)?.Kind != "Mirror")
                    {
                        throw Refused("No MirrorServer answers at " + text);
                    }
                    mirrorAddress = text.Length > 0 ? text : null;
                    continue;
                case "MirrorSchedule":
                    if (!IsSchedule(text))
                    {
                        throw Refused("A mirror schedule is start hour:stop hour:minutes, e.g. 22:6:0");
                    }
                    break;
                case "HsmExportFormat":
                    if (text is not ("Directory" or "TarFile" or "TapeServer"))
                    {
                        throw Refused("Unknown HSM format " + text);
                    }
                    break;
                case "HsmTapeServer":
                    if (text.Length > 0 && !IsHostPort(text))
                    {
                        throw Refused("A TapeServer is given as host:port");
                    }
                    break;
                case "Bindings":
                    string[] bound = text.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                    string[] addresses = settings["IPList"].Split(',').Select(a => a.Trim()).ToArray();
                    if (bound.Length == 0 || bound.Any(a => !addresses.Contains(a)))
                    {
                        throw Refused("Bindings must be addresses of this server (" + settings["IPList"] + ")");
                    }
                    break;
                default:
                    if (YesNoSettings.Contains(key) && !IsYesNo(text))
                    {
                        throw Refused(key + " must be True or False");
                    }
                    if (!YesNoSettings.Contains(key) && !TextSettings.Contains(key))
                    {
                        throw Refused("Unknown setting " + key);
                    }
                    break;
            }
            settings[key] = text;
        }
        if (mirrorAddress == null && IsTrue(settings, "MirroringEnabled"))
        {
            throw Refused("No MirrorServer is set for this StorageServer, so it cannot mirror");
        }
        if (IsTrue(settings, "HsmEnabled") && settings["HsmExportFormat"] == "TapeServer" && settings["HsmTapeServer"].Length == 0)
        {
            throw Refused("HSM to a TapeServer needs the TapeServer's address");
        }
        changes.ForEach(change => change());
        foreach (KeyValuePair<string, string> setting in settings)
        {
            machine.Settings[setting.Key] = setting.Value;
        }
        if (mirrorAddress != machine.MirrorAddress)
        {
            machine.MirrorAddress = mirrorAddress;
            machine.MirrorTarget = mirrorAddress != null ? storage.MachineAt(mirrorAddress).Name : null;
            machine.MirrorActive = false;
        }
        return "OK";
    }

    private static bool IsTrue(Dictionary<string, string> settings, string key) =>
        string.Equals(settings.GetValueOrDefault(key), "True", StringComparison.OrdinalIgnoreCase);

    private static int[] Ints(object value, string key) =>
        value is Array items && items.Cast<object>().All(item => item is int)
            ? items.Cast<int>().ToArray()
            : throw Refused(key + " must be an array of numbers");

    /// <summary>The new list of mirror accounts; an account already known keeps its password when none is sent.</summary>
    private static List<StorageSeed.MirrorAccountSeed> MirrorAccounts(StorageState.Machine machine, object value)
    {
        if (value is not Array entries || !entries.Cast<object>().All(entry => entry is XmlRpcStruct))
        {
            throw Refused("MirrorList must be an array of {Name, Password}");
        }
        var accounts = new List<StorageSeed.MirrorAccountSeed>();
        foreach (XmlRpcStruct entry in entries)
        {
            string name = (entry["Name"] as string)?.Trim();
            if (string.IsNullOrEmpty(name) || accounts.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw Refused("Every mirror account needs a name of its own");
            }
            string password = entry["Password"] as string
                              ?? machine.MirrorAccounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.Password;
            if (string.IsNullOrEmpty(password))
            {
                throw Refused("The mirror account " + name + " needs a password");
            }
            accounts.Add(new StorageSeed.MirrorAccountSeed { Name = name, Password = password });
        }
        return accounts;
    }

    private static bool IsSchedule(string text)
    {
        string[] parts = text.Split(':');
        return parts.Length == 3
               && int.TryParse(parts[0], out int start) && start is >= 0 and <= 23
               && int.TryParse(parts[1], out int stop) && stop is >= 0 and <= 23
               && int.TryParse(parts[2], out int minutes) && minutes is >= 0 and <= 720;
    }

    private static bool IsHostPort(string text)
    {
        string[] parts = text.Split(':');
        return parts.Length == 2 && parts[0].Length > 0 && int.TryParse(parts[1], out int port) && port is > 0 and < 65536;
    }

    // ---- the mirror ------------------------------------------------------------------------

    /// <summary>
    /// {host, port, key, user, pass}: the server starts mirroring to the mirror server at that
    /// address (not yet enabled) when the mirror server takes the account: "admin" without a
    /// password is the master password, which also needs the key, the one-time password the mirror
    /// server shows; a mirror account needs only its name and password. An empty struct removes
    /// the mirror.
    /// </summary>
    private static object SetMirrorServer(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call);
        StorageState.Machine machine = Machine(call);
        XmlRpcStruct values = call.Arg<XmlRpcStruct>(0);
        if (values.Count == 0)
        {
            if (machine.MirrorTarget == null)
            {
                throw Refused("No MirrorServer is set for this StorageServer");
            }
            machine.MirrorTarget = null;
            machine.MirrorAddress = null;
            machine.MirrorActive = false;
            machine.Settings["MirrorName"] = "";
            machine.Settings["MirrorPassword"] = "";
            machine.Settings["MirroringEnabled"] = "False";
            return "OK";
        }
        string address = StorageApi.Address(call, values);
        if (machine.MirrorTarget != null)
        {
            throw Refused("This StorageServer already mirrors to " + machine.MirrorAddress + "; remove that MirrorServer first");
        }
        StorageState.Machine mirror = storage.MachineAt(address);
        if (mirror == null || mirror.Kind != "Mirror")
        {
            throw Refused("No MirrorServer answers at " + address);
        }
        string user = StorageApi.Member<string>(call, values, "user");
        string password = StorageApi.Member<string>(call, values, "pass");
        if (user == "admin" && password.Length == 0)
        {
            if (!mirror.Setting("MirrorAllowAdminAccount"))
            {
                throw Refused("The MirrorServer at " + address + " does not take mirrors with the master password");
            }
            if (StorageApi.Member<string>(call, values, "key") != mirror.OneTimePassword)
            {
                throw Refused("The one-time password is not the one the MirrorServer at " + address + " shows");
            }
        }
        else if (!mirror.Setting("MirrorAllowMirrorAccounts")
                 || !mirror.MirrorAccounts.Any(a => string.Equals(a.Name, user, StringComparison.OrdinalIgnoreCase) && a.Password == password))
        {
            throw Refused("The MirrorServer at " + address + " does not take the mirror account " + user);
        }
        machine.MirrorTarget = mirror.Name;
        machine.MirrorAddress = address;
        machine.Settings["MirrorName"] = user;
        machine.Settings["MirrorPassword"] = password;
        machine.Settings["MirroringEnabled"] = "False";
        return "OK";
    }

    /// <summary>(newIp, newPort): the mirror server is reached at another of its addresses.</summary>
    private static object OverrideMirrorIp(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState storage = Storage(call);
        StorageState.Machine machine = Machine(call);
        string address = call.Arg<string>(0) + ":" + call.Arg<int>(1);
        if (machine.MirrorTarget == null)
        {
            throw Refused("No MirrorServer is set for this StorageServer");
        }
        StorageState.Machine mirror = storage.MachineAt(address);
        if (mirror == null || !string.Equals(mirror.Name, machine.MirrorTarget, StringComparison.OrdinalIgnoreCase))
        {
            throw Refused("The MirrorServer " + machine.MirrorAddress + " does not answer at " + address);
        }
        machine.MirrorAddress = address;
        return "OK";
    }

    /// <summary>Starts a mirror run: only with a mirror set and mirroring enabled, one at a time.</summary>
    private static object StartMirror(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        if (machine.MirrorTarget == null || !machine.Setting("MirroringEnabled"))
        {
            throw Refused("Mirroring is not enabled on this StorageServer");
        }
        if (machine.MirrorActive)
        {
            throw Refused("A mirror is already running");
        }
        // In this stub a mirror run is only this flag: unlike a real storage server, no data is
        // sent to the mirror server, and the flag stays set until AbortMirror, Restart,
        // SetMirrorServer, StartMirrorCatchup or a changed MirrorIP clears it.
        machine.MirrorActive = true;
        return "OK";
    }

    private static object AbortMirror(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        if (!machine.MirrorActive)
        {
            throw Refused("No mirror is running");
        }
        machine.MirrorActive = false;
        return "OK";
    }

    /// <summary>A roll-up or cleanup runs for the seed's RollupSeconds; another cannot start meanwhile.</summary>
    private static object StartMaintenance(XmlRpcCall call, string what)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        DateTime now = DateTime.UtcNow;
        DateTime until = what == "roll-up" ? machine.RollupUntil : machine.CleanupUntil;
        if (now < until)
        {
            throw Refused("A " + what + " is already running on this StorageServer");
        }
        // In this stub a roll-up or cleanup touches no stored data, unlike on a real storage
        // server; the time window set here is all that is kept, and it only makes a second start
        // of the same kind be refused until it ends.
        until = now + Storage(call).RollupTime;
        if (what == "roll-up")
        {
            machine.RollupUntil = until;
        }
        else
        {
            machine.CleanupUntil = until;
        }
        return "OK";
    }

    /// <summary>(destDir): writes a catch-up of the mirror data to a folder; mirroring is switched off until it is taken in.</summary>
    private static object StartMirrorCatchup(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        string folder = call.Arg<string>(0).Trim();
        if (machine.MirrorTarget == null)
        {
            throw Refused("No MirrorServer is set for this StorageServer");
        }
        if (folder.Length == 0)
        {
            throw Refused("A destination directory is needed");
        }
        // Unlike a real storage server, this stub writes no files into the folder; it only records
        // the folder's name in CatchUps.
        machine.CatchUps.Add("to " + folder);
        machine.MirrorActive = false;
        machine.Settings["MirroringEnabled"] = "False";
        return "OK";
    }

    /// <summary>(sourceDir): takes in a catch-up written by a storage server that mirrors here.</summary>
    private static object ReceiveMirrorCatchup(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        string folder = call.Arg<string>(0).Trim();
        if (folder.Length == 0)
        {
            throw Refused("A source directory is needed");
        }
        // No files are read from the folder in this stub; only its name is recorded, and nothing
        // checks that a storage server mirrors to this one.
        machine.CatchUps.Add("from " + folder);
        return "OK";
    }

    /// <summary>A restart stops what runs on the server.</summary>
    private static object Restart(XmlRpcCall call)
    {
        CheckChange(call);
        StorageState.Machine machine = Machine(call);
        machine.MirrorActive = false;
        machine.RollupUntil = DateTime.MinValue;
        machine.CleanupUntil = DateTime.MinValue;
        // This stub restarts nothing: it only clears the mirror flag and the roll-up and cleanup
        // windows and moves StartedAt, which Status then reports as StartTime.
        machine.StartedAt = DateTime.UtcNow;
        return "OK";
    }

    private static object Status(XmlRpcCall call)
    {
        StorageState.Machine machine = Machine(call);
        return new XmlRpcStruct { ["Version"] = machine.Version, ["StartTime"] = machine.StartedAt };
    }

    /// <summary>GET ?agent=InstantData&amp;account=...: the launcher, named in Content-Disposition.</summary>
    private static Reply WebLaunch(RestCall call)
    {
        if (!string.Equals(call.Param("agent"), "InstantData", StringComparison.OrdinalIgnoreCase))
        {
            return Reply.Json("Unknown agent " + call.Param("agent"), 404);
        }
        StorageState.Machine machine = StorageApi.Storage(call.State).MachineOf(call.Server);
        ResponseHeaders.Set(call, "Content-Disposition", "attachment; filename=\"InstantDataLauncher.exe\"");
        // Unlike the real download, the body is one line of UTF-8 text naming the server and the
        // account, not a launcher program, although the header still names an .exe file.
        string launcher = "InstantData launcher for StorageServer " + machine?.Guid + " (account '" + call.Param("account") + "')\n";
        return new Reply { ContentType = "application/octet-stream", Body = Encoding.UTF8.GetBytes(launcher) };
    }
}
