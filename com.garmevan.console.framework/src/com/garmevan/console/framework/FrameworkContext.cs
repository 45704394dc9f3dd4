using System;
using System.Collections;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Summary description for FrameworkContext.
	/// </summary>
	public class FrameworkContext
	{
		/// <summary>
		/// The loader's GUI loop keeps running until this is set to true.
		/// </summary>
		public  bool DoAppQuit=false;
		/// <summary>
		/// The same table the loader fills, so plugins added later show up here as well.
		/// </summary>
		private readonly Hashtable _plugins;
		/// <summary>
		/// Command-line arguments; null until something assigns them.
		/// </summary>
		public static string[] Args;
		/// <summary>
		/// Multicast delegate that every plugin context adds its handlers to.
		/// </summary>
		public FrameworkEventHandler FrameworkListeners=null;
		public FrameworkContext(Hashtable aPlugintable)
		{
			_plugins = aPlugintable;
		}

		/// <summary>
		/// Returns all plugins registered in plugins directory.
		/// </summary>
		/// <returns>all plugins registered for this plugin framework instance.</returns>
		public Hashtable getPlugins()
		{
			return (_plugins);
		}

		/// <summary>
		/// Fires a framework event to all registered receivers.
		/// </summary>
		/// <param name="aSrc">The sender of the event</param>
		/// <param name="anArgs">The event that occurred</param>
		public void fireEvent(object aSrc, FrameworkEventArgs anArgs)
		{
			// With no listeners the event is dropped quietly.
			if (FrameworkListeners != null)
			{
				FrameworkListeners(aSrc,anArgs);
			}
		}
		/// <summary>
		/// Case-insensitive substring match, so "debug" also matches "--debuglevel"; returns false
		/// when Args is null or empty.
		/// </summary>
		public static bool ArgsContains(string param)
		{
			if (Args != null && Args.Length > 0)
			{
				foreach (string val in Args)
				{
					if (val.ToLower().Contains(param.ToLower()))
						return true;
				}
			}
			return false;
		}
		
		
	}
}
