/*
 * Builds a GTK settings page for file patching, with one frame for delta blocking and one for the
 * binary patching abort threshold, and moves eight patch.* settings between AgentSettings and its
 * widgets. The constructor calls buildPanel, which creates the widgets, wires their handlers,
 * registers the keys with the shared SettingsFilter and then loads stored values, turning MB and 2
 * MB block counts into GB text. ValidateProperties reverses those conversions and writes every key
 * back. Toggle handlers keep dependent widgets sensitive only while their checkbox is on, and
 * TextInserted handlers hold the two size entries to digits and a single '.'.
 */
using System;
using System.Globalization;
using CookComputing.XmlRpc;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	public class PatchingPropertiesPage : PropertiesPage
	{
		/// <summary>
		/// Read only while buildPanel loads the widgets and written only by ValidateProperties.
		/// </summary>
		private readonly AgentSettings _settings;

		private Entry _extEntry;
		private Entry _deltaSizeEntry;
		/// <summary>
		/// Despite its name this is the abort threshold entry, holding a GB value.
		/// </summary>
		private Entry _nonMatchingBt;

		/// <summary>
		/// Groups whose Sensitive flag is switched as a whole: the and/or radios, the three-row
		/// delta table and the threshold row.
		/// </summary>
		private Container _logicWidgets;
		private Container _deltaWidgets;
		private Container _limitWidgets;

		private RadioButton _orBt;
		private RadioButton _andBt;
		
		private CheckButton _filesLargerCb;
		private CheckButton _filesExtCb;
		private CheckButton _enableLimitsCb;
		private CheckButton _enableDeltaCb;

		/// <summary>
		/// _settings must be assigned before buildPanel runs, because buildPanel reads the stored
		/// values from it.
		/// </summary>
		public PatchingPropertiesPage(AgentSettings settings)
		{
			_settings = settings;
			Container container = buildPanel();
			HBox hBox = new HBox();
			hBox.PackStart(container, true, true, 0);
			PackStart(hBox, false, false, 0);
		}
		
		public override void ValidateProperties()
		{
			// Stored in MB: 2.5 GB x 1024 = 2560. Both sizes are read with a '.', the only decimal
			// mark the entries take; empty or non-numeric text is refused before anything is written.
			const NumberStyles number = NumberStyles.Float | NumberStyles.AllowThousands;
			double deltaSize, threshold;
			if (!double.TryParse(_deltaSizeEntry.Text, number, CultureInfo.InvariantCulture, out deltaSize)
			    || !double.TryParse(_nonMatchingBt.Text, number, CultureInfo.InvariantCulture, out threshold))
				throw new PropertyException("The patching size is invalid.");
			// The cast truncates toward zero, so 1.5 GB gives 1536 and 0.0005 GB gives 0.
			_settings.setInt("patch.nocache_algo_start", (int)(deltaSize*1024.0));//GB ->MB
			_settings.setString("patch.delta.file.ext.str", _extEntry.Text);
			
			// The threshold goes GB to MB and is then halved into 2 MB blocks, so 1.0 GB becomes
			// 1024 / 2 = 512, the same default that buildPanel shows as 1.0.
			_settings.setBoolean("patch.abort_bad", _enableLimitsCb.Active);
			// attempt in Blocks ( Blocksize is 2048KB)
			_settings.setInt("patch.bad_block_threshold", (int)(threshold*1024.0/2.0));//GB -> MB -> HKB (2blocks)
			
			_settings.setBoolean("patch.enable.delta.blocking", _enableDeltaCb.Active);
			_settings.setBoolean("patch.delta.file.size.on", _filesLargerCb.Active);
			_settings.setBoolean("patch.delta.file.ext.on", _filesExtCb.Active);
			// Only the or radio is stored, and false means the and radio, matching how buildPanel
			// restores the pair.
			_settings.setBoolean("patch.delta.cond.or", _orBt.Active);
	}

		private Container buildPanel()
		{
			VBox vBox = new VBox();

			// Handlers are attached before the init block sets Active, so a stored true value
			// fires them and updates sensitivity; a stored false fires nothing and the initial
			// insensitive state stays.
			_enableLimitsCb = new CheckButton("Enable patching limits");
			_enableLimitsCb.Toggled += OnLimitToggled;
			// enable delta labels etc
			_enableDeltaCb = new CheckButton("Enable Delta Blocking for:");
			// All three delta checkboxes share OnDeltaToggled, so any of them can change the table
			// and radio sensitivity.
			_enableDeltaCb.Toggled += OnDeltaToggled;
			_filesLargerCb = new CheckButton("Files larger than");
			_filesLargerCb.Toggled += OnDeltaToggled;
			_filesExtCb = new CheckButton("Files with these extensions:");
			_filesExtCb.Toggled += OnDeltaToggled;

			_orBt = new RadioButton("or (either condtion)");
			// Joining _orBt's group makes the two radios mutually exclusive.
			_andBt = new RadioButton(_orBt, "and (both condtions)");

			_deltaSizeEntry = new Entry();
			// The extension entry has no key filter; its text is stored exactly as typed.
			_deltaSizeEntry.TextInserted += _deltaSizeEntry_TextInserted;
			_extEntry = new Entry();
      
			Frame frameDelta = new Frame(" Delta Blocking ");
			frameDelta.BorderWidth = 10;
			VBox vboxDelta = new VBox();
			vboxDelta.BorderWidth = 5;

			Label label = new WrapLabel("Delta Blocking is faster than Binary Patching and does not need a complete copy of the file in the cache. It will however create larger patches and therefore use more disk space on the Storage Platform.");
			label.SetAlignment(0, 0.5f);
			vboxDelta.PackStart(label, true, false, 5);
			vboxDelta.PackStart(_enableDeltaCb, false, false, 5);

			// Three rows in one column: size condition, and/or choice, extension condition.
			Table table = new Table(3, 1, false);
			table.BorderWidth = 10;
			
			HBox hBox0 = new HBox();
			hBox0.PackStart(_filesLargerCb, false, false, 0);
			hBox0.PackStart(_deltaSizeEntry, false, false, 0);
			label = new Label("GB");
			label.SetAlignment(0, 0.5f);
			hBox0.PackStart(label, true, true, 0);
			table.Attach(hBox0, 0, 1, 0, 1);

			VBox vBoxLogic = new VBox();
			vBoxLogic.BorderWidth = 10;
			vBoxLogic.Add(_orBt);
			vBoxLogic.Add(_andBt);
			_logicWidgets = vBoxLogic;
			table.Attach(vBoxLogic, 0, 1, 1, 2);
            
			hBox0 = new HBox();
			hBox0.PackStart(_filesExtCb,false,false,0);
			hBox0.PackStart(_extEntry, true, true, 0);
			table.Attach(hBox0, 0, 1, 2, 3);
      
			_deltaWidgets = table;
			// Starts disabled; only OnDeltaToggled turns it on, once the enable checkbox is
			// active.
			_deltaWidgets.Sensitive = false;
			vboxDelta.PackStart(table, false, false, 0);
			
			frameDelta.Add(vboxDelta);
			vBox.Add(frameDelta);
			
			Frame frameLimit = new Frame(" Binary Patching Threshold");
			frameLimit.BorderWidth = 10;
			VBox vboxLimit = new VBox();
			vboxLimit.BorderWidth = 5;
			
			label = new WrapLabel("Some data files can change significantly from one backup to the next, resulting in large, inefficient patch files. Setting a patch abort threshold enables you to abort such a patch and transmit the complete file to the Storage Platform instead, saving processing time.");
			label.SetAlignment(0, 0.5f);
			vboxLimit.PackStart(label, true, false, 5);
			vboxLimit.PackStart(_enableLimitsCb, false, false, 5);
			
			HBox hbox = new HBox();
			hbox.BorderWidth = 10;
			label = new Label("Abort threshold:");
			label.SetAlignment(0, 0.5f);
			hbox.PackStart(label, false, false, 0);
			_nonMatchingBt = new Entry();
			_nonMatchingBt.TextInserted += _nonMatchingBt_TextInserted;
			hbox.PackStart(_nonMatchingBt, false, false, 2);
			label = new Label(" GB");
			label.SetAlignment(0, 0.5f);
			hbox.PackStart(label, true, true, 0);
			_limitWidgets = hbox;
			_limitWidgets.Sensitive = false;
			vboxLimit.PackStart(hbox, false, false, 5);
			
			label = new WrapLabel("Note: This option is useful for databases that are re-organized periodically and cause the backup window to be exceeded.");
			label.SetAlignment(0, 0.5f);
			vboxLimit.PackStart(label, true, false, 5);
			
			frameLimit.Add(vboxLimit);
			vBox.Add(frameLimit);
			
			// The eight keys this page writes are added in one batch between SuspendNotification
			// and ResumeNotification on the shared filter.
			SettingsFilter filter = SettingsFilter.GetInstance();
			filter.SuspendNotification();
			filter.AddSetting("patch.nocache_algo_start");
			filter.AddSetting("patch.delta.file.ext.str");
			filter.AddSetting("patch.abort_bad");
			filter.AddSetting("patch.bad_block_threshold");
			filter.AddSetting("patch.enable.delta.blocking");
			filter.AddSetting("patch.delta.file.size.on");
			filter.AddSetting("patch.delta.file.ext.on");
			filter.AddSetting("patch.delta.cond.or");
			filter.ResumeNotification();
			
			// init content
			_enableLimitsCb.Active = _settings.getBoolean("patch.abort_bad", false);
			// Reverses the block count: the default 512 x 2 / 1024 = 1.0, shown with one decimal.
			_nonMatchingBt.Text = (_settings.getInt("patch.bad_block_threshold", 512)*2.0/1024.0).ToString("N1", CultureInfo.InvariantCulture);
      
			// The delta checkboxes are loaded one after another, and each change reruns
			// OnDeltaToggled, so the last one to change settles sensitivity from all three.
			_enableDeltaCb.Active = _settings.getBoolean("patch.enable.delta.blocking", false);
			if (_settings.getBoolean("patch.delta.cond.or", false))
				_orBt.Active = true;
			else
				_andBt.Active = true;

			// A stored value of 1024 MB shows as 1.0 GB, with a '.' as the key filter takes it. For
			// large values "N1" adds group separators that the key filter will not let the user
			// type back.
			_deltaSizeEntry.Text = (_settings.getInt("patch.nocache_algo_start", 1024)/1024.0).ToString("N1", CultureInfo.InvariantCulture);
			_filesLargerCb.Active = _settings.getBoolean("patch.delta.file.size.on", false);
			_filesExtCb.Active = _settings.getBoolean("patch.delta.file.ext.on", false);
			_extEntry.Text = _settings.getString("patch.delta.file.ext.str", string.Empty);

			return vBox;
		}

		/// <summary>
		/// Rejects a typed character that is not a digit or '.', or a '.' that would be the second
		/// one; for example typing '.' into "1.5" leaves "1.5." with a dot after the first, so the
		/// new dot is removed again.
		/// </summary>
		void _nonMatchingBt_TextInserted(object o, TextInsertedArgs args)
		{
			// Reassigning Text inserts text and would re-enter this handler, so it is detached for
			// the edit.
			TextInsertedHandler handler = _nonMatchingBt_TextInserted;
			_nonMatchingBt.TextInserted -= handler;
			try
			{
				// Only single-character insertions are checked against the digit list, and the
				// check takes the new character as already in Text with args.Position just past
				// it.
				if ((args.Length == 1 && "1234567890.".IndexOf(args.Text) == -1) ||
						(args.Text == "." && _nonMatchingBt.Text.IndexOf(".", _nonMatchingBt.Text.IndexOf(".") + 1) != -1))
				{
					// Removes the character just typed, then steps the cursor back by one.
					_nonMatchingBt.Text = _nonMatchingBt.Text.Remove(args.Position - 1, 1);
					_nonMatchingBt.Position = _nonMatchingBt.Position - 1;
				}
			}
			finally
			{
				// Reattached in finally so the filter stays on even if the edit throws.
				_nonMatchingBt.TextInserted += handler;
			}
		}
    
		/// <summary>
		/// The same filter as _nonMatchingBt_TextInserted, applied to the delta size entry.
		/// </summary>
		void _deltaSizeEntry_TextInserted(object o, TextInsertedArgs args)
		{
			TextInsertedHandler handler = _deltaSizeEntry_TextInserted;
			_deltaSizeEntry.TextInserted -= handler;
			try {
				if ((args.Length == 1 && "1234567890.".IndexOf(args.Text) == -1) ||
						(args.Text == "." && _deltaSizeEntry.Text.IndexOf(".", _deltaSizeEntry.Text.IndexOf(".") + 1) != -1))
				{
					_deltaSizeEntry.Text = _deltaSizeEntry.Text.Remove(args.Position - 1, 1);
					_deltaSizeEntry.Position = _deltaSizeEntry.Position - 1;
				}
			} 
			finally {
				_deltaSizeEntry.TextInserted += handler;
			}
		}

		private void OnLimitToggled(object source, EventArgs args)
		{
			// The threshold row is editable only while limits are enabled.
			_limitWidgets.Sensitive = _enableLimitsCb.Active;
		}

		/// <summary>
		/// The and/or choice is offered only when both the size and the extension conditions are
		/// checked. With delta blocking off only the table is disabled, which also greys the radios
		/// inside it, while _logicWidgets keeps its last value.
		/// </summary>
		private void OnDeltaToggled(object source, EventArgs args)
		{
			if (_enableDeltaCb.Active) {
				_deltaWidgets.Sensitive = true;
				if (_filesLargerCb.Active && _filesExtCb.Active)
				{
					_logicWidgets.Sensitive = true;
				} 
				else 
				{
					_logicWidgets.Sensitive = false;
				}
			} 
			else
			{
				_deltaWidgets.Sensitive = false;
			}
		}
	}	
}
