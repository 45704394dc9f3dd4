/*
 * Base for plugins shown as views: subclasses fill the panel and toolbar fields, and the virtual
 * getters return them or empty defaults. start records the instance in the static AllViewPlugins
 * list and subscribes to framework events to catch the main window; stop undoes both. The
 * busy-section helpers toggle the busy cursor on that window or a given one.
 */
using System.Collections.Generic;

using Gtk;

using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.framework
{
	/// <summary>
	/// Summary description for ViewPlugin.
	/// </summary>
	public class ViewPlugin : AbstractPlugin, IToolBar
	{
		protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
		public static List<ViewPlugin> AllViewPlugins=new List<ViewPlugin>();
		
		protected Container m_mainPanel;
		protected Container m_sidePanel;
		protected Toolbar m_toolbar;
		public bool Showing = false;

		public Window MainWindow => mainWindow;

		private Window mainWindow;

		public virtual Toolbar getToolbar()
		{
			return m_toolbar;
		}

		public virtual Container getMainPanel()
		{
			return m_mainPanel;
		}

		public virtual Container getSidePanel()
		{
			return m_sidePanel;
		}

		public virtual string getMenuXml()
		{
			return string.Empty;
		}
		public virtual ActionGroup[] getActionGroups()
		{
			return null;
		}

		public virtual AccelGroup getAccelGroup()
		{
			return null;
		}

		public virtual string getIconName()
		{
			return null;
		}

		public virtual void onViewed()
		{
			// Showing is set here and not cleared by this class.
			this.Showing = true;
		}

		public override void start(PluginContext aContext)
		{
			base.start(aContext);
            AllViewPlugins.Add(this);
			// base.start must run first because it sets m_context, which this line dereferences.
			this.m_context.FrameworkListener += OnFrameworkEvent;
		}
		public override void stop()
		{
            AllViewPlugins.Remove(this);
            this.m_context.FrameworkListener -= OnFrameworkEvent;
			base.stop();
		}

		public void StartBusySection()
		{
			// MainWindow stays null until a SetMainWindow event has been received.
			Utils.ActivateBusyCursor(MainWindow);
		}
		public void StartBusySection(Window window)
		{
			Utils.ActivateBusyCursor(window);
		}
		public void StopBusySection()
		{
			Utils.DeactivateBusyCursor(MainWindow);
		}
		public void StopBusySection(Window window)
		{
			Utils.DeactivateBusyCursor(window);
		}

		private void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
		{
			// Other event ids are ignored here.
			if (anArgs.Id == FrameworkEventId.SetMainWindow)
			{
				mainWindow = anArgs.MainWindow;
			}
		}

		public virtual void OnShow()
		{
		}

		public virtual void OnHide()
		{

		}
	}
}
