/*
 * Builds a page for editing mirror transfer speed limits and a weekly schedule that chooses which
 * limit applies at each time. Up to six limits live in the limits array, while the schedule is
 * held at one byte per minute for seven days, each byte being a limit index. The constructor
 * expands the stored per-day slot arrays into that minute grid and builds the limits frame before
 * the schedule frame. FillSchedule then paints the ToggleRow widgets from the grid. Clicks on a
 * row write back through RowIndexChanged, and GetLimitsAndSchedule resamples the grid at the
 * current interval for UpdateChanges and both properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using System.Globalization;

namespace com.garmevan.console.storageview
{
	public class FileServerMirrorThrottlePage : FileServerPropertiesPage
	{
		const int maxNumLimits = 6;
		const int minutesPerDay = 60 * 24;
		const int daysPerWeek = 7;
		const int minGuiInterval = 15;
		const int maxGuiLimits = 6;

		/// <summary>
		/// The color at index i belongs to limit i, both in the legend swatches and in the schedule
		/// rows; the code here indexes only the first six of the ten entries.
		/// </summary>
		readonly List<Color> selectableColors;

		readonly Gtk.SpinButton[] limitWidgets = new Gtk.SpinButton[maxGuiLimits];
		/// <summary>
		/// Indexed [day, minute]; each value selects one entry of limits.
		/// </summary>
		readonly byte[,] schedule = new byte[daysPerWeek,minutesPerDay];
		readonly ToggleRow[] scheduleRows = new ToggleRow[daysPerWeek];
		
		Gtk.Table scheduleTable;
		public Gtk.SpinButton intervalLength;
		
		Gtk.DrawingArea selectedBox;
		int selectedColor = 0;
		Gtk.Label toolTip;
		/// <summary>
		/// Each stored value is 1024 times the kB/s shown in its spin button; entries not filled
		/// from info stay 0, which the page text describes as unlimited.
		/// </summary>
		public int[] limits = new int[maxGuiLimits];

		FileServerPropertiesDialog ParentDialog
		{
			get;
			set;
		}

		public FileServerMirrorThrottlePage (FileServerPropertiesDialog parent, StorageServerInfo info) : base(info)
		{
			ParentDialog = parent;
			Color black = new Color(0x00, 0x00, 0x00);
			Color green = new Color(0x00, 0x80, 0x00);
			Color orange = new Color(0xff, 0x80, 0x00);
			Color teal = new Color (0x00, 0x80, 0x80);
			Color olive = new Color (0x80, 0x80, 0x00);
			Color magenta = new Color (0xff, 0x80, 0xff);
			Color maroon = new Color (0x80, 0x00, 0x00);
			Color purple = new Color (0x80, 0x00, 0x80);
			selectableColors = new List<Color>(maxNumLimits) { green, orange, teal, olive, magenta, maroon, purple, black, new Color(0x00, 0xff, 0x00), new Color(0xff, 0x00, 0xff) };


			for (int i = 0; i < info.MirrorSpeedLimits.Length && i < maxGuiLimits; i++)
			{
				limits[i] = info.MirrorSpeedLimits[i];
			}


			int[] default60min = new int[] { 0 };
			for (int i = 0; i < daysPerWeek; i++)
			{
				// A day missing from the stored schedule falls back to a single slot of limit 0
				// that covers the whole day.
				int[] speedValues = i < info.MirrorSpeedLimitSchedule.Length ? info.MirrorSpeedLimitSchedule[i] : default60min;
				for (int j = 0; j < minutesPerDay; j++)
				{
					// Each minute takes the slot it falls in by proportion: with 24 slots per day,
					// minute 90 gives 90/1440*24 = 1.5, which truncates to slot 1.
					this.schedule[i, j] = (byte)speedValues[(int)(j / (double)minutesPerDay * speedValues.Length)];
				}
			}

			
			VBox vbox = new VBox(false, 5);
			Frame frame = new Frame(" Speed Limits ");
			// The limits frame must be built first, because CreateScheduleFrame ends in
			// UpdateLimitDependantControls, which reaches the limit spin buttons and their parent
			// boxes.
			frame.Add(this.CreateLimitsFrame());
			vbox.PackStart(frame, false, false, 0);
			frame = new Frame(" Schedule ");
			frame.Add(this.CreateScheduleFrame());
			vbox.PackStart(frame, true, true, 0);
			
			//Schedule stuff
			this.FillSchedule();
			
			this.PackStart (vbox);
		}
		
		#region Properties
		
		/// <summary>
		/// Both properties rebuild the full result through GetLimitsAndSchedule on every read and
		/// discard the half they do not return.
		/// </summary>
		public int[] MirrorSpeedLimits
		{
			get
			{
				int[] limits;
				int[][] schedule;
				GetLimitsAndSchedule(out limits, out schedule);
				return limits;
			}
		}


		public int[][] MirrorSpeedLimitSchedule
		{
			get
			{
				int[] limits;
				int[][] schedule;
				GetLimitsAndSchedule(out limits, out schedule);
				return schedule;
			}
		}
		#endregion

		/// <summary>
		/// Redraws the rows from the minute grid without changing it: each column shows the minute
		/// at its start, so interval 30 makes 48 columns and column 5 reads minute 150. Integer
		/// division drops a partial last column, so interval 100 gives 14 columns and minutes
		/// 1400-1439 are not shown.
		/// </summary>
		void FillSchedule ()
        {
			int interval = this.intervalLength.ValueAsInt;
			int numIntervals = minutesPerDay / interval;
			
			for (int rowIndex = 0; rowIndex < daysPerWeek; rowIndex++)
			{
				ToggleRow row = this.scheduleRows[rowIndex];
				row.NumColumns = numIntervals;
				row.MaxIndex = 5;
				for (int i = 0; i < numIntervals; i++)
				{
					row.SetSelectedIndex(i, this.schedule[rowIndex, (i * interval)]);
				}
			}
		}

		protected static HBox CreateLabeledSpinButton (string labelCaption, int minValue, int maxValue, int stepValue, int initialValue)
		{
			Gtk.SpinButton spinButton;

			return CreateLabeledSpinButton(labelCaption, minValue, maxValue, stepValue, initialValue, out spinButton);
		}

		protected static HBox CreateLabeledSpinButton(string labelCaption, int minValue, int maxValue, int stepValue, int initialValue, out Gtk.SpinButton spinButton)
		{
			HBox hbox = new HBox(false, 5);
			hbox.PackStart(CreateAlignedLabel(labelCaption), false, false, 0);
			spinButton = new SpinButton(minValue, maxValue, stepValue);
			spinButton.Value = initialValue;
			hbox.PackStart(spinButton, false, false, 0);
			return hbox;
		}

		/// <summary>
		/// Creates the limits frame contents
		/// </summary>
		/// <returns>The limits frame contents</returns>
		Widget CreateLimitsFrame ()
		{
			VBox vbox = new VBox(false, 5);
			vbox.BorderWidth = 5;

			//Add label
			Label label = new WrapLabel("Specify one or more speed limits (in kilobytes per second) that will be used when sending mirror data. " +
				"A limit of 0 indicates that speed will not be limited. The limit in effect will be determined by the schedule specified in the " +
				"Schedule section (below).");
			label.SetAlignment(0, 1);
			vbox.PackStart(label, false, false, 0);

			//Make the Rows
			Table table = new Table(3, 2, false);
			// Lays out the six limits in three rows of two; index row*2+col runs 0-5, so row 1,
			// column 1 is index 3, shown as "Limit 4".
			for (int row = 0; row < 3; row++)
			{
				for (int col = 0; col < 2; col++)
				{
					//make the left side
					HBox hbox = new HBox(false, 5);
					EventBox eventbox = new EventBox();
					DrawingArea da = new DrawingArea();
					da.SetSizeRequest(16, 16);
					eventbox.Add(da);
					eventbox.ButtonReleaseEvent += new ButtonReleaseEventHandler(legendClick);
					// The index is kept in Name so that legendClick can parse it back; the swatch
					// and the caption both carry it, so a click on either selects the limit.
					eventbox.Name = (row * 2 + col).ToString();
					// The swatch box must stay the first child of this hbox, because
					// EnableLimitEntry reaches the drawing area through Children[0].
					hbox.PackStart(eventbox, false, false, 0);
					eventbox = new EventBox();
					eventbox.VisibleWindow = false;
					eventbox.Name = (row * 2 + col).ToString();
					eventbox.ButtonReleaseEvent += new ButtonReleaseEventHandler(legendClick);
					Label legendLabel = CreateAlignedLabel(String.Format("Limit {0}:", row * 2 + col + 1));
					eventbox.Add(legendLabel);
					hbox.PackStart(eventbox, false, false, 0);

					limitWidgets[row * 2 + col] = new Gtk.SpinButton(0, Int32.MaxValue, 1);
					// Converted back to kB/s with integer division, so a stored 1500 shows as 1;
					// zero or negative stored values show as 0.
					if (limits[row * 2 + col] > 0)
						limitWidgets[row * 2 + col].Value = this.limits[row * 2 + col] / 1024;
					else
						limitWidgets[row * 2 + col].Value = 0; //Shows zero
					
					limitWidgets[row * 2 + col].ValueChanged += LimitChanged;
					hbox.PackStart(limitWidgets[row * 2 + col], false, false, 0);

					//add it to the table
					hbox.PackStart(CreateAlignedLabel("kB/s"), false, false, 0);
					table.Attach(hbox, (uint)(col * 3), (uint)(col * 3 + 1), (uint)row, (uint)(row + 1),
					             AttachOptions.Fill, AttachOptions.Expand, 20, 5);
				}
			}

			vbox.PackStart(table, false, false, 0);

			return vbox;
		}

		/// <summary>
		/// Handles the legend row being clicked
		/// </summary>
		/// <param name="o">O.</param>
		/// <param name="args">Arguments.</param>
		void legendClick(object o, ButtonReleaseEventArgs args)
		{
			// Records the chosen limit index in every row, so later clicks paint with it, and
			// recolors the swatch next to the interval control to match.
			args.RetVal = this.OnButtonReleaseEvent(args.Event);
			var widget = (Widget)o;
			
			this.selectedColor = int.Parse(widget.Name);
			this.selectedBox.ModifyBg(StateType.Normal, this.selectableColors[this.selectedColor]);
			foreach (ToggleRow row in this.scheduleRows)
			{
				row.selectedColor = this.selectedColor;
			}
		}

		void LimitChanged(object sender, EventArgs e)
		{
			//get index position of sender
			int index = Array.IndexOf(limitWidgets, sender);
			// The sender's position in limitWidgets identifies the limit, and the value is stored
			// multiplied by 1024, so 100 becomes 102400.
			this.limits[index] = ((SpinButton)sender).ValueAsInt * 1024;
		}
		
		/// <summary>
		/// Creates a label that is aligned left-center
		/// </summary>
		/// <returns>The aligned label.</returns>
		/// <param name="caption">Caption.</param>
		static Label CreateAlignedLabel(string caption)
		{
			Label label = new Label(caption);
			label.SetAlignment(0f, 0.5f);
			return label;
		}

		/// <summary>
		/// Creates the schedule frame contents
		/// </summary>
		/// <returns>The schedule frame contents</returns>
		Widget CreateScheduleFrame ()
		{
			// Table rows: 0 holds the interval and selected color, 1 the top hour guide, 2-8 the
			// seven days, 9 the bottom hour guide and 10 the tooltip and Clear button.
			this.scheduleTable = new Table(4 + daysPerWeek, 2, false);
			this.scheduleTable.BorderWidth = 5;
			this.scheduleTable.ColumnSpacing = 5;

			int minutes = 60;
			// The initial interval comes from the first stored day, so 96 slots give 1440/96 = 15
			// minutes; with no stored slots it defaults to 60.
			if (info.MirrorSpeedLimitSchedule.Length > 0 && info.MirrorSpeedLimitSchedule[0].Length > 0)
			{
				minutes = minutesPerDay / info.MirrorSpeedLimitSchedule[0].Length;
			}

			//make the interval selector
			this.scheduleTable.Attach(CreateAlignedLabel("Interval:"), 0, 1, 0, 1);
			this.intervalLength = new SpinButton(minGuiInterval, minutesPerDay, minGuiInterval);
			this.intervalLength.Value = minutes;
			// The handler is attached after the initial value is set, so no redraw is attempted
			// before the rows exist.
			this.intervalLength.ValueChanged += new System.EventHandler(IntervalLengthChanged);
			HBox hbox2 = new HBox(false, 5);
			hbox2.PackStart(this.intervalLength, false, false, 0);
			hbox2.PackStart(CreateAlignedLabel("minutes"), false, false, 0);
			
			//make the selected color selector
			EventBox tempEventBox = new EventBox();
			this.selectedBox = new DrawingArea ();
			this.selectedBox.SetSizeRequest(16, 16);
			this.selectedBox.ModifyBg(StateType.Normal, this.selectableColors[0]);
			tempEventBox.Add(this.selectedBox);
			tempEventBox.ButtonReleaseEvent += new ButtonReleaseEventHandler(cycleSelected);
			hbox2.PackEnd(tempEventBox, false, false, 0);
			Label tempLabel = new WrapLabel("Selected speed:\n(click to cycle)");
			tempLabel.WidthRequest = 80;
			tempEventBox = new EventBox();
			tempEventBox.VisibleWindow = false;
			tempEventBox.Add (tempLabel);
			tempEventBox.ButtonReleaseEvent += new ButtonReleaseEventHandler(cycleSelected);
			hbox2.PackEnd(tempEventBox, false, false, 0);
			this.scheduleTable.Attach(hbox2, 1, 2, 0, 1);

			//make the first hour guide
			DateTimeFormatInfo dtfi = CultureInfo.CurrentCulture.DateTimeFormat;
			Table table2 = new Table(1, 24, true);
			// Places labels 2 to 22 in steps of two; each spans columns 2i-1 to 2i+1 of a
			// 24-column grid so that it centres on hour 2i, e.g. "6" spans columns 5-7.
			for (uint i = 1; i < minutesPerDay / 2 / 60; i++)
			{
				Label tempLabel2 = new Label((i * 2).ToString());
				tempLabel2.SetAlignment(0.5f, 1f);
				table2.Attach(tempLabel2, i * 2 - 1, i * 2 + 1, 0, 1);
			}
			this.toolTip = new Label();
			this.scheduleTable.Attach(table2, 1, 2, 1, 2);
			
			//make the rows
			for (uint rowIndex = 0; rowIndex < daysPerWeek; rowIndex++)
			{
				HBox labelBox = new HBox(false, 0);
				// DayNames starts with Sunday, so (rowIndex + 1) % 7 makes row 0 Monday and wraps
				// row 6 to Sunday; the schedule's day index follows the row.
				labelBox.PackStart(CreateAlignedLabel(dtfi.DayNames[(rowIndex + 1) % daysPerWeek]), false, false, 0);
				this.scheduleTable.Attach(labelBox, 0, 1, rowIndex + 2, (rowIndex + 3));
				this.scheduleRows[rowIndex] = new ToggleRow(this, this.selectableColors);
				this.scheduleRows[rowIndex].IndexChanged += new ToggleRow.IndexChange(RowIndexChanged);
				this.scheduleRows[rowIndex].toolTip = this.toolTip;
				this.scheduleRows[rowIndex].day = dtfi.DayNames[(rowIndex + 1) % daysPerWeek];
				this.scheduleTable.Attach(this.scheduleRows[rowIndex], 1, 2, rowIndex + 2, rowIndex + 3);
			}
			
			//make the second hour guide
			table2 = new Table(1, 24, true);
			for (uint i = 1; i < minutesPerDay / 2 / 60; i++)
			{
				Label tempLabel2 = new Label((i * 2).ToString());
				tempLabel2.SetAlignment(0.5f, 0f);
				table2.Attach(tempLabel2, i * 2 - 1, i * 2 + 1, 0, 1);
			}
			this.scheduleTable.Attach(table2, 1, 2, 9, 10);

			//make the toolbar
			hbox2 = new HBox();
			hbox2.PackStart(this.toolTip, false, false, 0);
			Button tempButton = new Button(Stock.Clear);
			tempButton.Label = "    Clear   ";
			tempButton.Clicked += new EventHandler(clearScheduleButtonClicked);
			hbox2.PackEnd(tempButton, false, false, 0);
			this.scheduleTable.Attach(hbox2, 1, 2, 10, 11);

			this.UpdateLimitDependantControls(maxNumLimits);

			return this.scheduleTable;
		}

		void cycleSelected (object o, ButtonReleaseEventArgs args)
		{
			args.RetVal = this.OnButtonReleaseEvent(args.Event);
			
			// Steps through limit indices 0-5 and wraps, so 5 goes back to 0.
			this.selectedColor++;
			if (this.selectedColor > maxGuiLimits - 1)
				this.selectedColor = 0;
			this.selectedBox.ModifyBg(StateType.Normal, this.selectableColors[this.selectedColor]);
			foreach (ToggleRow row in this.scheduleRows)
			{
				row.selectedColor = this.selectedColor;
			}
		}

		void clearScheduleButtonClicked (object sender, EventArgs e)
		{
			ResponseType resp = DialogUtils.ShowDialog(
				(Gtk.Window)Toplevel,
				MessageType.Question,
				ButtonsType.YesNo,
				"Are you sure you want to clear the shedule?",
				false);
			
			if (resp == ResponseType.Yes)
			{
				// Every minute is reset to index 0, so the whole week uses Limit 1.
				for (int i = 0; i < daysPerWeek; i++)
				{
					for (int j = 0; j < minutesPerDay; j++)
					{
						this.schedule[i, j] = 0;
					}
				}
				this.intervalLength.Value = 60;
				// Setting the interval fires IntervalLengthChanged only when the value actually
				// changes, so this explicit redraw covers an interval that was already 60.
				this.FillSchedule();
			}
		}

		void RowIndexChanged(object sender, int column, int newIndex)
		{
			ToggleRow row = (ToggleRow) sender;
			int rowI = Array.IndexOf(this.scheduleRows, row);
			
			//translate column [of X] into width
			int interval = this.intervalLength.ValueAsInt;
			// A column covers the minutes [column*interval, (column+1)*interval), so interval 30
			// and column 3 set minutes 90-119. Minutes outside it keep their values, so a finer
			// pattern painted at a smaller interval comes back when that interval is chosen again.
			int from = column * interval;
			int to = (column + 1) * interval;
		
			for (int i = from; i < to; i++)
			{
				this.schedule[rowI, i] = (byte)newIndex;
			}
		}

		void UpdateLimitDependantControls(int maxLimits)
		{
			// At least one limit always stays enabled; rows may then pick indices up to maxLimits
			// - 1.
			if (maxLimits < 1) maxLimits = 1;
			for (int i = 0; i < maxNumLimits; i++)
			{
				this.EnableLimitEntry(i, i < maxLimits);
			}
			
			// enable/disable the schedule
			if (maxLimits > 1)
			{
				this.scheduleTable.Sensitive = true;
				foreach (ToggleRow row in scheduleRows)
				{
					row.MaxIndex = maxLimits - 1;
				}
			}
			else
			{
				this.scheduleTable.Sensitive = false; //there aren't enough limits so don't bother specifying the schedule
			}
		}

		/// <summary>
		/// Changes the enabled-ness of the limit entry
		/// </summary>
		/// <param name="index">Index.</param>
		/// <param name="enabled">If set to <c>true</c> enabled.</param>
		void EnableLimitEntry(int index, bool enabled)
		{
			// The spin button's parent is the hbox built in CreateLimitsFrame, whose first child
			// is the event box that holds the color swatch.
			Gtk.Container container = (Gtk.Container)limitWidgets[index].Parent;

			//enable or disable the row
			container.Sensitive = enabled;
			
			//Change the alignedlabel background
			Gtk.EventBox eventBox = (Gtk.EventBox)container.Children[0];
			Widget daWidget = eventBox.Child;
			if (enabled)
			{
				daWidget.ModifyBg(StateType.Normal, selectableColors[index]);
			}
			else
			{
				daWidget.ModifyBg(StateType.Normal, ToggleRow.DisabledScheduleBlockColor);
				daWidget.ModifyBg(StateType.Insensitive, ToggleRow.DisabledScheduleBlockColor);
			}
		}

		void IntervalLengthChanged(object sender, EventArgs e)
		{
			this.FillSchedule();
		}

		#region FileServerPropertiesPage override
		public override void UpdateChanges(IList<string> changedKeys, bool test)
		{
			int[] MirrorSpeedLimits;
			int[][] MirrorSpeedLimitSchedule;
			this.GetLimitsAndSchedule(out MirrorSpeedLimits, out MirrorSpeedLimitSchedule);
			
			bool changed = !Utils.ArraysAreEqual<int>(MirrorSpeedLimits, info.MirrorSpeedLimits);

			if (changed)
			{
				// Cloned because the limits array returned here is the page's own, and
				// LimitChanged keeps changing it in place; in test mode info is left as is, but
				// the key is still reported.
				if (!test)
					info.MirrorSpeedLimits = (int[])MirrorSpeedLimits.Clone();
				changedKeys.Add("MirrorSpeedLimits");
			}

			// The schedule is only compared when one is already stored. An empty stored schedule
			// is reported as changed only when some slot uses a limit other than the first.
			bool broken = info.MirrorSpeedLimitSchedule.Length == 0 && MirrorSpeedLimitSchedule.Any(day => day.Any(v => v != 0));
			if (!broken && info.MirrorSpeedLimitSchedule.Length > 0)
			{
				for (int i = 0; i < daysPerWeek; i++)
				{
					// Slot counts differ whenever the interval differs from the stored one, e.g.
					// 24 stored slots against 48 at interval 30, and this counts as a change
					// without comparing values.
					if (MirrorSpeedLimitSchedule[i].Length != info.MirrorSpeedLimitSchedule[i].Length)
					{
						broken = true;
						break;
					}
					if (!Utils.ArraysAreEqual<int>(MirrorSpeedLimitSchedule[i], info.MirrorSpeedLimitSchedule[i]))
					{
						broken = true;
						break;
					}
				}
			}

			if (broken)
			{
				if (!test)
					info.MirrorSpeedLimitSchedule = MirrorSpeedLimitSchedule;
				changedKeys.Add("MirrorSpeedLimitSchedule");
			}
		}
		#endregion

		void GetLimitsAndSchedule(out int[] Limits, out int[][] Schedule)
		{
			// Hands out the page's live limits array, not a copy.
			Limits = this.limits;
			List<int[]> schedule = new List<int[]>(daysPerWeek);
			int interval = this.intervalLength.ValueAsInt;
			int numIntervals = minutesPerDay / interval;
			for (int i = 0; i < daysPerWeek; i++)
			{
				List<int> cur = new List<int>(numIntervals);
				for (int j = 0; j < numIntervals; j++)
				{
					// Samples the minute at the start of each interval, so interval 15 yields 96
					// slots per day, with slot j read from minute 15*j.
					cur.Add(this.schedule[i, j * interval]);
				}
				schedule.Add(cur.ToArray());
			}
			Schedule = schedule.ToArray();
		}
		
	}
}
