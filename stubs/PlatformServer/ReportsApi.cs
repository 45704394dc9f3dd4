// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Globalization;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace PlatformServer;

/// <summary>
/// XML-RPC of the account server's standard e-mail reports: service.TestSmtp (opens a connection
/// to the mail server of the SMTPsettings variable), service.MailReport (mails one report through
/// it and records LastSent), and group.CheckUsers (which of the given accounts a group holds; the
/// report wizard checks its group and account parameters with it). The reports are the variables
/// SMTPNotifications lists as "display name=key"; their settings are variables too (VariablesApi).
/// </summary>
public static class ReportsApi
{
    public const int NotAllowedFault = 4;
    public const int NoSuchGroupFault = 6;
    public const string NotificationsVariable = "SMTPNotifications";

    private static readonly Regex ItemSeparator = new(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("service.TestSmtp", TestSmtp);
        methods.Add("service.MailReport", MailReport);
        methods.Add("group.CheckUsers", CheckUsers);
    }

    private static void RequireAdmin(XmlRpcCall call)
    {
        if (!call.User.Admin)
        {
            throw new XmlRpcFault(NotAllowedFault, "Only an administrator may use the standard reports");
        }
    }

    /// <summary>"OK" when the mail server answers, else why not.</summary>
    private static object TestSmtp(XmlRpcCall call)
    {
        RequireAdmin(call);
        return SmtpSettings.Of(VariablesApi.Of(call)).TestConnection() ?? "OK";
    }

    /// <summary>The report's display name by key, from SMTPNotifications.</summary>
    private static Dictionary<string, string> ReportNames(Dictionary<string, object> variables)
    {
        variables.TryGetValue(NotificationsVariable, out object text);
        var names = new Dictionary<string, string>();
        foreach (var item in SmtpSettings.Items(text as string))
        {
            names.TryAdd(item.Value, item.Key);
        }
        return names;
    }

    /// <summary>Mails the report now to its MailTo addresses and records LastSent: "OK", or why it was not sent.</summary>
    private static object MailReport(XmlRpcCall call)
    {
        RequireAdmin(call);
        string key = call.Arg<string>(0);
        Dictionary<string, object> variables = VariablesApi.Of(call);
        if (!ReportNames(variables).TryGetValue(key, out string name) || !(variables.GetValueOrDefault(key) is string report))
        {
            return "Unknown report " + key;
        }
        Dictionary<string, string> items = SmtpSettings.Items(report).GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First().Value);
        string[] to = (items.GetValueOrDefault("MailTo") ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (to.Length == 0)
        {
            return "The report " + name + " has no recipients";
        }
        string from = items.GetValueOrDefault("From");
        if (string.IsNullOrEmpty(from))
        {
            from = call.State.Seed.NotifyFromAddress;
        }
        string error;
        try
        {
            using var message = new MailMessage { BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit, From = new MailAddress(from), Subject = items.GetValueOrDefault("Subject") ?? name };
            foreach (string address in to)
            {
                message.To.Add(address);
            }
            message.Body = (items.GetValueOrDefault("Body") is { Length: > 0 } body ? body + "\n\n" : "") + ReportText(call.State, name);
            error = SmtpSettings.Of(variables).Send(message);
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException)
        {
            error = "Bad address in the report " + name + ": " + e.Message;
        }
        if (error != null)
        {
            return error;
        }
        variables[key] = WithLastSent(report, DateTime.Now);
        return "OK";
    }

    /// <summary>The report itself: the platform's groups and accounts as they are now.</summary>
    private static string ReportText(PlatformState state, string name)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine(name + " of the storage platform at " + state.BaseUrl);
        text.AppendLine("Made " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        foreach (BackupGroup group in state.Seed.Groups)
        {
            text.AppendLine(group.GroupPath + ": " + group.Accounts.Count + " account(s)");
        }
        return text.ToString();
    }

    /// <summary>The report's settings text with LastSent set to the time (an OLE Automation date).</summary>
    private static string WithLastSent(string report, DateTime time)
    {
        string lastSent = "LastSent=" + time.ToOADate().ToString(CultureInfo.InvariantCulture);
        List<string> items = ItemSeparator.Split(report).ToList();
        int index = items.FindIndex(i => i.StartsWith("LastSent="));
        if (index < 0)
        {
            items.Add(lastSent);
        }
        else
        {
            items[index] = lastSent;
        }
        return string.Join(",", items);
    }

    /// <summary>The given account names that are accounts of the group; a fault when there is no such group.</summary>
    private static object CheckUsers(XmlRpcCall call)
    {
        string path = call.Arg<string>(0);
        BackupGroup group = call.State.FindGroup(path);
        if (group == null)
        {
            throw new XmlRpcFault(NoSuchGroupFault, "No group " + path);
        }
        if (!call.User.Admin && !(call.User.IsGroupAdmin
                && (path + "\\").StartsWith(call.User.AdminGroup + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            throw new XmlRpcFault(NotAllowedFault, "Not allowed to see the group " + path);
        }
        return call.Arg<IList>(1).Cast<object>().OfType<string>()
            .Where(n => group.Accounts.Any(a => string.Equals(a.AccountName, n, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }
}
