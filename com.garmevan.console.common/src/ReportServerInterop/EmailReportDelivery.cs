using System.Linq;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// Delivery by e-mail: &lt;email from="" to="" cc="" subject=""&gt;body&lt;/email&gt;. To and Cc
    /// hold address lists separated by ';'.
    /// </summary>
    public class EmailReportDelivery : DeliveryInstruction
    {
        /// <summary>
        /// The characters that separate the addresses of a list.
        /// </summary>
        public static char[] EMAIL_TEXT_DELIMS = { ';', ',', ' ' };

        public override ReportDeliveryEnum DeliveryType
        {
            get { return ReportDeliveryEnum.Email; }
        }

        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// An address list written as "a@x;b@y": empty entries dropped, ';' between the rest.
        /// </summary>
        public static string Clean(string addresses)
        {
            if (addresses == null)
                return string.Empty;
            return string.Join(";", addresses.Split(EMAIL_TEXT_DELIMS).Where(a => a.Length > 0));
        }

        internal override XElement ToXElement()
        {
            return new XElement("email",
                new XAttribute("from", From ?? string.Empty),
                new XAttribute("to", To ?? string.Empty),
                new XAttribute("cc", Cc ?? string.Empty),
                new XAttribute("subject", Subject ?? string.Empty),
                Body ?? string.Empty);
        }
    }
}
