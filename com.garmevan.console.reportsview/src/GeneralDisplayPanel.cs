/*
 * Shows a ReportsNode's SMTP settings as read-only labels, with a button that asks an outside
 * handler to test them. The outer panel owns the button and forwards its Info property to the
 * nested SmtpSettingsFrame, which rebuilds every label from the node. Setting Info also enables
 * the button only when the node reports that SMTP settings exist. A click invokes
 * TestSmtpSettings, which returns success and fills an error string, and the outcome appears in an
 * info or error dialog.
 */
using System;
using System.Text;
using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
	public class GeneralDisplayPanel : VBox
	{
		private readonly SmtpSettingsFrame smtpFrame;
		private readonly Button testButton;

		public GeneralDisplayPanel(ReportsNode node)
			: base(false, 0)
		{
			smtpFrame = new SmtpSettingsFrame(ResMan.GetString("SmtpTableFrameTitle"), null, node);

			HBox SmtpHBox = new HBox();
			SmtpHBox.PackStart(smtpFrame, false, false, 0);
			PackStart(SmtpHBox, false, false, 0);
			
			testButton = new Button(new Label("Test SMTP Settings"));
			testButton.Clicked += OnTestButtonClicked;
			// The Info assignment below recomputes this same sensitivity, so this check only
			// covers the time before that assignment.
			if (node == null || !node.SmtpSettingsExist)
			{
				testButton.Sensitive = false;
			}

			HBox testHBox = new HBox();
			testHBox.PackStart(testButton, false, false, 0);
			PackStart(testHBox, false, false, 10);

			Info = node;
		}

		public GeneralDisplayPanel()
			: this(null)
		{
		}

		public ReportsNode Info
		{
			get { return smtpFrame.Node; }
			set
			{
				smtpFrame.Node = value;
				testButton.Sensitive = smtpFrame.Node != null && smtpFrame.Node.SmtpSettingsExist;
			}
		}

		public event TestSmtpSettingsHandler TestSmtpSettings;

		private void OnTestButtonClicked(object sender, EventArgs args)
		{
			// With no subscriber, a click does nothing. The handler's out parameter supplies the
			// text inserted into the failure message.
			if (TestSmtpSettings != null)
			{
				string errors;
				if (TestSmtpSettings.Invoke(out errors))
					DialogUtils.ShowInfoDialog((Window)Toplevel, ResMan.GetString("SmtpTestSuccessful"));
				else
					DialogUtils.ShowErrorDialog((Window)Toplevel, string.Format(ResMan.GetString("SmtpTestFailed"), errors));
			}
		}

		public class SmtpSettingsFrame : AlignedLayoutFrame
		{
			private ReportsNode node;

			private Label smtpHostLbl;
			private Label smtpPasswordLbl;
			private Label smtpPortLbl;
			private Table smtpTable;
			private Label smtpSecurityLbl;
			private Label smtpUseAuthLbl;
			private Label smtpUsernameLbl;
			private Label warningLbl;

			public SmtpSettingsFrame(string label, AlignedLayoutFrame prev, ReportsNode node)
				: base(label, prev)
			{
				this.node = node;
				InitComponent();
				Add(smtpTable);
			}

			public ReportsNode Node
			{
				get { return node; }
				// Every set refreshes all the labels, and a null node blanks them.
				set
				{
					node = value;
					if (node != null)
					{
						smtpHostLbl.Text = node.SmtpHost;
						smtpPortLbl.Text = node.SmtpPort;

						// A null or empty host or port shows the warning. Otherwise the warning
						// label goes back to a single space, the text it is created with.
						if (node.SmtpHost == null || node.SmtpHost.Equals(string.Empty) ||
						    node.SmtpPort == null || node.SmtpPort.Equals(string.Empty))
							warningLbl.Text = ResMan.GetString("SmtpSettingsWarningLabel");
						else
							warningLbl.Text = " ";

						smtpSecurityLbl.Text = node.UseSSL ? ResMan.GetString("UseSSLLabel") : "";
						smtpUseAuthLbl.Text = node.Authenticate ? ResMan.GetString("AuthRequiredLabel") : ResMan.GetString("AuthNotRequiredLabel");
						smtpUsernameLbl.Text = node.Username;
						// The password appears as one asterisk per character, so only its length
						// is shown.
						smtpPasswordLbl.Text = new string('*', node.Password.Length);
						// The username and password values are greyed out when authentication is
						// off.
						smtpUsernameLbl.Sensitive = node.Authenticate;
						smtpPasswordLbl.Sensitive = node.Authenticate;
					}
					else
					{
						smtpHostLbl.Text = String.Empty;
						smtpPortLbl.Text = String.Empty;
						warningLbl.Text = " ";
						smtpSecurityLbl.Text = String.Empty;
						smtpUseAuthLbl.Text = String.Empty;
						smtpUsernameLbl.Text = String.Empty;
						smtpPasswordLbl.Text = String.Empty;
					}
				}
			}

			private void InitComponent()
			{
				// Header labels go in column 0 and values in column 1; the warning, security and
				// authentication rows span both columns.
				smtpTable = new Table(6, 2, false) { ColumnSpacing = 10, RowSpacing = 5, BorderWidth = 10 };

				Label smtpHostHdr = NewHeaderLabel(ResMan.GetString("SmtpHostLabel") + " :", 1);
				smtpTable.Attach(smtpHostHdr, 0, 1, 0, 1);
				smtpHostLbl = NewValueLabel("", 0);
				smtpTable.Attach(smtpHostLbl, 1, 2, 0, 1);

				Label smtpPortHdr = NewHeaderLabel(ResMan.GetString("SmtpPortLabel") + " :", 1);
				smtpTable.Attach(smtpPortHdr, 0, 1, 1, 2);
				smtpPortLbl = NewValueLabel("", 0);
				smtpTable.Attach(smtpPortLbl, 1, 2, 1, 2);

				warningLbl = new Label(" ");
				warningLbl.SetAlignment(0f, 0.5f);
				warningLbl.ModifyFg(StateType.Normal, new Gdk.Color(0xFF, 0x00, 0x00));
				smtpTable.Attach(warningLbl, 0, 2, 2, 3);

				smtpSecurityLbl = new Label();
				smtpSecurityLbl.SetAlignment(0f, 0.5f);
				smtpSecurityLbl.Text = node != null && node.Authenticate ? ResMan.GetString("UseSSLLabel") : string.Empty;
				smtpTable.Attach(smtpSecurityLbl, 0, 2, 3, 4);

				smtpUseAuthLbl = new Label();
                smtpUseAuthLbl.SetAlignment(0f, 0.5f);
				smtpUseAuthLbl.Text = node != null && node.Authenticate ? ResMan.GetString("AuthRequiredLabel") : ResMan.GetString("AuthNotRequiredLabel");
				smtpTable.Attach(smtpUseAuthLbl, 0, 2, 4, 5);

				Label smtpUsernameHdr = NewHeaderLabel(ResMan.GetString("SmtpUsernameLabel") + " :", 1);
				smtpTable.Attach(smtpUsernameHdr, 0, 1, 5, 6);
				smtpUsernameLbl = NewValueLabel("", 0);
				smtpTable.Attach(smtpUsernameLbl, 1, 2, 5, 6);

				Label smtpPasswordHdr = NewHeaderLabel(ResMan.GetString("SmtpPasswordLabel") + " :", 1);
				smtpTable.Attach(smtpPasswordHdr, 0, 1, 6, 7);
				smtpPasswordLbl = NewValueLabel("", 0);
				smtpTable.Attach(smtpPasswordLbl, 1, 2, 6, 7);
			}
		}
	}
}
