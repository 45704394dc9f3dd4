using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// A scheduled run of a report template: its parameter values, schedule and deliveries.
    /// Exchanged with the report server as
    /// &lt;request id="" uid="" category="" template="" name="" description="" username=""&gt;
    /// &lt;params/&gt;&lt;schedule/&gt;&lt;delivery/&gt;&lt;/request&gt;. Category and Template hold names.
    /// </summary>
    public class ReportRequest
    {
        /// <summary>
        /// The number the report server gave the request; 0 until the server has numbered it.
        /// </summary>
        public int Id { get; set; }

        public string Uid { get; set; }
        public string Category { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The console user who owns the request.
        /// </summary>
        public string Username { get; set; }

        public ReportParams Params { get; set; } = new ReportParams();
        public ReportSchedule Schedule { get; set; }
        public ReportDelivery Delivery { get; set; } = new ReportDelivery();

        public static ReportRequest ParseFromXml(string xml)
        {
            XElement element = XElement.Parse(xml);
            XElement parameters = element.Element("params");
            return new ReportRequest
            {
                Id = (int?)element.Attribute("id") ?? 0,
                Uid = (string)element.Attribute("uid"),
                Category = (string)element.Attribute("category") ?? string.Empty,
                Template = (string)element.Attribute("template") ?? string.Empty,
                Name = (string)element.Attribute("name") ?? string.Empty,
                Description = (string)element.Attribute("description") ?? string.Empty,
                Username = (string)element.Attribute("username") ?? string.Empty,
                Params = parameters != null ? ReportParams.ParseFromXml(parameters.ToString()) : new ReportParams(),
                Schedule = ReportSchedule.FromXml(element.Element("schedule")),
                Delivery = ReportDelivery.FromXml(element.Element("delivery"))
            };
        }

        public string ToXml()
        {
            var element = new XElement("request",
                new XAttribute("id", Id),
                new XAttribute("uid", Uid ?? string.Empty),
                new XAttribute("category", Category ?? string.Empty),
                new XAttribute("template", Template ?? string.Empty),
                new XAttribute("name", Name ?? string.Empty),
                new XAttribute("description", Description ?? string.Empty),
                new XAttribute("username", Username ?? string.Empty),
                (Params ?? new ReportParams()).ToXElement());
            if (Schedule != null)
                element.Add(Schedule.ToXElement());
            if (Delivery != null)
                element.Add(Delivery.ToXElement());
            return element.ToString(SaveOptions.DisableFormatting);
        }
    }
}
