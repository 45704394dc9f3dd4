/*
 * OK/Cancel dialog wrapping a public Calendar that callers read after Run; double-clicking a day
 * answers OK, same as pressing OK.
 */
using Gdk;
using Gtk;
using com.garmevan.console.common;
using System;

namespace com.garmevan.console.guiutil
{
    public class CalendarDialog : SaveLayoutDialog
    {
        public Calendar calendar;

        public CalendarDialog(string title, Gtk.Window parent) : base(title, parent, new object[]
        {
            Stock.Ok,
            ResponseType.Ok,
            Stock.Cancel,
            ResponseType.Cancel
        })
        {
            calendar = new Calendar();
            calendar.DaySelectedDoubleClick += OnDaySelectedDoubleClick;

            VBox.Add(calendar);
            base.DefaultResponse = ResponseType.Ok;
            base.TypeHint = Gdk.WindowTypeHint.Menu;
        }

        private void OnDaySelectedDoubleClick(object sender, EventArgs e)
        {
            // Respond ends the dialog's Run loop with OK, so a double-click needs no extra button
            // press.
            Respond(ResponseType.Ok);
        }
    }
}
