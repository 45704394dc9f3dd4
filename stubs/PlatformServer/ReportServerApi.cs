// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Collections;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CookComputing.XmlRpc;

namespace PlatformServer;

/// <summary>
/// XML-RPC reports.*: the report server, reached at the account server's address. Templates are
/// listed by category; requests are made, changed and deleted by their owners (administrators may
/// touch any), and a request is e-mailed now through the account server's mail server. Whether the
/// platform is licensed for a report server is the account server's answer (SPLogin rslicenced),
/// which the console checks before it calls these.
/// </summary>
public static class ReportServerApi
{
    public const int NotAllowedFault = 4;
    public const int BadRequestFault = 7;

    public static void Register(XmlRpcMethods methods, RestRoutes routes)
    {
        methods.Add("reports.GetStaticReports", GetStaticReports);
        methods.Add("reports.GetReportRequests", call => Visible(call, r => true));
        methods.Add("reports.GetReportRequestsByCategory", call => Visible(call, r => (string)r.Attribute("category") == call.Arg<string>(0)));
        methods.Add("reports.GetAppSettings", GetAppSettings);
        methods.Add("reports.SetAppSettings", SetAppSettings);
        methods.Add("reports.CreateReportRequest", CreateReportRequest);
        methods.Add("reports.UpdateReportRequest", UpdateReportRequest);
        methods.Add("reports.DeleteReportRequests", DeleteReportRequests);
        methods.Add("reports.EmailReportNow", EmailReportNow);
    }

    private static ReportServerState Reports(XmlRpcCall call) =>
        call.State.Area(seed => new ReportServerState(seed.Section<ReportServerSeed>("ReportServer")));

