/*
 * Option type for host-and-port values, edited with the socket editor that combines an entry and a
 * port spinner.
 */
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class HostConnectionType : OptionType{
		public HostConnectionType(XmlElement el) : base((XmlNode) el){
		}
		
		public override OptionEditor Editor{
			get{return OptionEditor.SOCKET_EDITOR;}
		}
	}
}
