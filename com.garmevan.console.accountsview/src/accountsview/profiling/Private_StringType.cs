/*
 * Option type for strings edited with the private-string dialog.
 */
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class Private_StringType : OptionType{
		public Private_StringType(System.Xml.XmlElement el):base(el){
		}
		public override OptionEditor Editor{
			get{return OptionEditor.PRIVATE_STRING_EDITOR;}
		}
	}
}
