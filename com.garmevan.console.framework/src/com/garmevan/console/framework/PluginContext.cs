using System;
using System.Collections;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Summary description for PluginContext.
	/// </summary>
	public class PluginContext
	{
		/// <summary>
		/// Per-plugin properties filled by the loader from the XML attributes.
		/// </summary>
		private readonly Hashtable _props = new Hashtable();
		private readonly FrameworkContext _context;
		private readonly PluginLoader _loader;
		internal PluginContext(FrameworkContext aContext, PluginLoader aLoader)
		{
			_loader = aLoader;
			_context = aContext;
		}

		/// <summary>
		/// Method returns the framework referenced by this context.
		/// </summary>
		/// <returns>The context for plugin framework interaction.</returns>
		public FrameworkContext framework
		{
			get { return (_context); }
		}

		/// <summary>
		/// Handlers go on the shared framework delegate, so each one receives events from all
		/// plugins.
		/// </summary>
		public event FrameworkEventHandler FrameworkListener
		{
			add
			{
                _context.FrameworkListeners += value;
			}
			remove
			{
                _context.FrameworkListeners -= value;
			}
		}

		/// <summary>
		/// Returns a property registered for this plugin.
		/// </summary>
		/// <param name="aName">key of the property to get.</param>
		/// <returns>returns null if property has not been found.</returns>
		public object getProperty(String aName)
		{
			// A missing key gives null, which callers that unbox to a value type cannot handle.
			return (_props[aName]);
		}

		/// <summary>
		/// Sets a property for this plugin.
		/// </summary>
		/// <param name="aName">key for property</param>
		/// <param name="aVal">Any object</param>
		public void setProperty(String aName, object aVal)
		{
			// Hashtable.Add throws if the key already exists, so each property can be set only
			// once.
			_props.Add(aName, aVal);
		}

		/// <summary>
		/// Method returns all plugins registered in Plugin Framework.
		/// </summary>
		/// <returns>Returns all plugins.</returns>
		public ICollection getPlugins()
		{
			return (_context.getPlugins().Values);
		}

		/// <summary>
		/// Method finds a registered plugin in framework or on disk.
		/// </summary>
		/// <param name="aName">Name of plugin to find</param>
		/// <returns>Returns the plugin found, or null</returns>
		public IPlugin getPlugin(String aName)
		{
			// May load the plugin from disk when it is not registered yet.
			return (_loader.findPlugin(aName));
		}
		/// <summary>
		/// The sender passed on is this context, not the plugin.
		/// </summary>
		public void FireFrameworkEvent(FrameworkEventArgs eventArgs)
		{
			_context.fireEvent(this, eventArgs);
		}

	}
}
