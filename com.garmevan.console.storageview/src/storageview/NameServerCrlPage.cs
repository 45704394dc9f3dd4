/*
 * Provides the CRL tab of the name server dialog: a checkbox to serve a CRL to backup clients and
 * two grouped radio buttons choosing its source, all initialised from the shared
 * AccountServerInfo. UpdateChanges compares them back and records the UseCRL and UpdateCRLFromLS
 * keys, writing info only when test is false. SetCrlControlsSensitivity greys the source controls
 * while serving is off. Download Now first saves pending edits through the parent dialog.
 */
using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
	public class NameServerCrlPage : NameServerPropertiesPage
	{
        private readonly RadioButton licenceServer;
        private readonly RadioButton customUrl;
        private readonly Button downloadNowBtn;
        private readonly NameServerPropertiesDialog parent;
        private readonly CheckButton serveCrlCb;
        private Label heading;
        private readonly WrapLabel lbl;

        public NameServerCrlPage(NameServerPropertiesDialog parent, AccountServerInfo info) : base(info)
		{
			this.parent = parent;

		    var vbox = new VBox(false, 10);

		    serveCrlCb = new CheckButton("Serve Certificate Revocation List (CRL) to Backup Clients")
		    {
		        Active = info.UseCrl
		    };
		    vbox.PackStart(serveCrlCb, false, false, 0);

			heading = new Label {Markup = "<b>CRL Source</b>"};
			heading.SetAlignment(0, 0);

			var frame = new VBox(false, 5) {BorderWidth = 1};
			frame.PackStart(heading, false, false, 0);

            lbl = new WrapLabel("Automatically download CRL from");
            frame.PackStart(lbl, false, false, 0);

            licenceServer = new RadioButton("Licence Server (default)")
		    {
		        Active = info.UpdateCRLFromLS
		    };
		    frame.PackStart(licenceServer, false, false, 0);

            var alignment = new Alignment(0f, 0f, 0f, 0f)
		    {
		        LeftPadding = 21
		    };

		    var buttonBox = new HButtonBox
		    {
		        Layout = ButtonBoxStyle.Start
		    };

		    downloadNowBtn = new Button("Download Now");
		    buttonBox.Add(downloadNowBtn);

            alignment.Add(buttonBox);
            frame.PackStart(alignment, false, false, 0);

            // Joining the licenceServer group makes the two buttons exclusive. Its initial state
            // is the inverse of UpdateCRLFromLS, matching the first button.
            customUrl = new RadioButton(licenceServer, @"Use 'crl.pem' file in settings folder")
            {
                Active = !info.UpdateCRLFromLS
            };

            frame.PackStart(customUrl, false, false, 0);

		    serveCrlCb.Clicked += OnServeCrlClicked;
            // The checkbox and both radio clicks only refresh sensitivity; the chosen source is
            // read later in UpdateChanges.
            licenceServer.Clicked += OnUseStoredFileClicked;
            customUrl.Clicked += OnAutoDownloadClicked;
            downloadNowBtn.Clicked += OnDownloadNowButtonClicked;

		    vbox.PackStart(heading, false, false, 10);
			vbox.PackStart(frame, false, false, 0);

			SetCrlControlsSensitivity();

	        var contentAlignment = new Alignment(0f, 0f, 0f, 0f)
	        {
	            LeftPadding = 10,
	            TopPadding = 7
	        };

	        contentAlignment.Add(vbox);
			PackStart(contentAlignment, false, false, 0);
			
			// A read-only server makes the whole page insensitive, whatever the per-control
			// settings above.
			Sensitive = !info.IsReadOnly;
		}
		
		public override void ValidateProperties()
		{
		}

		public override void UpdateChanges(IList<string> changedKeys, bool test)
		{
			// A key is added only when a widget differs from info, so an unchanged page adds
			// nothing.
			if(serveCrlCb.Active != info.UseCrl)
			{
				changedKeys.Add("UseCRL");
				
				if (!test)
					info.UseCrl = serveCrlCb.Active;
			}
			
			// Only licenceServer is compared, since the grouped customUrl always holds the
			// opposite state.
			if (licenceServer.Active != info.UpdateCRLFromLS)
			{
				changedKeys.Add("UpdateCRLFromLS");
				
				if (!test)
					info.UpdateCRLFromLS = licenceServer.Active;
			}
		}
		
		private void OnDownloadNowButtonClicked(object sender, EventArgs e)
		{
			if (!ValidatePageProperties()) 
				return;

	        // Unsaved edits are sent first. The user confirms, then the parent copies page values
	        // into info and sends them. Declining, or any failure, stops before the download.
	        if (parent.InfoHasChanged())
			{
		        var result = DialogUtils.ShowDialog((Window) Toplevel, MessageType.Question, ButtonsType.YesNo, "Changes need to be saved before downloading CRL.\n\nSave and continue with download?", false);
				if (result != ResponseType.Yes) return;
				if (!parent.SaveProperties()) return;
				if (!parent.SaveChanges()) return;
			}
			
			parent.DownloadCrl();
		}
		
		private void OnServeCrlClicked(object sender, EventArgs e)
		{
			SetCrlControlsSensitivity();
		}
		
		private void OnCrlDownloadUrlChanged(object sender, EventArgs e)
		{
			SetCrlControlsSensitivity();
		}
		
		private void OnUseStoredFileClicked(object sender, EventArgs e)
		{
			SetCrlControlsSensitivity();
		}
		
		private void OnAutoDownloadClicked(object sender, EventArgs e)
		{
			SetCrlControlsSensitivity();
		}

        private void SetCrlControlsSensitivity()
		{
			heading.Sensitive = serveCrlCb.Active;
			// Download Now is usable only when serving is on and the licence server source is
			// chosen. With serving on and the settings-folder file chosen, it is disabled.
			downloadNowBtn.Sensitive = serveCrlCb.Active && licenceServer.Active;
			licenceServer.Sensitive = serveCrlCb.Active;
            customUrl.Sensitive = serveCrlCb.Active;
            lbl.Sensitive = serveCrlCb.Active;
		}
	}
}
