/*
 * Defines the save and CRL download callbacks and hosts a tabbed properties dialog for one
 * AccountServerInfo, whose five pages compare their widgets against that shared object.
 * SaveProperties has every page write its edits and append changed key names. SaveChanges then
 * passes info and the keys to the SaveInfoEvent subscriber and clears them on success. Pages call
 * back into the dialog, as the CRL page does with InfoHasChanged, SaveProperties, SaveChanges and
 * DownloadCrl.
 */
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.common.Telemetry;



namespace com.garmevan.console.storageview
{
	/// <summary>
	/// True means success; on false, cause is shown to the user as the reason.
	/// </summary>
	public delegate bool DownloadCrlEventHandler (out string cause);
	
	public delegate bool SaveInfoEventHandler (ServerInfo info, List<string> changedKeys, out string cause);
	
	/// <summary>
	/// A dialog for configuring/editing name server information
	/// </summary>
	public class NameServerPropertiesDialog : PropertiesDialog
	{
        private readonly NameServerBindingsPage bindingsPage;
        private readonly List<string> changedKeys;
        private readonly NameServerCrlPage crlPage;
        private readonly DefaultsPage defaultsPage;
        private readonly AccountServerInfo info;
        private readonly NameServerNotifyPage notifyPage;
        private readonly UpdatesPage updatesPage;

        public NameServerPropertiesDialog(string title, Window owner, AccountServerInfo info, TreeModel storageServerStore) : base(title, owner)
		{
			this.info = info;
			changedKeys = new List<string>();
			
			defaultsPage = new DefaultsPage(info) {BorderWidth = 5};
			bindingsPage = new NameServerBindingsPage(info, storageServerStore) {BorderWidth = 5};
			crlPage = new NameServerCrlPage(this, info) {BorderWidth = 5};
			notifyPage = new NameServerNotifyPage(this, info) {BorderWidth = 5};
			updatesPage = new UpdatesPage(this, info) {BorderWidth = 5};
			notebook.AppendPage(defaultsPage, new Label("Defaults"));
			notebook.AppendPage(crlPage, new Label("CRL"));
			notebook.AppendPage(notifyPage, new Label("Notification"));
			notebook.AppendPage(updatesPage, new Label("Updates"));
			notebook.AppendPage(bindingsPage, new Label("Advanced"));
		    notebook.SwitchPage += NotebookOnSwitchPage;

			Setup();
			
			// A read-only server turns the dialog into a viewer: OK is disabled and hidden, and
			// Cancel is relabelled Close.
			if (this.info.IsReadOnly)
			{
				SetResponseSensitive(ResponseType.Ok, false);
				okBtn.Visible = false;
				cancelBtn.Label = Stock.Close;
			}
		}

        private void NotebookOnSwitchPage(object o, SwitchPageArgs args)
	    {
	        var notebook = (Notebook) o;
	        // Records the page's short type name, so X.Y.DefaultsPage becomes DefaultsPage.
	        string[] tokens = notebook.CurrentPageWidget.GetType().ToString().Split('.');
	        TelemetryHelper.RecordTabSwitch("ASConfig", tokens.LastItem());
	    }

	    public string[] ChangedKeys
		{
			get
			{
				return changedKeys.ToArray();
			}
		}
		
		public event SaveInfoEventHandler SaveInfoEvent;
	    public event DownloadCrlEventHandler DownloadCrlEvent;

	    public override bool SaveProperties()
		{
			crlPage.UpdateChanges(changedKeys, false);
			bindingsPage.UpdateChanges(changedKeys, false);
			defaultsPage.UpdateChanges(changedKeys, false);
			notifyPage.UpdateChanges(changedKeys, false);
			updatesPage.UpdateChanges(changedKeys, false);

			if (changedKeys.Count > 0) infoChanged = true;

			return true;
		}
		
		public bool InfoHasChanged()
		{
		    // A read-only server reports no changes without asking any page.
		    if (!info.IsReadOnly)
			{
				var tmpChangedKeys = new List<string>();
				
				crlPage.UpdateChanges(tmpChangedKeys, true);
				bindingsPage.UpdateChanges(tmpChangedKeys, true);
				defaultsPage.UpdateChanges(tmpChangedKeys, true);
				updatesPage.UpdateChanges(tmpChangedKeys, true);
				
				if (tmpChangedKeys.Count > 0)
					return true;
			}

			return false;
		}
		
		public bool SaveChanges()
		{
			if (SaveInfoEvent != null)
			{
			    string cause;
				// On failure the cause is shown and the keys are kept for a retry. On success
				// Reset runs and the list is cleared.
				if (!SaveInfoEvent(info, changedKeys, out cause))
				{
					DialogUtils.ShowErrorDialog(this, cause);
					return false;
				}

				Reset();
				changedKeys.Clear();
			}
			
			return true;
		}
		
		public void DownloadCrl()
		{
			if (DownloadCrlEvent != null)
			{
                string cause;
				// Success only means the download was requested. Without a subscriber, no message
				// is shown.
				if (DownloadCrlEvent(out cause))
					DialogUtils.ShowInfoDialog(this, "The CRL download was successfully requested.");
				else DialogUtils.ShowErrorDialog(this, "The CRL download failed.\n\nCause: " + cause);
			}
		}
	}
}
