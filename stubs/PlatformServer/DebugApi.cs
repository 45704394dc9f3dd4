// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC service.GetDebug(counter), polled by the console's diagnostics view: the server's debug
/// messages after the counter (-1: the whole buffer), taken from its call log. The answer is
/// {count, startDate, messages: [{txt, color}]}: count is where the next poll goes on from and
/// startDate the time of the first call, which only changes when the server restarts. The polls
/// themselves are left out of the messages. Every server (account, slave, storage, mirror) answers
/// it; the stand-in has one log for all of them.
/// </summary>
public static class DebugApi
{
    private const int Black = 0x000000;
    private const int Red = 0xCC0000;

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.GetDebug", GetDebug);
        foreach (string kind in new[] { "Storage", "Mirror", "Slave" })
        {
            methods.Add(kind, "service.GetDebug", GetDebug);
        }
    }

    private static object GetDebug(XmlRpcCall call)
    {
        int counter = call.Arg<int>(0);
        List<CallRecord> log = call.State.CallLog;
        int from = counter < 0 || counter > log.Count ? 0 : counter;
        XmlRpcStruct[] messages = log.Skip(from)
            .Where(record => record.Call != call.Method)
            .Select(record => new XmlRpcStruct
            {
                ["txt"] = string.Format("{0:HH:mm:ss} {1} {2} {3}", record.Time.ToLocalTime(), record.User ?? "-", record.Call, record.Outcome),
                ["color"] = IsFailure(record.Outcome) ? Red : Black
            })
            .ToArray();
        return new XmlRpcStruct
        {
            ["count"] = log.Count,
            ["startDate"] = log.Count > 0 ? log[0].Time.ToLocalTime() : DateTime.Now,
            ["messages"] = messages
        };
    }

    /// <summary>Faults and HTTP statuses of 400 and over.</summary>
    private static bool IsFailure(string outcome) =>
        outcome.StartsWith("fault", StringComparison.Ordinal) || (int.TryParse(outcome, out int status) && status >= 400);
}
