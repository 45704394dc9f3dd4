// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformServer;

/// <summary>
/// REST: searches over the backup groups and accounts (/api/backup, /api/odata), and changes to an
/// account by its number (PATCH /api/backup/accounts/{id}: only its MirrorPriority, 100 at most).
/// </summary>
public static class BackupApi
{
    /// <summary>The account numbers the PATCH path is answered for.</summary>
    public const int MaxAccountId = 1000;

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        routes.Add("GET", "/api/backup/groups", GetGroups);
        routes.Add("GET", "/api/odata/Accounts", GetAccounts);
        routes.Add("GET", "/api/backup/accounts", GetBackupAccounts);
        for (int id = 1; id <= MaxAccountId; id++)
        {
            int accountId = id;
            routes.Add("PATCH", "/api/backup/accounts/" + accountId, call => PatchAccount(call, accountId));
        }
    }

    private static GroupsState Groups(PlatformState state) =>
        state.Area(seed => new GroupsState(seed, seed.Section<GroupsSeed>("GroupDetails")));

    private static IEnumerable<(BackupGroup Group, Account Account, GroupAccountRecord Detail)> AllAccounts(PlatformState state) =>
        state.Seed.Groups.SelectMany(g => g.Accounts.Select(a => (g, a, Groups(state).Account(g, a))));

    /// <summary>A plain JSON array of accounts, after the OData options.</summary>
    private static Reply GetBackupAccounts(RestCall call)
    {
        var rows = AllAccounts(call.State).Select(x => OData.Row(("Id", x.Detail.Id), ("Guid", x.Account.Guid), ("Name", x.Account.AccountName),
            ("BackupGroupId", x.Group.Id), ("MirrorPriority", x.Detail.MirrorPriority)));
        return Query(() => OData.Apply(rows, call));
    }

    /// <summary>Sets the MirrorPriority sent (the other members must be null); the account as it is then.</summary>
    private static Reply PatchAccount(RestCall call, int id)
    {
        var found = AllAccounts(call.State).FirstOrDefault(x => x.Detail.Id == id);
        if (found.Account == null)
        {
            return Reply.Json("No account " + id, 404);
        }
        JsonObject body;
        try
        {
            body = JsonNode.Parse(call.Body) as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }
        var sent = body?.Where(m => m.Value != null).ToList();
        if (sent == null || sent.Any(m => m.Key != "MirrorPriority"))
        {
            return Reply.Json("Only the MirrorPriority of an account is changed here", 400);
        }
        foreach (var member in sent)
        {
            if (member.Value.GetValueKind() != JsonValueKind.Number || !member.Value.AsValue().TryGetValue(out int priority) || priority > 100)
            {
                return Reply.Json("MirrorPriority is a number, 100 at most", 400);
            }
            found.Detail.MirrorPriority = priority;
        }
        return Reply.Json(new { Name = found.Account.AccountName, BackupGroupId = found.Group.Id, found.Detail.MirrorPriority });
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
