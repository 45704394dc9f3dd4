/*
 * Hosts a tabbed properties dialog for one StorageServerInfo, whose five pages compare their
 * widgets against that shared object. SaveProperties has every page append changed key names to
 * changedKeys with test false. SaveChanges then passes info and those keys to the SaveInfoEvent
 * subscriber and clears them on success, so SaveProperties must run first. InfoHasChanged asks the
 * pages with test true to detect pending edits. The mirror methods forward requests to event
 * subscribers and show their cause strings in message dialogs.
 */
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.storagebase;
using com.garmevan.console.common.Telemetry;



namespace com.garmevan.console.storageview
{
	/// <summary>
	/// The handler gets null for args.
	/// </summary>
	public delegate void AddMirrorServerEventHandler (object o, System.EventArgs args);
	
	/// <summary>
	/// A dialog for configuring/editing file server information.
	/// </summary>
	public class FileServerPropertiesDialog : PropertiesDialog
	{
        private readonly FileServerBindingsPage bindingsPage;
        /// <summary>
        /// Filled by SaveProperties and cleared only after a successful SaveChanges, so keys stay
        /// pending across failed saves.
        /// </summary>
        private readonly List<string> changedKeys;
        private readonly StorageServerInfo info;
        private readonly FileServerMirrorFromPage mirrorFromPage;
        public readonly FileServerMirrorThrottlePage mirrorThrottlePage;
        private readonly FileServerMirrorToPage mirrorToPage;
        private readonly FileServerHsmPage hsmPage;

	    public FileServerPropertiesDialog(string title, Window owner, StorageServerInfo info) : base(title, owner)
		{
			this.info = info;
			changedKeys = new List<string>();

			bindingsPage = new FileServerBindingsPage(info) {BorderWidth = 5};
			mirrorToPage = new FileServerMirrorToPage(this, info) {BorderWidth = 5};
			mirrorThrottlePage = new FileServerMirrorThrottlePage(this, info) {BorderWidth = 5};
            mirrorFromPage = new FileServerMirrorFromPage(this, info) { BorderWidth = 5 };
            hsmPage = new FileServerHsmPage(this, info) { BorderWidth = 5 };
			notebook.AppendPage(mirrorToPage, new Label("Mirror To"));
            notebook.AppendPage(mirrorThrottlePage, new Label("Mirror Throttle"));
            notebook.AppendPage(mirrorFromPage, new Label("Mirror From"));
			notebook.AppendPage(hsmPage, new Label("HSM"));
            notebook.AppendPage(bindingsPage, new Label("Bindings"));
		    notebook.SwitchPage += NotebookOnSwitchPage;
			
			Setup();
		}

        private void NotebookOnSwitchPage(object o, SwitchPageArgs args)
        {
            var notebook = (Notebook)o;
            // Keeps the last dot-separated part of the page's full type name, so
            // X.Y.FileServerHsmPage is recorded as FileServerHsmPage.
            string[] tokens = notebook.CurrentPageWidget.GetType().ToString().Split('.');
            TelemetryHelper.RecordTabSwitch("SSConfig", tokens.LastItem());
        }

        public void AddMirrorServer()
		{
			// Does nothing without a subscriber. If info.MirrorIp is non-empty once the subscriber
			// returns, the Mirror To page is refreshed and the throttle page is shown.
			if (AddMirrorServerEvent != null)
			{
				AddMirrorServerEvent(this, null);
				
				if (!string.IsNullOrEmpty(info.MirrorIp))
				{
					mirrorToPage.InfoChanged();
					mirrorThrottlePage.Visible = true;
				}
			}
		}

	    public string[] ChangedKeys
		{
			get { return changedKeys.ToArray(); }
		}

        public FileServerMirrorToPage MirrorToPage
        {
            get { return mirrorToPage; }
        }

        public FileServerMirrorThrottlePage MirrorThrottlePage
        {
            get { return mirrorThrottlePage; }
        }

