/*
 * Edits an agent's backup schedule: a daily time plus, in the advanced schedule, any number of
 * weekday times, all read from and written to AgentSettings under scheduler.* keys. buildTable
 * creates every widget in the constructor, so BackupTime, BackupsEnabled and AdvancedEnabled can
 * be set right after construction. fillModel then loads stored weekday times into the time list.
 * The daily time format given to BackupTime, with or without minutes, is kept in includeMinutes
 * and also decides how ValidateProperties writes each weekday list. Add and Delete change the time
 * list in memory until ValidateProperties writes it out.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview
{
	public class SchedulerPropertiesPage : PropertiesPage
	{
		private readonly AgentSettings     _settings;
		private readonly Gtk.Table         _table;
	
		private Gtk.Button                 _addBt;
		private Gtk.Container              _backupTimeWidgets;
		private Gtk.Container              _advancedTimeWidgets;
		private Gtk.TreeView               _dayList;
		private Gtk.Button                 _deleteBt;
		private Gtk.CheckButton            _dailyBackupsCb;
		private Gtk.CheckButton            _advancedBackupsCb;
		private Gtk.TreeView               _timeList;
		/// <summary>
		/// Rows hold label, hour, minute and DayOfWeek in that order, and ValidateProperties and
		/// OnAddClicked read them by index.
		/// </summary>
		private Gtk.ListStore              _timeStore;
		private Gtk.SpinButton             advHrBt;
		private Gtk.SpinButton             advMinBt;
		private Gtk.SpinButton             hrBt;
		private Gtk.SpinButton             minBt;
		/// <summary>
		/// Set only by the BackupTime setter; it stays false until then, so times are written
		/// without minutes.
		/// </summary>
		private bool                       includeMinutes;
		private readonly System.Version    clientVersion;
		
		public SchedulerPropertiesPage(AgentSettings settings, System.Version softwareVersion)
		{
		     _settings = settings;
		     clientVersion = softwareVersion;
		     _table = buildTable();
		     Gtk.HBox globalhb = new Gtk.HBox();
		     globalhb.PackStart(_table, true, true, 0);
		     PackStart(globalhb, false, false, 0);
		     
		     // Stored weekday times are loaded only from major version 6 on, or when the advanced
		     // schedule is already on.
		     if (settings.getBoolean("scheduler.advancedschedule", false) || clientVersion.Major >= 6)
		     	fillModel();
		}
		
		public string BackupTime
		{
			get
			{
				// For example, hour 7 and minute 5 give "07h05" with minutes and "7" without.
				if (includeMinutes) return hrBt.ValueAsInt.ToString().PadLeft(2, '0') + "h" + minBt.ValueAsInt.ToString().PadLeft(2, '0');
				else return hrBt.ValueAsInt.ToString();
			}
			set
			{
				// A value such as "19h00" splits into hour 19 and minute 0; any part that is not
				// an integer makes int.Parse throw.
				includeMinutes = value.Contains("h");
				if (includeMinutes)
				{
					string[] parts = value.Split('h');
					hrBt.Value = int.Parse(parts[0]);
					minBt.Value = int.Parse(parts[1]);
				} else
				{
					hrBt.Value = int.Parse(value);
					minBt.Value = 0;
					// Minutes cannot be stored in hour-only format, so the minute spinners are
					// locked.
					minBt.Sensitive = false;
					advMinBt.Value = 0;
					advMinBt.Sensitive = false;
				}
			}	
		}
		
		public bool BackupsEnabled
		{
			get
			{
				return _dailyBackupsCb.Active;
			}
			set
			{
				_dailyBackupsCb.Active = value;
			}
		}
		
		public bool AdvancedEnabled
		{
			get
			{
				// The checkbox exists only from major version 6, so older versions always report
				// false.
				if (_advancedBackupsCb != null) return _advancedBackupsCb.Active;
				return false;
			}
			set
			{
				if (_advancedBackupsCb != null) _advancedBackupsCb.Active = value;
			}
		}

		public override void ValidateProperties()
		{
			try
			{
				// Any failure writing these keys is rethrown as a PropertyException carrying only
				// the message.
				_settings.setString("scheduler.time", BackupTime);
				_settings.setBoolean("scheduler.active", BackupsEnabled);
				if (clientVersion.Major >= 6) _settings.setBoolean("scheduler.advancedschedule", AdvancedEnabled);			
							
			}
			catch (System.Exception e)
			{
				throw new com.garmevan.console.guiutil.PropertyException (e.Message);
			}
			
			string sundayStr   = String.Empty;
			string mondayStr   = String.Empty;
			string tuesdayStr  = String.Empty;
			string wednesdayStr= String.Empty;
			string thursdayStr = String.Empty;
			string fridayStr   = String.Empty;
			string saturdayStr = String.Empty;
			bool   advanced = false;
			
			// Each row adds its time to its weekday's comma list. With includeMinutes, Monday rows
			// 8:30 and 14:00 give "8h30,14h0"; without it they give "8,14" and the minutes are
			// lost.
			foreach ( object[] timeRow in _timeStore )
			{
				advanced = true;
				switch ((DayOfWeek)timeRow[3])
				{
					case DayOfWeek.Monday   :  
						mondayStr = addToDayStr(mondayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Tuesday  :  
						tuesdayStr = addToDayStr(tuesdayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Wednesday:  
						wednesdayStr = addToDayStr(wednesdayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Thursday :  
						thursdayStr = addToDayStr(thursdayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Friday   :  
						fridayStr = addToDayStr(fridayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Saturday :  
						saturdayStr = addToDayStr(saturdayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					case DayOfWeek.Sunday   :  
						sundayStr = addToDayStr(sundayStr, (int)timeRow[1], (int)timeRow[2]);
						break;
					default :
						break;
				}			
				
			}
			// This overwrites the flag written above: from version 6 it follows the checkbox, and
			// before that it is true whenever the time list has any row.
			_settings.setBoolean("scheduler.advancedschedule", (clientVersion.Major >= 6 ? AdvancedEnabled : advanced));
			// All seven day keys are written each time, so a day with no rows is stored as an
			// empty string.
			_settings.setString("scheduler.Monday", mondayStr);
			_settings.setString("scheduler.Tuesday", tuesdayStr);
			_settings.setString("scheduler.Wednesday", wednesdayStr);
			_settings.setString("scheduler.Thursday", thursdayStr);
			_settings.setString("scheduler.Friday", fridayStr);
			_settings.setString("scheduler.Saturday", saturdayStr);
			_settings.setString("scheduler.Sunday", sundayStr);
		}	
				
		private Gtk.Table buildTable()
		{
			// Notification on the shared settings filter is suspended while widgets are built and
			// the scheduler keys are registered, then resumed before the table is returned.
			SettingsFilter settingsFilter = SettingsFilter.GetInstance();
			settingsFilter.SuspendNotification();

 			Gtk.Table dt = new Gtk.Table(6,1,false);
			dt.ColumnSpacing = 10;
			dt.RowSpacing = 5;
			dt.BorderWidth= 10;
			
			_dailyBackupsCb = new Gtk.CheckButton("Daily automatic backups");
			_dailyBackupsCb.Toggled += OnDailyToggled;
			dt.Attach(_dailyBackupsCb, 0,1, 0,1); 
			
			Frame daily = new Frame(" Backup time ");
			daily.BorderWidth = 5;
			
			HBox dailycontent = new HBox();
			dailycontent.BorderWidth = 5;
			
			Label l = new Label("Backup time: ");
			l.SetAlignment(0, 0.5f);
			dailycontent.PackStart(l, false, false, 0);
			hrBt = new SpinButton(0, 23, 1);
			hrBt.Wrap = true;
			dailycontent.PackStart(hrBt, false, false, 2);
			l = new Label("h");
			l.SetAlignment(0, 0.5f);
			dailycontent.PackStart(l, false, false, 0);
			minBt = new SpinButton(0, 59, 1);
			minBt.Wrap = true;
			dailycontent.PackStart(minBt, false, false, 2);		
			
			daily.Add(dailycontent);
			dt.Attach(daily , 0, 1, 1, 2);
			// The daily frame starts disabled and follows the daily checkbox through
			// OnDailyToggled.
			daily.Sensitive = false;
			_backupTimeWidgets = daily;
		
			if (clientVersion.Major >= 6)
			{
				_advancedBackupsCb = new Gtk.CheckButton("Advanced Schedule");
				_advancedBackupsCb.Toggled += OnAdvancedToggled;
				dt.Attach(_advancedBackupsCb, 0,1, 2,3);
			}
			// The advanced frame is built for every version but starts disabled only from version
			// 6, where the Advanced Schedule checkbox controls it; older versions leave it
			// enabled.
			Frame advanced = new Frame(" Advanced Schedule ");
			advanced.BorderWidth = 5;
			
			Table advT = new Gtk.Table(6,3,false);
			advT.ColumnSpacing = 10;
			advT.RowSpacing = 5;
			advT.BorderWidth= 10;
			
			l = new Label("Week Day");
			advT.Attach(l, 0, 1, 0, 1);
			l = new Label("Additional Schedule");
			advT.Attach(l, 2, 3, 0, 1);
			
			settingsFilter.AddSetting("scheduler.");
			settingsFilter.AddSetting("scheduler.time");
			settingsFilter.AddSetting("scheduler.active");
			
			// Column 1 carries the DayOfWeek that OnAddClicked stores with each new time.
			Gtk.ListStore _dayStore = new Gtk.ListStore(typeof(string), typeof(DayOfWeek));
			_dayStore.AppendValues("Monday", DayOfWeek.Monday);
			_dayStore.AppendValues("Tuesday", DayOfWeek.Tuesday);
			_dayStore.AppendValues("Wednesday", DayOfWeek.Wednesday);
			_dayStore.AppendValues("Thursday", DayOfWeek.Thursday);
			_dayStore.AppendValues("Friday", DayOfWeek.Friday);
			_dayStore.AppendValues("Saturday", DayOfWeek.Saturday);
			_dayStore.AppendValues("Sunday", DayOfWeek.Sunday);
			
			_dayList = new com.garmevan.console.guiutil.A5TreeView(_dayStore);
			_dayList.Selection.Changed += OnDaySelectionChanged;
			Gtk.TreeViewColumn firstCol = new Gtk.TreeViewColumn("Day", new Gtk.CellRendererText(), "text", 0);
			_dayList.AppendColumn(firstCol);
			_dayList.HeadersVisible = false;
			advT.Attach(_dayList, 0, 1, 1, 3);
			
			_timeStore = new Gtk.ListStore(typeof(string), typeof(int), typeof(int), typeof(DayOfWeek));
			_timeList = new com.garmevan.console.guiutil.A5TreeView(_timeStore);
			_timeList.Selection.Changed += OnTimeSelectionChanged;
			firstCol = new Gtk.TreeViewColumn("Time", new Gtk.CellRendererText(), "text", 0);
			_timeList.AppendColumn(firstCol);
			_timeList.HeadersVisible = false;
			ScrolledWindow timeContainer = new ScrolledWindow();
			timeContainer.ShadowType = ShadowType.EtchedIn;
			timeContainer.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			timeContainer.Add(_timeList);
			timeContainer.ShowAll();
			advT.Attach(timeContainer, 2, 3, 1, 3);
			
			// Add and Delete start disabled and are enabled by the first selection change in the
			// day list and the time list respectively.
			_addBt = new Button ("_Add");
			_addBt.Sensitive = false;
			_addBt.Clicked += OnAddClicked;
			advT.Attach(_addBt , 1, 2, 1, 2, AttachOptions.Fill, AttachOptions.Shrink, 5, 5);
			_deleteBt = new Button ("_Delete");
			_deleteBt.Sensitive = false;
			_deleteBt.Clicked += OnDeleteClicked;
			advT.Attach(_deleteBt , 1, 2, 2, 3, AttachOptions.Fill, AttachOptions.Shrink, 5, 5);

			l = new Label("Time:");
			HBox timebox = new HBox();
			timebox.PackStart(l, false, false, 0);
			advHrBt = new SpinButton(0, 23, 1);
			advHrBt.Value = 12;
			advHrBt.Wrap = true;
			timebox.PackStart(advHrBt, false, false, 2);
			l = new Label("h");
			l.SetAlignment(0, 0.5f);
			timebox.PackStart(l, false, false, 0);
			advMinBt = new SpinButton(0, 59, 1);
			advMinBt.Wrap = true;
			timebox.PackStart(advMinBt, false, false, 2);
			advT.Attach(timebox, 0,1, 3, 4);
			
			advanced.Add(advT);
			
			dt.Attach(advanced , 0, 1, 3, 4); 

			if (clientVersion.Major >= 6) advanced.Sensitive = false; 
			_advancedTimeWidgets = advanced;
			settingsFilter.ResumeNotification();

			return dt;
		}
		
		private void fillModel()
		{
			addDayElements(DayOfWeek.Sunday, "Sunday");
			addDayElements(DayOfWeek.Monday, "Monday");
			addDayElements(DayOfWeek.Tuesday, "Tuesday");
			addDayElements(DayOfWeek.Wednesday, "Wednesday");
			addDayElements(DayOfWeek.Thursday, "Thursday");
			addDayElements(DayOfWeek.Friday, "Friday");
			addDayElements(DayOfWeek.Saturday, "Saturday");	
		}
		
		private void addDayElements(DayOfWeek daynum, string daystr)
		{
			// Splitting an empty setting yields one empty entry, which is skipped. "8h30" keeps
			// minutes, "8" means minute 0, and any entry that fails int.Parse is dropped silently.
			string daySchedule = _settings.getString("scheduler." + daystr, String.Empty);
			foreach (string singletime in daySchedule.Split(','))
			{	
				if (singletime.Length == 0) continue;
				try
				{
					if (singletime.Contains("h"))
					{
						string[] parts = singletime.Split('h');
						int start_hour = int.Parse(parts[0]);
						int start_min = int.Parse(parts[1]);					
						
						// Labels look like "Monday@08h30"; hour-only entries get an unpadded hour,
						// as in "Monday@8h00".
						_timeStore.AppendValues(daystr + "@" + start_hour.ToString().PadLeft(2, '0') + "h" + start_min.ToString().PadLeft(2, '0')
							, start_hour, start_min, daynum);
					} else 
					{
						int start_hour = int.Parse(singletime);
						_timeStore.AppendValues(daystr + "@" + start_hour.ToString() + "h00"
							, start_hour, 0, daynum);
					}
				}
				catch (FormatException) {}
			}
		}
		
		/// <summary>
		/// Appends the hour, or hour and minute when includeMinutes is set, without zero padding
		/// and with a comma before every entry but the first.
		/// </summary>
		private string addToDayStr(string str, int hour, int min)
		{
			if (str.Equals(String.Empty))
			{
				if (includeMinutes) str += hour.ToString() + "h" + min.ToString();
				else str += hour.ToString();
			}
			else
			{
				if (includeMinutes) str += "," + hour.ToString() + "h" + min.ToString();
				else str += "," + hour.ToString();
			}
			return str;
		}
		
		//Signal handlers
		
		private void OnDailyToggled(object source, EventArgs args)
		{
			_backupTimeWidgets.Sensitive = _dailyBackupsCb.Active;
		}

		private void OnAdvancedToggled(object source, EventArgs args)
		{
			_advancedTimeWidgets.Sensitive = _advancedBackupsCb.Active;
		}

		private void OnDaySelectionChanged (object source, EventArgs args)
		{
			_addBt.Sensitive = true;
		}
		
		private void OnAddClicked (object source, EventArgs args)
		{
			TreeModel model;
			TreeIter iter1;
			if (_dayList.Selection.GetSelected(out model, out iter1))
			{
				int start_hour = advHrBt.ValueAsInt;
				int start_min = advMinBt.ValueAsInt;
				string daystr = (string)model.GetValue (iter1, 0);
				DayOfWeek daynum = (DayOfWeek)model.GetValue (iter1, 1);
				// Duplicates are found by comparing this label, e.g. "Friday@09h05", with the
				// label column of every existing row.
				string timestr = daystr + "@" + start_hour.ToString().PadLeft(2, '0') + "h" + start_min.ToString().PadLeft(2, '0');
				
				foreach (object[] timeRow in this._timeStore)
				{
					if (((string)timeRow[0]).Equals(timestr))
					{
						com.garmevan.console.guiutil.DialogUtils.ShowDialog(this._dayList.Toplevel as Gtk.Window, 
							MessageType.Error, ButtonsType.Close, 
							String.Format("The time you have chosen is already scheduled ({0})", timestr), false, false);
						return;
					}
				}
				
				this._timeStore.AppendValues(timestr, start_hour, start_min, daynum);
			}
		}
		
		private void OnDeleteClicked (object source, EventArgs args)
		{
			TreeModel model;
			TreeIter iter1;
			if (_timeList.Selection.GetSelected(out model, out iter1))
			{	
				// Only the row is removed; the stored settings change when ValidateProperties next
				// runs.
				_timeStore.Remove(ref iter1);
			}
		}
	
		private void OnTimeSelectionChanged (object source, EventArgs args)
		{
			_deleteBt.Sensitive = true;
		}
	}
}
