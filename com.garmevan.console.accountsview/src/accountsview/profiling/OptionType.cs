/*
 * Base option type that takes its name from the type element's required name attribute and is
 * edited with the plain string editor unless a subclass chooses another.
 */
using System;
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class OptionType
	{
		private readonly string name;
	
		public OptionType(XmlNode el){
			if (el == null){
				throw new ArgumentNullException("el");
			}
			XmlAttribute nameAttribute = el.Attributes["name"] as XmlAttribute;
			if (nameAttribute == null ){
				throw new System.FormatException("name attribute required");
			}
			name = el.Attributes["name"].Value;
		}
		public OptionType(string name){
			this.name = name;
		}
	
		public string Name{
			get{ return name;}
		}

		public virtual OptionEditor Editor{
			get{return OptionEditor.STRING_EDITOR;}
		}
	}
}
