using System;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Properties page holding the advanced backup options.
	/// </summary>
	public class AdvancedPropertiesPage : PropertiesPage
	{
		private AgentSettings settings;
		private bool SE;

		/// <summary>
		/// Tickbox specifying whether the Backup Agent should always try to connect to the Storage Platform 
		/// to check the account size and/or the last backup date.
		/// </summary>
		private CheckButton alwaysConnectCb;
		/// <summary>
		/// Checkbox specifying whether the Backup Agent should finish all file compression (into homedir/cache)
		/// before trying to connect to the Storage Platform.
		/// </summary>
		private CheckButton completeCompressionCb;
		/// <summary>
		/// Enable use of VSS for locked files.
		/// </summary>
		private CheckButton enableVssCb;

		private ComboBox logLevelCombo;
		private SpinButton retriesBt;

		private SpinButton timeoutBt;
		/// <summary>
		/// Tickbox specifying whether the Backup Agent should try to check the account size before
		/// doing some compression (into homedir/cache).
		/// </summary>
		private CheckButton verifyLimitCb;
		/// <summary>
		/// The time between retries.
		/// </summary>
		private SpinButton waitTimeBt;

		/// <summary>
		/// Class constructor.
		/// </summary>
		public AdvancedPropertiesPage(AgentSettings settings, bool SE)
		{
			// SE decides whether the compression and account-size checkboxes are built, loaded and
			// saved.
			this.settings = settings;
			this.SE = SE;
			
			// Create the advanced settings panel.
			Container container = buildPanel();

			HBox hbox = new HBox();
			hbox.PackStart(container, true, true, 0);
			PackStart(hbox, false, false, 0);
		}

		/// <summary>
		/// Validate the data in the UI components before storing it in the
		/// application's settings.
		/// </summary>
		public override void ValidateProperties()
		{
			// Writes every widget back into settings; times are shown in seconds but stored in
			// milliseconds.
			bool bValue;

			bValue = alwaysConnectCb.Active;
			settings.setBoolean(AgentSettings.BACKUP_ALWAYS_CONNECT_BOOL, bValue);

			// The two checkboxes exist only when SE is set, so every access to them stays inside
			// this guard. With SE set, CONNECTION_DISABLE_SSL_ENCRYPTION_BOOL is always written as
			// false.
			if (SE)
			{
				settings.setBoolean(AgentSettings.CONNECTION_DISABLE_SSL_ENCRYPTION_BOOL,false);
				bValue = completeCompressionCb.Active;
				settings.setBoolean(AgentSettings.BACKUP_FINISH_COMPRESSION_BOOL, bValue);

				bValue = verifyLimitCb.Active;
				settings.setBoolean(AgentSettings.BACKUP_PERFORM_PREBACKUP_CHECK_BOOL, bValue);
			}
			bValue = enableVssCb.Active;
			// This literal equals AgentSettings.BACKUP_ENABLE_VSS_BOOL, the key registered with
			// the filter, and both must stay the same.
			settings.setBoolean("backup.enable.vss", bValue);

			int iValue;
			iValue = retriesBt.ValueAsInt;
			settings.setInt(AgentSettings.BACKUP_MAX_RETRY_INT, iValue);

			// Seconds to milliseconds: 90 in the spin button is stored as 90000.
			iValue = waitTimeBt.ValueAsInt * 1000;
			settings.setInt(AgentSettings.CONNECTION_RETRIES_DELAY, iValue);

			iValue = timeoutBt.ValueAsInt * 1000;
			settings.setInt(AgentSettings.CONNECTION_SOCKET_TIMEOUT, iValue);

			// Indexes follow the order of the combo entries. Active is -1 when nothing is
			// selected, and then LOG_LEVEL is left as it was.
			switch (logLevelCombo.Active)
			{
				case 0:
					settings.setString(AgentSettings.LOG_LEVEL, "FINE");
					break;
				case 1:
					settings.setString(AgentSettings.LOG_LEVEL, "INFO");
					break;
				case 2:
					settings.setString(AgentSettings.LOG_LEVEL, "WARN");
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Create and populate the screen container.
		/// </summary>
		/// <returns>A Gtk.Container containing the UI components.</returns>
		private Container buildPanel()
		{
			// The main VBox containing all the group boxes.
			VBox mainBox = new VBox();
			
			Gtk.Frame settingsFrame = new Gtk.Frame(" Options and Retries ");
			settingsFrame.BorderWidth = 10;
			
			// Rows 3 and 4 are never filled, and rows 5 and 6 only when SE is set.
			Gtk.Table table = new Gtk.Table(12, 2, false);
			table.BorderWidth = 5;
			
			Label label = new WrapLabel("Various options can be configured from this section to suit your requirements.");
			label.SetAlignment(0, 0.5f);

			table.Attach(label, 0, 2, 0, 1);
			alwaysConnectCb =
			    new CheckButton("Always connect to the Storage Platform during the backup process.");
			table.Attach(alwaysConnectCb, 0, 2, 1, 2);
			label =
			    new WrapLabel(
				    "Enable this option to always update the Backup Monitor with the last backup date, even if there were no changes to the backup selection.");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 2, 2, 3, AttachOptions.Fill, AttachOptions.Fill, 20, 0);

			if (SE)
			{
				completeCompressionCb =
				    new CheckButton("Complete compression/patching before sending data to the Storage Platform.");
				table.Attach(completeCompressionCb, 0, 2, 5, 6);
				verifyLimitCb = new CheckButton("Verify account size before compression/patching.");
				table.Attach(verifyLimitCb, 0, 2, 6, 7);
			}
			
			// VSS
			enableVssCb = new CheckButton("Enable Volume Shadow Copying to backup locked files.");
			table.Attach(enableVssCb, 0, 2, 7, 8);
			
			label = new WrapLabel("Has no effect if not supported by OS.");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 2, 8, 9, AttachOptions.Fill, AttachOptions.Fill, 20, 0);
						
			label = new Gtk.Label("Number of Backup/Restore attempts before cancelling:");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 1, 9, 10);

			retriesBt = new SpinButton(0, 100, 1);
			table.Attach(retriesBt, 1, 2, 9, 10, AttachOptions.Shrink, AttachOptions.Shrink, 20, 5);

			label = new Gtk.Label("Duration between connection retries (seconds):");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 1, 10, 11);

			waitTimeBt = new SpinButton(0, 999, 1);
			table.Attach(waitTimeBt, 1, 2, 10, 11, AttachOptions.Shrink, AttachOptions.Shrink, 20, 5);

			label = new Gtk.Label("Socket timeout (seconds):");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 1, 11, 12);

			timeoutBt = new SpinButton(0, 999, 1);
			table.Attach(timeoutBt, 1, 2, 11, 12, AttachOptions.Shrink, AttachOptions.Shrink, 20, 5);

			settingsFrame.Add(table);
			mainBox.Add(settingsFrame);

			Gtk.Frame frame = new Gtk.Frame("Logging Level");
			frame.BorderWidth = 5;
			table = new Gtk.Table(2, 1, true);
			table.BorderWidth = 5;

			label = new WrapLabel("You can specify the logging level in the backup and restore log files.");
			table.Attach(label, 0, 1, 0, 1);
			logLevelCombo =
			    new ComboBox(new string[] {
				"All information",
				"Suppress detail",
				"Log warnings and errors"
			});
			
			
			table.Attach(logLevelCombo, 0, 1, 1, 2);
			
			frame.Add(table);
			mainBox.Add(frame);

			// Registers every key this page writes, including the two SE-only ones, whether or not
			// SE is set.
			SettingsFilter filter = SettingsFilter.GetInstance();
			filter.SuspendNotification();
			
			filter.AddSetting(AgentSettings.BACKUP_ALWAYS_CONNECT_BOOL);
			filter.AddSetting(AgentSettings.CONNECTION_DISABLE_SSL_ENCRYPTION_BOOL);
			filter.AddSetting(AgentSettings.BACKUP_FINISH_COMPRESSION_BOOL);
			filter.AddSetting(AgentSettings.BACKUP_PERFORM_PREBACKUP_CHECK_BOOL);
			filter.AddSetting(AgentSettings.BACKUP_ENABLE_VSS_BOOL);
			filter.AddSetting(AgentSettings.BACKUP_MAX_RETRY_INT);
			filter.AddSetting(AgentSettings.CONNECTION_RETRIES_DELAY);
			filter.AddSetting(AgentSettings.CONNECTION_SOCKET_TIMEOUT);
			filter.AddSetting(AgentSettings.LOG_LEVEL);
			
			filter.ResumeNotification();

			// Set settings for 'Always connect checkbox
			alwaysConnectCb.Active = settings.getBoolean(AgentSettings.BACKUP_ALWAYS_CONNECT_BOOL, true);
			if (SE)
			{
				completeCompressionCb.Active = settings.getBoolean(AgentSettings.BACKUP_FINISH_COMPRESSION_BOOL, false);
				verifyLimitCb.Active = settings.getBoolean(AgentSettings.BACKUP_PERFORM_PREBACKUP_CHECK_BOOL, true);
			}
			
			enableVssCb.Active = settings.getBoolean("backup.enable.vss", false);
			// Defaults when a key is absent or unparsable: 4 retries, 60 s between retries, 120 s
			// socket timeout. The spin ranges clamp, so a stored 150 retries shows and saves as
			// 100.
			retriesBt.Value = settings.getInt(AgentSettings.BACKUP_MAX_RETRY_INT, 4);
			// Integer division truncates: a stored 61500 shows as 61 and is saved back as 61000.
			waitTimeBt.Value = settings.getInt(AgentSettings.CONNECTION_RETRIES_DELAY, 60000) / 1000;
			timeoutBt.Value = settings.getInt(AgentSettings.CONNECTION_SOCKET_TIMEOUT, 120000) / 1000;

			// Select the logging level combo according to what's stored in Preferences
			String val = settings.getString(AgentSettings.LOG_LEVEL);
			// A missing or unknown level leaves the combo without a selection, so saving does not
			// overwrite LOG_LEVEL.
			if (val != null)
			{
				if (val.Equals("FINE"))
					logLevelCombo.Active = 0;
				else if (val.Equals("INFO"))
					logLevelCombo.Active = 1;
				else if (val.Equals("WARN"))
					logLevelCombo.Active = 2;
			}

			return mainBox;
		}
	}
}
