using Gtk;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Interface implemented for a Plugin.
	/// This interface provides plugins a way to access the framework.
	/// </summary>
	public interface IPlugin
	{
		/// <summary>
		/// Getter for name of the plugin.
		/// </summary>
		/// <returns>The name of the plugin.
		/// </returns>
		string Name { get; }

		/// <summary>
		/// Getter for short description of plugin.
		/// </summary>
		/// <returns>short description.</returns>
		string ShortDescription { get; }

		/// <summary>
		/// Getter for tooltip of plugin.
		/// </summary>
		/// <returns>tooltip</returns>
		string ToolTip { get; }

		/// <summary>
		/// Getter for Id of plugin.
		/// </summary>
		/// <returns>Id of plugin</returns>
		int Id { get; }

		/// <summary>
		/// Getter and setter for help url of plugin.
		/// </summary>
		/// <returns>help url of plugin</returns>
		string HelpUrl { get; set; }

		/// <summary>
		/// Activate the plugin.
		/// </summary>
		/// <param name="context">The context for the plugin framework.</param>
		void start(PluginContext context);

		/// <summary>
		/// DeActivate the plugin.
		/// </summary>
		void stop();

		/// <summary>
		/// Queried by framework on an idle loop for a plugin.
		/// </summary>
		void update();

		/// <summary>
		/// Getter for context.
		/// </summary>
		/// <returns>context</returns>
		PluginContext getContext();

		/// <summary>
		/// Method to notify when Options has been changed.
		/// </summary>
		void AppOptionsChanged();
	}
}
