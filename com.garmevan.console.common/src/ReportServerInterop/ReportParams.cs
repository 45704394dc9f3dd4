using System.Collections;
using System.Linq;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// The parameters of a report template or request: &lt;params&gt;&lt;param .../&gt;...&lt;/params&gt;.
    /// </summary>
    public class ReportParams : ArrayList
    {
        /// <summary>
        /// Reads every &lt;param&gt; element of the text; empty text gives no parameters.
        /// </summary>
        public static ReportParams ParseFromXml(string xml)
        {
            var result = new ReportParams();
            if (string.IsNullOrWhiteSpace(xml))
                return result;
            foreach (XElement element in XElement.Parse(xml).DescendantsAndSelf("param"))
                result.Add(ReportParam.FromXml(element));
            return result;
        }

        internal XElement ToXElement()
        {
            return new XElement("params", this.Cast<ReportParam>().Select(p => p.ToXElement()));
        }
    }
}
