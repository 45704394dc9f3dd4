/*
 * Shows the log files of the view's current agent, with a list of dates and sizes on the left and
 * the selected file's text on the right. The list is loaded over the agent's RPC proxy the first
 * time the tree is mapped, and again on Refresh. Selecting a row fetches either a summary or the
 * full compressed log, depending on _logSummary. RPC work is routed through the view's
 * checkedCaller. _logsLoaded prevents a reload when the tree is shown again, and Clear resets it
 * so the next mapping reloads.
 */
using System;
using System.Collections;
using Gtk;
using System.Text;

using CookComputing.XmlRpc;

using com.garmevan.console.guiutil;
using com.garmevan.rpc;

namespace com.garmevan.console.backupagentsview
{
	class LogsPanel
	{
		/// <summary>
		/// Set by DoLoadDates and cleared by Clear and Refresh.
		/// </summary>
		bool _logsLoaded;
		TreeView _logsTree;
		ListStore _logsStore;
		TextView _textView;

		readonly BackupAgentsView _view;

		readonly Encoding encoding = new UTF8Encoding();

		/// <summary>
		/// True shows the summary and false shows the full log; OnShowSummary switches it.
		/// </summary>
		bool _logSummary = true;

		public LogsPanel(BackupAgentsView view)
		{
			_view = view;
		}

		public bool SomethingSelected
		{
			get
			{
				// Relies on createLogsPanel having run first, since that is where _logsTree is
				// created.
				return _logsTree.Selection.CountSelectedRows() > 0;
			}
		}

		public Container createLogsPanel()
		{
			// create model  store

			A5HPaned hPaned = new A5HPaned();

			// Columns are 0 icon, 1 date text, 2 size text, 3 file name (the key passed to the RPC
			// calls), 4 date ticks and 5 size as an int. The hidden columns 4 and 5 give numeric
			// sort keys for the visible text columns.
			_logsStore = new ListStore(typeof(Gdk.Pixbuf), typeof(string), typeof(string), typeof(string), typeof(long), typeof(int));

			_logsTree = new A5TreeView(_logsStore);
			_logsTree.Selection.Changed += OnRowChanged;
			_logsTree.Mapped += OnDatesListShown;
			_logsTree.SetSizeRequest(200, -1);

			TreeViewColumn column;
			column = new TreeViewColumn("", new CellRendererPixbuf(), "pixbuf", 0);
			_logsTree.AppendColumn(column);
			column = new TreeViewColumn("Date", new CellRendererText(), "text", 1);
			// Sorting on ticks rather than on the date text keeps the order chronological, newest
			// first.
			column.SortColumnId = 4;
			column.SortOrder = SortType.Descending;
			column.Reorderable = true;
			_logsTree.AppendColumn(column);
			column = new TreeViewColumn("Size", new CellRendererText(), "text", 2);
			column.SortColumnId = 5;
			column.Reorderable = true;
			_logsTree.AppendColumn(column);

			ScrolledWindow scroll = new ScrolledWindow();
			scroll.Add(_logsTree);

			hPaned.Pack1(scroll, false, true);

			_textView = new TextView();
			_textView.Editable = false;
			_textView.WrapMode = WrapMode.None;
			_textView.CursorVisible = false;
			_textView.PopulatePopup += OnTextViewPopulatePopup;

			scroll = new ScrolledWindow();
			scroll.Add(_textView);

			hPaned.Pack2(scroll, true, true);

			return hPaned;
		}

		public void Clear()
		{
			_logsStore.Clear();
			_textView.Buffer.Clear();
			_logsLoaded = false;
		}

		#region Listeners

