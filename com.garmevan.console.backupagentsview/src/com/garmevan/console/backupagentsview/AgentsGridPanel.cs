using System;
using System.Collections;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Container panel for the grid containing the available backup agents.
	/// </summary>
	class AgentsGridPanel
	{
		/// <summary>
		/// The view we belong to.
		/// </summary>
		private BackupAgentsView _view;
		
		/// <summary>
		/// ListStore containing the available backup agent(e.g Connections) entries
		/// </summary>
		  private ListStore _backupAgentsStore;
		 
		/// <summary>
		/// Available Backup Agents
		/// </summary>
	    private TreeView _backupAgentsTree;
	    
	    private Pixbuf _errorHostIcon;
	    private Pixbuf _hostIcon;
	    
		/// <summary>
		/// Constructor for the AgentsGridPanel.
		/// </summary>
		/// <param name="view">The view this panel belongs to.</param>
		public AgentsGridPanel(BackupAgentsView view)
		{
			_view = view;
		}
		
		/// <summary>
		/// Create the Grid of available Backup Agents.
		/// </summary>
		public Container createAgentsGrid()
		{
			// Column 0 is the status icon, 1 to 10 the displayed text, and 11 the agent Hashtable
			// itself; AddAgent and OnAgentActivated depend on this order.
			_backupAgentsStore =
			    new ListStore(typeof(Pixbuf), typeof(string), typeof(string), typeof(string),
			                  typeof(string), typeof(string), typeof(string), typeof(string), typeof(string),
			                  typeof(string), typeof(string), typeof(Hashtable));

			_backupAgentsTree = new A5TreeView(_backupAgentsStore);
			_backupAgentsTree.RulesHint = true;
			_backupAgentsTree.RowActivated += this.OnAgentActivated;

			TreeViewColumn col0 = new TreeViewColumn("", new CellRendererPixbuf(), "pixbuf", 0);
			col0.Reorderable = true;
			col0.SortIndicator = false;
			col0.Clickable = false;

			_backupAgentsTree.AppendColumn(col0);
			
			addColumn("Host", 1);
			addColumn("Group", 2);
			addColumn("Account", 3);
			addColumn("Host IP", 4);
			addColumn("RPC Port", 5);
			addColumn("Name Server", 6);
			addColumn("Agent Version", 7);
			addColumn("Agent Build", 8);
			addColumn("Operating System", 9);
			addColumn("OS Version", 10);
			
			// Rendered after the tree view exists, since the icons come from that widget.
			_hostIcon = _backupAgentsTree.RenderIcon(ImageStock.Server.Name, IconSize.SmallToolbar, string.Empty);
			_errorHostIcon = _backupAgentsTree.RenderIcon(ImageStock.ServerError.Name, IconSize.SmallToolbar, string.Empty);

			// Rows start sorted by group name (column 2).
			_backupAgentsStore.SetSortColumnId(2, SortType.Ascending);

			ScrolledWindow sw = new ScrolledWindow();
			sw.Add(_backupAgentsTree);

			return sw;
		}

		private void addColumn(string header, int no)
		{
			CellRendererText ctext = new CellRendererText();
			TreeViewColumn col = new TreeViewColumn(header, ctext, "text", no);
			// The header sorts by the same model column it displays.
			col.SortColumnId = no;
			col.Reorderable = true;

			_backupAgentsTree.AppendColumn(col);
		}
		
		/// <summary>
		/// Add a Backup Agent to the grid store.
		/// </summary>
		/// <param name="agent">The details of the agent to include.</param>
		public void AddAgent(Hashtable agent)
		{
			Gdk.Pixbuf icon = _hostIcon;
			string os = (string)agent["os"];
			
			string rpcPort = (string)agent["rpcport"];
			
			// A missing or zero port shows as "not configured" with the error icon.
			if (rpcPort == null || rpcPort.Equals("0"))
			{
				rpcPort = "not configured";
				icon = _errorHostIcon;
			}
			
			// Values must follow the store's column order; the Hashtable goes last so activation
			// can hand it back unchanged.
			_backupAgentsStore.AppendValues(icon, agent["host"], _view.getGroupName(agent), agent["account"],
			                                agent["fromip"], rpcPort, agent["nsip"],
			                                agent["appver"], agent["build"], os,
			                                agent["os.version"], agent);
		}

		public void Clear()
		{
			_backupAgentsStore.Clear();
		}
		
		/// <summary>
		/// Handler for when an Agent in the grid is clicked.
		/// </summary>
		/// <param name="sender">The object reporting the click event.</param>
		/// <param name="e">Details of the selected row.</param>
		private void OnAgentActivated(object sender, RowActivatedArgs e)
		{
			TreeIter iter;

			_backupAgentsStore.GetIter(out iter, e.Path);

			// Column 11 holds the Hashtable added in AddAgent.
			Hashtable agent = (Hashtable)_backupAgentsStore.GetValue(iter, 11);

			_view.SwitchToBackupPanel(agent);
		}
	}
}
