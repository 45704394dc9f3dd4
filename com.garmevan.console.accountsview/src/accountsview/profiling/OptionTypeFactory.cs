/*
 * Maps the name attribute of a Type element to an OptionType subclass by case-insensitive
 * comparison. Each subclass mainly chooses the editor dialog; names not listed fall back to a
 * plain OptionType, which uses the string editor.
 */
using System;
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	
	public class OptionTypeFactory
	{
		public OptionType createOptionType(XmlElement el){
			if (el == null){
				throw new ArgumentNullException("el");
			}
			// Checked here as well as in the OptionType constructor, so the type name can be read
			// before choosing a class.
			XmlAttribute nameAttribute = el.Attributes["name"] as XmlAttribute;
			if (nameAttribute == null ){
				throw new System.FormatException("name attribute required");
			}

			string typeName = nameAttribute.Value;
			OptionType result;
			if (typeName .Equals("integer",StringComparison.OrdinalIgnoreCase)){
				result = new IntegerType(el);
			}
			else if (typeName.Equals("boolean",StringComparison.OrdinalIgnoreCase)){
				result = new BooleanType(el);
			}
			else if (typeName.Equals("host-connection", StringComparison.OrdinalIgnoreCase)){
				result = new HostConnectionType(el);
			}
			else if (typeName.Equals("hour",StringComparison.OrdinalIgnoreCase)){
				// "hour" becomes an integer type from 0 to 23 with unit "h00" and no scaling,
				// ignoring any attributes on the element.
				result = new IntegerType(0,23,"h00",1);
			}
			else if (typeName.Equals("time",StringComparison.OrdinalIgnoreCase)){
				result = new TimeType(el);
			}
			else if (typeName.Equals("csv/file-types",StringComparison.OrdinalIgnoreCase)){
				result = new CSV_FileMasksType(el);
			}
			else if (typeName.Equals("date",StringComparison.OrdinalIgnoreCase)){
				result = new DateType(el);
			}
			else if (typeName.Equals("private-string",StringComparison.OrdinalIgnoreCase)){
				result = new Private_StringType(el);
			}
			else {
				result = new OptionType(el);
			}
			return result;
		}
	}
}
