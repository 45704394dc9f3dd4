using System;
using System.IO;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Class provides an abstract implementation of IPlugin for developing plugins more eassily.
	/// Subtypes need not implement all of the methods defined in IPlugin.
	/// </summary>
	public class AbstractPlugin : IPlugin
	{
		/// <summary>
		/// True only with a context whose "canstayvisible" property is set; the loader always
		/// stores a bool there.
		/// </summary>
		public bool CanStayVisible
		{
			get
			{
				return m_context != null && ((bool)m_context.getProperty("canstayvisible"));
			}
		}
		/// <summary>
		/// Returns null before start has supplied a context.
		/// </summary>
		public string IconFileName
		{
			get
			{
				if (m_context != null)
				{
					return ((string)m_context.getProperty("icon"));
				}
				return null;
			}
		}

		/// <summary>
		/// Holds the name of this plugin.
		/// </summary>
		protected String m_name;
		/// <summary>
		/// Read from the context once and cached, so it stays null until start has run.
		/// </summary>
		public string Name
		{
			get
			{
				if (m_name == null && m_context != null)
				{
					m_name = ((string)m_context.getProperty("name"));
				}
				return m_name;
			}
		}

		/// <summary>
		/// Holds the help url of his plugin.
		/// </summary>
		protected string m_helpurl;
		/// <summary>
		/// Read once from the plugin's descriptor ("helpurl") unless the plugin has set it; empty
		/// when the descriptor names no help page.
		/// </summary>
		public string HelpUrl
		{
			get
			{
				if (m_helpurl == null && m_context != null)
				{
					m_helpurl = (string)m_context.getProperty("helpurl") ?? string.Empty;
				}
				return m_helpurl;
			}
			set { m_helpurl = value; }
		}
		/// <summary>
		/// Returns 0 before start; the unboxing cast throws if "id" was never stored as an int.
		/// </summary>
		public int Id
		{
			get
			{
				if (m_context == null)
				{
					return 0;
				}
				return ((int)m_context.getProperty("id"));
			}
		}
		/// <summary>
		/// Read once from the context and cached; null until start.
		/// </summary>
		public string ShortDescription
		{
			get
			{
				if (m_shortdesc == null && m_context != null)
				{
					m_shortdesc = ((string)m_context.getProperty("shortdescription"));
				}
				return m_shortdesc;
			}
		}

		/// <summary>
		/// Holds the short description of this plugin.
		/// </summary>
		protected string m_shortdesc;

		/// <summary>
		/// Holds the tooltip of this plugin.
		/// </summary>
		protected string m_tooltip;
		/// <summary>
		/// Read once from the context and cached; null until start.
		/// </summary>
		public string ToolTip
		{
			get
			{
				if (m_tooltip == null && m_context != null)
				{
					m_tooltip = ((string)m_context.getProperty("tooltip"));
				}
				return m_tooltip;
			}
		}

		/// <summary>
		/// Holds the context for plugin framework interaction.
		/// </summary>
		protected PluginContext m_context;

		/// <summary>
		/// Activate this plugin.
		/// </summary>
		public virtual void start(PluginContext aContext)
		{
			// Every property getter reads this context, so subclasses that override start must
			// call this base method.
			m_context = aContext;
		}

		/// <summary>
		/// Deactivate this plugin.
		/// </summary>
		public virtual void stop()
		{
		}

		/// <summary>
		/// Used to use g_idle  events.
		/// Called for each idle position.
		/// </summary>
		public virtual void update()
		{
		}

		/// <summary>
		/// Method returns the context of this plugin.
		/// </summary>
		/// <returns>The context for plugin framework interaction.</returns>
		public PluginContext getContext()
		{
			return (m_context);
		}

		public virtual void AppOptionsChanged()
		{
		}

		/// <summary>
		/// Gives the images folder beside the application base directory, with a trailing slash.
		/// </summary>
		public string getImageDir()
		{
			String apppath = AppDomain.CurrentDomain.BaseDirectory;
			return (Path.Combine(apppath, "images/"));
		}
	}
}
