/*
 * Reads the first WizardDef element of an XML file or stream and copies its for-wizard and key
 * attributes into Name and Key.
 */
using System.IO;
using System.Xml;

namespace Garmevan.ClientDeployment
{
	public class ClientWizardConfig
	{
		public string Name { get; set; }
		public string Key { get; set; }

		public ClientWizardConfig() { }

		public ClientWizardConfig(string fileName)
		{
			LoadFromFile(fileName);
		}

		public ClientWizardConfig(Stream data)
		{
			LoadFromStream(data);
		}

		public void LoadFromFile(string fileName)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Open))
			{
				LoadFromStream(fs);
			}
		}

		public void LoadFromStream(Stream data)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			settings.IgnoreWhitespace = true;
			// Comments, processing instructions and whitespace are dropped before reading. If no
			// WizardDef element exists, Name and Key keep their previous values, and an absent
			// attribute becomes null.
			using (XmlReader reader = XmlReader.Create(data, settings))
			{
				if (reader.ReadToFollowing("WizardDef"))
				{
					Name = reader.GetAttribute("for-wizard");
					Key = reader.GetAttribute("key");
				}
			}
		}
	}
}
