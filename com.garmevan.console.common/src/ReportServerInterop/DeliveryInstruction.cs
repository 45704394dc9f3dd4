/*
 * Base class of the delivery kinds, plus the factory that turns one child of a delivery element
 * into the matching subclass, chosen by the element's local name.
 */
using System;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// One way a scheduled report is delivered; written in the request XML as an &lt;email&gt; or
    /// &lt;ftp&gt; element inside &lt;delivery&gt;.
    /// </summary>
    public abstract class DeliveryInstruction
    {
        public abstract ReportDeliveryEnum DeliveryType { get; }

        internal abstract XElement ToXElement();

        internal static DeliveryInstruction FromXml(XElement element)
        {
            // The match ignores the namespace but is case-sensitive; any other name throws
            // FormatException, which aborts the whole ReportDelivery.FromXml read.
            switch (element.Name.LocalName)
            {
                case "email":
                    // Missing attributes become null, and Body takes the element's text content
                    // rather than an attribute.
                    return new EmailReportDelivery
                    {
                        From = (string)element.Attribute("from"),
                        To = (string)element.Attribute("to"),
                        Cc = (string)element.Attribute("cc"),
                        Subject = (string)element.Attribute("subject"),
                        Body = element.Value
                    };
                case "ftp":
                    return new FTPReportDelivery
                    {
                        TargetLocation = (string)element.Attribute("targetLocation"),
                        Username = (string)element.Attribute("username"),
                        Password = (string)element.Attribute("password")
                    };
                default:
                    throw new FormatException("Unknown delivery '" + element.Name.LocalName + "'");
            }
        }
    }
}
