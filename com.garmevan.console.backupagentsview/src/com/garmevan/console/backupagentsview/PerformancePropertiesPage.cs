/*
 * Provides a properties page for backup throttling: processor priority, disk access, background
 * threading, a transfer rate limit and segmented backup size. The constructor stores the settings,
 * the _SE flag and the client version, then BuildPanel creates the widgets and loads them from
 * settings, and ValidateProperties writes them back. Transfer-limit widgets exist only when the
 * client's major version is below 6, and the cycle widgets only when _SE is true, so both
 * BuildPanel and ValidateProperties test the same conditions. Toggle handlers keep the dependent
 * controls enabled only while their check box is active.
 */
using System;
using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	public class PerformancePropertiesPage : PropertiesPage
	{
		/// <summary>
		/// When false, _cycleBackupCb and _cycleBackupLbl are never created, and every use of them
		/// is guarded by this flag.
		/// </summary>
		readonly bool _SE;
		readonly AgentSettings _settings;

		CheckButton _cycleBackupCb;
		WrapLabel _cycleBackupLbl;
		HScale _diskUsageScale;
		CheckButton _limitTxCb;
		HScale _processorScale;
		CheckButton _segmentBackupCb;
		SpinButton _sizeLimitBt;
		SpinButton _txKbBt;

		/// <summary>
		/// The upper bounds of the two scales; the formatters divide the slider value by them to
		/// get a fraction.
		/// </summary>
		double diskUsageMax;
		double processorMax;

		System.Version clientVersion;

		public PerformancePropertiesPage(AgentSettings settings, bool SE, System.Version clientVersion)
		{
			_settings = settings;
			_SE = SE;
			// Must be set before BuildPanel runs, because BuildPanel chooses its widgets by
			// version.
			this.clientVersion = clientVersion;

			HBox hbox = new HBox();
			Container vbox = BuildPanel();
			hbox.PackStart(vbox, true, true, 0);

			PackStart(hbox, false, false, 0);
		}

		CheckButton _backgroundBackupCb;
		public override void ValidateProperties()
		{
			// The same version test as in BuildPanel. From major version 6 onward, _txKbBt and
			// _limitTxCb do not exist and their keys are not written.
			if (clientVersion.Major < 6)
			{
				_settings.setInt("connection.tx.limit", (int)_txKbBt.ValueAsInt);
				_settings.setBoolean("connection.tx.limit.on", _limitTxCb.Active);
			}

			_settings.setBoolean("backup.segmented_backup", _segmentBackupCb.Active);
			if (_SE)
			{
				_settings.setBoolean("backup.segmented.loop", _cycleBackupCb.Active);
			}
			// The segment limit is saved even while segmentation is switched off.
			_settings.setInt("backup.segment_limit", (int)_sizeLimitBt.ValueAsInt);

			_settings.setInt("backup.priority", (int)_processorScale.Value);
			// The disk slider is stored inverted as io.delay = 100 − slider, so a slider at 70
			// stores a delay of 30. BuildPanel applies the reverse when loading.
			_settings.setInt("backup.io.delay", (int)(100d - _diskUsageScale.Value));
			_settings.setBoolean("backup.threading.background", _backgroundBackupCb.Active);

		}

		#region build
		Container BuildPanel()
		{
			VBox vbox = new VBox();

			Frame frame;
			Table table;
			Label label;

			/*
			 * Disk and processor usage
			 */

			frame = new Frame(" Processor Usage & Disk Access ");
			frame.BorderWidth = 10;

			table = new Table(4, 2, false);
			table.BorderWidth = 5;

			label = new WrapLabel("If you experience any performance deterioration during the backup process, you can lessen this effect by lowering the processor usage and disk access of the backup client.");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 2, 0, 1);

			label = new Label("Processor Usage:");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 1, 2, 3);

			// Range 1 to 6 in steps of 1; OnFormatProcessorValue shows the value as Low, Medium or
			// High instead of a number.
			_processorScale = new HScale(1, 6, 1);
			_processorScale.ValuePos = PositionType.Right;
			_processorScale.Digits = 0;
			_processorScale.FormatValue += OnFormatProcessorValue;
			processorMax = 6;
			table.Attach(_processorScale, 1, 2, 2, 3);

			label = new Label("Disk Access:");
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 1, 3, 4);

			// Range 0 to 100, which matches the 100 − value conversion used on save and load.
			_diskUsageScale = new HScale(0, 100, 1);
			_diskUsageScale.ValuePos = PositionType.Right;
			_diskUsageScale.Digits = 0;
			_diskUsageScale.FormatValue += OnFormatDiskUsageValue;
			diskUsageMax = 100;
			table.Attach(_diskUsageScale, 1, 2, 3, 4);

			_backgroundBackupCb = new CheckButton("Run backups in the background (Windows Vista/2008 and up)");
			table.Attach(_backgroundBackupCb, 0, 1, 4, 5);


			frame.Add(table);
			vbox.Add(frame);

			/*
			* Limits
			*/

			frame = new Frame(" Limits ");
			frame.BorderWidth = 10;

			table = new Table(2, 1, false);
			table.BorderWidth = 5;

			string limitsDescription = "This section allows you to manipulate the data transfer during the backup process if you have to limit the transfer in any way.";
			if (clientVersion.Major >= 6)
			{
				label = new WrapLabel(limitsDescription);
			}
			else
			{
				label = new WrapLabel(limitsDescription + " Options include limiting the bandwidth usage and the size of each backup.");
			}
			label.SetAlignment(0, 0.5f);
			table.Attach(label, 0, 2, 0, 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 0);

			//tx limit
			if (clientVersion.Major < 6)
			{
				_limitTxCb = new CheckButton("Limit outgoing transfer speed (kBytes/s) to:");
				_limitTxCb.Toggled += OnTxLimitToggled;
				table.Attach(_limitTxCb, 0, 1, 1, 2);

				// Range 0 to 500000 kB/s. It starts disabled until OnTxLimitToggled enables it.
				_txKbBt = new SpinButton(0, 500000, 1.0);
				_txKbBt.Sensitive = false;
				table.Attach(_txKbBt, 1, 2, 1, 2, AttachOptions.Shrink, AttachOptions.Shrink, 0, 5);
			}

			//segmented backup
			_segmentBackupCb = new CheckButton("Restrict size of each backup (MB):");
			_segmentBackupCb.Toggled += OnSegmentedToggled;
			table.Attach(_segmentBackupCb, 0, 1, 2, 3);
			_sizeLimitBt = new SpinButton(0, 500000, 1.0);
			_sizeLimitBt.Sensitive = false;
			table.Attach(_sizeLimitBt, 1, 2, 2, 3, AttachOptions.Shrink, AttachOptions.Shrink, 0, 5);
			if (_SE)
			{
				_cycleBackupCb = new CheckButton("Cycle backup process until all selected data has been transferred.");
				_cycleBackupCb.Sensitive = false;
				table.Attach(_cycleBackupCb, 0, 2, 3, 4, AttachOptions.Fill, AttachOptions.Fill, 10, 0);

				_cycleBackupLbl = new WrapLabel("The backup process will be repeated until the complete backup has been transferred to the Storage Platform.");
				_cycleBackupLbl.Sensitive = false;
				_cycleBackupLbl.SetAlignment(0, 0.5f);
				table.Attach(_cycleBackupLbl, 0, 2, 4, 5, AttachOptions.Fill, AttachOptions.Fill, 30, 0);
			}

			frame.Add(table);
			vbox.Add(frame);

			// Registers the keys this page handles, including the transfer and loop keys, even
			// when their widgets were not built.
			SettingsFilter settingsFilter = SettingsFilter.GetInstance();
			settingsFilter.SuspendNotification();
			settingsFilter.AddSetting("connection.tx.limit");
			settingsFilter.AddSetting("connection.tx.limit.on");
			settingsFilter.AddSetting("backup.segmented_backup");
			settingsFilter.AddSetting("backup.segmented.loop");
			settingsFilter.AddSetting("backup.segment_limit");
			settingsFilter.AddSetting("backup.priority");
			settingsFilter.AddSetting("backup.io.delay");

			settingsFilter.ResumeNotification();

			/*         
			* Initialize values
			*/
			if (clientVersion.Major < 6)
			{
				// Defaults are 5 kB/s with the limit off. Setting Active to true fires Toggled,
				// which enables the spin button.
				_txKbBt.Value = _settings.getInt("connection.tx.limit", 5);
				_limitTxCb.Active = _settings.getBoolean("connection.tx.limit.on", false);
			}

			// When the stored value is true, Toggled fires and OnSegmentedToggled enables the size
			// spin button and, for _SE, the cycle widgets.
			_segmentBackupCb.Active = _settings.getBoolean("backup.segmented_backup", false);
			if (_SE)
			{
				_cycleBackupCb.Active = _settings.getBoolean("backup.segmented.loop", false);
			}
			// Defaults to 10 MB.
			_sizeLimitBt.Value = _settings.getInt("backup.segment_limit", 10);

			// The default priority of 5 shows as "High", since 5/6 ≈ 0.83.
			_processorScale.Value = _settings.getInt("backup.priority", 5);
			// An unset io.delay of 0 puts the slider at 100.
			_diskUsageScale.Value = (100 - _settings.getInt("backup.io.delay", 0));
			_backgroundBackupCb.Active = _settings.getBoolean("backup.threading.background", false);
			return vbox;
		}

		void OnFormatProcessorValue(object o, FormatValueArgs args)
		{
			double v = args.Value;
			// With a maximum of 6, value 1 (0.17) shows Low, values 2 and 3 (0.33 to 0.5) show
			// Medium, and values 4 to 6 (0.67 and up) show High.
			double percent = v / processorMax;

			if (percent < 0.333)
			{
				args.RetVal = "Low";
			}
			else if (percent < 0.666)
			{
				args.RetVal = "Medium";
			}
			else
			{
				args.RetVal = "High";
			}
		}

		void OnFormatDiskUsageValue(object o, FormatValueArgs args)
		{
			double v = args.Value;
			// With a maximum of 100, values 0 to 33 show Low, 34 to 66 show Medium, and 67 to 100
			// show High.
			double percent = v / diskUsageMax;

			if (percent < 0.333)
			{
				args.RetVal = "Low";
			}
			else if (percent < 0.666)
			{
				args.RetVal = "Medium";
			}
			else
			{
				args.RetVal = "High";
			}
		}

		#endregion

		#region Listeners
		void OnTxLimitToggled(object src, EventArgs args)
		{
			// This handler is attached only when the transfer-limit widgets were created, that is,
			// for major versions below 6.
			_txKbBt.Sensitive = _limitTxCb.Active;
		}

		void OnSegmentedToggled(object src, EventArgs args)
		{
			// The size limit and, for _SE, the cycle check box and its label are enabled exactly
			// while segmentation is checked.
			if (_segmentBackupCb.Active)
			{
				_sizeLimitBt.Sensitive = true;
				if (_SE)
				{
					_cycleBackupCb.Sensitive = true;
					_cycleBackupLbl.Sensitive = true;
				}
			}
			else
			{
				_sizeLimitBt.Sensitive = false;
				if (_SE)
				{
					_cycleBackupCb.Sensitive = false;
					_cycleBackupLbl.Sensitive = false;
				}
			}
		}
		#endregion
	}
}
