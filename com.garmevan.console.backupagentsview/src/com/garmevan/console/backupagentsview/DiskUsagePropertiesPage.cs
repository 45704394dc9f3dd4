/*
 * Provides a properties page for an agent's temporary folder and cache retention time. The
 * constructor builds the widgets and fills them from the shared AgentSettings, and
 * ValidateProperties writes the edited values back into that same object. BuildPanel also
 * registers the two keys it edits with the SettingsFilter singleton. A button sends a clear-cache
 * request over XML-RPC to the view's current agent once the user confirms, and reports the result
 * in a dialog.
 */
using System;
using Gtk;
using CookComputing.XmlRpc;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	public class DiskUsagePropertiesPage : PropertiesPage
	{
		/// <summary>
		/// Shared with the caller: it is read while BuildPanel fills the widgets and written by
		/// ValidateProperties.
		/// </summary>
		readonly AgentSettings settings;
		/// <summary>
		/// Used only to reach CurrentAgent when the cache is cleared.
		/// </summary>
		readonly BackupAgentsView view;

		public DiskUsagePropertiesPage(AgentSettings settings, BackupAgentsView view)
		{
			this.settings = settings;
			this.view = view;
			HBox hbox = new HBox();
			// BuildPanel reads settings, so it must run after the fields above are assigned.
			Container vbox = BuildPanel();

			hbox.PackStart(vbox, true, true, 0);

			PackStart(hbox, false, false, 0);
		}

		SpinButton cacheDays;
		Button clearCacheBtn;

		Entry tempEntry;
		/// <summary>
		/// Cache days are always written back. The temp folder is written only when the entry is
		/// non-empty, so clearing the entry keeps the stored value rather than erasing it.
		/// </summary>
		public override void ValidateProperties()
		{
			settings.setInt("backup.cache_time", cacheDays.ValueAsInt);

			if (tempEntry.Text.Length > 0)
			{
				settings.setString("backup.tobackup.dir", tempEntry.Text);
			}
		}


		private Container BuildPanel()
		{
			VBox vbox = new VBox();

			Frame frame = new Frame(" Working Folders ");
			frame.BorderWidth = 5;

			Table table;
			Label label;
			// Five rows are reserved, but only rows 0 to 2 are used below.
			table = new Table(5, 1, false);
			table.BorderWidth = 5;
			table.ColumnSpacing = 5;

			label = new WrapLabel("You can move the Temporary folders to another location if there is limited space available on the drive where the Backup Client is installed. Please note that the Cache, Logs, and Database folders can be modified in the Expert tab.");
			table.Attach(label, 0, 2, 0, 1);

			label = new Label();
			label.Xalign = 0;
			label.Text = "Note: Always keep these folders on the same drive/volume.";
			// The pattern underlines the first five characters, which is the word "Note:".
			label.Pattern = "_____";
			table.Attach(label, 0, 2, 1, 2, AttachOptions.Fill, AttachOptions.Fill, 0, 5);

			label = new Label();
			label.Xalign = 0;
			label.Text = "Temp:";
			table.Attach(label, 0, 1, 2, 3, AttachOptions.Shrink, AttachOptions.Shrink, 0, 5);

			tempEntry = new Entry();
			tempEntry.Xalign = 0;
			table.Attach(tempEntry, 1, 2, 2, 3);

			frame.Add(table);
			vbox.Add(frame);

			frame = new Frame(" Cache ");
			frame.BorderWidth = 5;

			table = new Table(2, 1, false);
			table.BorderWidth = 5;

			label = new WrapLabel(
				"Changed files are compared to the previous version to only transmit patches. The longer "
				+ "files are kept in the cache, the better the chance of transmitting patches instead of full copies.");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 2, 0, 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 5);

			HBox hbox = new HBox();
			label = new Label("Days to keep files in Cache:");
			label.SetAlignment(1, 0.5f);
			hbox.PackStart(label, true, true, 0);
			// The range is 0 to 99 in steps of 1, so the cache_time stored by ValidateProperties
			// stays within it.
			cacheDays = new SpinButton(0, 99, 1);
			hbox.PackStart(cacheDays, false, false, 5);

			clearCacheBtn = new Button("Clear Cache...");
			clearCacheBtn.Clicked += OnClearCacheBtnClicked;
			hbox.PackStart(clearCacheBtn);
			table.Attach(hbox, 1, 2, 1, 2);

			frame.Add(table);
			vbox.Add(frame);

			// Registers the two keys this page edits, between a suspend and a resume of
			// notification.
			SettingsFilter settingsFilter = SettingsFilter.GetInstance();
			settingsFilter.SuspendNotification();
			settingsFilter.AddSetting("backup.cache_time");
			settingsFilter.AddSetting("backup.tobackup.dir");
			settingsFilter.ResumeNotification();

			// A null default tells an unset key apart from a set one. When the key is unset, the
			// entry shows "./toBackup", and because that text is non-empty, ValidateProperties
			// will later store it as a real value.
			string tmp = settings.getString("backup.tobackup.dir", null);
			if (tmp == null)
			{
				tempEntry.Text = "./toBackup";
			}
			else
			{
				tempEntry.Text = tmp;
			}
			// Defaults to 14 days when the key is unset.
			cacheDays.Value = settings.getInt("backup.cache_time", 14);

			return vbox;
		}
		void OnClearCacheBtnClicked(object sender, EventArgs args)
		{
			// Any response other than Yes, including closing the dialog, aborts without contacting
			// the agent.
			ResponseType response = DialogUtils.ConfirmDialog(Toplevel as Window, "This will clear the cache on the remote agent machine.\n\nProceed now?");

			if (response != ResponseType.Yes)
			{
				return;
			}

			try
			{
				// The request goes to whichever agent is current at the moment of the click, not
				// when the page was built.
				view.CurrentAgent.getAgentRpc().clearCache();
				DialogUtils.ShowInfoDialog(Toplevel as Window, "Cache cleared successfully on remote agent machine.", false);
			}
			catch (XmlRpcException xe)
			{
				// XML-RPC faults and all other exceptions end the same way, with only the message
				// text shown.
				DialogUtils.ShowErrorDialog(Toplevel as Window, xe.Message);
			}
			catch (Exception e)
			{
				DialogUtils.ShowErrorDialog(Toplevel as Window, e.Message);
			}
		}
	}
}
