/*
 * Edits a date-and-time report parameter as text in a fixed invariant "d/M/yyyy HH:mm" format. The
 * panel packs an entry, a browse button that opens a calendar dialog, and a format hint into a
 * horizontal box. The entry starts at the current time. A value on the assigned ReportParam
 * replaces that time. Validate checks the text against the same format and cancels the event on
 * failure, so ReportParam must be set before it runs.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Gtk;
using ReportServerInterop;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
	public class ReportParamDateTimePanel : ReportParamWidget
	{
		private HBox widget;
		private Entry dateTimeEntry;
        private ReportParam param;

		public ReportParamDateTimePanel() 
		{
            widget = new HBox();
            widget.Spacing = 10;
            dateTimeEntry = new Entry();
            // Pressing Enter in the entry activates the window's default widget.
            dateTimeEntry.ActivatesDefault = true;
            Label lb = new Label("(d/M/yyyy HH:mm)");
            
            Button btnBrowse = new Button(new Label(ResMan.GetString("ScheduleBrowseLabel")));
            btnBrowse.Clicked += new EventHandler(OnDateTimeBtnClicked);
            // The format has no leading zeros on day or month, a four-digit year and a 24-hour
            // clock. The invariant culture keeps the '/' and ':' separators literal.
            dateTimeEntry.Text = DateTime.Now.ToString("d/M/yyyy HH:mm", DateTimeFormatInfo.InvariantInfo);

            widget.PackStart(dateTimeEntry);
            widget.PackStart(btnBrowse);
            widget.PackEnd(lb);
		}

        public Entry DateTimeEntry
        {
            get { return dateTimeEntry; }
        }

        public ReportParam ReportParam
        {
            get { return param; }
            set
            {
                param = value;
                // A null Value keeps the text already in the entry, which is the current time on a
                // new panel.
                if (param.Value != null)
                {
                    dateTimeEntry.Text = param.Value;
                }
            }
        }

        public Widget GetWidget()
        {
            return widget;
        }

        public string ParamText
        {
            get { return dateTimeEntry.Text; }
            set { dateTimeEntry.Text = value; }
        }

        /// <summary>
        /// Validate runs two checks in order. An empty entry gets the string-format error, and
        /// other text must then parse exactly. Either failure shows a dialog naming param and sets
        /// args.Cancel.
        /// </summary>
        public void Validate(CancelEventArgs args)
        {
            if (dateTimeEntry.Text == null || dateTimeEntry.Text.Equals(string.Empty))
            {
                DialogUtils.ShowErrorDialog(widget.Toplevel as Window,
                    string.Format(ResMan.GetString("ReportParamsStringFormatInvalid"), param.Name));
                args.Cancel = true;
                return;
            }
            try
            {
                // The parse result is thrown away. Only whether the text parses matters, and any
                // exception counts as invalid.
                DateTime.ParseExact(dateTimeEntry.Text, "d/M/yyyy HH:mm", DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
                DialogUtils.ShowErrorDialog(dateTimeEntry.Toplevel as Window,
                    string.Format(ResMan.GetString("ReportParamsDateTimeFormatInvalid"),
                    dateTimeEntry.Text, param.Name));
                args.Cancel = true;
                return;
            }
        }

        private void OnDateTimeBtnClicked(object sender, EventArgs e)
        {
            using (CalendarDialog setdate = new CalendarDialog(ResMan.GetString("ScheduleStartDatePrompt"),
                dateTimeEntry.Toplevel as Window))
            {
                try
                {
                    // Run blocks until the dialog returns a response. Only Cancel leaves the entry
                    // unchanged. Any other response writes the calendar's date.
                    int response = setdate.Run();
                    if (response == (int)ResponseType.Cancel)
                    {
                        return;
                    }
                    DateTime date = setdate.calendar.GetDate();
                    dateTimeEntry.Text = date.ToString("d/M/yyyy HH:mm", DateTimeFormatInfo.InvariantInfo);
                }
                finally
                {
                    // The finally block destroys the dialog on the Cancel return as well as on the
                    // normal path.
                    setdate.Destroy();
                }
            }
        }
	}
}
