/*
 * Option type edited through the true/false radio-button editor.
 */
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class BooleanType : OptionType{
		public BooleanType(System.Xml.XmlElement el):base(el){
		}
		public override OptionEditor Editor{
			get{return OptionEditor.RADIO_BOOLEAN_EDITOR;}
		}
	}
}
