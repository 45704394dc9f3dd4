/*
 * A save-layout dialog whose OK and Cancel buttons respond Ok and Cancel, with OK as both the
 * default widget and the default response. Subclasses override the virtual click handlers to
 * change what each button does.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class OkCancelHelpDialog : SaveLayoutDialog
	{
		public Button m_okBtn;
		protected Button m_cancelBtn;
		protected Button m_helpBtn;

		public OkCancelHelpDialog( string title, Window parent  )
			:base( title, parent )
		{
			setupButtons();
		}

		public Button HelpButton { get { return m_helpBtn; } }

		private void setupButtons()
		{
			m_okBtn = new Button(Stock.Ok);
			m_okBtn.CanDefault=true;
			m_okBtn.Clicked += OnOkButtonClicked;	
			m_cancelBtn = new Button(Stock.Cancel);
			m_cancelBtn.Clicked +=OnCancelButtonClicked;	
			// The help button is created and wired, but it is reachable only through HelpButton
			// and is not added to the action area here.
			m_helpBtn = new Button(Stock.Help);
			m_helpBtn.Clicked+=OnHelpButtonClicked;			
			ActionArea.PackEnd(m_okBtn);					
			ActionArea.PackEnd(m_cancelBtn);
			DefaultResponse=ResponseType.Ok;
			Default=m_okBtn;
		}
		
		protected virtual void OnOkButtonClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Ok);
		}
		protected virtual void OnCancelButtonClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Cancel);
		}
		
		protected virtual void OnHelpButtonClicked(object sender, EventArgs e)
		{
			//no need to handle
		}
	}

}
