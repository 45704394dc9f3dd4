/*
 * Provides a date input for a report parameter: a text entry in d/M/yyyy invariant-culture form, a
 * browse button that fills it from a calendar dialog, and a format hint label. The entry starts at
 * today's date and is replaced by the parameter's stored value when ReportParam is set. Validate
 * rejects empty or unparsable text with an error dialog and cancels the caller's event.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using com.garmevan.console.guiutil;
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
  public class ReportParamDatePanel : ReportParamWidget
  {
    private readonly Entry dateEntry;
    private readonly HBox  widget;
    /// <summary>
    /// Validate reads Name from this parameter for its messages, so ReportParam must be set before
    /// Validate runs.
    /// </summary>
    private ReportServerInterop.ReportParam param;

    public ReportParamDatePanel()
    {
      this.widget = new HBox();
      this.widget.Spacing = 10;
      this.dateEntry = new Entry();
      this.dateEntry.ActivatesDefault = true;
      Gtk.Label label = new Gtk.Label("(d/M/yyyy)");
      Gtk.Button button = new Gtk.Button((Widget) new Gtk.Label(garmevan.console.guiutil.ResMan.GetString("ScheduleBrowseLabel")));
      button.Clicked += new EventHandler(this.OnDateBtnClicked);
      // Invariant culture keeps the separators and digits fixed whatever the user's locale,
      // matching the exact parse in Validate.
      this.dateEntry.Text = DateTime.Now.ToString("d/M/yyyy", (IFormatProvider) DateTimeFormatInfo.InvariantInfo);
      this.widget.PackStart((Widget) this.dateEntry);
      this.widget.PackStart((Widget) button);
      this.widget.PackEnd((Widget) label);
    }

    public Entry DateEntry
    {
      get
      {
        return this.dateEntry;
      }
    }

    public ReportServerInterop.ReportParam ReportParam
    {
      get
      {
        return this.param;
      }
      set
      {
        this.param = value;
        // A null Value keeps the entry's current text, which for a new panel is today's date.
        if (this.param.Value == null)
          return;
        this.dateEntry.Text = this.param.Value;
      }
    }

    public Widget GetWidget()
    {
      return (Widget) this.widget;
    }

    public string ParamText
    {
      get
      {
        return this.dateEntry.Text;
      }
      set
      {
        this.dateEntry.Text = value;
      }
    }

    /// <summary>
    /// Empty text gives the string-format error; text that does not parse exactly as d/M/yyyy gives
    /// the date-format error naming the text and parameter. Either way args.Cancel is set.
    /// Single-digit day and month are accepted.
    /// </summary>
    public void Validate(System.ComponentModel.CancelEventArgs args)
    {
      if (this.dateEntry.Text == null || this.dateEntry.Text.Equals(string.Empty))
      {
        DialogUtils.ShowErrorDialog(this.widget.Toplevel as Window, string.Format(garmevan.console.guiutil.ResMan.GetString("ReportParamsStringFormatInvalid"), (object) this.param.Name));
        args.Cancel = true;
      }
      else
      {
        try
        {
          // Only the exception matters here; the parsed value is discarded.
          DateTime.ParseExact(this.dateEntry.Text, "d/M/yyyy", (IFormatProvider) DateTimeFormatInfo.InvariantInfo);
        }
        catch
        {
          DialogUtils.ShowErrorDialog(this.dateEntry.Toplevel as Window, string.Format(garmevan.console.guiutil.ResMan.GetString("ReportParamsDateFormatInvalid"), (object) this.dateEntry.Text, (object) this.param.Name));
          args.Cancel = true;
        }
      }
    }

    private void OnDateBtnClicked(object sender, EventArgs e)
    {
      // The finally block destroys the dialog even when Cancel returns early.
      using (CalendarDialog calendarDialog = new CalendarDialog(garmevan.console.guiutil.ResMan.GetString("ScheduleStartDatePrompt"), this.dateEntry.Toplevel as Window))
      {
        try
        {
          // Any response other than Cancel writes the calendar's date into the entry in the same
          // d/M/yyyy form.
          int response = ((SaveLayoutDialog) calendarDialog).Run();
          if (response == (int) ResponseType.Cancel)
            return;
          this.dateEntry.Text = calendarDialog.calendar.GetDate().ToString("d/M/yyyy", (IFormatProvider) DateTimeFormatInfo.InvariantInfo);
        }
        finally
        {
          calendarDialog.Destroy();
        }
      }
    }
  }
}
