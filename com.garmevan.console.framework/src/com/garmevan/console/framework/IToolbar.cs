using Gtk;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Interface for plugin that has a toolbar.
	/// </summary>
	public interface IToolBar
	{
		/// <summary>
		/// Getter for toolbar.
		/// </summary>
		/// <returns>Returns toolbar</returns>
		Toolbar getToolbar();
	}
}
