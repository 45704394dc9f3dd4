/*
 * Builds a form with one row per report parameter: a question icon with the parameter's
 * description as tooltip, the parameter name, and an input widget picked by parameter type. An
 * optional prompt takes the first row. Widgets are kept both in display order, for validation, and
 * in a table keyed by the upper-cased alias, for reading and updating values by name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using com.garmevan.console.guiutil;
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
  public class ReportRequestParamsPanel : VBox
  {
    /// <summary>
    /// Widgets in the order their rows were added; ValidateInputs walks this list.
    /// </summary>
    private readonly ArrayList orderedParamWidgets;
    /// <summary>
    /// Maps the upper-cased alias to its widget; two aliases differing only in case make
    /// Hashtable.Add throw ArgumentException.
    /// </summary>
    private readonly Hashtable paramWidgets;
    private readonly Tooltips  tooltips;

    public ReportRequestParamsPanel(string prompt, ReportParams reportParams)
    {
      this.BorderWidth = 10U;
      this.tooltips = new Tooltips();
      this.paramWidgets = new Hashtable(reportParams.Count);
      this.orderedParamWidgets = new ArrayList(reportParams.Count);
      // One row per parameter plus one for the prompt; e.g. 3 parameters with a prompt give 4
      // rows.
      int count = reportParams.Count;
      if (prompt != null)
        ++count;
      Table table = new Table((uint) count, 3U, false);
      table.BorderWidth = 5U;
      table.RowSpacing = 5U;
      table.ColumnSpacing = 5U;
      uint row = 0;
      if (prompt != null)
      {
        Gtk.Label label = new Gtk.Label(prompt);
        label.SetAlignment(0.0f, 0.5f);
        table.Attach((Widget) label, 0U, 3U, row, row + 1U);
        ++row;
      }
      foreach (ReportParam reportParam in reportParams)
      {
        Alignment iconAlignment = new Alignment(1f, 0.5f, 1f, 0.0f);
        EventBox iconBox = new EventBox();
        Gtk.Image icon = new Gtk.Image(Stock.DialogQuestion, IconSize.SmallToolbar);
        iconBox.Add((Widget) icon);
        iconAlignment.Add((Widget) iconBox);
        string description = reportParam.Description;
        // For the description "Group Name" the visible tooltip gains the suffix " or Group Guid",
        // while the tooltip's private text stays the bare description.
        if (description == "Group Name")
          this.tooltips.SetTip((Widget) iconBox, reportParam.Description + " or Group Guid", reportParam.Description);
        else
          this.tooltips.SetTip((Widget) iconBox, reportParam.Description, reportParam.Description);
        Gtk.Label label = new Gtk.Label(reportParam.Name + ":");
        label.SetAlignment(0.0f, 0.5f);
        Alignment labelAlignment = new Alignment(0.0f, 0.5f, 1f, 0.0f);
        labelAlignment.Add((Widget) label);
        ReportParamWidget paramWidget = GetWidgetForParamType(reportParam);
        this.paramWidgets.Add((object) reportParam.Alias.ToUpperInvariant(), (object) paramWidget);
        this.orderedParamWidgets.Add((object) paramWidget);
        table.Attach((Widget) iconAlignment, 0U, 1U, row, row + 1U);
        table.Attach((Widget) labelAlignment, 1U, 2U, row, row + 1U);
        table.Attach(paramWidget.GetWidget(), 2U, 3U, row, row + 1U);
        ++row;
      }
      this.PackEnd((Widget) table);
      this.tooltips.Enable();
    }

    public ReportRequestParamsPanel(ReportParams reportParams)
      : this((string) null, reportParams)
    {
    }

    /// <summary>
    /// The key is looked up as given, without upper-casing, so it must match the stored upper-case
    /// alias; an unknown key returns an empty string.
    /// </summary>
    public string GetValueFor(string paramKey)
    {
      return !(this.paramWidgets[(object) paramKey] is ReportParamWidget reportParamWidget) ? string.Empty : reportParamWidget.ParamText;
    }

    /// <summary>
    /// Copies each parameter's Value into the widget with the same alias; parameters with no widget
    /// are skipped.
    /// </summary>
    public void Update(ReportParams reportParams)
    {
      foreach (ReportParam reportParam in reportParams)
      {
        if (this.paramWidgets[(object) reportParam.Alias.ToUpperInvariant()] is ReportParamWidget reportParamWidget)
          reportParamWidget.ParamText = reportParam.Value;
      }
    }

    /// <summary>
    /// Validates in display order and stops at the first widget that sets Cancel, so each call
    /// shows at most one error dialog.
    /// </summary>
    public void ValidateInputs(System.ComponentModel.CancelEventArgs args)
    {
      foreach (ReportParamWidget orderedParamWidget in this.orderedParamWidgets)
      {
        orderedParamWidget.Validate(args);
        if (args.Cancel)
          break;
      }
    }

    /// <summary>
    /// Picks the widget class from ParamType, falling back to a plain text entry for any other
    /// type. It then assigns the parameter so the widget can show the stored value.
    /// </summary>
    private static ReportParamWidget GetWidgetForParamType(ReportParam param)
    {
      ReportParamWidget widgetForParamType;
      switch (param.ParamType)
      {
        case ReportParamTypeEnum.Bool:
          widgetForParamType = new ReportParamBoolPanel();
          // The Bool widget also receives the value through ParamText, before the ReportParam
          // assignment below.
          if (param.Value != null)
          {
            widgetForParamType.ParamText = param.Value;
            break;
          }
          break;
        case ReportParamTypeEnum.DateTime:
          widgetForParamType = new ReportParamDatePanel();
          break;
        case ReportParamTypeEnum.LocalDateTime:
          widgetForParamType = new ReportParamDateTimePanel();
          break;
        case ReportParamTypeEnum.LocalTime:
          widgetForParamType = new ReportParamTimePanel();
          break;
        default:
          widgetForParamType = new ReportParamStringWidget();
          break;
      }
      widgetForParamType.ReportParam = param;
      return widgetForParamType;
    }
  }
}
