/*
 * Represents one profile option parsed from a ProfileOption XML element, with its type,
 * description, default and the value the user has specified. Options come from a local file or
 * from the name server's ProfileableOptions.xml, which is fetched once and cached in a static
 * document. ActualValue converts between the stored value and the value written out by
 * ToXMLPropertyString, scaling integer types by their multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using com.garmevan.console.accountsview.glade;
using com.garmevan.console.common;
using com.garmevan.rpc;
using CookComputing.XmlRpc;



namespace com.garmevan.console.accountsview.profiling
{
	/// <summary>
	/// A profile option read from the profileable options XML,
	/// loaded either from a local file or from the name server.
	/// </summary>
	public class Option{
		public readonly string clientsideFile;
		public readonly string clientsideId;
		public readonly string defaultValue;
		public readonly string description;
		public readonly OptionGroup group;
		public readonly string name;
		private readonly OptionType optionType;
		private string specifiedValue;
		public static XmlDocument ProfileableOptions;

		/// <summary>
		/// client_side_id, client_side_file and name are required: a missing one fails with a null
		/// dereference, which is logged and rethrown wrapped in a parse error, as is any failure
		/// from the type factory.
		/// </summary>
		public Option(XmlNode optionElement,OptionTypeFactory typeFactory,OptionGroup group){
			if (optionElement == null){
				throw(new ArgumentNullException("optionElement"));
			}
			try 
			{			 
				clientsideId = optionElement.Attributes["client_side_id"].Value;
				clientsideFile = optionElement.Attributes["client_side_file"].Value;
				name = optionElement.Attributes["name"].Value;
				optionType = typeFactory.createOptionType(optionElement.SelectSingleNode("Type") as XmlElement);
				XmlElement descElement = optionElement.SelectSingleNode("Description") as XmlElement;
				if (descElement != null){
					description = descElement.InnerText;
				}
				XmlElement defaultElement = optionElement.SelectSingleNode("Default") as XmlElement;
				// Without a Default element, both defaultValue and specifiedValue stay null.
				if (defaultElement != null){
					defaultValue = defaultElement.InnerText;
					specifiedValue = this.defaultValue;
				}
				this.group = group;
			}
			catch(Exception ex) {
				Console.WriteLine("Profile Option XML Parse Error " + ex.Message);
				throw new Exception("Profile Option XML Parse Error", ex);
			}
		}		 
		public OptionType OptionType{
			get{return optionType;}
		}
		public string SpecifiedValue{
			get{return specifiedValue;}
			set{specifiedValue = value;}
		}
		/// <summary>
		/// Stored values are in display units; the getter multiplies by the integer type's
		/// multiplier and truncates toward zero. Example: multiplier 60 and specified "1.5" give
		/// "90".
		/// </summary>
		public string ActualValue{
			get{
				string result = this.specifiedValue;
				if (this.OptionType is IntegerType){
					IntegerType iType = this.OptionType as IntegerType;
					if (iType.Multiplier != 1){
						result = 
							Convert.ToString((int)
							(Decimal.Parse(this.specifiedValue,CultureInfo.InvariantCulture) * iType.Multiplier));
					}
				}
				return result;
			}
			// Divides by the multiplier and keeps up to three decimals, so setting "90" with
			// multiplier 60 stores "1.5", the inverse of the getter.
			set{
				string storeValue = value;
				if (this.OptionType is IntegerType){
					IntegerType iType = this.OptionType as IntegerType;
					if (iType.Multiplier != 1){
						storeValue = 
							(Decimal.Parse(storeValue,CultureInfo.InvariantCulture)/iType.Multiplier).ToString("#0.###",CultureInfo.InvariantCulture); 
					}
				}
				this.specifiedValue = storeValue;
			}
		}
		
		/// <summary>
		/// Options read from a file get no group. Because this is an iterator, the file is read
		/// only when enumeration starts.
		/// </summary>
		public static IEnumerable<Option> LoadFromXMLFile(string fileName){ 
			
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			OptionTypeFactory factory = new OptionTypeFactory();
			foreach (XmlElement optionElement in
				doc.GetElementsByTagName("ProfileOption")){
				yield return new Option(optionElement,factory,null);
			}
			
		}
		
		/// <summary>
		/// Runs lazily on first enumeration. The server file is downloaded only while the cache is
		/// empty; on any failure the cache stays null and the exception propagates, so the next
		/// call retries the download.
		/// </summary>
		public static IEnumerable<Option> LoadFromNameServer(){
			if (Option.ProfileableOptions == null){
				try {
					ServerInfo serverInfo = AccountServerManager.Instance.ActiveServer;
					NSServiceXmlRPC rpc = new NSServiceXmlRPC(
						serverInfo.Url,
						serverInfo.UserName, 
						serverInfo.Password, 
						false);
					SortedList<string,byte[]> dataResult = rpc.retrieveFiles(
						new string[]{"admin\\ProfileableOptions.xml"});
					Stream dataStream = new MemoryStream(
						dataResult["admin\\ProfileableOptions.xml"]);
					
					Option.ProfileableOptions = new XmlDocument();
					dataStream.Position = 0;
					Option.ProfileableOptions.Load(dataStream);
				}
				catch (Exception){
					Option.ProfileableOptions = null;
					throw;
				}
			}
			OptionTypeFactory factory = new OptionTypeFactory();
			OptionGroup group=null;
			XmlElement prevGroupElement = null;
  
			// Consecutive options under the same parent element share one OptionGroup; a new group
			// object is created whenever the parent element changes.
			foreach (XmlElement optionElement in Option.ProfileableOptions.GetElementsByTagName("ProfileOption")){
				XmlElement groupElement = optionElement.ParentNode as XmlElement;
				if (prevGroupElement != groupElement){
					group =  new OptionGroup(groupElement,null);
					prevGroupElement = groupElement;
				}
				yield return new Option(optionElement,factory,group);
			}
		}
		public override string ToString(){
			StringBuilder sb = new StringBuilder();
			return sb.Append(name)
				.Append('=')
				.Append(specifiedValue).ToString();
		}
		/// <summary>
		/// Writes a Property element named by clientsideId whose text is ActualValue, so the
		/// multiplied value is exported, not the specified one.
		/// </summary>
		public void ToXMLPropertyString(XmlTextWriter w){
			w.WriteStartElement("Property");
			w.WriteAttributeString("Name",clientsideId);
			w.WriteString(this.ActualValue);
			w.WriteEndElement();
		}
	}
}
