namespace framework
{
	using com.garmevan.console.framework;

	/// <summary>
	/// Summary description for ISnapshotsPlugin.
	/// </summary>
	public interface ISnapshotsPlugin
	{
		/// <summary>
		/// Separate from IPlugin, so implementers do not get plugin metadata from this interface.
		/// </summary>
		void start (PluginContext aContext);
		void stop ();
		void CreateWindow ();
		bool Cancel();

	}
}
