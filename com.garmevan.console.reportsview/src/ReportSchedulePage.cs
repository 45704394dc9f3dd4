/*
 * Wizard page that lets the user choose how often a report runs and over what date range, then
 * turns those choices into a ReportSchedule stored under the SCHEDULE key of the wizard settings.
 * InitializeComponent builds a pattern area with six grouped radio buttons and start and end time
 * entries beside a frame holding one frequency-specific panel, and a range area with a start date
 * and three end options. Selecting a radio button swaps the frame's panel through
 * GetLazySchedulePanel, and SetPageState enables only the inputs that frequency uses. DoBeforeNext
 * parses the entries into a schedule of the selected kind, while UpdateComponent writes a stored
 * schedule back into the widgets.
 */
namespace com.garmevan.console.reportsview
{
   using System;
   using System.Globalization;
   using System.ComponentModel;
   using Container = Gtk.Container;

   using Gtk;

   using ReportServerInterop;
   using guiutil = com.garmevan.console.guiutil;

   /// <summary>
   /// InitializeComponent must run before any other member, since every widget field is created
   /// there and the other methods dereference those fields without null checks.
   /// </summary>
   public class ReportSchedulePage : guiutil.WizardPage
   {
      /// <summary>
      /// Step identifier passed to the base WizardPage; the name and description below are resource
      /// strings looked up once, when the type is first used.
      /// </summary>
      private const string step = "ReportSchedulePage";
      private static readonly string stepDescription = guiutil.ResMan.GetString("ReportScheduleStepDesc");
      private static readonly string stepName = guiutil.ResMan.GetString("ReportScheduleStepName");

      private RadioButton dailyChk;
      private DailyFrequencyPanel dailyPanel;

      private RadioButton endAfterDateChk, endAfterNumChk;
      private Entry endAfterNumTxt;
      private Button endDateBtn;
      private Entry endDateTxt;
      private Entry endTimeTxt;

      private RadioButton hourlyChk;

      private HourlyFrequencyPanel hourlyPanel;
      /// <summary>
      /// Panel most recently returned by GetLazySchedulePanel; UpdateComponent falls back to it
      /// when the settings hold no schedule.
      /// </summary>
      private SchedulePanel lastPanel;

      private RadioButton monthlyChk;

      private MonthlyFrequencyPanel monthlyPanel;
      private RadioButton noEndDateChk;

      private RadioButton onceChk;

      private OnceFrequencyPanel oncePanel;
      /// <summary>
      /// Borderless frame in the pattern area whose single child is the active frequency panel;
      /// OnRecurrenceClicked and UpdateComponent replace that child.
      /// </summary>
      private Frame schedFrame;

      private Entry startDateTxt;
      private Entry startTimeTxt;

      private RadioButton weeklyChk;

      private WeeklyFrequencyPanel weeklyPanel;

      private RadioButton yearlyChk;

      private YearlyFrequencyPanel yearlyPanel;

      public ReportSchedulePage(guiutil.Wizard wizard)
         : base(step, stepName, stepDescription, wizard)
      {
      }

      /// <summary>
      /// Lays out two framed groups in a two-row, one-column table, with the recurrence pattern
      /// above the range. SetPageState runs last because it touches end-time and end-date widgets
      /// that BuildPatternBox and BuildRangeBox create; calling it earlier would dereference null
      /// fields.
      /// </summary>
      public override void InitializeComponent()
      {
         Table rootTable = new Table(2, 1, false);


         // Schedule Pattern group
         Frame schedulePatternGrp = new Frame(guiutil.ResMan.GetString("RecurrencePatternFrameTitle"));
         schedulePatternGrp.BorderWidth = 3;
         Container patternBox = BuildPatternBox();
         schedulePatternGrp.Add(patternBox);

         rootTable.Attach(schedulePatternGrp, 0, 1, 0, 1);


         // Schedule Range group
         Frame scheduleRangeGrp = new Frame(guiutil.ResMan.GetString("RecurrenceRangeFrameTitle"));
         scheduleRangeGrp.BorderWidth = 3;
         Container rangeBox = BuildRangeBox();
         scheduleRangeGrp.Add(rangeBox);

         rootTable.Attach(scheduleRangeGrp, 0, 1, 1, 2);

         SetPageState(ReportFrequencyEnum.Once);

         PackStart(rootTable, false, false, 0);
      }

