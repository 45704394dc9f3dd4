/*
 * Builds an error dialog, shows it modally and destroys it entirely inside its constructor: an
 * icon and the message on top, and the exception's stack trace in a collapsed Details expander.
 * Constructing one blocks until the user closes it.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	public sealed class ExceptionDialog : BaseDialog
	{
		public ExceptionDialog (Exception e, Window parent) : 
			this(e.Message, e, parent) {}
			
		public ExceptionDialog (string msg, Exception e, Window parent) : 
			base ("Error", parent)
		{
			BorderWidth = 10;
			
			HBox hbox = new HBox ();
			VBox.PackStart (hbox);
			
			Image im = new Image (Stock.DialogError, IconSize.Dialog);
			hbox.PackStart (im, false, false, 0);
	
			hbox.PackStart (new Label (msg), false, true, 3);
			
			Expander expander = new Expander ("Details");
			ScrolledWindow sw = new ScrolledWindow ();
			TextView tv = new TextView ();
			TextBuffer tb = tv.Buffer;
			tb.Text = e.StackTrace;
			sw.Add (tv);
			expander.Add (sw);
			
			VBox.PackStart (expander, false, true, 3);
			AddButton (Stock.Close, ResponseType.Close);
			ShowAll ();
			Run ();
			Destroy ();
		}
	}
}
