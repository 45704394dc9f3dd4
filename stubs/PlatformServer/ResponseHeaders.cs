// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PlatformServer;

/// <summary>
/// Response headers for REST answers (Location of a new storage pool, Content-Disposition of a
/// download). A Reply carries a status, a content type and a body only, so the response of the
/// request being answered is found through ASP.NET's hosting diagnostics, which announce every
/// request with its HttpContext; it is keyed by the request's header collection, the one a
/// RestCall carries.
/// </summary>
public static class ResponseHeaders
{
    private const string RequestStart = "Microsoft.AspNetCore.Hosting.HttpRequestIn.Start";
    private static readonly ConditionalWeakTable<IHeaderDictionary, HttpResponse> Responses = new();
    private static int listening;

    /// <summary>Starts watching the requests; called once at start, before the host is built.</summary>
    public static void Listen()
    {
        if (Interlocked.Exchange(ref listening, 1) == 0)
        {
            DiagnosticListener.AllListeners.Subscribe(new Listeners());
        }
    }

    /// <summary>Sets a header of the answer to this call.</summary>
    public static void Set(RestCall call, string name, string value)
    {
        if (!Responses.TryGetValue(call.Headers, out HttpResponse response))
        {
            throw new InvalidOperationException("No response is known for this request");
        }
        response.Headers[name] = value;
    }

    private sealed class Listeners : IObserver<DiagnosticListener>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "Microsoft.AspNetCore")
            {
                listener.Subscribe(new Requests(), name => name.StartsWith("Microsoft.AspNetCore.Hosting.HttpRequestIn", StringComparison.Ordinal));
            }
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }

    private sealed class Requests : IObserver<KeyValuePair<string, object>>
    {
        public void OnNext(KeyValuePair<string, object> value)
        {
            if (value.Key == RequestStart && value.Value is HttpContext context)
            {
                Responses.AddOrUpdate(context.Request.Headers, context.Response);
            }
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
