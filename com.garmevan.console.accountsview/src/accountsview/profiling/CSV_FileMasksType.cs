/*
 * Option type for file-mask lists, edited in the file-mask editor, which shows one mask per line.
 */
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class CSV_FileMasksType : OptionType{
		public CSV_FileMasksType(System.Xml.XmlElement el) : base((XmlNode) el){
		}
		public override OptionEditor Editor{
			get{return OptionEditor.FILE_MASK_LIST_EDITOR;}
		}
	}
}
