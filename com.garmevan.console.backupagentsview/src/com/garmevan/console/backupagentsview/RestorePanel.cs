/*
 * Builds a two-pane restore browser: a lazily loaded tree of backup dates and folders on the left
 * and, on the right, the files of the selected folder, all fetched from the current agent over
 * XML-RPC. Folder inclusion is kept as the folder icon in the tree store, while per-file choices
 * are kept in `_filesSelected` keyed by folder path plus file name. Expanding rows loads dates and
 * then directories on demand, selecting a folder loads its files, and clicks or the popup menu
 * mark folders and files. Marks may span only one backup date at a time. DoRestore gathers the
 * marks, asks for options, starts the restore on the agent and shows progress, then clears every
 * mark.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Gtk;
using com.garmevan.rpc.Structs;
using com.garmevan.rpc;
using com.garmevan.console.guiutil;
using com.garmevan.console.framework;
using com.garmevan.console.common;

namespace com.garmevan.console.backupagentsview
{
	class RestorePanel
	{
		/// <summary>
		/// Receives the debug dump of `_filesSelected` after each file click.
		/// </summary>
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		
		private BackupAgentsView _view;
	
		/// <summary>
		/// Row state is read back by comparing icon references, so every row must hold one of these
		/// exact Pixbuf instances.
		/// </summary>
		private Gdk.Pixbuf _icon, _folderIcon, _fileIcon, _excludedFileIcon;
		private Gdk.Pixbuf _selectedFolderIcon, _selectedFileIcon;
		private TreeView _leftTree;
		private TreeStore _leftTreeStore;
		private ListStore _fileStore;
		private TreeView _fileTree;
		
		/// <summary>
		/// Top "Backups" row, recreated by Clear.
		/// </summary>
		private TreeIter _rootIter;
		private bool _somethingSelected;
		/// <summary>
		/// Set by CheckAnyIncluded while DoTreeExpanded scans the previous date for included
		/// folders.
		/// </summary>
		private bool _aFolderIncluded;
		/// <summary>
		/// Last expanded or selected row; the cursor is moved back to it when a date expansion is
		/// refused.
		/// </summary>
		private TreeIter _previousNode;
		/// <summary>
		/// The one date row left expanded; DoTreeExpanded collapses it when another date opens.
		/// </summary>
		private TreeIter _previousNodeDate;
		/// <summary>
		/// Key is folder path (ending in its separator) plus file name. True marks a file as
		/// included and false marks it as excluded. A file with no key follows its folder.
		/// </summary>
		private SortedList<string,bool> _filesSelected = new SortedList<string, bool>();
		
		/// <summary>
		/// Backup date of the last file-level inclusion; DoRestore uses it when no folder is
		/// included.
		/// </summary>
		private DateTime _currentDateIncludedFiles;
		/// <summary>
		/// Path of the date row that owns the file marks, matched by
		/// FindDateWithFilesOrFoldersSelected.
		/// </summary>
		private TreePath _currentTreePathMarkedFiles;
		
		private const string cMultipleError = "Selection across multiple dates not supported.";
		/// <summary>
		/// Directory entries starting with this are skipped when folders are built, and a depth-2
		/// row with exactly this label is refused on expansion.
		/// </summary>
		private const string cPluginStr = "PLUGIN:";
		/// <summary>
		/// Values assigned to `_view.CurrentState` around a restore.
		/// </summary>
		private const int cFormStateUserBackup = 2;
		private const int cFormStateUserDefined = 0;
		
		public RestorePanel(BackupAgentsView view)
		{
			_view = view;
		}
	
		public bool SomethingSelected
		{
			get{
				return _somethingSelected;
			}
		}
	
		/// <summary>
		/// Must run before any other member, since it creates both stores and every icon. Tree
		/// store columns: 0 icon, 1 label, 2 backup date, 3 children-loaded flag, 4 folder path.
		/// File store columns: 0 icon, 1 name, 2 size text, 3 date text.
		/// </summary>
		public Gtk.Container createRestorePanel()
		{
			A5HPaned hpaned = new A5HPaned();
			
			_leftTreeStore = new TreeStore(typeof(Gdk.Pixbuf), typeof(string), typeof(DateTime), typeof(bool), typeof(string));
			_leftTree = new A5TreeView(_leftTreeStore);
			
			TreeViewColumn col = new TreeViewColumn();
			CellRenderer renderIcon = new CellRendererPixbuf();
			col.PackStart(renderIcon, false);
			col.SetAttributes(renderIcon, "pixbuf", 0);
			
			CellRenderer renderText = new CellRendererText();
			col.PackStart(renderText, true);
			col.SetAttributes(renderText, "text", 1);
			
			_leftTree.AppendColumn(col);
			_leftTree.HeadersVisible = false;
			_leftTree.SetSizeRequest(200, -1);
			_leftTree.RowExpanded += new RowExpandedHandler(OnSideTreeExpanded);
			_leftTree.Selection.Changed += new EventHandler(OnSideTreeSelectionChanged);
			_leftTree.PopupMenu += new PopupMenuHandler(OnTreePopup);
			_leftTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnTreeButtonPress);
			
			// Icons are rendered from the tree widget, so the stock names resolve against its
			// style.
			_icon = _leftTree.RenderIcon(common.ImageStock.FileServer.Name, Gtk.IconSize.Menu, string.Empty);
			_folderIcon = _leftTree.RenderIcon(common.ImageStock.DeselectItemIcon.Name, Gtk.IconSize.Menu, string.Empty);
			_fileIcon = _leftTree.RenderIcon("agents-file", Gtk.IconSize.Menu, string.Empty);
			_selectedFolderIcon = _leftTree.RenderIcon("agents-dirselected", Gtk.IconSize.Menu, string.Empty);
			_selectedFileIcon = _leftTree.RenderIcon("agents-fileselected", Gtk.IconSize.Menu, string.Empty);
			_excludedFileIcon = _leftTree.RenderIcon("agents-fileexcluded", Gtk.IconSize.Menu, string.Empty);
			
			ScrolledWindow scrollLeftTree = new ScrolledWindow();
			scrollLeftTree.Add(_leftTree);
			hpaned.Pack1(scrollLeftTree, false, true);
			
			_fileStore = new ListStore(typeof(Gdk.Pixbuf), typeof(string), typeof(string), typeof(string));
			_fileTree = new A5TreeView(_fileStore);
			
			_fileTree.ButtonPressEvent += new ButtonPressEventHandler(_fileTree_ButtonPressEvent);
			
			_fileTree.RulesHint = true;
			// This icon column is the only one with an empty title; the press handler uses that to
			// tell icon clicks apart.
			col = new TreeViewColumn("", new Gtk.CellRendererPixbuf(), "pixbuf", 0);
			col.SortColumnId = 0;
			_fileTree.AppendColumn(col);
			
			col = new TreeViewColumn("Filename", new Gtk.CellRendererText(), "text", 1);
			col.SortColumnId = 1;
			_fileTree.AppendColumn(col);
			
			CellRendererText cellNumberTest = new CellRendererText();
			col = new TreeViewColumn("Size", cellNumberTest, "text", 2);
			col.SortColumnId = 2;
			cellNumberTest.Xalign = (float)1.0;
			_fileTree.AppendColumn(col);

			col = new TreeViewColumn("Date", new Gtk.CellRendererText(), "text", 3);
			_fileTree.AppendColumn(col);
			
			ScrolledWindow scrollFileTree = new ScrolledWindow();
			scrollFileTree.Add(_fileTree);
			hpaned.Pack2(scrollFileTree, true, true);
			
			return hpaned;
		}
		
		/// <summary>
		/// ConnectBefore makes this run before the tree view's own press handling.
		/// </summary>
		[GLib.ConnectBefore]
		private void _fileTree_ButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			// Without the restore right, clicks never change marks.
			if (!_view.CurrentAgent.HasRight("group.SE_Restore"))
				return;

			TreePath treePath;
			TreeViewColumn column;
			
			if (!_fileTree.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out treePath, out column))
				return;

			// Only clicks on the untitled icon column toggle a file.
			if (column.Title != string.Empty)
				return;
			
			// When the folder or one of its ancestors is included, all its files already are, so
			// per-file marks are not taken.
			if (GetSelectedFilePathIncluded())
				return;

			// A right click toggles exclusion; any other button toggles inclusion.
			if (args.Event.Button == 3) // right button
			{
				DoFileExclusion(treePath);								
			}
			else
			{
				DoFileInclusion(treePath);								
			}
		}
		
		/// <summary>
		/// Returns column 4 of the selected row, the folder path used as the key prefix in
		/// `_filesSelected`. Throws when no row is selected.
		/// </summary>
		private string GetSelectedFilePath()
		{
			TreeIter iter;
			
			if (_leftTree.Selection.GetSelected(out iter))
			{
				return _leftTreeStore.GetValue(iter, 4) as string;
			}
			
			throw new ApplicationException ("No backups selected");
		}
		
		/// <summary>
		/// Climbs from the selected row to its depth-1 ancestor, the backup date row, and returns
		/// that row's path.
		/// </summary>
		private TreePath GetSelectedTreePathBackupDate()
		{
			TreeIter iter;
			
			if (_leftTree.Selection.GetSelected(out iter))
			{
				int depth = _leftTreeStore.IterDepth(iter);
				
				while (depth != 1)
				{
					_leftTreeStore.IterParent(out iter, iter);
					depth = _leftTreeStore.IterDepth(iter);
				}
				if (depth == 1)
				{				
					return _leftTreeStore.GetPath(iter);
				}
			}
			
			throw new ApplicationException ("No backups selected");
		}
		
		/// <summary>
		/// Column 2 holds the backup date copied to each folder row, so any folder row yields its
		/// date.
		/// </summary>
		private DateTime GetSelectedFileBackupDate()
		{
			TreeIter iter;
			
			if (_leftTree.Selection.GetSelected(out iter))
			{				
				return (DateTime) _leftTreeStore.GetValue(iter, 2);
			}
			
			throw new ApplicationException ("No backups selected");			
		}
		
		/// <summary>
		/// Walks from the selected row up through every ancestor. It returns true as soon as one
		/// holds the selected-folder icon.
		/// </summary>
		private bool GetSelectedFilePathIncluded()
		{
			TreeIter iter;

			if (_leftTree.Selection.GetSelected(out iter))
			{				
				do
				{
					if (_leftTreeStore.GetValue(iter, 0) == _selectedFolderIcon)
					{
						return true;
					}
				} while (_leftTreeStore.IterParent(out iter, iter));
			}
			
			return false;
		}
		
		/// <summary>
		/// Toggles a file between included and plain. A plain or excluded file becomes included; an
		/// included file reverts to plain with its key left removed.
		/// </summary>
		private void DoFileInclusion(TreePath path)
		{
			logger.Debug("Inclusion");
			TreeIter iter;
			
			if ((_fileStore != null) && _fileStore.GetIter(out iter, path))
			{
				// The old entry is removed first so that Add below cannot throw on a duplicate key
				// when the file was marked excluded before. Folder paths end with the agent's
				// separator, so a file's path is the two joined (Path.Combine adds the console's).
				_filesSelected.Remove(GetSelectedFilePath() + (_fileStore.GetValue(iter, 1) as string));
				
				if (_fileStore.GetValue(iter, 0) != _selectedFileIcon)
				{
					_fileStore.SetValue (iter, 0, _selectedFileIcon);
					
					_filesSelected.Add(GetSelectedFilePath() + (_fileStore.GetValue(iter, 1) as string), true);
					
					_somethingSelected = true;
				}
				else
				{
					_fileStore.SetValue (iter, 0, _fileIcon);
				}
				
				// Records which date these marks belong to, for the one-date rule and for
				// DoRestore.
				_currentDateIncludedFiles = GetSelectedFileBackupDate();
				_currentTreePathMarkedFiles = GetSelectedTreePathBackupDate();
			}
			
			foreach(string k in _filesSelected.Keys)
			{
				logger.Debug("{0} {1}", k, _filesSelected[k]);
			}	
		}
		
		/// <summary>
		/// Mirror of DoFileInclusion for exclusion (value false). It updates only the marked date
		/// path, not `_currentDateIncludedFiles`.
		/// </summary>
		private void DoFileExclusion(TreePath path)
		{
			logger.Debug("Exclusion");
			
			TreeIter iter;
			
			if ((_fileStore != null) && _fileStore.GetIter(out iter, path))
			{				
				_filesSelected.Remove(GetSelectedFilePath() + (_fileStore.GetValue(iter, 1) as string));
				
				if (_fileStore.GetValue(iter, 0) != _excludedFileIcon)
				{
					_fileStore.SetValue (iter, 0, _excludedFileIcon);
					
					_filesSelected.Add(GetSelectedFilePath() + (_fileStore.GetValue(iter, 1) as string), false);
				}
				else
				{
					_fileStore.SetValue (iter, 0, _fileIcon);
				}
				
				_currentTreePathMarkedFiles = GetSelectedTreePathBackupDate();
			}
			
			foreach(string k in _filesSelected.Keys)
			{
				logger.Debug("{0} {1}", k, _filesSelected[k]);
			}	
		}
		
		/// <summary>
		/// Resets to a single "Backups" root. The root gets a "Loading..." child so that it shows
		/// an expander, and expanding it triggers the date load.
		/// </summary>
		public void Clear()
		{
			_leftTreeStore.Clear();
			_fileStore.Clear();
			
			_filesSelected.Clear();
			
			_rootIter = _leftTreeStore.AppendValues(_icon, "Backups", new DateTime(), true, string.Empty);
			_leftTreeStore.AppendValues(_rootIter, _folderIcon, "Loading...", new DateTime(), true, string.Empty);
			_somethingSelected = false;
		}

		/// <summary>
		/// Finds or creates the row for `path` under `root`. It returns root itself when the paths
		/// match, then any direct child with that path, and otherwise appends a folder row labelled
		/// `pathComp`. Only one level is searched, so callers descend component by component.
		/// </summary>
		private TreeIter getPathIter(TreeIter root, string pathComp, string path, DateTime date)
		{
			TreeIter iter;
			string rootPath = (string)_leftTreeStore.GetValue(root, 4);
			
			if (rootPath.Equals(path))
				return root;
			
			if (_leftTreeStore.IterChildren(out iter, root))
			{
				do
				{
					rootPath = (string)_leftTreeStore.GetValue(iter, 4);
					if (rootPath.Equals(path))
						return iter;
				}
				while (_leftTreeStore.IterNext(ref iter));
			}
			
			return _leftTreeStore.AppendValues(root, _folderIcon, pathComp, date, true, path);
		}
		
		/// <summary>
		/// Callback for TreeUtil.ForAllChildren. It returns false at the first included folder and
		/// true otherwise.
		/// </summary>
		private bool CheckAnyIncluded(TreeIter iter, object userData)
		{
			if (_leftTreeStore.GetValue(iter, 0) == _selectedFolderIcon)
			{
				_aFolderIncluded = true;
				return false;
			}
	
			return true;
		}
		
		/// <summary>
		/// Runs through checkedCaller with args[0] as the expanded iter and args[1] as its path.
		/// The depth decides the work: depth 1 is a date row, and depth 2 and below are folders.
		/// </summary>
		private void DoTreeExpanded(params object[] args)
		{
			TreeIter iter = (TreeIter) args[0];
			TreePath path = (TreePath) args[1];
			
			int depth = _leftTreeStore.IterDepth(iter);
				
			// Refuses to open a date while marks exist under another date. The cursor goes back to
			// the previous row, the new date collapses, and an info dialog is shown.
			if (depth == 1)
			{
				if (_leftTreeStore.IterIsValid(_previousNode))
				{
					if (_leftTreeStore.IterIsValid(_previousNodeDate))
					{
						_aFolderIncluded = false;
						TreeUtil.ForAllChildren(new TreeIterFunc(CheckAnyIncluded), _leftTreeStore, _previousNodeDate, null);
					}
					
					if ((_filesSelected.Count > 0) || _aFolderIncluded)
					{
						if (!FindDateWithFilesOrFoldersSelected().Equals(iter))
						{
							TreePath previousNodePath = _leftTreeStore.GetPath(_previousNode);
							
							_leftTree.SetCursor(previousNodePath, _leftTree.GetColumn(0), false);
							_leftTree.CollapseRow(_leftTreeStore.GetPath(iter));
							DialogUtils.ShowInfoDialog((Gtk.Window)_leftTree.Toplevel, cMultipleError);
							return;
						}
					}
				}
			}

			// Keeps at most one date row expanded.
			if (depth == 1)
			{
				if (_leftTreeStore.IterIsValid(_previousNodeDate) && !_previousNodeDate.Equals(iter))
				{
					_leftTree.CollapseRow(_leftTreeStore.GetPath(_previousNodeDate));					
				}
				_previousNodeDate = iter;
			}
			_previousNode = iter;
							
			if ((depth == 2) && ((string) _leftTreeStore.GetValue(iter, 1)).Equals(cPluginStr))
			{
				DialogUtils.ShowInfoDialog((Window)_leftTree.Toplevel, "Plugin restores not supported from console.");
				return;
			}

			AgentModel model = _view.CurrentAgent;
			
			// Column 3 is false only on date rows whose directories have not been fetched yet.
			bool loaded = (bool) _leftTreeStore.GetValue(iter, 3);
			
			// Loads dates when the agent has none cached, which is the case on the first expansion
			// and after Refresh. Old children are replaced by one row per date, each with a
			// "Loading..." child and the loaded flag false.
			if (!model.DatesRetrieved)
			{
				DateTime [] dates;
				try
				{
					FSServiceXmlRPC fsrpc = model.getFSRpc();
					dates = fsrpc.getBackupDates();
				}
				catch
				{
					// On failure the root collapses and the agent's Key is cleared before the
					// exception is rethrown to the caller.
					_leftTree.CollapseRow(_leftTreeStore.GetPath(_rootIter));
					
					model.Key = null;
					throw;
				}
					
				// Sorted and then reversed, so dates[0] is the newest and becomes LastBackupDate.
				Array.Sort(dates);
				Array.Reverse(dates);
					
				if (dates != null)
				{
					model.BackupCount = dates.Length;
					if (dates.Length > 0)
					{
						model.LastBackupDate = dates[0].ToLocalTime();
					}
					else
					{
						model.LastBackupDate = null;
					}
				
					Utils.ActivateBusyCursor(_leftTree.Toplevel);
					try
					{							
						model.DatesRetrieved = true;
						TreeIter child;
						while(_leftTreeStore.IterChildren(out child, iter))
							_leftTreeStore.Remove(ref child);
						for(int i = 0; i < dates.Length; i++)
						{	
							// The label shows local time, while column 2 keeps the value exactly
							// as the server returned it.
							TreeIter newIter = _leftTreeStore.AppendValues(iter, _folderIcon, dates[i].ToLocalTime().ToString(), dates[i], false, string.Empty);
							_leftTreeStore.AppendValues(newIter, _folderIcon, "Loading...", new DateTime(), true, string.Empty);
						}
						// Re-expands the row after its children were replaced.
						_leftTree.ExpandToPath(path);
					}
					finally
					{
						Utils.DeactivateBusyCursor(_leftTree.Toplevel);
					}
				}
			}
			else if ((depth == 1) && !loaded)
			{	
				// Fetches the directory list for one date. A server-side XML-RPC fault collapses
				// the row and shows a warning; other errors are rethrown.
				Utils.ActivateBusyCursor(_leftTree.Toplevel);
				try
				{	
					DateTime selectedDate = (DateTime)_leftTreeStore.GetValue(iter, 2);					
					
					FSServiceXmlRPC fsrpc = model.getFSRpc();
					string[] dirs;
					try
					{
						dirs = fsrpc.getDirs(selectedDate);
					}
					catch(Exception exc)
					{
						_leftTree.CollapseRow(path);

						if (exc is CookComputing.XmlRpc.XmlRpcServerException)
						{	
							DialogUtils.ShowWarningDialog((Window)_leftTree.Toplevel, "RPC Server error:" + exc.Message);
							return;
						}
						else
						{
							throw;
						}
					}
					
					List<string> listDirs = new List<string>(dirs); 
                    listDirs.Sort();
                    dirs = listDirs.ToArray();
					
					// Marked loaded so later expansions reuse the built folders.
					_leftTreeStore.SetValue(iter, 3, true);
                    TreeIter child;
					while(_leftTreeStore.IterChildren(out child, iter))
						_leftTreeStore.Remove(ref child);
					
					char pathSep = System.IO.Path.DirectorySeparatorChar;
					
					int j = 0;
					
					// The separator is taken from the first entry: '/' if it contains one, else
					// '\'. A lone separator entry such as "/" becomes a top folder that the rest
					// hang under.
					if (dirs.Length > 0)
					{
						pathSep = (dirs[0].Contains("/")) ? '/' : '\\';
						if (dirs[0] == pathSep.ToString())
						{
							iter = getPathIter(iter, pathSep.ToString(), pathSep.ToString(), selectedDate);
							j = 1;
						}
					}
					
					// Each entry is split into components and the tree is built down through
					// getPathIter. For example, "/home/user" with '/' yields the parts "", "home"
					// and "user". The paths grow to "/", then "/home/" (a new row), then
					// "/home/user/" (its child), so every folder path ends with the separator.
					for(int i = j; i < dirs.Length; i++)
					{
						// Plugin entries never get folder rows.
						if (dirs[i].StartsWith(cPluginStr))
							continue;
						
						string partPath = string.Empty;
                        char[] c = {pathSep};
						string[] parts = dirs[i].Split(c);
						TreeIter newIter = iter;
						foreach(string s in parts)
						{
							if (s.Length == 0)
							{
								partPath += pathSep;
							}
							else
							{
								partPath += s + pathSep;
								newIter = getPathIter(newIter, s, partPath, selectedDate);
							}
						}
					}
					_leftTree.ExpandToPath(path);
				}
				finally
				{
					Utils.DeactivateBusyCursor(_leftTree.Toplevel);
				}
			}
		}
		
		/// <summary>
		/// Routes expansion through the view's checkedCaller instead of calling DoTreeExpanded
		/// directly.
		/// </summary>
		private void OnSideTreeExpanded (object o, RowExpandedArgs e)
		{
			_view.checkedCaller.Call(new CheckedCall(DoTreeExpanded), e.Iter, e.Path);			
		}
		
		/// <summary>
		/// Refills the file list for the selected folder. Date rows and the root leave it empty.
		/// </summary>
		private void DoTreeSelectionChanged(params object[] param)
		{
			_fileStore.Clear();
			TreeIter iter;
			TreeModel model;
			AgentModel selectedModel = _view.CurrentAgent;
			
			if (_leftTree.Selection.GetSelected(out model, out iter))
			{
				int depth = _leftTreeStore.IterDepth(iter);
				
				// Recorded so a refused date expansion can return the cursor here.
				_previousNode = iter;
				
				if (depth > 1)
				{
					try
					{						
						Utils.ActivateBusyCursor(_fileTree.Toplevel);
						
						DateTime selectedDate =	(DateTime)_leftTreeStore.GetValue(iter, 2); 
						string selectedPath = (string)_leftTreeStore.GetValue(iter, 4);
					
						// Skips the file RPC while the file pane is at most 5 pixels wide.
						if (_fileTree.Allocation.Width > 5)
						{
							FSServiceXmlRPC fsrpc = selectedModel.getFSRpc();
							FileProperties[] fileProperties = fsrpc.getFiles(selectedDate, selectedPath);
                            Array.Sort(fileProperties);

							foreach (FileProperties fileProperty in fileProperties)
							{
								AddFileToTree(fileProperty.name, fileProperty.size, fileProperty.date, selectedPath);
							}
						}
					}
					finally
					{
						Utils.DeactivateBusyCursor(_fileTree.Toplevel);
					}
				}
			}	
		}
		
		/// <summary>
		/// Chooses the icon from two sources. An explicit entry in `_filesSelected` wins; otherwise
		/// the file takes the included icon when its folder chain is included. Size is shown with "
		/// KB" appended, so 12 becomes "12 KB".
		/// </summary>
		private void AddFileToTree(string fileName, int size, DateTime date, string path)
		{
			Gdk.Pixbuf currentIcon = GetSelectedFilePathIncluded() ? _selectedFileIcon : _fileIcon;
			
			if (_filesSelected.TryGetValue(path + fileName, out bool included))
			{
				currentIcon = (included) ? _selectedFileIcon : _excludedFileIcon;
			}
			
			_fileStore.AppendValues(currentIcon, fileName, size.ToString() + " KB", date.ToString());
		}

		private void OnSideTreeSelectionChanged(object o, EventArgs args)
		{
			_view.checkedCaller.Call(new CheckedCall(DoTreeSelectionChanged));
		}
		
		private void OnTreePopup(object sender, PopupMenuArgs args)
		{
			handleTreePopup();
		}
		
		/// <summary>
		/// Builds the context menu for the selected row. Folders (depth 2 and below) get Include
		/// and Deselect; the root and date rows get Refresh.
		/// </summary>
		private void handleTreePopup()
		{
			TreeIter rootIter;
			TreeModel model;
			
			if (!_leftTree.Selection.GetSelected(out model, out rootIter))
				return;
			
			int depth = _leftTreeStore.IterDepth(rootIter);
			
			// Opening the menu on a date other than the one holding marks shows the one-date error
			// instead.
			if (depth == 1)
			{
				TreeIter posIter = FindDateWithFilesOrFoldersSelected();
				if ((!posIter.Equals(TreeIter.Zero)) && (!posIter.Equals(rootIter)))
				{
					DialogUtils.ShowInfoDialog((Gtk.Window)_leftTree.Toplevel, cMultipleError);
					return;
				}
			}
			
			Gdk.Pixbuf currentValue = (Gdk.Pixbuf)_leftTreeStore.GetValue(rootIter, 0);
					
			global::Gtk.Menu menu = new Gtk.Menu();
			MenuItem item = null;
			
			CheckMenuItem includeMenuItem = new CheckMenuItem("Include");

			if (depth > 1)
			{	
				// The check item starts active when the folder is already included.
				if (currentValue == _selectedFolderIcon)
				{
					includeMenuItem.Active = true;
					_somethingSelected = true;
				}
				includeMenuItem.Activated += new EventHandler(OnIncludeFolder);
				menu.Append(includeMenuItem);
				
				item = new Gtk.MenuItem("Deselect");
				menu.Append(item);
				item.Activated += new EventHandler(OnDeselectFolder);
			}
			
			// Under an included parent the menu items are made insensitive, since inclusion there
			// comes from the parent. At depth 1 the parent is the root.
			if (depth > 0)
			{
				TreeIter parentIter;
				_leftTreeStore.IterParent(out parentIter, rootIter);
				Gdk.Pixbuf currentParentValue = (Gdk.Pixbuf)_leftTreeStore.GetValue(parentIter, 0);
				if (currentParentValue == _selectedFolderIcon)
				{
					if (item != null)
						item.Sensitive = false;
					includeMenuItem.Sensitive = false;
				}
			}

			if (depth < 2)
			{
				if (depth != 0)
					menu.Append(new Gtk.SeparatorMenuItem());
				
				item = new Gtk.MenuItem("Refresh");
				item.Activated += new EventHandler(OnRefreshFolder);
				menu.Append(item);
			}
			
			menu.ShowAll();
			menu.Popup();
		}
		
		/// <summary>
		/// Tree walker callback that stores the icon passed as userData on every visited row and
		/// continues.
		/// </summary>
		bool IconFunc(TreeIter iter, object userData)
		{
			_leftTreeStore.SetValue(iter, 0, userData);
			
			return true;
		}
		
		/// <summary>
		/// Changes only files without an explicit mark, so individual inclusions and exclusions
		/// survive a folder toggle.
		/// </summary>
		bool IconFilesFuncInclude(TreeIter iter, object userData)
		{
			string name = GetSelectedFilePath() + (_fileStore.GetValue(iter, 1) as string);
			if (!_filesSelected.ContainsKey(name))
			{
				_fileStore.SetValue (iter, 0, userData);
			}
			
			return true;
		}
		
		bool IconFilesFuncDeSelect(TreeIter iter, object userData)
		{
			_fileStore.SetValue (iter, 0, userData);
			return true;
		}
		
		/// <summary>
		/// `item.Active` holds the new check state. The folder and all its descendants get the
		/// selected or plain folder icon, and the unmarked files shown in the file pane follow.
		/// </summary>
		private void OnIncludeFolder(object sender, EventArgs e)
		{
			CheckMenuItem item = (CheckMenuItem)sender;
				
			TreeIter iter;
			TreeModel model;
				
			if (!_leftTree.Selection.GetSelected(out model, out iter))
				return;
				
			if (item.Active)
			{
				TreeUtil.ForAllChildren(new TreeIterFunc(IconFunc), _leftTreeStore, iter, _selectedFolderIcon);
				TreeUtil.ForNodes(new TreeIterFunc(IconFilesFuncInclude), _fileStore, _selectedFileIcon);
				_somethingSelected = true;
			}
			else
			{
				TreeUtil.ForAllChildren(new TreeIterFunc(IconFunc), _leftTreeStore, iter, _folderIcon);
				TreeUtil.ForNodes(new TreeIterFunc(IconFilesFuncInclude), _fileStore, _fileIcon);
			}
		}
		
		/// <summary>
		/// Clears folder marks from the selected row down and resets every shown file icon. It then
		/// drops every file key under this folder path; for example "/home/" removes "/home/a.txt"
		/// and "/home/user/b.txt".
		/// </summary>
		private void OnDeselectFolder(object sender, EventArgs e)
		{
			TreeIter iter;
			TreeModel model;
			
			if (!_leftTree.Selection.GetSelected(out model, out iter))
				return;

			TreeUtil.ForAllChildren(new TreeIterFunc(IconFunc), _leftTreeStore, iter, _folderIcon);
			TreeUtil.ForNodes(new TreeIterFunc(IconFilesFuncDeSelect), _fileStore, _fileIcon);
			
			string path = GetSelectedFilePath();
			
			int i;
			string j;
			// Walks backwards so that removing a key does not shift entries not yet visited.
			for(i = _filesSelected.Count - 1; i > -1; i--)
			{
				j = _filesSelected.Keys[i];
				if (j.IndexOf(path) == 0)
				{
					_filesSelected.Remove(j);
				}
			}
		}
		
		/// <summary>
		/// Rebuilds the tree from scratch and reloads the dates by expanding the new root through
		/// checkedCaller, with all marks dropped.
		/// </summary>
		private void OnRefreshFolder(object sender, EventArgs e)
		{
			Clear();
			_view.CurrentAgent.DatesRetrieved = false;
			
			_leftTreeStore.GetIterFirst(out TreeIter rootIter);
			TreePath rootPath = _leftTreeStore.GetPath(rootIter);
			_filesSelected.Clear();
			_aFolderIncluded = false;
			_view.checkedCaller.Call(new CheckedCall(DoTreeExpanded), rootIter, rootPath);
		}
		
		/// <summary>
		/// Despite its name, this handles button release. A right click opens the same menu as the
		/// keyboard popup.
		/// </summary>
		private void OnTreeButtonPress(object sender, ButtonReleaseEventArgs e)
		{
			if (!_view.CurrentAgent.HasRight("group.SE_Restore"))
				return;

			if (e.Event.Button == 3) // right button
			{
				handleTreePopup();
			}
		}
		
		/// <summary>
		/// Walker callback that collects the path of each included folder into the ArrayList passed
		/// as userData.
		/// </summary>
		bool SelectedFunc(TreeIter iter, object userData)
		{
			Gdk.Pixbuf icon = (Gdk.Pixbuf)_leftTreeStore.GetValue(iter, 0);
			ArrayList arrList = (ArrayList) userData;
			if (icon == _selectedFolderIcon)
			{
				string path = (string) _leftTreeStore.GetValue(iter, 4);
				arrList.Add(path);
			}
			
			return true;
		}
		
		/// <summary>
		/// True when at least one file is explicitly included; it also sets `_somethingSelected` in
		/// that case.
		/// </summary>
		private bool IsFilesSelected()
		{
			foreach(bool b in _filesSelected.Values)
			{
				if (b)
				{
					_somethingSelected = true;
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Splits the marks into included and excluded arrays, returned in that order and in key
		/// order.
		/// </summary>
		private Array[] GetFilesArray()
		{
			List<string> incFiles = new List<string>();
			List<string> excFiles = new List<string>();
			
		
			foreach (KeyValuePair<string, bool> file in _filesSelected)
			{
				if (file.Value)
				{
					incFiles.Add(file.Key);
				}
				else
				{
					excFiles.Add(file.Key);
				}
			}
			return new Array[]{incFiles.ToArray(), excFiles.ToArray()};
		}
		
		/// <summary>
		/// Scans the date rows under the root. It returns the first date holding an included
		/// folder, or else the date whose path matches the recorded file-mark path while file marks
		/// exist. Without either it returns TreeIter.Zero.
		/// </summary>
		private TreeIter FindDateWithFilesOrFoldersSelected()
		{
			_leftTreeStore.GetIterFirst(out TreeIter rootIter);
			_leftTreeStore.IterChildren(out TreeIter iter, rootIter);
			
			ArrayList arrList = new ArrayList();
		
			do
			{
				TreeUtil.ForAllChildren(new TreeIterFunc(SelectedFunc), _leftTreeStore, iter, arrList);

				if (arrList.Count > 0)
					return iter;

				if (_filesSelected.Count > 0)
				{
					if (_leftTreeStore.GetPath(iter).Compare(_currentTreePathMarkedFiles) == 0)
						return iter;
				}
			}
			while (_leftTreeStore.IterNext(ref iter));
			
			return TreeIter.Zero;			
		}
								
		/// <summary>
		/// Runs through checkedCaller from OnDoRestore. The first date with included folders
		/// supplies both the date and the folder list; with no included folder, the file-mark date
		/// is used.
		/// </summary>
		private void DoRestore(params object[] param)
		{
			_leftTreeStore.GetIterFirst(out TreeIter rootIter);
			_leftTreeStore.IterChildren(out TreeIter iter, rootIter);
			
			ArrayList arrList = new ArrayList();
			DateTime? selectedDate = null;
			
			do
			{
				TreeUtil.ForAllChildren(new TreeIterFunc(SelectedFunc), _leftTreeStore, iter, arrList);

				if (arrList.Count > 0)
				{					
					selectedDate = (DateTime)_leftTreeStore.GetValue(iter, 2);
					break;
				}
			}
			while (_leftTreeStore.IterNext(ref iter));
			
			if ((arrList.Count == 0) && (!IsFilesSelected()))
			{
				DialogUtils.ShowErrorDialog(_leftTree.Toplevel as Window, "No files selected for restore");
				return;
			}
			
			if (!selectedDate.HasValue)
			{
				selectedDate = _currentDateIncludedFiles;
			}
			
			AgentModel selectedModel = _view.CurrentAgent;
							
			// The agent's "restore.default.path" setting prefills the dialog's custom folder.
			Hashtable settings = (Hashtable) selectedModel.getAgentRpc().getUserSettings();
			AgentSettings agentSettings = new AgentSettings(settings);
			string customDir = agentSettings.getString("restore.default.path");

			// Dialog defaults: recreate folders, restore permissions and compression on;
			// overwrite, direct restore and original location off.
			RestoreOptionsDialog restoreOptions = new RestoreOptionsDialog("Restore options", _leftTree.Toplevel as Window, _view)
			{
				CustomDir = customDir,
				RecreateDirs = true,
				RestoreDirect = false,
				OverwriteFiles = false,
				RestorePermissions = true,
				RestoreToOriginalDir = false,
				CompressionOn = true,
			};

			ResponseType responseType = (ResponseType)restoreOptions.Run();
			
			if (responseType != ResponseType.Ok)
			{
				restoreOptions.Destroy();
				return;
			}

			bool compression = restoreOptions.CompressionOn;
			bool permission = restoreOptions.RestorePermissions;
			bool overwriteFiles = restoreOptions.OverwriteFiles;
			bool recreateDirs = restoreOptions.RecreateDirs;
			bool restoreEmptyFiles = false;
			bool restoreOriginalDir = restoreOptions.RestoreToOriginalDir;
			bool restoreDirect = restoreOptions.RestoreDirect;
			string restoreCustomDir = restoreOptions.CustomDir;
			// Read first: destroyed, the dialog's folder entry is empty.
			restoreOptions.Destroy();
			
			// Overwriting needs a second yes before anything is sent.
			if (overwriteFiles)
			{
				ResponseType resp = DialogUtils.ConfirmDialog(_leftTree.Toplevel as Window, "This operation will overwrite existing files in the target location without further confirmation. Do you want to continue?");
				if (resp != Gtk.ResponseType.Yes)
					return;
			}
			
			Hashtable optionSettings = new CookComputing.XmlRpc.XmlRpcStruct();
			
			Hashtable options = new CookComputing.XmlRpc.XmlRpcStruct();
			// Keeps the ticks and only marks the value as UTC, so the date sent matches the one
			// received from getBackupDates with no hour shift.
			DateTime selectedDateUTC = new DateTime(selectedDate.Value.Ticks, DateTimeKind.Utc);
			optionSettings.Add("compression", compression);
			optionSettings.Add("permissions", permission);
			optionSettings.Add("overwrite", overwriteFiles);
			optionSettings.Add("createdirs", recreateDirs);			
			optionSettings.Add("restoreempty", restoreEmptyFiles);
			optionSettings.Add("original", restoreOriginalDir);
			optionSettings.Add("extractpath", restoreCustomDir);
			optionSettings.Add("restoredirect", restoreDirect);
			optionSettings.Add("options", options);
			optionSettings.Add("date", selectedDateUTC);
			optionSettings.Add("dirs", arrList.ToArray());
			Array [] files = GetFilesArray();
				
			// The file lists are sent only when they are non-empty.
			if (files[0].GetLength(0) > 0)
				optionSettings.Add("incFiles", files[0]);
				
			if (files[1].GetLength(0) > 0)
				optionSettings.Add("excFiles", files[1]);
				
			// A fault here shows an error, and the progress dialog below still opens.
			try
			{
                selectedModel.getAgentRpc().startRestoreListener(optionSettings);
			}
			//start restore or backup fault
			catch(CookComputing.XmlRpc.XmlRpcFaultException exc) 
			{
				DialogUtils.ShowErrorDialog((Gtk.Window)_leftTree.Toplevel, "Restore or backup may already be in progress\n" + exc.FaultString);
			}

			// Agent-state polling is paused while the progress dialog runs and is resumed in the
			// finally block whatever happens.
			try
			{
				_view.SuspendFetchingAgentState();

				_view.CurrentState = cFormStateUserBackup;
				_view.update();
				
				// The cancel hookup that follows is added only when the agent grants the
				// cancel-restore right.
				ProgressTask task = new ProgressTask(_view.CurrentAgent);			
				using(DetailProgressDialog detailDialog = new DetailProgressDialog("Restore progress", _leftTree.Toplevel as Window, task))
				{		
					detailDialog.TaskIsDone += new TaskIsDoneHandler(OnTaskIsDone);
					//if allowed do callback
					if (_view.CurrentAgent.HasRight("group.SE_CancelRestore"))
						detailDialog.CancelClicked += new CancelClickedHandler(OnCancelBtnClicked);

					try
					{
						detailDialog.Run();
					}
					finally
					{
						detailDialog.Destroy();
						task.Cancel();
					}
				}
			}
			finally
			{
				// Resets all marks and icons after a restore. GetSelectedFilePath throws when no
				// row is selected, and the empty catch absorbs that along with any other reset
				// error.
				_view.ResumeFetchingAgentState();

				try
				{					
					_filesSelected.Clear();
					_aFolderIncluded = false;
					_somethingSelected = false;
					_leftTreeStore.GetIterFirst(out TreeIter topIter);
					TreeUtil.ForAllChildren(new TreeIterFunc(IconFunc), _leftTreeStore, topIter, _folderIcon);
					TreeUtil.ForNodes(new TreeIterFunc(IconFilesFuncDeSelect), _fileStore, _fileIcon);
					
					string path = GetSelectedFilePath();
					
					int i;
					string j;
					for(i = _filesSelected.Count - 1; i > -1; i--)
					{
						j = _filesSelected.Keys[i];
						if(j.IndexOf(path) == 0)
						{
							_filesSelected.Remove(j);
						}
					}
				}
				catch(Exception) {}
			}
		}
		
		/// <summary>
		/// Returns the view to the user-defined state when the progress task reports it is done.
		/// </summary>
		private void OnTaskIsDone()
		{
			_view.CurrentState = cFormStateUserDefined;
			_view.update();
		}

		/// <summary>
		/// Asks the agent to stop the restore, then puts the view back into the user-defined state.
		/// </summary>
		private void OnCancelBtnClicked()
		{
			BackupSelectionRpc rpc = _view.CurrentAgent.getAgentRpc();
			rpc.stopRestore();
			
			_view.CurrentState = cFormStateUserDefined;
			
			_view.update();
		}
		
		/// <summary>
		/// Stops the restore through the agent RPC and then confirms it with an info dialog.
		/// </summary>
		private void DoCancelRestore(object[] parameters)
		{
			//Try to gracefully stop the restore
			AgentModel selectedModel = _view.CurrentAgent;
			selectedModel.getAgentRpc().stopRestore();			
			
			DialogUtils.ShowInfoDialog(_leftTree.Toplevel as Window, "Restore operation canceled");
		}
	
		/// <summary>
		/// A restore starts only when the view's minimum-version check passes.
		/// </summary>
		public void OnDoRestore(object sender, System.EventArgs e)
		{
			if (!_view.AssertMinimumVersion())
				return;

			_view.checkedCaller.Call(DoRestore);
		}
		
		/// <summary>
		/// Like the Refresh menu item but keeps the current rows. Expanding the root with
		/// DatesRetrieved false reloads the dates. It is called directly, so exceptions reach the
		/// caller.
		/// </summary>
		public void Refresh()
		{
			_view.CurrentAgent.DatesRetrieved = false;
			
			_leftTreeStore.GetIterFirst(out TreeIter rootIter);
			TreePath rootPath = _leftTreeStore.GetPath(rootIter);
			_filesSelected.Clear();
			_aFolderIncluded = false;
			DoTreeExpanded(rootIter, rootPath);
		}
		
		/// <summary>
		/// Runs DoCancelRestore through the view's checkedCaller.
		/// </summary>
		public void OnDoCancelRestore(object sender, System.EventArgs e)
		{
			_view.checkedCaller.Call(DoCancelRestore);
		}
	}
}
