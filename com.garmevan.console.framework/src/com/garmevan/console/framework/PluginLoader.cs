/*
 * Reads plugin descriptors from XML files, creates each plugin from its assembly and class, and
 * runs the GTK loop that drives them. load starts every plugin element in the *view.xml files
 * behind a splash, fires LoadCompleted, then pumps events and calls update on each plugin until
 * DoAppQuit is set. findPlugin loads single plugins on demand. Both paths use initPlugin and share
 * one name-keyed Hashtable, which is also the framework context's plugin table.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Xml;

using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using Thread = GLib.Thread;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Summary description for PluginLoader.
	/// </summary>
	public class PluginLoader
	{
		/// <summary>
		/// Also handed to FrameworkContext, so plugins later added by findPlugin get update calls
		/// too.
		/// </summary>
		private readonly Hashtable _plugins = new Hashtable();
		FrameworkContext _frameworkCtxt;
		internal string _pluginDir;
		internal IPlugin findPlugin(string aName)
		{
			// check whether already inited
			IPlugin result = (IPlugin)_plugins[aName];
			if (result != null)
			{
				return (result);
			}
			// On a cache miss every *.xml file is searched, not just *view.xml; the first matching
			// element that initialises is cached and returned, otherwise null.
			string[] files = Directory.GetFiles(_pluginDir, "*.xml");
			foreach (string pluginConfigFile in files)
			{
				StreamReader reader = File.OpenText(pluginConfigFile);
				XmlTextReader xmlReader = new XmlTextReader(reader);
				xmlReader.XmlResolver = null;
				while (xmlReader.Read())
				{
					if (xmlReader.Name.Equals("plugin") && xmlReader.NodeType != XmlNodeType.EndElement
														&& xmlReader.GetAttribute("name").Equals(aName))
					{
						result = initPlugin(xmlReader);
						if (result != null)
						{
							_plugins.Add(aName, result);
							break;
						}
					}
				}
				reader.Close();
				if (result != null)
				{
					break;
				}
			}
			return (result);
		}
		private IPlugin initPlugin(XmlReader xmlReader)
		{
			string name = xmlReader.GetAttribute("name");
			// Skipping known names means a duplicate descriptor yields null, so _plugins.Add in
			// load cannot throw.
			if (_plugins[name] != null)
				return null;
			string isEnabledStr = xmlReader.GetAttribute("enabled");
			// Only the exact value "false" disables; a missing attribute leaves the plugin
			// enabled.
			if (isEnabledStr != null && isEnabledStr.Equals("false"))
				return null;
			// XmlConvert throws on a missing or non-numeric id; such a plugin is logged and
			// skipped.
			int id;
			try
			{
				id = XmlConvert.ToInt32(xmlReader.GetAttribute("id"));
			}
			catch (Exception e)
			{
				logger.ErrorException("Failed to load plugin (invalid id): " + name, e);
				return null;
			}
			string assembly = xmlReader.GetAttribute("assembly");
			// A relative path not found as given is retried under the plugin directory, e.g.
			// "x.dll" becomes Path.Combine(_pluginDir, "x.dll").
			if (!File.Exists(assembly))
			{
				if (Path.IsPathRooted(assembly))
				{
					logger.Error("Assembly not found: {0}", assembly);
					return null;
				}

				assembly = Path.Combine(_pluginDir, assembly);
				if (!File.Exists(assembly))
				{
					logger.Error("Assembly not found: {0}", assembly);
					return null;
				}
			}
			string shortDesc = xmlReader.GetAttribute("shortdescription");
			string toolTip = xmlReader.GetAttribute("tooltip");
			string description = xmlReader.GetAttribute("description");
			string order = xmlReader.GetAttribute("order");
			string cls = xmlReader.GetAttribute("class");
			string helpUrl = xmlReader.GetAttribute("helpurl");
			// Only the exact string "true" counts.
			bool canstayvisible = xmlReader.GetAttribute("canstayvisible") == "true";
			string icon = xmlReader.GetAttribute("icon");
			IPlugin result;
			try
			{
				Assembly aa = Assembly.LoadFrom(assembly);
				// Null means the class is not in the assembly; a non-IPlugin type makes the cast
				// throw, logged by the catch below.
				result = (IPlugin)aa.CreateInstance(cls);
				if (result == null)
				{
					logger.Error("Failed to load plugin (class not found): {0}", name);
					return null;
				}
				// A fresh context per plugin keeps setProperty's Add from meeting a duplicate key;
				// properties go in before start because AbstractPlugin's getters read them.
				PluginContext context = new PluginContext(_frameworkCtxt, this);
				context.setProperty("name", name);
				context.setProperty("id", id);
				context.setProperty("description", description);
				context.setProperty("shortdescription", shortDesc);
				context.setProperty("order", order);
				context.setProperty("helpurl", helpUrl);
				context.setProperty("canstayvisible", canstayvisible);
				context.setProperty("icon", icon);
				context.setProperty("tooltip", toolTip);

				result.start(context);
			}
			catch (Exception e)
			{
				logger.ErrorException("Failed to load plugin:" + e, e);
				return null;
			}
			return (result);
		}
        
		private void HandleIdle()
		{
			Hashtable plugins = (Hashtable)_frameworkCtxt.getPlugins();
			foreach (IPlugin plugin in plugins.Values)
			{
				plugin.update();
			}
		}

		/// <summary>
		/// Method provides access to this plugin framework instance.
		/// </summary>
		/// <param name="aPluginDir">Directory holding the plugin describing XML-files.</param>
		/// <returns>Returns a handle to this plugin framework instance.</returns>
		public IDictionary load(string aPluginDir)
		{
			// GLib threading is set up before GDK and GTK; the GDK lock taken here is held until
			// the outer finally.
			Thread.Init();
			Gdk.Threads.Init();
			Gtk.Application.Init();
			Gdk.Threads.Enter();

			try
			{
				String apppath = AppDomain.CurrentDomain.BaseDirectory;
				string pixname = Path.Combine(apppath, "images/") + "splash.gif";

				using (SplashScreen ss = new SplashScreen(ResMan.GetString("AppName"), pixname))
				{
					try
					{
						_frameworkCtxt = new FrameworkContext(_plugins);
						_pluginDir = aPluginDir;
						String[] files = Directory.GetFiles(_pluginDir, "*view.xml");
						foreach (String pluginConfigFile in files)
						{
							StreamReader reader = File.OpenText(pluginConfigFile);
							XmlTextReader xmlReader = new XmlTextReader(reader);
							xmlReader.XmlResolver = null;
							while (xmlReader.Read())
							{
								if (xmlReader.Name.Equals("plugin") &&
									xmlReader.NodeType != XmlNodeType.EndElement)
								{
									ss.LoadingText = "Loading: " + xmlReader.GetAttribute("shortdescription");
									Utils.ProccesPendingsEvents();

									IPlugin plugin = initPlugin(xmlReader);
									if (plugin != null)
									{
										_plugins.Add(plugin.Name, plugin);
									}
									Utils.ProccesPendingsEvents();
								}
							}
							reader.Close();
						}

					}
					finally
					{
						// The splash is destroyed even if loading throws, and LoadCompleted then
						// never fires.
						ss.Destroy();
					}
				}
				_frameworkCtxt.fireEvent(this, new FrameworkEventArgs(FrameworkEventId.LoadCompleted));
				while (!_frameworkCtxt.DoAppQuit)
				{
					Utils.ProccesPendingsEvents();
					HandleIdle();
					Utils.ProccesPendingsEvents();
					// Blocks waiting for an event unless quitting was requested; once DoAppQuit is
					// set the loop ends and load returns the table.
					Gtk.Application.RunIteration(!_frameworkCtxt.DoAppQuit);
				}
			}
			finally
			{
				Gdk.Threads.Leave();
			}
			return (_plugins);
		}

		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
	}
}
