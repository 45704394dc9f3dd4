// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>XML-RPC: the console's login (service.SPLogin) and password change.</summary>
public static class LoginService
{
    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add(XmlRpcMethods.LoginMethod, SPLogin);
        methods.Add("service.ChangePassword", ChangePassword);
    }

    /// <summary>The user's flags, rights and views and the platform's settings. The session itself is started by Auth.</summary>
    private static object SPLogin(XmlRpcCall call)
    {
        User user = call.User;
        Seed seed = call.State.Seed;
        var result = new XmlRpcStruct
        {
            ["updateRequired"] = false,
            ["admin"] = user.Admin,
            ["groupAdmin"] = user.IsGroupAdmin,
            ["readonlyGroupAdmin"] = user.IsGroupAdmin && user.ReadOnly,
            ["checkRights"] = !user.Admin,
            ["storageAdmin"] = user.StorageAdmin,
            ["Version"] = seed.PlatformVersion,
            ["rights"] = user.Rights.ToArray(),
            ["views"] = user.Views.ToArray(),
            ["capabilities"] = seed.Capabilities.ToArray(),
            ["rsBaseUrl"] = call.State.BaseUrl + "reports/",
            ["rslicenced"] = false, // the report server licence is never granted by this stand-in
            ["slave"] = false,
            ["asProtocolVersion"] = seed.AsProtocolVersion,
            ["gen3ProtocolVersion"] = seed.Gen3ProtocolVersion,
            ["brands"] = seed.Brands.ToArray(),
            ["groupReports"] = seed.GroupReports.ToArray(),
            ["accountReports"] = seed.AccountReports.ToArray(),
            ["serverReports"] = seed.ServerReports.ToArray(),
            ["isImsEnabled"] = false,
            ["odataPageSize"] = seed.OdataPageSize,
            ["defaultPageSize"] = seed.OdataPageSize, // the most rows a paged list (GetUserAccessFiltered) answers
            ["notifyFromAddress"] = seed.NotifyFromAddress
        };
        // The search portal, where the platform has one (the group certificate and search jobs use it).
        if (GroupCertificatesApi.SearchPortalUrl(call.State) is string searchPortalUrl)
        {
            result["searchPortalUrl"] = searchPortalUrl;
        }
        // Only group admins get their root group.
        if (user.IsGroupAdmin)
        {
            result["rootGroup"] = user.AdminGroup;
            result["rootGroupPath"] = user.AdminGroup.Split('\\');
            result["rootGroupId"] = call.State.FindGroup(user.AdminGroup)?.Id ?? 0;
        }
        return result;
    }

    private static object ChangePassword(XmlRpcCall call)
    {
        call.User.Password = call.Arg<string>(0);
        return "OK";
    }
}