    private static bool Owns(XmlRpcCall call, XElement request) =>
        call.User.Admin || string.Equals((string)request.Attribute("username"), call.User.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Struct: "categories" = ["KEY:Name", ...], and per KEY the template XML of the category.</summary>
    private static object GetStaticReports(XmlRpcCall call)
    {
        ReportServerState reports = Reports(call);
        var result = new XmlRpcStruct { ["categories"] = reports.Categories.Select(c => c.Key + ":" + c.Name).ToArray() };
        foreach (ReportCategorySeed category in reports.Categories)
        {
            result[category.Key] = category.Templates.Select(t => ReportServerState.TemplateXml(category, t)).ToArray();
        }
        return result;
    }

    /// <summary>The XML of the requests the caller may see (administrators all, others their own) that match.</summary>
    private static object Visible(XmlRpcCall call, Func<XElement, bool> match) =>
        Reports(call).Requests.Where(r => Owns(call, r) && match(r)).Select(r => r.ToString(SaveOptions.DisableFormatting)).ToArray();

    private static object GetAppSettings(XmlRpcCall call)
    {
        ReportServerState reports = Reports(call);
        var result = new XmlRpcStruct();
        foreach (string name in call.Arg<IList>(0).Cast<object>().OfType<string>())
        {
            if (reports.AppSettings.TryGetValue(name, out string value))
            {
                result[name] = value;
            }
        }
        return result;
    }

    private static object SetAppSettings(XmlRpcCall call)
    {
        if (!call.User.Admin || call.User.ReadOnly)
        {
            throw new XmlRpcFault(NotAllowedFault, "Not allowed to change the report server's settings");
        }
        ReportServerState reports = Reports(call);
        foreach (DictionaryEntry entry in call.Arg<XmlRpcStruct>(0))
        {
            reports.AppSettings[(string)entry.Key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
        }
        return "OK";
    }

    /// <summary>The request XML sent as base64 bytes, checked against the templates.</summary>
    private static XElement ReadRequest(XmlRpcCall call, XElement element)
    {
        if (element.Name != "request")
        {
            throw new XmlRpcFault(BadRequestFault, "Not a report request");
        }
        ReportTemplateSeed template = Reports(call).FindTemplate((string)element.Attribute("category"), (string)element.Attribute("template"));
        if (template == null || (template.Admin && !call.User.Admin))
        {
            throw new XmlRpcFault(BadRequestFault, "No report template '" + (string)element.Attribute("template") + "' in category '" + (string)element.Attribute("category") + "'");
        }
        if (element.Element("schedule") == null)
        {
            throw new XmlRpcFault(BadRequestFault, "The report request has no schedule");
        }
        return element;
    }

    private static XElement Parse(XmlRpcCall call, string xml)
    {
        try
        {
            return XElement.Parse(xml);
        }
        catch (XmlException e)
        {
            throw new XmlRpcFault(BadRequestFault, "Bad report request: " + e.Message);
        }
    }

    private static XElement Parse(XmlRpcCall call, byte[] xml) => Parse(call, Encoding.UTF8.GetString(xml));

    /// <summary>Stores a new request owned by the caller and answers its uid.</summary>
    private static object CreateReportRequest(XmlRpcCall call)
    {
        XElement request = ReadRequest(call, Parse(call, call.Arg<byte[]>(0)));
        if (string.IsNullOrEmpty((string)request.Attribute("username")) || !call.User.Admin)
        {
            request.SetAttributeValue("username", call.User.UserName);
        }
        return Reports(call).Add(request);
    }

    /// <summary>Replaces a stored request (same uid); its id and owner stay. "OK", or why not.</summary>
    private static object UpdateReportRequest(XmlRpcCall call)
    {
        XElement changed = ReadRequest(call, Parse(call, call.Arg<byte[]>(0)));
        ReportServerState reports = Reports(call);
        XElement stored = reports.FindRequest(ReportServerState.Uid(changed));
        if (stored == null)
        {
            return "No report request " + ReportServerState.Uid(changed);
        }
        if (!Owns(call, stored))
        {
            return "Only the owner of a report request may change it";
        }
        changed.SetAttributeValue("id", (string)stored.Attribute("id"));
        changed.SetAttributeValue("username", (string)stored.Attribute("username"));
        reports.Requests[reports.Requests.IndexOf(stored)] = changed;
        return "OK";
    }

    /// <summary>Deletes the requests with those uids that the caller owns; a fault names any other.</summary>
    private static object DeleteReportRequests(XmlRpcCall call)
    {
        ReportServerState reports = Reports(call);
        List<XElement> found = call.Arg<IList>(0).Cast<object>().OfType<string>().Select(reports.FindRequest).Where(r => r != null).ToList();
        XElement foreign = found.FirstOrDefault(r => !Owns(call, r));
        if (foreign != null)
        {
            throw new XmlRpcFault(NotAllowedFault, "Only the owner may delete the report request " + (string)foreign.Attribute("name"));
        }
        reports.Requests.RemoveAll(found.Contains);
        return "OK";
    }

    /// <summary>Runs the request now and mails the report to each of its e-mail deliveries.</summary>
    private static object EmailReportNow(XmlRpcCall call)
    {
        XElement request = ReadRequest(call, Parse(call, call.Arg<string>(0)));
        List<XElement> emails = request.Element("delivery")?.Elements("email").ToList() ?? new();
        if (emails.Count == 0)
        {
            throw new XmlRpcFault(BadRequestFault, "The report request has no e-mail delivery");
        }
        SmtpSettings smtp = SmtpSettings.Of(VariablesApi.Variables(call.State).Of(VariablesApi.AccountServer));
        foreach (XElement email in emails)
        {
            string error;
            try
            {
                using var message = new MailMessage
                {
                    BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit,
                    From = new MailAddress((string)email.Attribute("from")),
                    Subject = (string)email.Attribute("subject") ?? (string)request.Attribute("name"),
                    Body = email.Value + "\n\n" + (string)request.Attribute("template") + ": "
                        + string.Join(", ", request.Element("params")?.Elements("param").Select(p => (string)p.Attribute("alias") + "=" + (string)p.Attribute("value")) ?? Array.Empty<string>())
                };
                foreach (string address in ((string)email.Attribute("to") + ";" + (string)email.Attribute("cc")).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    message.To.Add(address);
                }
                error = smtp.Send(message);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                error = "Bad address in the report request: " + e.Message;
            }
            if (error != null)
            {
                throw new XmlRpcFault(BadRequestFault, error);
            }
        }
        return "OK";
    }
}
