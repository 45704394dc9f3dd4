/*
 * A modal dialog that shows a progress bar for an ITask and refreshes it on each OnTimeout call
 * from the base dialog. Run builds the buttons, then the content, shows everything and blocks in
 * the base Run; subclasses extend both build steps. Each tick copies the task message into the bar
 * and its step ratio into the fraction. Once the task is inactive, the dialog either responds Ok
 * when AutoClose is set or relabels its button Close.
 */
using Gdk;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Summary description for ProgressDialog.
	/// </summary>
	public class ProgressDialog : BaseDialog
	{
		protected ProgressBar m_pbar;
		protected ITask m_task;
		protected Button btnClose;
		private bool _autoclose;
		private bool _destroyed=false;
		public ProgressDialog(string title, Gtk.Window parent, ITask task)
			: base(title, parent)
		{			
			m_task = task;			
		}

		public bool AutoClose {
			get {
				return this._autoclose;
			}
			set {
				this._autoclose = value;
			}
		}
		
		public int Run()
		{
			createButtons();
			createContent();
			ShowAll();
			return base.Run();
		}

		protected virtual void createButtons()
		{
			btnClose = new Button("_Hide");
			btnClose.CanDefault=true;
			ActionArea.Add(btnClose);			
			btnClose.Clicked+=OnButtonCloseClicked;
			Default=btnClose;
		}
		protected virtual void createContent()
		{			
			m_pbar = new ProgressBar();			
			VBox.PackStart(m_pbar, false, false, 0);
		}
		protected override bool OnTimeout()
		{
			try
			{
				base.OnTimeout();
				
				// Returning false stops further ticks once the Hide button was clicked.
				if(_destroyed) return false;
				
                if (!m_task.IsActive)
                {
					if(_autoclose) 
					{
						base.Respond(ResponseType.Ok);
						return false;
					}
					
                    btnClose.Label=Stock.Close;
                }
				
                m_pbar.Text = m_task.Message;
                if (m_task.IsActive)
                {
                    int step = m_task.CurrentStep;
                    int count=m_task.StepCount;
                	// Fraction is step/count capped at 1, e.g. step 3 of 4 gives 0.75 and step 6
                	// of 4 gives 1.0; zero or negative values give 0.
                	if(step>0 && count>0)
                	{
                		if(step>count) step=count;
                		m_pbar.Fraction = (double)step/(double)count;
                	}
                	else m_pbar.Fraction=0;
                }
                
                return true;
			}
			catch (System.Exception)
			{
				//can be task disposed or form has been destroyed
			}
			// Reached after an exception, which also stops the ticks.
			return false;
		}

		protected virtual void OnButtonCloseClicked(object src, System.EventArgs args)
		{
			_destroyed=true;
			base.Respond(ResponseType.Ok);
		}

		~ProgressDialog()
		{
			_destroyed=true;
		}
	}
}
