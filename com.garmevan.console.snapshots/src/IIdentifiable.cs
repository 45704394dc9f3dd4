/*
 * Declares a contract for objects that expose a string identifier.
 */
namespace com.garmevan.console.snapshots
{
	internal interface IIdentifiable
	{
		string Id { get; }
	}
}
