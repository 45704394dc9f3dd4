/*
 * Loads a named dialog from a Glade resource and runs it modally over a parent window. The
 * constructor binds the widget tree to this object, and RunModal disables the parent while
 * running, raises BeforeDestroy and then destroys the dialog, so widget values must be read in
 * that event.
 */
using System;

using com.garmevan.console.common;
using Gtk;

namespace com.garmevan.console.accountsview.glade
{
	public class GladeDialogMediator
	{
		protected Dialog dialog;
		protected Glade.XML gxml;
		private uint timeoutId;
		
		public GladeDialogMediator(Gtk.Window parent,string resourceName,string dialogName)
		{
			gxml = new Glade.XML(null, resourceName, dialogName, string.Empty);
			dialog = gxml.GetWidget(dialogName) as Dialog;
			if (dialog == null){
				throw new Exception("Dialog " + dialogName + " not found");
			}
			// Fills [Glade.Widget] fields and connects signal handlers named in the Glade file to
			// methods of this object's runtime type, so subclass fields are already set when
			// subclass constructor bodies run.
			gxml.Autoconnect(this);
			dialog.TransientFor = parent;
			dialog.Reparent(parent);
		}
		public Dialog DialogObj{get{return dialog;}}
		public Glade.XML GXML{get{return gxml;}}
		public event BeforeDestroyHandler BeforeDestroy;
		public int RunModal()
		{
			dialog.Show();
			if (dialog.TransientFor != null)
			{
				Utils.EnableWindow(dialog.TransientFor,false);
				Utils.SetTransientFor(dialog.Handle,dialog.TransientFor.Handle);
			}
			dialog.Modal = true;
			int result;
			// A response of -1 (ResponseType.None) is treated as no answer, and the dialog is run
			// again.
			do {
				result = dialog.Run();
			}while (result == -1);
			if (dialog.TransientFor != null)
			{
				Utils.EnableWindow(dialog.TransientFor,true);
				
				dialog.TransientFor.Present();
			}
			if (BeforeDestroy != null){
				BeforeDestroy(this);
			}
			dialog.Destroy();
			return result;
		}
		private bool OnTimer(){
			if (dialog != null && dialog.TransientFor != null){
				Utils.KeepWindowOnTop(dialog,dialog.TransientFor);
				return true;
			}
			else{
				return false;
			}
		}
	}
}
