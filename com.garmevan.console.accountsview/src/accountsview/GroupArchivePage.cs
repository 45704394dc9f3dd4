/*
 * Builds a GTK properties page where the user chooses when backups are rolled up, how many
 * roll-ups stay online and, in an advanced section, HSM, BackupReferences and MirrorServer roll-up
 * retention. The constructor lays out every widget in one VBox and wires the signals. Spin-button
 * changes and radio toggles go through spinMonthEnds_ValueChanged or OnRollupWindowToggled, and
 * both end in SetState. SetState recomputes sensitivity, warning visibility, the markup summary
 * and the mirror "same as above" label from the current widget values. Whether the advanced
 * section is open is read back from the toggle button's label, and Resize grows the enclosing
 * dialog four parents up to fit it.
 */
using System;
using System.IO;
using System.Text;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	public class GroupArchivePage : PropertiesPage
	{
		/// <summary>
		/// Assigned only when the active server has GranularRetention; otherwise it stays null,
		/// together with switchTable.
		/// </summary>
		public EventBox switchEventClickable;
		/// <summary>
		/// Resize checks this for null to tell whether the retention banner was built.
		/// </summary>
		public Table switchTable;
		public SpinButton spinMonthEnds;
		public RadioButton rbRollupMonthly;
		public RadioButton rbRollupWindow;
		public RadioButton rbRollupKeepX;
		public RadioButton rbRollupKeepAll;
		public SpinButton spinWindowMin;
		public SpinButton spinRollupWhen;
		public CheckButton chkBackRef;
		public CheckButton chkHSM;
		private readonly WrapLabel lblWarn1;
		private readonly WrapLabel lblWarn2;
		private WrapLabel lblSummary;
		public VBox boxAdvanced;
		private Button btnAdvance;
		public RadioButton rbMirrorKeepSameAsSS;
		public RadioButton rbMirrorKeepAll;
		public SpinButton spinMirrorMonthEnds;
		public RadioButton rbMirrorKeepX;

		/// <summary>
		/// Default layout: not homogeneous, 5 pixels of spacing.
		/// </summary>
		public GroupArchivePage() : this(false, 5) { }
		public GroupArchivePage(bool homogeneous, int spacing) : base(homogeneous, spacing)
		{

			VBox vb = new VBox(false, 5);
			vb.BorderWidth = 2;

			var serverInfo = AccountServerManager.Instance.ActiveServer;
			// The orange retention banner is added only for servers with this capability, so
			// switchTable remains null on other servers.
			if (serverInfo.HasCapability(Capabilities.GranularRetention))
			{
				var backgroundColor = new Gdk.Color(255, 153, 0);
				var forgroundColor = new Gdk.Color(255, 255, 255);
				HBox boxSwitchToRetention = CreateSwitchToRetentionHBox(backgroundColor, forgroundColor, "Get more control over how long you retain data.", "Switch to retention now");
				vb.PackStart(boxSwitchToRetention, false, false, 0);
			}

			WrapLabel daily1 = new WrapLabel("By default, backups are kept online for one calendar month and then " + "consolidated into a roll-up.");
			WrapLabel daily2 = new WrapLabel("To change the roll-up schedule, configure the options below.");
			vb.PackStart(daily1, false, false, 0);
			vb.PackStart(daily2, false, false, 0);

			vb.PackStart(new Label(""), false, false, 0);

			// Roll up archives
			WrapLabel daily3 = new WrapLabel();
			daily3.Markup = "<b>Roll-up schedule</b>";
			vb.PackStart(daily3, false, false, 0);
			rbRollupMonthly = new RadioButton("Perform a roll-up at the end of every calendar month (default)");
			vb.PackStart(rbRollupMonthly, false, false, 0);

			HBox rollup = new HBox(false, 2);

			// Joining rbRollupMonthly's group means this button also emits Toggled when it loses
			// the active state, so this one handler covers switching in either direction.
			rbRollupWindow = new RadioButton(rbRollupMonthly, "Always keep");
			rbRollupWindow.Toggled += new EventHandler(OnRollupWindowToggled);
			rollup.PackStart(rbRollupWindow, false, false, 0);

			// The maximum of 998 keeps spinRollupWhen's range of Value + 1 through 999 non-empty.
			// For example, 998 gives a range of 999 to 999.
			spinWindowMin = new SpinButton(0, 998, 1);
			spinWindowMin.Value = 10;
			rollup.PackStart(spinWindowMin, false, false, 0);

			Label rollup4 = new Label(" backups online and roll-up when");
			rollup4.SetAlignment(0.0f, 0.5F);
			rollup.PackStart(rollup4, false, false, 0);

			// Until the first ValueChanged narrows it, the range is 1 to 999. The defaults of 10
			// and 20 are assigned before the handlers are attached, so they do not trigger
			// SetState here.
			spinRollupWhen = new SpinButton(1, 999, 1);
			spinRollupWhen.Value = 20;

			spinWindowMin.ValueChanged += new EventHandler(spinMonthEnds_ValueChanged);
			spinRollupWhen.ValueChanged += new EventHandler(spinMonthEnds_ValueChanged);
			rollup.PackStart(spinRollupWhen, false, false, 0);

			Label rollup3 = new Label(" backups are available");

			rollup3.SetAlignment(0.0f, 0.5F);
			rollup.PackStart(rollup3, false, false, 0);
			vb.PackStart(rollup, false, false, 0);
			vb.PackStart(new Label(""), false, false, 0);

			// Shown by SetState only in window mode when the two spin values are 5 or fewer apart.
			lblWarn2 = new WrapLabel("Warning: Frequent roll-ups will place more load on the Storage " +
				"Platform and should be used with caution. It is " + "recommended to have more than 5 backups between roll-ups.\n");
			lblWarn2.SetAlignment(0, 0);
			Gdk.Color red = new Gdk.Color(255, 0, 0);
			lblWarn2.ModifyFg(StateType.Normal, red);
			vb.PackStart(lblWarn2, false, false, 0);

			// Keep archives
			WrapLabel daily4 = new WrapLabel();
			daily4.Markup = "<b>Roll-up retention</b>";
			vb.PackStart(daily4, false, false, 0);

			HBox monthends = new HBox(false, 5);

			rbRollupKeepX = new RadioButton("Keep");
			// rbRollupKeepAll shares this group and has no handler of its own, so toggles in both
			// directions arrive through this button and refresh the summary and warning.
			rbRollupKeepX.Toggled += new EventHandler(spinMonthEnds_ValueChanged);
			monthends.PackStart(rbRollupKeepX, false, false, 0);

			spinMonthEnds = new SpinButton(1, 999, 1);
			spinMonthEnds.ValueChanged += new EventHandler(spinMonthEnds_ValueChanged);
			spinMonthEnds.ActivatesDefault = true;
			spinMonthEnds.PopulatePopup += PopulatePopupHandler;
			monthends.PackStart(spinMonthEnds, false, false, 0);
			monthends.PackStart(new Label("roll-ups online (default = 1)"), false, false, 0);

			vb.PackStart(monthends, false, false, 0);

			rbRollupKeepAll = new RadioButton(rbRollupKeepX, "Keep all roll-ups online");
			vb.PackStart(rbRollupKeepAll, false, false, 0);
			vb.PackStart(new Label(""), false, false, 0);

			// Shown by SetState whenever rbRollupKeepAll is active.
			lblWarn1 = new WrapLabel("Warning: Keeping all roll-ups will eventually cause the Storage " +
				"Platform to run out of disk space\n");
			lblWarn1.SetAlignment(0, 0);
			lblWarn1.ModifyFg(StateType.Normal, red);
			vb.PackStart(lblWarn1, false, false, 0);

			lblSummary = new WrapLabel("");
			lblSummary.HeightRequest = 40;
			vb.PackStart(lblSummary, false, true, 0);
			vb.PackStart(new Label(""), false, true, 0);
			WrapLabel graph1 = new WrapLabel();
			graph1.Markup = "<b>Typical roll-up scenario:</b>";
			vb.PackStart(graph1, false, false, 0);

			// The images are read from an images folder beside the application's base directory. A
			// missing or unreadable file makes the constructor throw.
			string ImageDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
			PixbufAnimation animation;
			animation = new PixbufAnimation(System.IO.Path.Combine(ImageDir, ImageStock.RollupAnimation.Filename));
			Gtk.Image image = new Gtk.Image(animation);
			HBox xunits = new HBox();
			xunits.PackStart(image, false, false, 0);
			vb.PackStart(new WrapLabel("                  Roll-ups                     Always online"), false, true, 0);
			vb.PackStart(xunits, false, true, 0);

			xunits = new HBox(false, 5);
			Pixbuf pixbuf = new Pixbuf(File.ReadAllBytes(System.IO.Path.Combine(ImageDir, ImageStock.RollupBlue.Filename)));
			xunits.PackStart(new Gtk.Image(pixbuf), false, false, 0);
			xunits.PackStart(new Label("Backup"), false, true, 0);
			vb.PackStart(xunits, false, false, 0);

			xunits = new HBox(false, 5);
			pixbuf = new Pixbuf(File.ReadAllBytes(System.IO.Path.Combine(ImageDir, ImageStock.RollupRed.Filename)));
			xunits.PackStart(new Gtk.Image(pixbuf), false, false, 0);
			xunits.PackStart(new Label("Roll-up"), false, true, 0);
			vb.PackStart(xunits, false, false, 0);
			// Kept hidden or shown according to btnAdvance's label, in OnAdvanceClicked and
			// SetState.
			boxAdvanced = new VBox(false, 5);
			boxAdvanced.Spacing = 5;

			chkHSM = new CheckButton(_("Hierarchical Storage Management (HSM)"));
			// Keeps chkBackRef disabled unless HSM is checked.
			chkHSM.Clicked += OnChkHSMClicked;
			boxAdvanced.PackStart(chkHSM, false, true, 0);

			chkBackRef = new CheckButton(_("BackupReferences"));
			boxAdvanced.PackStart(chkBackRef, false, true, 0);

			vb.PackStart(new WrapLabel(string.Empty), false, true, 0);

			// Mirror Server Groups Page
			WrapLabel mirrorserver = new WrapLabel();
			mirrorserver.Markup = "<b>MirrorServer Roll-up retention</b> (if mirroring is enabled)";
			boxAdvanced.PackStart(mirrorserver, false, false, 0);
			// Starts with an empty label, which SetState fills with the current main retention
			// choice.
			rbMirrorKeepSameAsSS = new RadioButton("");
			boxAdvanced.PackStart(rbMirrorKeepSameAsSS, false, false, 0);

			HBox monthendsMirror = new HBox(false, 5);



			// Of the three mirror radios, only this one is wired. It emits Toggled both when it
			// becomes active and when it stops being active, which is all the spinner needs.
			rbMirrorKeepX = new RadioButton(rbMirrorKeepSameAsSS, "Keep");
			rbMirrorKeepX.Toggled += new EventHandler(MirrorKeepX_Toggled);

			monthendsMirror.PackStart(rbMirrorKeepX, false, false, 0);

			spinMirrorMonthEnds = new SpinButton(1, 999, 1);
			monthendsMirror.PackStart(spinMirrorMonthEnds, false, false, 0);
			monthendsMirror.PackStart(new Label("roll-ups on MirrorServer"), false, false, 0);

			boxAdvanced.PackStart(monthendsMirror, false, false, 0);

			rbMirrorKeepAll = new RadioButton(rbMirrorKeepSameAsSS, "Keep all roll-ups on MirrorServer");
			boxAdvanced.PackStart(rbMirrorKeepAll, false, false, 0);

			vb.PackStart(boxAdvanced, false, true, 0);

			// The label text doubles as the open/closed state, because SetState checks whether it
			// starts with "Hide".
			btnAdvance = new Button();
			btnAdvance.Label = "Show Advanced Options";
			btnAdvance.Clicked += new EventHandler(OnAdvanceClicked);

			HBox hb = new HBox(false, 0);
			hb.PackEnd(btnAdvance, false, false, 0);
			vb.PackStart(hb, false, false, 0);
			vb.PackStart(new Label(string.Empty), true, true, 0);
			this.PackStart(vb);

			// Hide warning labels for now
			lblWarn1.Visible = false;
			lblWarn2.Visible = false;
		}

		/// <summary>
		/// Builds the banner on a homogeneous grid of 3 rows by 40 columns. The description sits in
		/// columns 1–21 of the middle row and the underlined link text in columns 21–31. Both are
		/// wrapped in EventBoxes so their background can be coloured, and the link's box can
		/// receive events.
		/// </summary>
		HBox CreateSwitchToRetentionHBox(Gdk.Color backgroundColor, Gdk.Color foreGroundColor, String descriptionText, String buttonText)
		{
			var hBox = new HBox(true, 0);
			switchTable = new Table(3, 40, true);
			switchTable.BorderWidth = 0;
			switchTable.ColumnSpacing = 0;
			switchTable.RowSpacing = 0;
			switchTable.HeightRequest = 50;
			switchEventClickable = new EventBox() { HeightRequest = 10 };

			var bgClickable = new EventBox() { HeightRequest = 10 };
			var bgColor = new EventBox() { HeightRequest = 10 };

			var lblClick = new Label()
			{
				Markup = "<b>" + descriptionText + "</b>"
			};
			lblClick.Xalign = 0;

			var lblDescription = new Label()
			{
				Markup = "<b><u>" + buttonText + "</u></b>"
			};
			lblDescription.Xalign = 0;

			bgColor.ModifyBg(StateType.Normal, backgroundColor);
			switchEventClickable.ModifyBg(StateType.Normal, backgroundColor);
			bgClickable.ModifyBg(StateType.Normal, backgroundColor);


			lblClick.ModifyFg(StateType.Normal, foreGroundColor);
			lblDescription.ModifyFg(StateType.Normal, foreGroundColor);


			bgColor.Add(lblClick);
			switchEventClickable.Add(lblDescription);

			switchTable.Attach(bgColor, 1, 21, 1, 2);
			switchTable.Attach(switchEventClickable, 21, 31, 1, 2);

			// This box spans all 40 columns and 3 rows, so it fills the space around the two label
			// cells with the same background colour.
			switchTable.Attach(bgClickable, 0, 40, 0, 3);
			hBox.PackStart(switchTable, true, true, 0);
			return hBox;
		}

		void MirrorKeepX_Toggled(object sender, EventArgs e)
		{
			// Greyed out Spinner if the keep x is not toggled

			spinMirrorMonthEnds.Sensitive = rbMirrorKeepX.Active;
		}
		/// <summary>
		/// Walks exactly four parents up and casts that widget to Dialog, so the page must be
		/// nested at that depth inside a Dialog. Example: advanced options open, a 50-pixel banner
		/// and lblWarn2 showing gives 720 + 50 + 30 = 800. The width is always reset to 530.
		/// </summary>
		void Resize()
		{
			// The requested height changes based on whether the advanced page is visible or not, it resizes the frame with more height if the
			//advanced page is visible
			if (boxAdvanced.Visible)
			{
				int height;
				if (switchTable != null)
				{
					height = 720 + switchTable.Allocation.Height;
				}
				else
				{
					height = 715;
				}

				// More height if way below min is showing
				if (lblWarn2.Visible)
					height += 30;

				if (lblWarn1.Visible)
					height += 30;

				Parent.Parent.Parent.Parent.HeightRequest = height;
			}
			else
				Parent.Parent.Parent.Parent.HeightRequest = 620;
			((Dialog)Parent.Parent.Parent.Parent).Resize(530, Parent.Parent.Parent.Parent.HeightRequest);
		}
		/// <summary>
		/// Flips the advanced box, keeps the button label in step with it (SetState relies on the
		/// label), then resizes the dialog for the new height.
		/// </summary>
		void OnAdvanceClicked(object sender, EventArgs e)
		{
			// Hide advanced settings if shown
			boxAdvanced.Visible = !boxAdvanced.Visible;
			if (boxAdvanced.Visible)
			{
				btnAdvance.Label = "Hide Advanced Options";
			}
			else
			{
				btnAdvance.Label = "Show Advanced Options";
			}

			Resize();
		}

		void OnChkHSMClicked(object sender, EventArgs e)
		{
			// BackupReferences is only applicable if HSM is enabled
			chkBackRef.Sensitive = chkHSM.Active;
		}

		/// <summary>
		/// Shared by both window spinners, spinMonthEnds and the rbRollupKeepX group. GTK's
		/// SetRange pulls a value below the new minimum up to it. For example, raising the minimum
		/// to 25 makes the range 26–999 and moves a value of 20 to 26.
		/// </summary>
		void spinMonthEnds_ValueChanged(object sender, EventArgs e)
		{
			spinRollupWhen.SetRange(spinWindowMin.Value + 1, 999);

			if (spinWindowMin.Value > spinRollupWhen.Value)
				spinRollupWhen.Value = spinWindowMin.Value;

			SetState();
		}
		void OnRollupWindowToggled(object sender, EventArgs e)
		{
			SetState();
		}

		public override void ValidateProperties()
		{
		}

		/// <summary>
		/// The one place that derives all dependent widget state and summary text from the current
		/// selections. Every change handler ends here.
		/// </summary>
		public void SetState()
		{
			// Warning label is only shown if the user wants to keep all roll-ups
			lblWarn1.Visible = rbRollupKeepAll.Active;

			spinWindowMin.Sensitive = rbRollupWindow.Active;
			spinRollupWhen.Sensitive = rbRollupWindow.Active;
			// Example: keep 10 and roll up at 14 gives a gap of 4, which shows the warning. At 20
			// the gap is 10 and the warning is hidden.
			lblWarn2.Visible = rbRollupWindow.Active && (spinRollupWhen.Value - spinWindowMin.Value <= 5);

			// Example in window mode with values 20 and 10: "When 20 backups are available, a
			// roll-up will decrease the number of backups to 10. Thereafter a roll-up will occur
			// after every 10 backups."
			StringBuilder sb = new StringBuilder("<b>Roll-up Summary:</b> ", 100);
			if (rbRollupMonthly.Active)
				sb.Append("A roll-up will take place once backups for a complete calendar month are available.");
			else
				sb.Append(string.Format("When <b>{0}</b> backups are available, a roll-up will decrease the number of backups to " +
					"<b>{1}</b>. Thereafter a roll-up will occur after every <b>{2}</b> backups.",
					spinRollupWhen.Value, spinWindowMin.Value, (spinRollupWhen.Value - spinWindowMin.Value)));
			if (rbRollupKeepAll.Active)
			{
				sb.Append(" All roll-ups will be stored.");
				// The mirror "same as above" option echoes whichever main retention choice is
				// active, here keep all.
				rbMirrorKeepSameAsSS.Label = string.Format("Keep all roll-ups on MirrorServer (same as above)");
			}
			else
			{
				// For example, keeping 3 roll-ups gives "Keep 3 roll-ups on MirrorServer (same as
				// above)".
				rbMirrorKeepSameAsSS.Label = string.Format("Keep {0} roll-ups on MirrorServer (same as above)", spinMonthEnds.Value);
				if (rbRollupMonthly.Active)
					sb.Append(string.Format(" A maximum of <b>{0}</b> roll-ups will be stored with the latest month's online backups.", spinMonthEnds.Value));
				else
					sb.Append(string.Format(" A maximum of <b>{0}</b> roll-ups will be stored.", spinMonthEnds.Value));

			}

			if (lblSummary.Text != sb.ToString())
			{
				// Update the text depending on selections
				lblSummary.Markup = sb.ToString();

				// This call is needed as the amount of text has changed on the label, creating a new layout to fit the displayed label
				QueueResize();
			}

			// BackupReferences is only applicable if HSM is enabled
			chkBackRef.Sensitive = chkHSM.Active;

			// Re-applies the advanced box's visibility from the button label, so the box matches
			// the label whenever SetState runs.
			boxAdvanced.Visible = btnAdvance.Label.StartsWith("Hide");
			// Greyed out Spinner if the keep x is not toggled
			spinMirrorMonthEnds.Sensitive = rbMirrorKeepX.Active;
		}
	}
}
