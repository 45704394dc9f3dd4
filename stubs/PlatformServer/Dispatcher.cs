// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace PlatformServer;

/// <summary>
/// Takes every HTTP request: paths under /api, /sys and /auth go to the REST routes, any other POST
/// is an XML-RPC call. Calls are answered one at a time under a lock on the state, and each is
/// written to the state's call log.
/// </summary>
public class Dispatcher
{
    private readonly PlatformState state;
    private readonly XmlRpcMethods xmlRpc;
    private readonly RestRoutes rest;

    public Dispatcher(PlatformState state, XmlRpcMethods xmlRpc, RestRoutes rest)
    {
        this.state = state;
        this.xmlRpc = xmlRpc;
        this.rest = rest;
    }

    /// <summary>
    /// The server a request is for: the one the account server passes it on to (header Host-SS
    /// "ip:port", or Host-Client "guid@ip:port"), else the one whose port it came in on; null for
    /// the account server.
    /// </summary>
    private ServerSeed TargetServer(HttpRequest request, int localPort)
    {
        string proxied = request.Headers["Host-SS"].FirstOrDefault() ?? request.Headers["Host-Client"].FirstOrDefault()?.Split('@').Last();
        return proxied != null ? state.ServerAt(proxied) : state.ServerAt("127.0.0.1:" + localPort);
    }

    public async Task HandleAsync(HttpContext context)
    {
        HttpRequest request = context.Request;
        var body = new MemoryStream();
        await request.Body.CopyToAsync(body);
        body.Position = 0;

        string path = request.Path.Value ?? "/";
        var info = new CallInfo { Call = request.Method + " " + path };
        Reply reply;
        lock (state)
        {
            ServerSeed server = TargetServer(request, context.Connection.LocalPort);
            if (RestRoutes.IsRestPath(path))
            {
                reply = rest.Handle(state, request, body, info, server);
            }
            else if (HttpMethods.IsPost(request.Method))
            {
                reply = xmlRpc.Handle(state, request.Headers.Authorization, body, info, server);
            }
            else
            {
                reply = Reply.NotFound();
            }
            var record = new CallRecord(DateTime.UtcNow, info.User, info.Call, reply.Outcome ?? reply.Status.ToString());
            state.CallLog.Add(record);
            // The call log also goes to the console output, one line a call.
            Console.WriteLine("CALL {0} {1} {2}", record.User ?? "-", record.Call, record.Outcome);
        }
        await reply.WriteAsync(context);
    }
}

/// <summary>What a handler tells the call log: the call's name and the user who made it.</summary>
public class CallInfo
{
    public string Call { get; set; }
    public string User { get; set; }
}

/// <summary>An HTTP answer, made inside the lock and written after it.</summary>
public class Reply
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public int Status { get; init; } = 200;
    public string Reason { get; init; }
    public string ContentType { get; init; }
    public byte[] Body { get; init; } = Array.Empty<byte>();

    /// <summary>For the call log when the status alone does not say it (XML-RPC faults).</summary>
    public string Outcome { get; init; }

    public static Reply Json(object value, int status = 200) =>
        new() { Status = status, ContentType = "application/json; charset=utf-8", Body = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions) };

    public static Reply Text(string text, int status, string reason = null) =>
        new() { Status = status, Reason = reason, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };

    public static Reply Xml(string xml, string outcome) =>
        new() { ContentType = "text/xml", Body = Encoding.UTF8.GetBytes(xml), Outcome = outcome };

    public static Reply Empty(int status) => new() { Status = status };

    public static Reply NotFound() => Empty(404);

    public static Reply SessionExpired() => Text("Session expired", 401, "Session expired");

    public async Task WriteAsync(HttpContext context)
    {
        HttpResponse response = context.Response;
        response.StatusCode = Status;
        if (Reason != null)
        {
            context.Features.Get<IHttpResponseFeature>().ReasonPhrase = Reason;
        }
        if (ContentType != null)
        {
            response.ContentType = ContentType;
        }
        response.ContentLength = Body.Length;
        await response.Body.WriteAsync(Body);
    }
}
