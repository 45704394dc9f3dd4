/*
 * Group of profile options read from an XML element whose name attribute is required and
 * non-empty; the description attribute is optional and becomes empty when missing. Equality and
 * hash code use only the name, so group objects built from same-named elements act as one key in
 * OptionTreeModel's map.
 */
using System;
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{

	public class OptionGroup{
		
		public readonly string description;
		public readonly string name;

		public readonly string parentGroup;
	
		public OptionGroup(XmlElement groupElement,OptionGroup parentGroup){
			if (groupElement == null){
				throw new ArgumentNullException("groupElement");
			}

			if (! groupElement.HasAttribute("name")){
				throw new Exception("Group element must have a non-null name attribute.");
			}
			
			this.name = groupElement.Attributes["name"].Value;
			if (this.name.Length==0){
				throw new Exception("Group element must have a non-null name attribute.");
			}
			this.description = groupElement.GetAttribute("description");
		}

		public override int GetHashCode(){
			return this.name.GetHashCode();
		}
		
		public override bool Equals(Object obj){
			return (obj is OptionGroup)? this.name.Equals((obj as OptionGroup).name) : false;
		}
	}
}
