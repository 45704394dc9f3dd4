using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// A report the report server can run, with the parameters it asks for. Written by the report
    /// server as &lt;template name="" desc="" category="" admin="false" reportFilename=""&gt;
    /// &lt;params&gt;...&lt;/params&gt;&lt;/template&gt;.
    /// </summary>
    public class ReportTemplate
    {
        public string Name { get; set; }
        public string Desc { get; set; } = string.Empty;
        public string Category { get; set; }

        /// <summary>
        /// Only administrators may see and run the report.
        /// </summary>
        public bool Admin { get; set; }

        public string ReportFilename { get; set; }
        public ReportParams Params { get; set; } = new ReportParams();

        public void AddParam(ReportParam param)
        {
            Params.Add(param);
        }

        public static ReportTemplate ParseFromXml(string xml)
        {
            XElement element = XElement.Parse(xml);
            var template = new ReportTemplate
            {
                Name = (string)element.Attribute("name"),
                Desc = (string)element.Attribute("desc") ?? string.Empty,
                Category = (string)element.Attribute("category"),
                Admin = (bool?)element.Attribute("admin") ?? false,
                ReportFilename = (string)element.Attribute("reportFilename")
            };
            XElement parameters = element.Element("params");
            if (parameters != null)
                template.Params = ReportParams.ParseFromXml(parameters.ToString());
            return template;
        }
    }
}
