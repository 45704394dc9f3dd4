// Stand-in for the storage platform's servers (not available): a plain replacement that answers the
// calls the console's jobs make, from state kept in memory.
using System.Xml.Linq;

namespace PlatformServer;

/// <summary>
/// The report server: its settings, its templates (as the console reads them:
/// &lt;template name desc category admin reportFilename&gt;&lt;params&gt;&lt;param alias name description type value/&gt;...)
/// and the scheduled report requests, kept as the console writes them
/// (&lt;request id uid category template name description username&gt;&lt;params/&gt;&lt;schedule/&gt;&lt;delivery/&gt;).
/// The server numbers each new request (id) and gives it its uid.
/// </summary>
public class ReportServerState
{
    private int lastId;

    public ReportServerState(ReportServerSeed seed)
    {
        AppSettings = new Dictionary<string, string>(seed.AppSettings, StringComparer.OrdinalIgnoreCase);
        Categories = seed.Categories;
    }

    public Dictionary<string, string> AppSettings { get; }
    public List<ReportCategorySeed> Categories { get; }

    /// <summary>The requests by uid, in the order they were made.</summary>
    public List<XElement> Requests { get; } = new();

    public static string Uid(XElement request) => (string)request.Attribute("uid") ?? "";

    public XElement FindRequest(string uid) => Requests.FirstOrDefault(r => Uid(r) == uid);

    /// <summary>The template of that name in the category of that name, or null.</summary>
    public ReportTemplateSeed FindTemplate(string category, string template) =>
        Categories.FirstOrDefault(c => c.Name == category)?.Templates.FirstOrDefault(t => t.Name == template);

    /// <summary>Stores a new request under a new id and uid and returns the uid.</summary>
    public string Add(XElement request)
    {
        string uid = PlatformState.NewId();
        request.SetAttributeValue("id", ++lastId);
        request.SetAttributeValue("uid", uid);
        Requests.Add(request);
        return uid;
    }

    public static string TemplateXml(ReportCategorySeed category, ReportTemplateSeed template) =>
        new XElement("template",
            new XAttribute("name", template.Name),
            new XAttribute("desc", template.Desc ?? ""),
            new XAttribute("category", category.Name),
            new XAttribute("admin", template.Admin),
            new XAttribute("reportFilename", template.ReportFilename ?? ""),
            new XElement("params", template.Params.Select(p =>
            {
                var param = new XElement("param",
                    new XAttribute("alias", p.Alias),
                    new XAttribute("name", p.Name ?? p.Alias),
                    new XAttribute("description", p.Description ?? ""),
                    new XAttribute("type", p.Type ?? "String"));
                if (p.Value != null)
                {
                    param.Add(new XAttribute("value", p.Value));
                }
                return param;
            }))).ToString(SaveOptions.DisableFormatting);
}
