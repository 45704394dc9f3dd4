// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using CookComputing.XmlRpc;

namespace PlatformServer;

public delegate object XmlRpcHandler(XmlRpcCall call);

/// <summary>One XML-RPC call as a handler sees it; the arguments are decoded untyped (XmlRpcStruct, string[], ...).</summary>
public class XmlRpcCall
{
    public PlatformState State { get; init; }
    public User User { get; init; }
    public string Method { get; init; }
    public object[] Args { get; init; }

    /// <summary>The server the call is for; null for the account server.</summary>
    public ServerSeed Server { get; init; }

    /// <summary>The Authorization header, for methods that check their callers themselves (AddOwnAuth).</summary>
    public string Authorization { get; init; }

    /// <summary>Argument <paramref name="index"/> as T, or a fault when it is missing or of another type.</summary>
    public T Arg<T>(int index)
    {
        if (index < Args.Length && Args[index] is T value)
        {
            return value;
        }
        throw new XmlRpcFault(XmlRpcMethods.BadParametersFault, "Bad parameters for " + Method);
    }
}

/// <summary>Thrown by a handler to answer with an XML-RPC fault.</summary>
public class XmlRpcFault : Exception
{
    public XmlRpcFault(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

/// <summary>Thrown by a method that checks its callers itself, to answer HTTP 401.</summary>
public class XmlRpcUnauthorized : Exception
{
}

/// <summary>The XML-RPC methods by wire name. Each area adds its methods with Add.</summary>
public class XmlRpcMethods
{
    public const string LoginMethod = "service.SPLogin";
    public const int BadCredentialsFault = 1;
    public const int NoSuchMethodFault = 2;
    public const int BadParametersFault = 3;
    public const string BadCredentialsMessage = "Unknown Username or Incorrect Password";

    private readonly Dictionary<string, XmlRpcHandler> handlers = new();
    private readonly HashSet<string> ownAuth = new();

    /// <summary>A method of the account server.</summary>
    public void Add(string method, XmlRpcHandler handler) => handlers.Add(Key(null, method), handler);

    /// <summary>A method of the servers of one kind ("Storage", "Mirror", "Agent").</summary>
    public void Add(string kind, string method, XmlRpcHandler handler) => handlers.Add(Key(kind, method), handler);

    /// <summary>
    /// A method of the servers of one kind whose callers are not console users (a backup agent's
    /// login, an account's file-server password): the handler checks the Authorization itself.
    /// </summary>
    public void AddOwnAuth(string kind, string method, XmlRpcHandler handler)
    {
        Add(kind, method, handler);
        ownAuth.Add(Key(kind, method));
    }

    private static string Key(string kind, string method) => (kind ?? "Account") + " " + method;

    public Reply Handle(PlatformState state, string authorization, Stream body, CallInfo info, ServerSeed server = null)
    {
        string method;
        object[] args;
        try
        {
            XmlRpcSerializer.DeserializeRequest(body, out method, out args);
        }
        catch (XmlRpcException e)
        {
            return Reply.Text(e.Message, 400);
        }
        info.Call = method;

        if (ownAuth.Contains(Key(server?.Kind, method)))
        {
            info.User = AgentsApi.Basic(authorization).User;
            try
            {
                object result = handlers[Key(server?.Kind, method)](new XmlRpcCall { State = state, Method = method, Args = args, Server = server, Authorization = authorization });
                return Reply.Xml(XmlRpcSerializer.SerializeResponse(result), "OK");
            }
            catch (XmlRpcUnauthorized)
            {
                return Reply.Text("Unauthorized", 401, "Unauthorized");
            }
            catch (XmlRpcFault fault)
            {
                return Fault(fault.Code, fault.Message);
            }
        }
        AuthResult auth = Auth.Authenticate(state, authorization, method == LoginMethod, out User user, out string claimedName);
        info.User = user?.UserName ?? claimedName;
        if (auth == AuthResult.BadCredentials)
        {
            return Fault(BadCredentialsFault, BadCredentialsMessage);
        }
        if (auth == AuthResult.SessionExpired)
        {
            return Reply.SessionExpired();
        }

        if (!handlers.TryGetValue(Key(server?.Kind, method), out XmlRpcHandler handler))
        {
            return Fault(NoSuchMethodFault, "NoSuchMethod: " + method);
        }
        try
        {
            object result = handler(new XmlRpcCall { State = state, User = user, Method = method, Args = args, Server = server });
            return Reply.Xml(XmlRpcSerializer.SerializeResponse(result), "OK");
        }
        catch (XmlRpcFault fault)
        {
            return Fault(fault.Code, fault.Message);
        }
    }

    private static Reply Fault(int code, string message) =>
        Reply.Xml(XmlRpcSerializer.SerializeFault(code, message), "fault " + code);
}
