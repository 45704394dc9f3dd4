// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Text.Json;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC service.GetVariableValues / service.SetVariableValues: the named settings ("variables")
/// of a server, e.g. the account server's SMTP settings and standard e-mail reports. Shared by the
/// areas: each seeds its variables in the seed's "Variables" section under the server's name
/// ("Account" for the account server) and reads or changes them through <see cref="Variables"/>.
/// Another kind of server answers the same calls once its kind is registered here too.
/// </summary>
public static class VariablesApi
{
    public const string AccountServer = "Account";
    public const int NotAllowedFault = 4;

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.GetVariableValues", GetVariableValues);
        methods.Add("service.SetVariableValues", SetVariableValues);
    }

    /// <summary>The variables of every server, made on first use from the seed.</summary>
    public static VariablesState Variables(PlatformState state) =>
        state.Area(seed => new VariablesState(seed.Section<Dictionary<string, Dictionary<string, JsonElement>>>("Variables")));

    /// <summary>The variables of the server the call is for.</summary>
    public static Dictionary<string, object> Of(XmlRpcCall call) => Variables(call.State).Of(call.Server?.Name ?? AccountServer);

    /// <summary>The values of the named variables the server has; names it does not know are left out.</summary>
    private static object GetVariableValues(XmlRpcCall call)
    {
        Dictionary<string, object> variables = Of(call);
        var result = new XmlRpcStruct();
        foreach (object name in call.Arg<IList>(0))
        {
            if (name is string key && variables.TryGetValue(key, out object value))
            {
                result[key] = value;
            }
        }
        return result;
    }

    /// <summary>Stores each given value; only an admin who may write changes settings. Answers "OK".</summary>
    private static object SetVariableValues(XmlRpcCall call)
    {
        if (!call.User.Admin || call.User.ReadOnly)
        {
            throw new XmlRpcFault(NotAllowedFault, "Not allowed to change the server's settings");
        }
        Dictionary<string, object> variables = Of(call);
        foreach (DictionaryEntry entry in call.Arg<XmlRpcStruct>(0))
        {
            variables[(string)entry.Key] = entry.Value;
        }
        return "OK";
    }
}

/// <summary>Variables by server name, each a name-to-value table (strings, numbers, flags, string lists).</summary>
public class VariablesState
{
    private readonly Dictionary<string, Dictionary<string, object>> servers = new(StringComparer.OrdinalIgnoreCase);

    public VariablesState(Dictionary<string, Dictionary<string, JsonElement>> seed)
    {
        foreach (var server in seed)
        {
            Dictionary<string, object> variables = Of(server.Key);
            foreach (var variable in server.Value)
            {
                variables[variable.Key] = FromJson(variable.Value);
            }
        }
    }

    public Dictionary<string, object> Of(string server)
    {
        if (!servers.TryGetValue(server, out Dictionary<string, object> variables))
        {
            servers[server] = variables = new Dictionary<string, object>();
        }
        return variables;
    }

    private static object FromJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetInt32(out int number) ? number : value.GetDouble(),
        JsonValueKind.Array => value.EnumerateArray().Select(v => v.ToString()).ToArray(),
        _ => value.ToString()
    };
}
