/*
 * Date option type whose constructor replaces the text of the "Default" node found by FindSibling
 * with today's short date, when that node exists.
 */
using System;
using System.Xml;
using com.garmevan.console.common;

namespace com.garmevan.console.accountsview.profiling
{
	public class DateType : OptionType{
		public DateType(System.Xml.XmlElement el):base(el){
				XmlNode defNode = el.FindSibling("Default");
				if (defNode != null)
					defNode.InnerText = DateTime.Now.ToShortDateString();
		}
		public override OptionEditor Editor{
			get{return OptionEditor.DATE_EDITOR;}
		}
	}
}
