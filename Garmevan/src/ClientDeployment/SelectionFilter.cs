/*
 * Pairs a description with a file mask as one named selection filter. Both start empty, and
 * IsValid, kept out of XML, needs both to be non-empty.
 */
using System.Xml.Serialization;


namespace Garmevan.ClientDeployment
{
	public class SelectionFilter
	{
		private string description;
		private string mask;

		/// <summary>
		/// XmlSerializer and BindingList.AddNew create instances through this parameterless
		/// constructor.
		/// </summary>
		public SelectionFilter()
		{
			this.description = string.Empty;
			this.mask = string.Empty;
		}

		public SelectionFilter(string description, string mask)
		{
			this.description = description;
			this.mask = mask;
		}


		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public string Mask
		{
			get { return mask; }
			set { mask = value; }
		}

		[XmlIgnoreAttribute]
		public bool IsValid
		{
			get
			{
				return (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(mask));
			}
		}

	}
}
