using System.IO;
using System.Xml.Serialization;

namespace Garmevan.Utils
{
	/// <summary>
	/// Reads an object of type T back from the XML document it was saved to (XmlSerializer format).
	/// </summary>
	public static class ObjectXMLSerializer<T> where T : class
	{
		/// <summary>
		/// A missing file or a document that is not a T throws.
		/// </summary>
		public static T Load(string path)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				return (T)serializer.Deserialize(stream);
			}
		}
	}
}
