/*
 * Extends the progress dialog with a read-only, scrollable text log of the task's detail lines,
 * refreshed on each timer tick. OnTimeout runs the base progress update and, while that reports
 * alive, appends the details not yet shown, colored by a prefix or an inline color attribute. The
 * Cancel button is created only if a CancelClicked handler is attached before the buttons are
 * built. When the task finishes, the close button is relabeled "Ok" and TaskIsDone is raised.
 */
using System;
using System.Threading;
using Gtk;
using com.garmevan.console.common;
using Exception = System.Exception;
using Stock = Gtk.Stock;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Summary description for DetailProgressDialog.
	/// </summary>
	public class DetailProgressDialog : ProgressDialog
	{

		public event CancelClickedHandler CancelClicked;

		public Button cancelBtn;
		protected TextView m_textView;
		/// <summary>
		/// Index of the next entry in Details to append, so details already shown are not repeated;
		/// it is never reset, not even when the buffer is cleared for an empty array.
		/// </summary>
		int _lastDetailNo;
		TextTag msgTag = new TextTag("normal"){Foreground="black"};
		TextTag warnTag = new TextTag("warn"){Foreground="blue"};
		TextTag errorTag = new TextTag("error"){Foreground="red"};

		public DetailProgressDialog(string title, Window owner, ITask task)
			: base(title, owner, task)
		{			
		}

		public event TaskIsDoneHandler TaskIsDone;

		protected override void createContent()
		{
			base.createContent();
			m_textView = new TextView();
			m_textView.Editable = false;
			m_textView.CursorVisible = false;
			m_textView.WrapMode = Gtk.WrapMode.None;

			m_textView.PopulatePopup+=PopulatePopupHandler;

			var sw = new ScrolledWindow();
			sw.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			sw.Add(m_textView);
			VBox.PackStart(sw, true, true, 5);

			SetDefaultSize(600, 500);
		}

		protected override void createButtons()
		{
			// CancelClicked must already have a subscriber when Run calls createButtons; otherwise
			// no Cancel button exists.
			if( CancelClicked!=null )
			{
				cancelBtn = new Button(Stock.Cancel);			
				cancelBtn.Clicked+=OnCancelBtnClicked;
				ActionArea.Add(cancelBtn);	
			}
			
			base.createButtons();

		}

		void OnCancelBtnClicked(object sender, EventArgs args)
		{
			// Disabled before the handler runs so it cannot be clicked again; a handler exception
			// is shown as an error dialog, preferring the inner exception's message.
			cancelBtn.Sensitive = false;
			try
			{
				CancelClicked();	
			}
			catch (Exception e)
			{
				string msg = (e.InnerException != null) ? e.InnerException.Message : e.Message;
				
				DialogUtils.ShowErrorDialog(this, msg);
			}
			
			Thread.Sleep(1000);
						
		}

		void updateTextView()
		{
			DetailTask dtask = (DetailTask)m_task;
			string[] details = dtask.Details;
			
			TextBuffer buffer = m_textView.Buffer;

			if( details.Length == 0  )
			{
				buffer.Clear();
				return;
			}

			buffer.BeginUserAction();
			try
			{
				// Bounds the log: past 32768 lines, the oldest lines are deleted so 32768 remain,
				// e.g. 40000 lines lose the first 7232.
				if( buffer.LineCount > 32*1024 )
				{
					var start = buffer.GetIterAtLine(0);
					var end = buffer.GetIterAtLine(buffer.LineCount - 32*1024);
					buffer.Delete(ref start, ref end);
				}

				var iter = buffer.EndIter;
				// Only the first detail written into an empty buffer skips the leading newline.
				bool addNewLine = buffer.Text != string.Empty;

				while( _lastDetailNo < details.Length )
				{
					string detail = details[_lastDetailNo];
					TextTag tag = msgTag;
					// Prefixes "M:", "W:" and "E:" select the black, blue or red tag and are
					// removed; unprefixed text keeps the black tag.
					if( detail.StartsWith("M:") )
						detail = detail.Remove(0, 2);
					else if( detail.StartsWith("W:") )
					{
						tag = warnTag;
						detail = detail.Remove(0, 2);
					}
					else if( detail.StartsWith("E:") )
					{
						tag = errorTag;
						detail = detail.Remove(0, 2);
					}
					// For markup-like text, a red color attribute wins over blue, "<br>" becomes a
					// newline, and the remaining tags are stripped.
					if( detail.Contains("<") && detail.Contains(">") )
					{
						if( detail.ToLower().Contains("color=\"blue\"") || detail.ToLower().Contains("color='blue'") )
							tag = warnTag;
						if( detail.ToLower().Contains("color=\"red\"") || detail.ToLower().Contains("color='red'") )
							tag = errorTag;
						if (detail.ToLower().Contains("<br>"))
						{
							detail = detail.Replace("<br>", "\n");
						}
						detail = Utils.StripHtmlTags(detail);
					}

					if( addNewLine )
						detail = "\n" + detail;
					else
						addNewLine = true;
					buffer.TagTable.Add(tag);
					buffer.InsertWithTags(ref iter, detail, tag);
					_lastDetailNo++;

				}
			}
			finally
			{
				buffer.EndUserAction();
			}

			var cnt = m_textView.Buffer.LineCount;
			if( cnt > 0 )
			{
				Utils.ProccesPendingsEvents();
				m_textView.ScrollToIter(m_textView.Buffer.GetIterAtLine(cnt-1), 0, true, 0, 1);
			}
		}


		protected override bool OnTimeout()
		{
			try
			{
				// Details refresh only while the base tick returns true.
				var isAlive = base.OnTimeout();
				
				if (isAlive)
				{
					updateTextView();
				}
				
				// While the timer keeps running after completion, this branch and TaskIsDone
				// repeat on every tick.
				if(!m_task.IsActive)
				{
					if(cancelBtn!=null) 
						cancelBtn.Visible = false;
					btnClose.Label = "Ok";
					TaskIsDone();
				}

				return isAlive;
			}
			catch (System.Exception)
			{
				//can be task disposed or view destroyed
			}

			return false;
		}
		
		/// <summary>
		/// Removes seven entries from the text view's default context menu by position: three from
		/// the end, three second-to-last, then one third-to-last.
		/// </summary>
		private void PopulatePopupHandler( object o, PopulatePopupArgs args)
		{
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-2]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-2]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-2]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length-3]);
		}
	}
}
