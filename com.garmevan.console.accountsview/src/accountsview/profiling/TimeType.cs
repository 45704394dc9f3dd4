/*
 * Option type for hour-and-minute values such as "7h05", edited with the time editor.
 */
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class TimeType : OptionType{
		public TimeType(System.Xml.XmlElement el):base(el){
		}
		public override OptionEditor Editor{
			get{return OptionEditor.TIME_EDITOR;}
		}
	}
}