      /// <summary>
      /// Restores the page from WizardSettings. With a stored schedule it selects the matching
      /// radio button and panel, refills the time and date boxes, applies the enabled state and
      /// hands the schedule to the panel; without one it reuses lastPanel, or the Once panel if no
      /// panel has been chosen yet.
      /// </summary>
      public override void UpdateComponent()
      {
         // the report schedule may have been previously
         // selected, see which panel to display
         ReportSchedule schedule = WizardSettings["SCHEDULE"] as ReportSchedule;
         SchedulePanel panel;

         if (null == schedule)
         {
            panel = lastPanel ?? GetLazySchedulePanel(ReportFrequencyEnum.Once);
         }
         else
         {
            // Called before the text setters so the radio button for the stored frequency is
            // active; it throws ArgumentException for a frequency outside the six known values,
            // and nothing here catches it.
            panel = GetLazySchedulePanel(schedule.Frequency);
            SetDateTimeParameters(schedule);
            SetPageState(schedule.Frequency);
            panel.Schedule = schedule;
         }

         // The swap happens only when the frame already holds a child. Remove must precede Add
         // because a GTK Frame holds a single child. Unlike OnRecurrenceClicked, this path does
         // not call ShowAll.
         if (null != schedFrame.Child)
         {
            schedFrame.Remove(schedFrame.Child);
            schedFrame.Add(panel);
         }
      }

      /// <summary>
      /// Validates and saves the page when the user moves forward. The builder for the selected
      /// frequency parses the entries, and any parse or validation failure arrives as
      /// InvalidOperationException. Its localized message is shown, and args.Cancel keeps the
      /// wizard on this page. On success the new schedule replaces any earlier one under SCHEDULE.
      /// </summary>
      public override void DoBeforeNext(CancelEventArgs args)
      {
         ReportSchedule schedule;

         try
         {
            // GetSelectionAsFrequency throws InvalidOperationException when no option is active,
            // and the catch below reports that the same way as a parse error.
            switch (GetSelectionAsFrequency())
            {
               case ReportFrequencyEnum.Once:
                  schedule = BuildOnceSchedule();
                  break;

               case ReportFrequencyEnum.Hourly:
                  schedule = BuildHourlySchedule();
                  break;

               case ReportFrequencyEnum.Daily:
                  schedule = BuildDailySchedule();
                  break;

               case ReportFrequencyEnum.Weekly:
                  schedule = BuildWeeklySchedule();
                  break;

               case ReportFrequencyEnum.Monthly:
                  schedule = BuildMonthlySchedule();
                  break;

               case ReportFrequencyEnum.Yearly:
                  schedule = BuildYearlySchedule();
                  break;

               default:
                  args.Cancel = true;
                  guiutil.DialogUtils.ShowErrorDialog(wizard, guiutil.ResMan.GetString("ReportFrequencySelectionWarning"));
                  return;
            }
         }
         catch (InvalidOperationException e)
         {
            args.Cancel = true;
            guiutil.DialogUtils.ShowErrorDialog(wizard, e.Message);
            return;
         }

         // Any earlier entry is removed before Add, so the key holds only the schedule just built.
         if (WizardSettings.ContainsKey("SCHEDULE"))
            WizardSettings.Remove("SCHEDULE");

         WizardSettings.Add("SCHEDULE", schedule);
      }

      /// <summary>
      /// Moving back neither validates nor saves, so edits on this page reach SCHEDULE only when
      /// Next succeeds.
      /// </summary>
      public override void DoBeforeBack(CancelEventArgs args)
      {
      }


