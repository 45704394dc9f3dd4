/*
 * Keeps a report request's delivery instructions in an ArrayList and converts them to and from one
 * delivery element, keeping their order.
 */
using System.Collections;
using System.Linq;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// The delivery instructions of a report request, in order:
    /// &lt;delivery&gt;&lt;email .../&gt;&lt;ftp .../&gt;&lt;/delivery&gt;.
    /// </summary>
    public class ReportDelivery : ArrayList
    {
        public IEnumerable Instructions
        {
            // Returns the list itself, not a copy.
            get { return this; }
        }

        public void AddInstruction(DeliveryInstruction instruction)
        {
            Add(instruction);
        }

        public void RemoveInstruction(DeliveryInstruction instruction)
        {
            Remove(instruction);
        }

        internal XElement ToXElement()
        {
            // Every item must be a DeliveryInstruction, because Cast throws on anything else added
            // through the base ArrayList methods.
            return new XElement("delivery", this.Cast<DeliveryInstruction>().Select(i => i.ToXElement()));
        }

        internal static ReportDelivery FromXml(XElement element)
        {
            var delivery = new ReportDelivery();
            // A null element, meaning no delivery section, yields an empty list.
            if (element != null)
            {
                foreach (XElement child in element.Elements())
                    delivery.AddInstruction(DeliveryInstruction.FromXml(child));
            }
            return delivery;
        }
    }
}
