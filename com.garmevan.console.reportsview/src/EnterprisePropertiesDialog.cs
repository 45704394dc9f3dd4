/*
 * Builds a properties dialog with a single "General" page that holds a ReportServer URL entry, a
 * retention frame and an "Install Root Certificates" button. The dialog appends the page to the
 * notebook inherited from its base and then calls Setup. The page keeps its check box and the
 * retention widgets in step through Update, which runs on every click of the check box.
 * SaveProperties reports success without reading anything from the page.
 */
using Gtk;
using System;
using System.Runtime.CompilerServices;
using com.garmevan.console.guiutil;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{ 
	public class EnterprisePropertiesDialog : PropertiesDialog
	{
		public EnterprisePropertiesPage entPageGeneral;
		
		public EnterprisePropertiesDialog(string title, Window owner)
            : base(title, owner)
        {
			// The page is created and its border set before it is appended, so the notebook tab
			// shows it fully configured; Setup runs only after the page is in the notebook.
			entPageGeneral = new EnterprisePropertiesPage();
			entPageGeneral.BorderWidth = 5;

			notebook.AppendPage(entPageGeneral, new Label(ResMan.GetString("General")));
			Setup();
		}
		
		/// <summary>
		/// Returns true without reading or storing any value from entPageGeneral.
		/// </summary>
		public override bool SaveProperties() {
			return true;
		}
		
	}

	public class EnterprisePropertiesPage : PropertiesPage
	{
		/// <summary>
		/// Drives the sensitivity of spinRetentionPeriod and retentionLabel2 through Update.
		/// </summary>
		public CheckButton enforceRetention = null;
		public Label retentionLabel2 = null;
		public SpinButton spinRetentionPeriod = null;
		public Button btnInstallRootCert;
		public Entry edtReportUri;
		public EnterprisePropertiesPage() : base()
		{
			// ReportServer URL
			HBox hbox = new HBox(false, 0);
			hbox.Spacing=10;
			Label label = new Label("ReportServer URL");
			label.SetAlignment(0,0.5f);
			hbox.PackStart(label, false, false, 5);
			edtReportUri = new Entry();
			hbox.PackStart(edtReportUri, true, true, 5);
			this.PackStart(hbox, false, false, 0);

			// Three rows and one column: row 0 holds the check box, row 1 the explanatory label
			// and row 2 the spin button with its day label.
			Gtk.Table tableRetention = new Gtk.Table(3, 1, false);
			tableRetention.RowSpacing = 5;
			tableRetention.BorderWidth = 10;

			enforceRetention = new CheckButton(ResMan.GetString("EntEnforceRetention"));
			enforceRetention.Clicked += new System.EventHandler(OnRetentionChanged);

			Label retentionLabel = new Label(ResMan.GetString("EntDeleteRecordsLabel"));
			retentionLabel.SetAlignment(0F, 0.5F);

			// Accepts whole values from 0 to 1,000,000 in steps of 1.
			spinRetentionPeriod = new SpinButton(0, 1000000, 1);
			spinRetentionPeriod.WidthRequest = 100;
			retentionLabel2 = new Label(ResMan.GetString("EntDeleteDaysLabel"));
			retentionLabel2.SetAlignment(0F, 0.5F);

			Frame retentionFrame = new Frame(ResMan.GetString("EntRetentionPeriodLabel"));

			tableRetention.Attach(enforceRetention, 0, 1, 0, 1);
			tableRetention.Attach(retentionLabel, 0, 1, 1, 2);
			
			HBox retentionBox = new HBox(false, 0);
			retentionBox.Spacing = 10;
			retentionBox.PackStart(spinRetentionPeriod, false, false, 0);
			retentionBox.PackStart(retentionLabel2);
			
			tableRetention.Attach(retentionBox, 0, 1, 2, 3);
			
			retentionFrame.Add(tableRetention);
			this.PackStart(retentionFrame, false, false, 0);
			
			// Install Root Certificate Section
			btnInstallRootCert = new Gtk.Button("Install Root Certificates");
			HBox hboxRetentionButtons = new HBox(false, 0);
			hboxRetentionButtons.BorderWidth=11;
			hboxRetentionButtons.PackStart(btnInstallRootCert, false, false, 0);
			this.PackStart(hboxRetentionButtons, false, false, 0);
			
		}
		
		/// <summary>
		/// The constructor never calls Update, so both retention widgets keep their default
		/// sensitivity until the first click or until a caller invokes Update.
		/// </summary>
		private void OnRetentionChanged(object sender, EventArgs e) {
			Update();
		}
		
        public override void ValidateProperties()
        {
		}
		
		public void Update() {
			// Both widgets are enabled only while the check box is ticked, so a period can only be
			// edited when retention is enforced.
			spinRetentionPeriod.Sensitive = enforceRetention.Active;
			retentionLabel2.Sensitive = enforceRetention.Active;
		}
	}
}