      /// <summary>
      /// Lazy loader of the report schedule panel.
      /// </summary>
      /// <param name="frequency">The report schedule frequency.</param>
      /// <returns>A pane that allows selection of this frequency.</returns>
      private SchedulePanel GetLazySchedulePanel(ReportFrequencyEnum frequency)
      {
         // Each case creates its panel on the first request and keeps it in a field, so later
         // calls return the same instance. Every call also activates the matching radio button and
         // records the panel in lastPanel, which keeps the button, the displayed panel and
         // lastPanel in step.
         switch (frequency)
         {
            case ReportFrequencyEnum.Once:
               if (null == oncePanel)
               {
                  oncePanel = new OnceFrequencyPanel();
               }

               onceChk.Active = true;
               lastPanel = oncePanel;
               return oncePanel;

            case ReportFrequencyEnum.Hourly:
               if (null == hourlyPanel)
               {
                  hourlyPanel = new HourlyFrequencyPanel();
               }

               hourlyChk.Active = true;
               lastPanel = hourlyPanel;
               return hourlyPanel;

            case ReportFrequencyEnum.Daily:
               if (null == dailyPanel)
               {
                  dailyPanel = new DailyFrequencyPanel();
               }

               dailyChk.Active = true;
               lastPanel = dailyPanel;
               return dailyPanel;

            case ReportFrequencyEnum.Weekly:
               if (null == weeklyPanel)
               {
                  weeklyPanel = new WeeklyFrequencyPanel();
               }

               weeklyChk.Active = true;
               lastPanel = weeklyPanel;
               return weeklyPanel;

            case ReportFrequencyEnum.Monthly:
               if (null == monthlyPanel)
               {
                  monthlyPanel = new MonthlyFrequencyPanel();
               }

               monthlyChk.Active = true;
               lastPanel = monthlyPanel;
               return monthlyPanel;

            case ReportFrequencyEnum.Yearly:
               if (null == yearlyPanel)
               {
                  yearlyPanel = new YearlyFrequencyPanel();
               }

               yearlyChk.Active = true;
               lastPanel = yearlyPanel;
               return yearlyPanel;

            // Reached only for values outside the six frequencies handled above.
            default:
               throw new ArgumentException(guiutil.ResMan.GetString("UnknownReportFrequencyWarning"));
         }
      }


      /// <summary>
      /// Copies the shared time, date and end-option values of a stored schedule into the text
      /// boxes and end radios; the time and date setters skip values still at DateTime.MinValue.
      /// </summary>
      private void SetDateTimeParameters(ReportSchedule schedule)
      {
         SetStartTimeTxt(schedule);
         SetEndTimeTxt(schedule);
         SetStartDateTxt(schedule);
         SetEndDateTxt(schedule);
      }


      /// <summary>
      /// Gets the current report schedule selection.
      /// </summary>
      /// <returns>The frequency of the report schedule.</returns>
      private ReportFrequencyEnum GetSelectionAsFrequency()
      {
         // Checked in pattern order; because the six buttons share one radio group, at most one is
         // active.
         if (onceChk.Active)
         {
            return ReportFrequencyEnum.Once;
         }

         if (hourlyChk.Active)
         {
            return ReportFrequencyEnum.Hourly;
         }

         if (dailyChk.Active)
         {
            return ReportFrequencyEnum.Daily;
         }

         if (weeklyChk.Active)
         {
            return ReportFrequencyEnum.Weekly;
         }

         if (monthlyChk.Active)
         {
            return ReportFrequencyEnum.Monthly;
         }

         if (yearlyChk.Active)
         {
            return ReportFrequencyEnum.Yearly;
         }

         // Thrown when no button is active; DoBeforeNext catches it and shows the same warning in
         // an error dialog.
         throw new InvalidOperationException(guiutil.ResMan.GetString("ReportFrequencySelectionWarning"));
      }

