/*
 * Edits a time-of-day report parameter as text in the invariant "HH:mm" format. An entry and a
 * format hint sit in a horizontal box. The entry starts empty and is filled from ReportParam.Value
 * or ParamText. Validate rejects empty or non-matching text with an error dialog and cancels the
 * event.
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
	public class ReportParamTimePanel : ReportParamWidget
	{
		private HBox widget;
		private Entry timeEntry;
        private ReportParam param;

		public ReportParamTimePanel() 
		{
            widget = new HBox();
            widget.Spacing = 10;
            timeEntry = new Entry();
            timeEntry.ActivatesDefault = true;
            Label lb = new Label("(HH:mm)");
            
            widget.PackStart(timeEntry);
            widget.PackEnd(lb);
			}

        public Entry DateTimeEntry
        {
            get { return timeEntry; }
        }

        public ReportParam ReportParam
        {
            get { return param; }
            set
            {
                param = value;
                // A null Value leaves the entry as it is, and on a new panel it is empty.
                if (param.Value != null)
                {
                    timeEntry.Text = param.Value;
                }
            }
        }

        public Widget GetWidget()
        {
            return widget;
        }

        public string ParamText
        {
            get { return timeEntry.Text; }
            set { timeEntry.Text = value; }
        }

        public void Validate(CancelEventArgs args)
        {
            // The empty check runs before the parse, so blank input gets the string-format message
            // rather than the time-format one.
            if (timeEntry.Text == null || timeEntry.Text.Equals(string.Empty))
            {
                DialogUtils.ShowErrorDialog(widget.Toplevel as Window,
                    string.Format(ResMan.GetString("ReportParamsStringFormatInvalid"), param.Name));
                args.Cancel = true;
                return;
            }
            try
            {
                // "HH" needs two digits from 00 to 23. So "09:05" passes, and "9:05" and "24:00"
                // fail. Any exception is treated as invalid input.
                DateTime.ParseExact(timeEntry.Text, "HH:mm", DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
                DialogUtils.ShowErrorDialog(timeEntry.Toplevel as Window,
                    string.Format(ResMan.GetString("ReportParamsTimeFormatInvalid"),
                    timeEntry.Text, param.Name));
                args.Cancel = true;
                return;
            }
        }
	}
}
