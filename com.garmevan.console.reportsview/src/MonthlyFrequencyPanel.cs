/*
 * Edits the monthly form of a report schedule through three radio buttons in one group: the first
 * day of the month, a typed list of days, or the last day. SyncCustomParameters copies the
 * inherited schedule into the buttons, and SetCustomParameters writes the chosen option back into
 * a schedule it is given, checking the day list first. Both methods return without doing anything
 * when the schedule is not a MonthlySchedule. The day entry can be edited only while the day-list
 * button is selected, and one shared click handler keeps it that way.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
    public class MonthlyFrequencyPanel : SchedulePanel
    {
        readonly RadioButton dayChk;

        readonly Entry dayTxt;

        readonly RadioButton firstDayChk;

        readonly RadioButton lastDayChk;

        public MonthlyFrequencyPanel()
        {
            Alignment alig = new Alignment(0f, 0f, 0f, 0f);

            Table table = new Table(3, 3, false);

            firstDayChk = new RadioButton(ResMan.GetString("EntFirstDayOfMonthLabel"));
            table.Attach(firstDayChk, 0, 3, 0, 1);

            dayChk = new RadioButton(firstDayChk, ResMan.GetString("EntDaysOfMonthLabel"));
            table.Attach(dayChk, 0, 2, 1, 2);

            dayTxt = new Entry();
            table.Attach(dayTxt, 2, 3, 1, 2);

            lastDayChk = new RadioButton(dayChk, ResMan.GetString("EntLastDayOfMonthLabel"));
            table.Attach(lastDayChk, 0, 3, 2, 3);

            firstDayChk.Clicked += OnMonthlyFrequencyClicked;
            dayChk.Clicked += OnMonthlyFrequencyClicked;
            lastDayChk.Clicked += OnMonthlyFrequencyClicked;
            // The day entry starts disabled because the day-list button is not the group's first
            // button, and so it does not start selected.
            dayTxt.Sensitive = false;

            alig.Add(table);
            PackStart(alig);
        }

        void OnMonthlyFrequencyClicked(object sender, EventArgs e)
        {
            dayTxt.Sensitive = dayChk.Active;
        }

        protected override void SyncCustomParameters()
        {
            MonthlySchedule monthly = schedule as MonthlySchedule;
            if (monthly == null)
            {
                // Do nothing.
                return;
            }

            // The checks run in this order, so the first-day flag wins if both flags are set. If
            // no flag is set and DaysOfMonth is null, the buttons keep whatever state they had.
            if (monthly.FirstDayOfMonth)
            {
                firstDayChk.Active = true;
            }
            else if (monthly.LastDayOfMonth)
            {
                lastDayChk.Active = true;
            }
            else if (monthly.DaysOfMonth != null)
            {
                dayChk.Active = true;
                // Days are shown comma-separated, for example {"1","15"} becomes "1,15".
                dayTxt.Text = string.Join(",", monthly.DaysOfMonth);
            }

            // The entry's sensitivity is set here directly rather than left to the click handlers.
            dayTxt.Sensitive = dayChk.Active;
        }

        public override void SetCustomParameters(ReportSchedule customSchedule)
        {
            MonthlySchedule monthly = customSchedule as MonthlySchedule;
            if (monthly == null)
            {
                // Nothing wrong, do nothing.
                return;
            }

            // Only the field for the chosen option is set; the fields for the other options are
            // not cleared here.
            if (firstDayChk.Active)
            {
                monthly.FirstDayOfMonth = true;
            }
            else if (dayChk.Active)
            {
                // Commas, semicolons and spaces all separate days, and empty pieces are dropped.
                // For example "1, 15;31" gives ["1","15","31"], while input made only of
                // separators gives an empty array and the throw below.
                monthly.DaysOfMonth = dayTxt.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (monthly.DaysOfMonth.Length == 0)
                {
                    throw new InvalidOperationException(ResMan.GetString("ReportDaysOfMonthInvalid"));
                }

                for (int i = 0; i < monthly.DaysOfMonth.Length; i++)
                {
                    string day = monthly.DaysOfMonth[i];
                    int d;
                    // Each piece must be a whole number from 1 to 31; "0", "32" or "x" throws the
                    // same localized error.
                    if (!int.TryParse(day.Trim(), out d) || d < 1 || d > 31)
                    {
                        throw new InvalidOperationException(ResMan.GetString("ReportDaysOfMonthInvalid"));
                    }
                }
            }
            else if (lastDayChk.Active)
            {
                monthly.LastDayOfMonth = true;
            }
        }
    }
}