      /// <summary>
      /// Builds a table with two rows and three columns. The radio buttons span both rows in column
      /// 0, and a vertical separator sits in column 1. Column 2 holds the start and end time row
      /// above schedFrame. It assigns the radio, time entry and schedFrame fields.
      /// </summary>
      private Container BuildPatternBox()
      {
         const uint rootPadding = 5;
         const uint segPadding = 2;

         Table rootTable = new Table(2, 3, false);
         rootTable.BorderWidth = rootPadding;

         // radio button container
         VBox patternButtonBox = new VBox(false, 0);
         string label;
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Once);
         onceChk = new RadioButton(label);
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Hourly);
         // Each button is constructed with the previous one as group member, chaining all six into
         // one radio group in which activating one deactivates the others.
         hourlyChk = new RadioButton(onceChk, label);
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Daily);
         dailyChk = new RadioButton(hourlyChk, label);
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Weekly);
         weeklyChk = new RadioButton(dailyChk, label);
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Monthly);
         monthlyChk = new RadioButton(weeklyChk, label);
         label = ReportSchedule.GetNameForFrequency(ReportFrequencyEnum.Yearly);
         yearlyChk = new RadioButton(monthlyChk, label);

         patternButtonBox.PackStart(onceChk, false, false, segPadding);
         patternButtonBox.PackStart(hourlyChk, false, false, segPadding);
         patternButtonBox.PackStart(dailyChk, false, false, segPadding);
         patternButtonBox.PackStart(weeklyChk, false, false, segPadding);
         patternButtonBox.PackStart(monthlyChk, false, false, segPadding);
         patternButtonBox.PackStart(yearlyChk, false, false, segPadding);

         // initialise
         onceChk.Active = true;
         // Handlers are attached only after onceChk.Active is set, so that default selection
         // cannot run OnRecurrenceClicked before schedFrame exists further down.
         onceChk.Clicked += OnRecurrenceClicked;
         hourlyChk.Clicked += OnRecurrenceClicked;
         dailyChk.Clicked += OnRecurrenceClicked;
         weeklyChk.Clicked += OnRecurrenceClicked;
         monthlyChk.Clicked += OnRecurrenceClicked;
         yearlyChk.Clicked += OnRecurrenceClicked;

         // add recurrence options
         rootTable.Attach(patternButtonBox, 0, 1, 0, 2);

         // vertical divider
         VSeparator vSep = new VSeparator();
         rootTable.Attach(vSep, 1, 2, 0, 2);

         // time entry panel
         HBox startEndTimeBox = new HBox(false, 5);
         Label label1 = new Label(guiutil.ResMan.GetString("ScheduleStartTimeLabel"));
         label1.SetAlignment(0, 0.5f);
         startEndTimeBox.PackStart(label1);
         startTimeTxt = new Entry(6);
         startTimeTxt.WidthRequest = 60;
         startEndTimeBox.PackStart(startTimeTxt);

         label1 = new Label(guiutil.ResMan.GetString("ScheduleEndTimeLabel"));
         label1.SetAlignment(0, 0.5f);
         startEndTimeBox.PackStart(label1);
         endTimeTxt = new Entry(6);
         endTimeTxt.WidthRequest = 60;
         startEndTimeBox.PackStart(endTimeTxt);
         label1 = new Label(guiutil.ResMan.GetString("ScheduleEndTimeLabelSuffix"));
         label1.SetAlignment(0, 0.5f);
         startEndTimeBox.PackEnd(label1);

         // An xscale of 1 with a yscale of 0 lets the time row stretch horizontally while keeping
         // its natural height at the top of its cell.
         Alignment startEndTimeAlign = new Alignment(0, 0, 1, 0);
         startEndTimeAlign.Add(startEndTimeBox);

         rootTable.Attach(startEndTimeAlign, 2, 3, 0, 1);

         // recurrence option panel
         this.schedFrame = new Frame();
         schedFrame.ShadowType = ShadowType.None;
         // GetLazySchedulePanel also activates onceChk and sets lastPanel, so it must come after
         // the radio buttons are created above.
         schedFrame.Add(GetLazySchedulePanel(ReportFrequencyEnum.Once));

         // The frame fills column 2 of row 1, below the time row. The defaults set next make the
         // start five minutes from now and the end one hour from now, in invariant 24-hour HH:mm,
         // the pattern SetStartTime and SetEndTime parse. Only the time is kept, so at 23:58 the
         // start becomes 00:03 and the end 00:58.
         rootTable.Attach(schedFrame, 2, 3, 1, 2);

         // setup default values
         startTimeTxt.Text = DateTime.Now.AddMinutes(5).ToString("HH:mm", DateTimeFormatInfo.InvariantInfo);
         endTimeTxt.Text = DateTime.Now.AddHours(1).ToString("HH:mm", DateTimeFormatInfo.InvariantInfo);

         return rootTable;
      }

      /// <summary>
      /// Handles Clicked for all six frequency buttons. Events from a non-radio sender or from a
      /// button that is not active are ignored, so the frame is rebuilt only for the newly selected
      /// option. The branch is then chosen from the radio fields rather than from the sender.
      /// </summary>
      private void OnRecurrenceClicked(object sender, EventArgs e)
      {
         RadioButton chk = sender as RadioButton;

         if (null == chk)
            return;

         if (!chk.Active)
            return;

         Widget schedPanel = null;

         if (onceChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Once);
            SetPageState(ReportFrequencyEnum.Once);
         }
         else if (hourlyChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Hourly);
            SetPageState(ReportFrequencyEnum.Hourly);
         }
         else if (dailyChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Daily);
            SetPageState(ReportFrequencyEnum.Daily);
         }
         else if (weeklyChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Weekly);
            SetPageState(ReportFrequencyEnum.Weekly);
         }
         else if (monthlyChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Monthly);
            SetPageState(ReportFrequencyEnum.Monthly);
         }
         else if (yearlyChk.Active)
         {
            schedPanel = GetLazySchedulePanel(ReportFrequencyEnum.Yearly);
            SetPageState(ReportFrequencyEnum.Yearly);
         }

         // The old panel is taken out before the new one goes in, since the frame holds one child;
         // ShowAll makes a newly created panel and its children visible.
         schedFrame.Remove(schedFrame.Child);
         schedFrame.Add(schedPanel);
         schedFrame.ShowAll();
      }

      /// <summary>
      /// Builds the range area: a start-date row and, to its right, an end-date table with three
      /// end options. It assigns the date entries, end radios and endDateBtn fields. The start-date
      /// browse button stays local, so SetEndDateState never disables it.
      /// </summary>
      private Container BuildRangeBox()
      {
         const uint segmentPadding = 5;
         const uint rootPadding = 5;

         HBox rootBox = new HBox(true, 0);

         // start date panel
         Table startTable = new Table(3, 2, false);
         startTable.BorderWidth = rootPadding;
         startTable.RowSpacing = segmentPadding;
         startTable.ColumnSpacing = segmentPadding;

         // Start Date
         Alignment startGrp = new Alignment(0, 0, 0, 0);
         HBox startDateBox = new HBox(false, (int)segmentPadding);
         Label startLbl = new Label(guiutil.ResMan.GetString("ScheduleStartDateLabel"));
         startLbl.SetAlignment(0, 0.5f);
         startDateBox.PackStart(startLbl);
         startDateTxt = new Entry(10);
         startDateTxt.WidthRequest = 80;
         startDateBox.PackStart(startDateTxt, true, false, 0);
         Button startDateBtn = new Button(new Label(guiutil.ResMan.GetString("ScheduleBrowseLabel")));
         startDateBox.PackStart(startDateBtn);
         startGrp.Add(startDateBox);
         startTable.Attach(startGrp, 0, 1, 0, 1);

         // End Date range
         Table endTable = new Table(3, 2, false);
         noEndDateChk = new RadioButton(guiutil.ResMan.GetString("ScheduleNoEndDateLabel"));
         endTable.Attach(noEndDateChk, 0, 2, 0, 1);

         // The three end options form their own radio group, separate from the frequency buttons,
         // by chaining each new button to the previous one.
         endAfterNumChk = new RadioButton(noEndDateChk, guiutil.ResMan.GetString("ScheduleEndAfterLabel"));
         endTable.Attach(endAfterNumChk, 0, 1, 1, 2);

         endAfterDateChk = new RadioButton(endAfterNumChk, guiutil.ResMan.GetString("ScheduleEndAfterDateLabel"));
         endTable.Attach(endAfterDateChk, 0, 1, 2, 3);

         // end after number of occurrences
         Alignment endAfterOccurGrp = new Alignment(0, 0, 0, 0);
         HBox endOccurBox = new HBox(false, (int)segmentPadding);
         endAfterNumTxt = new Entry(4);
         endAfterNumTxt.WidthRequest = 50;
         endOccurBox.PackStart(endAfterNumTxt);
         Label endLbl = new Label(guiutil.ResMan.GetString("ScheduleOccurrencesLabel"));
         endLbl.SetAlignment(0, 0);
         endOccurBox.PackStart(endLbl);
         endAfterOccurGrp.Add(endOccurBox);
         endTable.Attach(endAfterOccurGrp, 1, 2, 1, 2);

         // end date
         Alignment endOnDateGrp = new Alignment(0, 0, 0, 0);
         HBox endOnDateBox = new HBox(false, (int)segmentPadding);
         endDateTxt = new Entry(10);
         endDateTxt.WidthRequest = 80;
         endOnDateBox.PackStart(endDateTxt);
         endDateBtn = new Button(new Label(guiutil.ResMan.GetString("ScheduleBrowseLabel")));
         endOnDateBox.PackStart(endDateBtn);
         endOnDateGrp.Add(endOnDateBox);
         endTable.Attach(endOnDateGrp, 1, 2, 2, 3);

         // The end-date table sits in column 1 and spans all three rows of startTable, beside the
         // start date in row 0, column 0.
         startTable.Attach(endTable, 1, 2, 0, 3);
         // The defaults below are today as the start and one month later as the end, both written
         // day-first with no padding and a four-digit year, the pattern SetStartDate and
         // SetEndDate parse. AddMonths clamps to the last valid day, so a 31st becomes the 30th
         // when the next month has 30 days.
         rootBox.PackStart(startTable, true, true, segmentPadding);

         // setup values
         startDateTxt.Text = DateTime.Now.ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
         endDateTxt.Text = DateTime.Now.AddMonths(1).ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
         // No end date is the default, so SetEndDate marks new schedules as indefinite until the
         // user picks another end option.
         noEndDateChk.Active = true;

         // handle button clicked events
         startDateBtn.Clicked += OnStartDateBtnClicked;
         endDateBtn.Clicked += OnEndDateBtnClicked;

         return rootBox;
      }

      /// <summary>
      /// Opens a calendar dialog parented to the wizard's top-level window. Run blocks until a
      /// response arrives, and any response other than Cancel writes the chosen date into
      /// startDateTxt in the d/M/yyyy form that SetStartDate parses.
      /// </summary>
      private void OnStartDateBtnClicked(object sender, EventArgs e)
      {
         using (guiutil.CalendarDialog startDialog = new guiutil.CalendarDialog(guiutil.ResMan.GetString("ScheduleStartDatePrompt"), this.wizard.Toplevel as Window))
         {
            try
            {
               int response = startDialog.Run();

               if (response == (int)ResponseType.Cancel)
                  return;

               startDateTxt.Text = startDialog.calendar.GetDate().ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            finally
            {
               // Destroy runs on every path, including the early return on Cancel, so the dialog
               // window is removed whichever button ended it.
               startDialog.Destroy();
            }
         }
      }

      /// <summary>
      /// Same flow as OnStartDateBtnClicked, but for endDateTxt. Picking a date here does not
      /// change the end radio selection, so SetEndDate uses the date only while the end-by-date
      /// option is active.
      /// </summary>
      private void OnEndDateBtnClicked(object sender, EventArgs e)
      {
         using (guiutil.CalendarDialog endDialog = new guiutil.CalendarDialog(guiutil.ResMan.GetString("ScheduleEndDatePrompt"), this.wizard.Toplevel as Window))
         {
            try
            {
               int response = endDialog.Run();

               if (response == (int)ResponseType.Cancel)
                  return;

               endDateTxt.Text = endDialog.calendar.GetDate().ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            finally
            {
               endDialog.Destroy();
            }
         }
      }

      /// <summary>
      /// A one-off schedule reads only the start time and date. SetPageState disables the end
      /// entries for this frequency, and they are not parsed here, so bad text in them does not
      /// block Next.
      /// </summary>
      private ReportSchedule BuildOnceSchedule()
      {
         // create schedule
         OnceSchedule schedule = new OnceSchedule();
         SetStartTime(schedule);
         SetStartDate(schedule);

         return schedule;
      }

      /// <summary>
      /// Hourly is the only frequency that also reads the end time, matching SetPageState enabling
      /// endTimeTxt only for Hourly. Each setter throws on bad input, so the first failing field in
      /// this order decides the message shown.
      /// </summary>
      private ReportSchedule BuildHourlySchedule()
      {
         // create schedule
         HourlySchedule schedule = new HourlySchedule();
         SetStartTime(schedule);
         SetEndTime(schedule);
         SetStartDate(schedule);
         SetEndDate(schedule);

         return schedule;
      }

      /// <summary>
      /// The shared fields are parsed first, then dailyPanel adds its own settings. dailyPanel
      /// exists here because selecting Daily goes through GetLazySchedulePanel, which creates it.
      /// </summary>
      private ReportSchedule BuildDailySchedule()
      {
         // create schedule
         DailySchedule schedule = new DailySchedule();
         SetStartTime(schedule);
         SetStartDate(schedule);
         SetEndDate(schedule);

         // add custom report params
         dailyPanel.SetCustomParameters(schedule);

         return schedule;
      }

      private ReportSchedule BuildWeeklySchedule()
      {
         // create schedule
         WeeklySchedule schedule = new WeeklySchedule();
         SetStartTime(schedule);
         SetStartDate(schedule);
         SetEndDate(schedule);

         // The weekday check follows the shared fields, so a bad time or date is reported before a
         // missing weekday.
         if (!weeklyPanel.DayOfWeekChecked())
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleDayOfWeekInvalidError"));
         }

         weeklyPanel.SetCustomParameters(schedule);

         return schedule;
      }

      private ReportSchedule BuildMonthlySchedule()
      {
         // create schedule
         MonthlySchedule schedule = new MonthlySchedule();
         SetStartTime(schedule);
         SetStartDate(schedule);
         SetEndDate(schedule);
         monthlyPanel.SetCustomParameters(schedule);

         return schedule;
      }

      /// <summary>
      /// Yearly reads only the shared start time, start date and end option; no panel parameters
      /// are copied here.
      /// </summary>
      private ReportSchedule BuildYearlySchedule()
      {
         // create schedule
         YearlySchedule schedule = new YearlySchedule();
         SetStartTime(schedule);
         SetStartDate(schedule);
         SetEndDate(schedule);

         return schedule;
      }

      /// <summary>
      /// ParseExact with HH:mm takes 24-hour text such as 09:30 and fills the date part with today.
      /// The result has an unspecified kind, which ToUniversalTime treats as local time, so 09:30
      /// at UTC+2 is stored as 07:30 UTC. Any failure, including empty text, becomes
      /// InvalidOperationException with a localized message for DoBeforeNext.
      /// </summary>
      private void SetStartTime(ReportSchedule schedule)
      {
         try
         {
            schedule.StartTime = DateTime.ParseExact(startTimeTxt.Text.Trim(), "HH:mm", DateTimeFormatInfo.InvariantInfo).ToUniversalTime();
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleStartTimeFormatInvalidError"));
         }
      }

      /// <summary>
      /// Mirrors SetStartTime for the end time and converts local input to UTC in the same way;
      /// only the hourly builder calls it.
      /// </summary>
      private void SetEndTime(ReportSchedule schedule)
      {
         try
         {
            schedule.EndTime = DateTime.ParseExact(endTimeTxt.Text.Trim(), "HH:mm", DateTimeFormatInfo.InvariantInfo).ToUniversalTime();
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndTimeFormatInvalidError"));
         }
      }

      /// <summary>
      /// Parses the start date day-first with a one- or two-digit day and month and a four-digit
      /// year, so 5/3 followed by the year is the fifth of March. Unlike the times, the date is
      /// stored without conversion to UTC.
      /// </summary>
      private void SetStartDate(ReportSchedule schedule)
      {
         try
         {
            schedule.StartDate = DateTime.ParseExact(startDateTxt.Text.Trim(), "d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleStartDateFormatInvalidError"));
         }
      }

      /// <summary>
      /// Turns the selected end option into the schedule: indefinite, an occurrence count, or an
      /// end date, checked in that order so this method sets only one of the three.
      /// </summary>
      private void SetEndDate(ReportSchedule schedule)
      {
         if (noEndDateChk.Active)
         {
            schedule.Indefinite = true;
            return;
         }

         if (endAfterNumChk.Active)
         {
            try
            {
               // Any text that Int32.Parse accepts, including zero or a leading sign, is passed on
               // without further checks here; non-numeric or out-of-range text raises the
               // occurrences error instead.
               schedule.Occurrences = Int32.Parse(endAfterNumTxt.Text.Trim());
            }
            catch
            {
               throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndDateOccurrencesNotNumeric"));
            }
         }
         else
         {
            try
            {
               schedule.EndDate = DateTime.ParseExact(endDateTxt.Text.Trim(), "d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
               throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndDateFormatInvalidError"));
            }
         }
      }

      /// <summary>
      /// Enables only the inputs a frequency uses. Once disables the end time and the whole
      /// end-date group, Hourly enables both, and the four calendar frequencies keep the end-date
      /// group but disable the end time. Disabling leaves the text in place and only stops editing;
      /// other values change nothing.
      /// </summary>
      private void SetPageState(ReportFrequencyEnum state)
      {
         switch (state)
         {
            case ReportFrequencyEnum.Once:
               // only the start time for a once only recurrence
               SetEndTimeState(false);
               SetEndDateState(false);

               break;

            case ReportFrequencyEnum.Hourly:
               // shows both start and end times for an hourly recurrence
               SetEndTimeState(true);
               SetEndDateState(true);
               break;

            case ReportFrequencyEnum.Daily:
            case ReportFrequencyEnum.Weekly:
            case ReportFrequencyEnum.Monthly:
            case ReportFrequencyEnum.Yearly:
               SetEndTimeState(false);
               SetEndDateState(true);
               break;

            default:
               break;
         }
      }

      private void SetEndTimeState(bool sensitive)
      {
         endTimeTxt.Sensitive = sensitive;
      }

      /// <summary>
      /// Toggles all end-range controls together, including endDateBtn; the start-date controls are
      /// never affected.
      /// </summary>
      private void SetEndDateState(bool sensitive)
      {
         noEndDateChk.Sensitive = sensitive;
         endAfterNumChk.Sensitive = sensitive;
         endAfterNumTxt.Sensitive = sensitive;
         endAfterDateChk.Sensitive = sensitive;
         endDateTxt.Sensitive = sensitive;
         endDateBtn.Sensitive = sensitive;
      }

      /// <summary>
      /// Writes the stored UTC start time back as local HH:mm, the reverse of SetStartTime, so
      /// 07:30 UTC shows as 09:30 at UTC+2. A value of DateTime.MinValue means the time was never
      /// set, so the default text is kept.
      /// </summary>
      private void SetStartTimeTxt(ReportSchedule schedule)
      {
         try
         {
            // check if schedule hasn't been set yet
            if (schedule.StartTime.Equals(DateTime.MinValue))
               return;

            startTimeTxt.Text = schedule.StartTime.ToLocalTime().ToString("HH:mm", DateTimeFormatInfo.InvariantInfo);
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleStartTimeFormatInvalidError"));
         }
      }

      /// <summary>
      /// Same as SetStartTimeTxt for the end time; a schedule whose end time is still
      /// DateTime.MinValue leaves the default entry text.
      /// </summary>
      private void SetEndTimeTxt(ReportSchedule schedule)
      {
         try
         {
            // check if schedule hasn't been set yet
            if (schedule.EndTime.Equals(DateTime.MinValue))
               return;

            endTimeTxt.Text = schedule.EndTime.ToLocalTime().ToString("HH:mm", DateTimeFormatInfo.InvariantInfo);
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndTimeFormatInvalidError"));
         }
      }

      /// <summary>
      /// Restores the start date in d/M/yyyy without time-zone conversion, matching SetStartDate,
      /// and keeps the default text when the value is DateTime.MinValue.
      /// </summary>
      private void SetStartDateTxt(ReportSchedule schedule)
      {
         try
         {
            // check if schedule hasn't been set yet
            if (schedule.StartDate.Equals(DateTime.MinValue))
               return;

            startDateTxt.Text = schedule.StartDate.ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
         }
         catch
         {
            throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleStartDateFormatInvalidError"));
         }
      }

      /// <summary>
      /// Restores the end option in the order indefinite, positive occurrence count, end date. The
      /// date branch only fills endDateTxt and leaves the active end radio as it is.
      /// </summary>
      private void SetEndDateTxt(ReportSchedule schedule)
      {
         if (schedule.Indefinite)
         {
            noEndDateChk.Active = true;
            return;
         }

         if (schedule.Occurrences > 0)
         {
            try
            {
               endAfterNumChk.Active = true;
               // A positive int becomes plain digits that SetEndDate can parse back with
               // Int32.Parse.
               endAfterNumTxt.Text = Convert.ToString(schedule.Occurrences);
            }
            catch
            {
               throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndDateOccurrencesNotNumeric"));
            }
         }
         else
         {
            try
            {
               // check if schedule hasn't been set yet
               if (schedule.EndDate.Equals(DateTime.MinValue))
                  return;

               endDateTxt.Text = schedule.EndDate.ToString("d/M/yyyy", DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
               throw new InvalidOperationException(guiutil.ResMan.GetString("ScheduleEndDateFormatInvalidError"));
            }
         }
      }
   }
}
