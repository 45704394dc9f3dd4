using Gtk;
using com.garmevan.console.backupagentsview;
using com.garmevan.console.framework;

namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// The view's life cycle as the main window calls it: start builds the actions and the UI
	/// manager; the side and main panels are built on first request; the main menu gets the
	/// view's menu, whose title follows the selected level.
	/// </summary>
	public partial class AccountsView
	{
		/// <summary>
		/// The view's menu in the main menu bar. Its items show or hide with their action groups,
		/// as the toolbar's do.
		/// </summary>
		private const string uiMainMenuXml =
			"<ui>" +
			"	<menubar name='MainMenu'>" +
			"		<menu name='PluginMenu' action='AccountsDummyAction'>" +
			"			<menuitem action='Properties'/>" +
			"			<separator/>" +
			"			<menuitem action='NewGroup'/>" +
			"			<menuitem action='MoveGroup'/>" +
			"			<menuitem action='RenameGroup'/>" +
			"			<menuitem action='Permissions'/>" +
			"			<menuitem action='RemoveGroup'/>" +
			"			<menuitem action='UndeleteAccounts'/>" +
			"			<menuitem action='DeployGroup'/>" +
			"			<menuitem action='Certificate'/>" +
			"			<menuitem action='Keys'/>" +
			"			<menuitem action='CopyGroupGuid'/>" +
			"			<menuitem action='CopyGroupPath'/>" +
			"			<separator/>" +
			"			<menuitem action='ChangeLimit'/>" +
			"			<menuitem action='EnableUser'/>" +
			"			<menuitem action='DisableUser'/>" +
			"			<menuitem action='UpgradeUser'/>" +
			"			<menuitem action='DowngradeUser'/>" +
			"			<menuitem action='RenameAccount'/>" +
			"			<menuitem action='DeleteUser'/>" +
			"			<menuitem action='OverrideUserPass'/>" +
			"			<menuitem action='MoveToGroup'/>" +
			"			<separator/>" +
			"			<menuitem action='Columns'/>" +
			"			<menuitem action='Export'/>" +
			"			<menuitem action='Search'/>" +
			"			<separator/>" +
			"			<menuitem action='AccountsRefresh'/>" +
			"		</menu>" +
			"	</menubar>" +
			"</ui>";

		/// <summary>
		/// The base start must run first: the context is read by every property getter. The agent
		/// view comes before the actions, because its action groups are merged into this view's
		/// UI manager.
		/// </summary>
		public override void start(PluginContext aContext)
		{
			base.start(aContext);
			_pluginContext = aContext;
			aContext.FrameworkListener += OnAccountsFrameworkEvent;
			_BackupAgentsView = new BackupAgentsView();
			_BackupAgentsView.start(aContext);
			_backupAgentsViewPanel = _BackupAgentsView.createBackupPanelView();
			CreateUIWidgets();
		}

		/// <summary>Built on first request, after the side panel (which it needs).</summary>
		public override Container getMainPanel()
		{
			if (m_mainPanel == null)
			{
				m_mainPanel = createMainPanel();
			}
			return m_mainPanel;
		}

		public override string getMenuXml()
		{
			return uiMainMenuXml;
		}
	}
}
