// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
namespace PlatformServer;

/// <summary>REST: searches over the backup groups and accounts (/api/backup, /api/odata).</summary>
public static class BackupApi
{
    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        routes.Add("GET", "/api/backup/groups", GetGroups);
        routes.Add("GET", "/api/odata/Accounts", GetAccounts);
    }

    /// <summary>A plain JSON array of groups, after the OData options.</summary>
    private static Reply GetGroups(RestCall call)
    {
        var rows = call.State.Seed.Groups.Select(g => OData.Row(("Id", g.Id), ("GroupPath", g.GroupPath), ("GroupType", g.GroupType)));
        return Query(() => OData.Apply(rows, call));
    }

    /// <summary>An OData answer {"value": [...]} of accounts; BackupGroup is the group path.</summary>
    private static Reply GetAccounts(RestCall call)
    {
        var rows = call.State.Seed.Groups.SelectMany(g => g.Accounts.Select(a =>
            OData.Row(("Guid", a.Guid), ("AccountName", a.AccountName), ("BackupGroup", g.GroupPath))));
        return Query(() => new { value = SnapshotsApi.ExpandBackups(OData.Apply(rows, call), call) });
    }

    private static Reply Query(Func<object> answer)
    {
        try
        {
            return Reply.Json(answer());
        }
        catch (FormatException e)
        {
            return Reply.Json(e.Message, 400);
        }
    }
}