		private void DoRowChanged(params object[] userData)
		{
			TreeIter selected;
			if (_logsTree.Selection.GetSelected(out selected))
			{
				string file = (string)_logsStore.GetValue(selected, 3);

				BackupSelectionRpc proxy = _view.CurrentAgent.getAgentRpc();
				StringBuilder sb = new StringBuilder();
				if(_logSummary)
				{
					
					
					// The summary is a hashtable holding the arrays "errors", "warnings" and
					// "lastLines". The header is printed only when at least one error or warning
					// exists.
					Hashtable logsummary = proxy.getLogfileSummary(file);
					Array errs = (Array)logsummary["errors"];
					Array warns = (Array)logsummary["warnings"];
					Array lastlines = (Array)logsummary["lastLines"];
					
					if (errs.Length > 0 || warns.Length > 0)
					{
						sb.AppendLine("-------------------------------------------------------");
						sb.AppendLine("Errors and warnings");
						sb.AppendLine("-------------------------------------------------------");
					}
					
					// Each line is encoded to bytes with code page 1252, and those bytes are then
					// decoded as UTF-8 through the encoding field.
					Encoding encoder = Encoding.GetEncoding(1252);
					// Warnings are listed before errors.
					foreach (string line in warns) {
						sb.AppendLine(encoding.GetString(encoder.GetBytes(line)));
					}
					foreach (string line in errs) {
						sb.AppendLine(encoding.GetString(encoder.GetBytes(line)));
					}
					
					sb.AppendLine("-------------------------------------------------------");
					sb.AppendLine("Last few lines of log file");
					sb.AppendLine("-------------------------------------------------------");
					
					
					foreach(string line in lastlines) {
						sb.AppendLine(encoding.GetString(encoder.GetBytes(line)));
					}
				}
				else
				{
					// The full log arrives as deflate-compressed bytes and is inflated chunk by
					// chunk.
					byte[] rawdata = proxy.getLogfile(file);
					
					ICSharpCode.SharpZipLib.Zip.Compression.Inflater decompressor = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater();
					decompressor.Reset();
					decompressor.SetInput(rawdata, 0, rawdata.Length);
					// The buffer is twice the compressed size; for example, 1000 input bytes give
					// a 2000-byte buffer. Inflate refills it on each pass, and the loop stops when
					// it returns 0.
					byte[] buffer = new byte[rawdata.Length * 2];
					int len;
					while ((len = decompressor.Inflate(buffer)) > 0)
					{
						string tmp = encoding.GetString(buffer, 0, len);
						sb.Append(tmp);
					}
				}

				_textView.Buffer.Text = sb.ToString();

				

				// Each line whose first word is "Error" is colored red, and each whose first word
				// is "Warning" is colored blue, up to the start of the next line.
				TextTag tagRed = new TextTag(null);
				tagRed.ForegroundGdk = new Gdk.Color(255, 0, 0);
				_textView.Buffer.TagTable.Add(tagRed);
				TextTag tagBlue = new TextTag(null);
				tagBlue.ForegroundGdk = new Gdk.Color ( 0, 0, 255);
				_textView.Buffer.TagTable.Add(tagBlue);

				TextIter startIter = _textView.Buffer.StartIter;
				TextIter endIter = startIter;

				// Each pass examines the first word of the line at startIter. The loop stops when
				// no word end remains or when there is no next line.
				do
				{
					endIter.Order(startIter);
					if (!endIter.ForwardWordEnd())
					{
						break;
					}

					string tag = startIter.GetText(endIter);
					endIter.ForwardLine();
					if (tag.Equals("Error"))
					{
						_textView.Buffer.ApplyTag(tagRed, startIter, endIter);
					}
					else if (tag.Equals("Warning"))
					{
						_textView.Buffer.ApplyTag(tagBlue, startIter, endIter);
					}
				} while (startIter.ForwardLine());
			}
		}
		private void OnRowChanged(object sender, EventArgs e)
		{
			// Passes through the view's checkedCaller like the other RPC calls in this class.
			_view.checkedCaller.Call(DoRowChanged, new object[] { e });
		}
		private void DoDeleteLog(params object[] userData)
		{
			TreeIter it;
			TreeModel model;
			// Nothing happens when no row is selected.
			if (!_logsTree.Selection.GetSelected(out model, out it))
			{
				return;
			}

			string file = (string)_logsStore.GetValue(it, 3);

			BackupSelectionRpc proxy = _view.CurrentAgent.getAgentRpc();

			// The row is removed only when the agent reports that it deleted the file.
			if (proxy.deleteLogfile(file))
			{
				_logsStore.Remove(ref it);
			}
		}
		public void OnDeleteLog(object sender, EventArgs e)
		{
			_view.checkedCaller.Call(DoDeleteLog);
		}

		public void OnShowSummary(object sender, EventArgs e)
		{
			// Stores the new mode, then redisplays the selected row in that mode. With no
			// selection, DoRowChanged does nothing.
			if (((ToggleAction)sender).Active)
			{
				_logSummary = true;
			}
			else
			{
				_logSummary = false;
			}
			_view.checkedCaller.Call(DoRowChanged, new object[] { e });
		}
		/// <summary>
		/// Strips seven entries from the TextView's default popup menu by position: the last item
		/// three times, then the item before the last three times, then the first item.
		/// </summary>
		void OnTextViewPopulatePopup(object sender, PopulatePopupArgs args)
		{
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
			args.Menu.Remove(args.Menu.Children[0]);
		}
		#endregion


		#region Communication
		private void DoLoadDates(params object[] userData)
		{

			BackupSelectionRpc proxy = _view.CurrentAgent.getAgentRpc();
			IList dates = proxy.getLogfileList();

			// Icons are rendered once per load. Files ending in ".rlog" get the restore icon, and
			// every other file gets the backup icon.
			Gdk.Pixbuf restore = _logsTree.RenderIcon("console-restore", IconSize.Menu, string.Empty);
			Gdk.Pixbuf backup = _logsTree.RenderIcon("console-backup", IconSize.Menu, string.Empty);

			foreach (Hashtable date in dates)
			{
				DateTime dt = (DateTime)date["date"];
				string file = (string)date["name"];
				Gdk.Pixbuf icon = file.EndsWith(".rlog") ? restore : backup;
				// The size appears as "<n> KB" text with the raw number in column 5. The date text
				// comes from DateTime.ToString under the current culture.
				_logsStore.AppendValues(icon, dt.ToString(), date["size"] + " KB", file, dt.Ticks, (int)date["size"]);
			}
			_logsLoaded = true;
			// Sorts by ticks in descending order, so the newest log is first.
			_logsStore.SetSortColumnId(4, SortType.Descending);
		}

		private void OnDatesListShown(object o, EventArgs args)
		{
			// Mapping the tree again after a load does not fetch the list again.
			if (_logsLoaded)
			{
				return;
			}
			_view.checkedCaller.Call(DoLoadDates, new object[] { args });
		}

		public void Refresh(Hashtable settings)
		{
			// The settings argument is not used. The list is cleared and reloaded at once, whether
			// or not the tree is mapped.
			_logsLoaded = false;
			_logsStore.Clear();
			_view.checkedCaller.Call(DoLoadDates, new object[] { new EventArgs() });
		}
		#endregion
	}
}
