/*
 * Shows one report's configuration (status, recipients, sender, subject and schedule) and a button
 * that asks an outside handler to email the report immediately. ReportDisplayPanel owns the button
 * and passes its Info to ReportSettingsFrame, which fills the labels. The button is enabled only
 * when the report's schedule frequency is not DISABLED. A click invokes SendReportEvent with the
 * current info and shows either success or the returned error text in a dialog.
 */
using System;
using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
	public class ReportDisplayPanel : VBox
	{
		private static readonly string displayTableHdr = ResMan.GetString("ReportConfigurationTitle");

		private readonly ReportSettingsFrame headerFrame;
		private readonly Button testButton;

		/// <summary>
		/// This is a public delegate field, not an event; when it is null, the button does nothing.
		/// </summary>
		public SendReportEventHandler SendReportEvent;

		/// <summary>
		/// The info argument must not be null, because its schedule is read directly here. The Info
		/// setter, by contrast, accepts null and disables the button.
		/// </summary>
		public ReportDisplayPanel(ReportInfo info)
			: base(false, 0)
		{
			headerFrame = new ReportSettingsFrame(displayTableHdr, null) { Info = info };

			HBox headerHBox = new HBox();
			headerHBox.PackStart(headerFrame, false, false, 0);
			PackStart(headerHBox, false, false, 0);

			testButton = new Button(new Label(ResMan.GetString("ReportEmailNowLabel")));
			testButton.Clicked += OnTestButtonClicked;
			if (info.Schedule.Frequency == StdReportFrequency.DISABLED)
			{
				testButton.Sensitive = false;
			}

			HBox testHBox = new HBox();
			testHBox.PackStart(testButton, false, false, 0);
			PackStart(testHBox, false, false, 10);
		}

		public ReportInfo Info
		{
			get { return headerFrame.Info; }
			set
			{
				headerFrame.Info = value;
				if (headerFrame.Info != null)
				{
					testButton.Sensitive = (headerFrame.Info.Schedule.Frequency != StdReportFrequency.DISABLED);
				}
				else
				{
					testButton.Sensitive = false;
				}
			}
		}

		private void OnTestButtonClicked(object sender, EventArgs e)
		{
			if (SendReportEvent != null)
			{
				string errors;
				if (SendReportEvent(headerFrame.Info, out errors))
					DialogUtils.ShowInfoDialog((Window)Toplevel, ResMan.GetString("ReportSentSuccessfully"));
				else
					DialogUtils.ShowErrorDialog((Window)Toplevel, string.Format(ResMan.GetString("ReportNotSent"), errors));
			}
		}
		}

	public class ReportSettingsFrame : AlignedLayoutFrame
	{
		private Label fromTxt;
		private ReportInfo info;
		private Label scheduleTxt;
		private Label statusTxt;
		private Label subjectTxt;
		private Table table;
		private Label toTxt;

		public ReportSettingsFrame(string label, AlignedLayoutFrame prev)
			: base(label, prev)
		{
			InitComponent();
			Add(table);
		}

		public ReportInfo Info
		{
			get { return info; }
			set
			{
				info = value;
				// A null info clears the text fields but shows the resource text for no schedule.
				if (info != null)
				{
					statusTxt.Text = ((info.Schedule.Frequency == StdReportFrequency.DISABLED) ? ResMan.GetString("ReportDisabledLabel") : ResMan.GetString("ReportEnabledLabel"));
					toTxt.Text = info.To;
					fromTxt.Text = info.From;
					subjectTxt.Text = info.Subject;
					// Two report keys get fixed schedule text instead of the schedule's own
					// ScheduleText description.
					if (info.Key.Equals("SmtpMirrorDoneReport"))
							scheduleTxt.Text = ResMan.GetString("Mirror_Shedule");
					else
					if (info.Key.Equals("SmtpSSDownReport"))
						scheduleTxt.Text = "Upon 10 min connection failure between AccountServer and StorageServer";
					else
						scheduleTxt.Text = info.Schedule.ScheduleText();
				}
				else
				{
					statusTxt.Text = string.Empty;
					toTxt.Text = string.Empty;
					fromTxt.Text = string.Empty;
					subjectTxt.Text = string.Empty;
					scheduleTxt.Text = ResMan.GetString("ReportNoneLabel");
				}
			}
		}

		private void InitComponent()
		{
			// Status, to, from and subject take rows 0 to 3 and the schedule takes row 6, leaving
			// rows 4 and 5 empty.
			table = new Table(7, 2, false) { ColumnSpacing = 10, RowSpacing = 5, BorderWidth = 10 };
			
			Label statusHdr = base.NewHeaderLabel(ResMan.GetString("ReportStatusLabel") + ":", 1);
			statusTxt = base.NewValueLabel("", 0);
			table.Attach(statusHdr, 0, 1, 0, 1);
			table.Attach(statusTxt, 1, 2, 0, 1);
			
			Label toHdr = base.NewHeaderLabel(ResMan.GetString("ReportToLabel") + ":", 1);
			toTxt = base.NewValueLabel("", 0);
			table.Attach(toHdr, 0, 1, 1, 2);
			table.Attach(toTxt, 1, 2, 1, 2);

			Label fromHdr = base.NewHeaderLabel(ResMan.GetString("ReportFromLabel") + ":", 1);
			fromTxt = base.NewValueLabel("", 0);
			table.Attach(fromHdr, 0, 1, 2, 3);
			table.Attach(fromTxt, 1, 2, 2, 3);

			Label subjectHdr = base.NewHeaderLabel(ResMan.GetString("ReportSubjectLabel") + ":", 1);
			subjectTxt = base.NewValueLabel("", 0);
			table.Attach(subjectHdr, 0, 1, 3, 4);
			table.Attach(subjectTxt, 1, 2, 3, 4);
			
			Label scheduleHdr = base.NewHeaderLabel(ResMan.GetString("ReportScheduleLabel") + ":", 1);
			scheduleTxt = base.NewValueLabel("", 0);
			table.Attach(scheduleHdr, 0, 1, 6, 7);
			table.Attach(scheduleTxt, 1, 2, 6, 7);
		}
	}
}
