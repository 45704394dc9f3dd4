/*
 * Maps one report parameter to and from a param element, with one attribute per property.
 */
using System;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// One parameter of a report, written in the report server's XML as
    /// &lt;param alias="GROUPNAME" name="Group Name" description="..." type="String" value="..."/&gt;.
    /// </summary>
    public class ReportParam
    {
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ReportParamTypeEnum ParamType { get; set; }
        public string Value { get; set; }

        internal static ReportParam FromXml(XElement element)
        {
            // The type is matched ignoring case; a missing or unknown name leaves ParamType at the
            // enum's default value instead of throwing.
            Enum.TryParse((string)element.Attribute("type"), true, out ReportParamTypeEnum type);
            return new ReportParam
            {
                Alias = (string)element.Attribute("alias"),
                Name = (string)element.Attribute("name"),
                Description = (string)element.Attribute("description"),
                ParamType = type,
                Value = (string)element.Attribute("value")
            };
        }

        internal XElement ToXElement()
        {
            // Alias, name and description are always written, with null as an empty string, so
            // they read back as empty rather than null.
            var element = new XElement("param",
                new XAttribute("alias", Alias ?? string.Empty),
                new XAttribute("name", Name ?? string.Empty),
                new XAttribute("description", Description ?? string.Empty),
                new XAttribute("type", ParamType));
            // Value differs: it is left out when null, so a null value survives the round trip.
            if (Value != null)
                element.Add(new XAttribute("value", Value));
            return element;
        }
    }
}
