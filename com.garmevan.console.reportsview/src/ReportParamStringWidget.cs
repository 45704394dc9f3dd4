/*
 * Provides a plain text entry for a report parameter, filled from the parameter's stored value and
 * rejected by Validate when empty.
 */
using System;
using System.ComponentModel;
using com.garmevan.console.guiutil;
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
  public class ReportParamStringWidget : ReportParamWidget
  {
    private readonly Entry                  widget;
    private          ReportServerInterop.ReportParam param;

    public ReportParamStringWidget()
    {
      this.widget = new Entry();
      // ActivatesDefault lets Enter trigger the window's default button.
      this.widget.ActivatesDefault = true;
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
        // A null Value keeps whatever text the entry already holds.
        if (this.param.Value == null)
          return;
        this.widget.Text = this.param.Value;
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
        return this.widget.Text;
      }
      set
      {
        this.widget.Text = value;
      }
    }

    /// <summary>
    /// Any non-empty text passes, including whitespace only; null or empty text shows an error
    /// naming the parameter and sets args.Cancel.
    /// </summary>
    public void Validate(System.ComponentModel.CancelEventArgs args)
    {
      if (this.widget.Text != null && !this.widget.Text.Equals(string.Empty))
        return;
      DialogUtils.ShowErrorDialog(this.widget.Toplevel as Window, string.Format(garmevan.console.guiutil.ResMan.GetString("ReportParamsStringFormatInvalid"), (object) this.param.Name));
      args.Cancel = true;
    }
  }
}
