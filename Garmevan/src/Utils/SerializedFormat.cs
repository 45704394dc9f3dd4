/*
 * Declares an enum naming two serialized formats: Binary and Document.
 */
namespace Garmevan.Utils
{
	public enum SerializedFormat
	{
		Binary,
		Document
	}
}