        public FileServerMirrorFromPage MirrorFromPage
        {
            get { return mirrorFromPage; }
        }

        public event SaveInfoEventHandler SaveInfoEvent;
        public event MirrorFromCatchupStartHandler MirrorFromCatchupStart;
		public event MirrorToCatchupStartHandler MirrorToCatchupStart;
		public event MirrorNowStartHandler MirrorNowStart;

		public event AddMirrorServerEventHandler AddMirrorServerEvent;

	    public override bool SaveProperties()
		{
			// With test false each page both records its differing keys and passes false on to its
			// own update code.
			bindingsPage.UpdateChanges(changedKeys, false);
			mirrorToPage.UpdateChanges(changedKeys, false);
			mirrorThrottlePage.UpdateChanges(changedKeys, false);
			mirrorFromPage.UpdateChanges(changedKeys, false);
            hsmPage.UpdateChanges(changedKeys, false);

			// infoChanged is set only when some key changed and is not cleared here; the method
			// always returns true.
			if (changedKeys.Count > 0) infoChanged = true;

			return true;
		}
		
		public bool InfoHasChanged()
		{
			// A throwaway list keeps changedKeys untouched, and the result is true when any page
			// reports a difference.
			var tmpChangedKeys = new List<string>();
			bindingsPage.UpdateChanges(tmpChangedKeys, true);
			mirrorToPage.UpdateChanges(tmpChangedKeys, true);
			mirrorThrottlePage.UpdateChanges(tmpChangedKeys, true);
			mirrorFromPage.UpdateChanges(tmpChangedKeys, true);
			bindingsPage.UpdateChanges(tmpChangedKeys, true);
            hsmPage.UpdateChanges(tmpChangedKeys, true);
			
			return tmpChangedKeys.Count > 0;
		}
		
		public bool SaveChanges()
		{
			// With no subscriber nothing is sent, the keys stay pending, and true is returned.
			if (SaveInfoEvent != null)
			{
				string cause;
				// On failure the cause is shown and the keys are kept, so a later call sends them
				// again.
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
		
		public void MirrorToCatchup(string mirrorCatchupDestDir)
		{
			if (MirrorToCatchupStart != null)
			{
				string cause;
				if (MirrorToCatchupStart(info, mirrorCatchupDestDir, out cause))
				{
					DialogUtils.ShowInfoDialog(Toplevel as Window, "Mirror catch-up started successfully.");
					// A started catch-up switches mirroring off in the page's checkbox, then runs
					// its change handler with null arguments, then clears info.MirroringEnabled.
					mirrorToPage.mirrorEnabled.Active = false;
					mirrorToPage.OnMirrorStoreChanged(null, null);
					info.MirroringEnabled = false;
					DialogUtils.ShowInfoDialog(Toplevel as Window, "Mirroring has been DISABLED. Please enable mirror only once mirror has been updated.");
				}
				else DialogUtils.ShowInfoDialog(Toplevel as Window, "Mirror catch-up was not started.\n\nCause: " + cause);
			}
		}
		
		public void MirrorNow()
		{
			if (MirrorNowStart != null)
			{
				string cause;
				// Only failure is reported; a successful start shows nothing.
				if (!MirrorNowStart(info, out cause))
					DialogUtils.ShowErrorDialog(this, "The mirror could not be started.\n\nCause: " + cause);
			}
		}
		
		public void MirrorFromCatchup(string mirrorCatchupDestDir)
		{
			if (MirrorFromCatchupStart != null)
			{
				string cause;
				// Unlike MirrorToCatchup, a successful start leaves the mirroring settings as they
				// are.
				if (MirrorFromCatchupStart(info, mirrorCatchupDestDir, out cause))
				{
					DialogUtils.ShowInfoDialog(Toplevel as Window, "Mirror catch-up started successfully.");
				}
				else DialogUtils.ShowInfoDialog(Toplevel as Window, "Mirror catch-up was not started.\n\nCause: " + cause);
			}
		}
	}
}
