/*
 * Writes an FTP delivery as an ftp element whose three attributes come from its properties.
 */
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// Delivery by FTP upload: &lt;ftp targetLocation="" username="" password=""/&gt;.
    /// </summary>
    public class FTPReportDelivery : DeliveryInstruction
    {
        public override ReportDeliveryEnum DeliveryType
        {
            get { return ReportDeliveryEnum.FTP; }
        }

        public string TargetLocation { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        internal override XElement ToXElement()
        {
            // Null properties are written as empty attributes, so after a round trip through
            // DeliveryInstruction.FromXml they come back as empty strings, not null.
            return new XElement("ftp",
                new XAttribute("targetLocation", TargetLocation ?? string.Empty),
                new XAttribute("username", Username ?? string.Empty),
                new XAttribute("password", Password ?? string.Empty));
        }
    }
}
