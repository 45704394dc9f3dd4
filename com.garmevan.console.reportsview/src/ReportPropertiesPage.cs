/*
 * Abstract Gtk page that shows a report's recipient, sender and subject, an enable check box, a
 * schedule area that each subclass builds, and a button that emails the report at once. CreatePage
 * picks the subclass from the runtime type of the schedule and, for basic schedules, from the
 * report key compared without regard to case. The check box sets the sensitivity of the header,
 * schedule and test controls together. The test button compares the entries, read through To, From
 * and Subject, with the held ReportInfo. If they differ and the user agrees, it saves through the
 * parent dialog before calling the dialog's send event.
 */
using System;
using Gtk;
using Object = System.Object;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview {
	/// <summary>
	/// A base class for all report properties pages. Used to display report
	/// properties specific to a report.
	/// </summary>
	public abstract class ReportPropertiesPage : PropertiesPage {
		#region Variables
		private readonly CheckButton enableDisableChk;
		private readonly Table headerTable;
		private readonly ReportPropertiesDialog parent;
		private readonly Table scheduleTable;
		private readonly Button testButton;
		private Entry fromTxt;
		/// <summary>
		/// Protected and replaceable through Info, so later reads such as InfoHasChanged and
		/// UpdateHeaderUI use whichever instance was set last.
		/// </summary>
		protected ReportInfo info;
		private Entry subjectTxt;
		private Entry toTxt;
		private readonly string headerTableHeading = _("StdReportConfigLabel");
		private readonly string scheduleHeader = _("StdScheduleHeaderLabel");

		#endregion

		#region Constructors
		protected ReportPropertiesPage(ReportPropertiesDialog parent, ReportInfo info) {
			this.parent = parent;
			this.info = info;

			// The entries must exist before BuildHeaderTable attaches them.
			BuildDataComponents();

			enableDisableChk = new CheckButton(_("ReportEnableLabel"));
			// Reflects the stored schedule; the header, schedule and test controls are greyed out
			// below to match.
			enableDisableChk.Active = !info.Schedule.Frequency.Equals(StdReportFrequency.DISABLED);
			// The handler is attached only after Active is first set, so building the page never
			// runs the SMTP check or its error dialog.
			enableDisableChk.Toggled += OnReportToggled;
			PackStart(enableDisableChk, false, false, 0);

			headerTable = BuildHeaderTable();
			var headerTableFrame = new Frame(headerTableHeading) { headerTable };
			var headerTableFrameContainer = new HBox();
			headerTableFrameContainer.PackStart(headerTableFrame, true, true, 0);
			PackStart(headerTableFrameContainer, false, false, 0);

			// BuildScheduleTable is abstract and called from this constructor, so an override runs
			// before the subclass's own constructor body and cannot rely on state set there.
			scheduleTable = BuildScheduleTable();
			var scheduleTableContainer = new HBox();
			scheduleTableContainer.PackStart(scheduleTable, false, false, 0);
			var scheduleTableFrame = new Frame(scheduleHeader) { scheduleTableContainer };
			PackStart(scheduleTableFrame, true, true, 0);

			testButton = new Button(new Label(_("ReportEmailNowLabel")));
			testButton.Clicked += OnTestButtonClicked;
			var buttonBox = new HBox();
			buttonBox.PackStart(testButton, false, false, 0);
			PackStart(buttonBox, false, false, 0);
			if (!enableDisableChk.Active) {
				headerTable.Sensitive = false;
				scheduleTable.Sensitive = false;
				testButton.Sensitive = false;
			}
		}
		#endregion

		#region Properties
		public ReportInfo Info {
			get { return info; }
			set { info = value; }
		}

		/// <summary>
		/// Setting this raises Toggled when the value changes, so it goes through OnReportToggled
		/// and its SMTP check like a click would.
		/// </summary>
		public bool Enabled {
			get { return enableDisableChk.Active; }
			set { enableDisableChk.Active = value; }
		}

		public string To {
			get { return toTxt.Text; }
			set { toTxt.Text = value; }
		}

		public string From {
			get { return fromTxt.Text; }
			set { fromTxt.Text = value; }
		}

		public string Subject {
			get { return subjectTxt.Text; }
			set { subjectTxt.Text = value; }
		}
		#endregion

		#region Methods
		public override void ValidateProperties () {
		}

		protected abstract Table BuildScheduleTable ();

		private void BuildDataComponents () {
			toTxt = new Entry();
			fromTxt = new Entry();
			subjectTxt = new Entry();
		}

		private Table BuildHeaderTable () {
			// Labels go in column 0 and the entries made by BuildDataComponents go in column 1,
			// with one row each for To, From and Subject.
			var tbl = new Table(columns: 2, rows: 6, homogeneous: false) {
				ColumnSpacing = 10,
				RowSpacing = 5,
				BorderWidth = 10
			};
			var toLbl = new Label(_("ReportToLabel") + ":") { Xalign = 0.0F, Yalign = 0.5F };
			tbl.Attach(toLbl, 0, 1, 0, 1);
			tbl.Attach(toTxt, 1, 2, 0, 1);

			var fromLbl = new Label(_("ReportFromLabel") + ":") { Xalign = 0f, Yalign = 0.5f };
			tbl.Attach(fromLbl, 0, 1, 1, 2);
			tbl.Attach(fromTxt, 1, 2, 1, 2);

			var subjectLbl = new Label(_("ReportSubjectLabel") + ":") { Xalign = 0f, Yalign = 0.5f };
			tbl.Attach(subjectLbl, 0, 1, 2, 3);
			tbl.Attach(subjectTxt, 1, 2, 2, 3);

			return tbl;
		}

		/// <summary>
		/// Copies the held info into the three entries. With no info, the entries are cleared
		/// rather than left holding text from an earlier report.
		/// </summary>
		protected void UpdateHeaderUI () {
			if (info != null) {
				toTxt.Text = info.To;
				fromTxt.Text = info.From;
				subjectTxt.Text = info.Subject;
			} else {
				toTxt.Text = string.Empty;
				fromTxt.Text = string.Empty;
				subjectTxt.Text = string.Empty;
			}
		}

		/// <summary>
		/// The checks run in order and the first match wins, so a DiskSpaceSchedule is never handed
		/// to the key checks. A schedule of none of the three tested types ends in an
		/// ArgumentException.
		/// </summary>
		public static ReportPropertiesPage CreatePage (ReportPropertiesDialog parent, ReportInfo info) {
			if (info.Schedule is DiskSpaceSchedule) {
				return new DiskSpaceReportPropertiesPage(parent, info);
			}
			if (info.Schedule is BasicSchedule) {
				if (info.Key.Equals("SmtpMirrorDoneReport", StringComparison.OrdinalIgnoreCase)) {
					return new MirrorReportPropertiesPage(parent, info);
				}
				if (info.Key.Equals("SmtpSSDownReport", StringComparison.OrdinalIgnoreCase)) {
					return new SSDownReportPropertiesPage(parent, info);
				}
				return new BasicReportPropertiesPage(parent, info);
			}
			if (info.Schedule is ExpirySchedule) {
				return new ExpiryReportPropertiesPage(parent, info);
			}
			throw new ArgumentException(_("StdUnknownReportInfoWarning"));
		}

		private void OnReportToggled (object sender, EventArgs e) {
			// Enabling is refused while no SMTP settings exist, and the box is unticked again,
			// which re-enters this handler with Active false.
			if (enableDisableChk.Active && !info.Parent.SmtpSettingsExist) {
				DialogUtils.ShowErrorDialog((Window)Toplevel, _("StdSmtpSettingsWarning"));
				enableDisableChk.Active = false;
				return;
			}
			// All three controls follow the check box together, so a disabled report cannot be
			// edited or sent from this page.
			headerTable.Sensitive = enableDisableChk.Active;
			scheduleTable.Sensitive = enableDisableChk.Active;
			testButton.Sensitive = enableDisableChk.Active;
		}

		private void OnTestButtonClicked (Object sender, EventArgs args) {
			// When page validation fails, the method returns here, before any prompt, save or
			// send.
			if (!ValidatePageProperties()) {
				return;
			}
			// Unsaved edits are saved first so the report sent uses what the user sees.
			if (InfoHasChanged()) {
				ResponseType response = DialogUtils.ShowDialog(Toplevel as Window, MessageType.Question, ButtonsType.YesNo, _("ReportSettingsChangedLabel"), false);
				if (response != ResponseType.Yes) {
					return;
				}
				// SaveProperties may refuse, for example with no recipient, in which case nothing
				// is sent.
				if (!parent.SaveProperties()) {
					return;
				}
				if (parent.SaveReportInfoEvent != null) {
					string retVal;
					if (!parent.SaveReportInfoEvent(info, parent.CurrentIter, out retVal)) {
						DialogUtils.ShowErrorDialog(parent, retVal);
						return;
					}
					// Runs only after a successful save, before sending.
					parent.Reset();
				}
			}
			// If no send handler is attached, nothing is sent and no message is shown. On failure,
			// retVal is placed into the ReportNotSent format string.
			if (parent.SendReportEvent != null) {
				string retVal;
				if (parent.SendReportEvent(info, out retVal)) {
					DialogUtils.ShowInfoDialog(parent, _("ReportSentSuccessfully"));
				} else {
					DialogUtils.ShowErrorDialog(parent, string.Format(_("ReportNotSent"), retVal));
				}
			}
		}

		private bool InfoHasChanged () {
			bool hasChanged = false;
			// Compared trimmed, as SaveProperties stores them, so trailing spaces alone do not
			// count as a change.
			string t = To.Trim();
			if (!t.Equals(info.To)) {
				hasChanged = true;
			}

			string f = From.Trim();
			if (!f.Equals(info.From)) {
				hasChanged = true;
			}

			string sbj = Subject.Trim();
			if (!sbj.Equals(info.Subject)) {
				hasChanged = true;
			}

			// The enable state counts as a change too, so ticking or unticking the box alone
			// triggers the save prompt before a send.
			if (Enabled != info.Enabled) {
				hasChanged = true;
			}
			// Called even when the report is disabled, so subclasses must handle any stored
			// frequency.
			if (ScheduleChanged(info)) {
				hasChanged = true;
			}
			return hasChanged;
		}

		public abstract bool ScheduleChanged (ReportInfo reportInfo);

		public abstract void ConfigureSchedule (ReportInfo reportInfo);

		#endregion
	}
}
