/*
 * Modal dial-up settings dialog. The constructor builds a framed three-row table holding a
 * connection combo, a username entry and a masked password entry, then shows everything. OK checks
 * the trimmed username and keeps the dialog open with an error when it is empty. Cancel ends Run
 * with a Cancel response.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Gtk;

using com.garmevan.console.guiutil;
using com.garmevan.rpc;

namespace backupagentsview
{
	public class DialupSettingsDialog : BaseDialog
	{
		private Button cancelBtn;
		private ComboBox connectionsCmb;
		private Label connectionsLbl;
		private Button okBtn;
		private Label passwordLbl;
		private Entry passwordTxt;
		private Label usernameLbl;
		private Entry usernameTxt;

		public DialupSettingsDialog(Window owner) : base("Dial-up Settings", owner, DialogFlags.Modal)
		{
			InitDialog();
			ShowAll();
		}

		private void InitDialog()
		{
			Frame frame = new Frame(" Settings ");
			frame.BorderWidth = 10;
			// Three rows by two columns: labels go in column 0 and inputs in column 1, with row n
			// spanning attach rows n to n+1.
			Table table = new Table(3, 2, false);
			table.RowSpacing = 5;
			table.BorderWidth = 5;

			connectionsLbl = new Label("Dial-up connections to use:");
			table.Attach(connectionsLbl, 0, 1, 0, 1);
			connectionsCmb = new ComboBox();
			table.Attach(connectionsCmb, 1, 2, 0, 1);

			usernameLbl = new Label("Dial-up username:");
			table.Attach(usernameLbl, 0, 1, 1, 2);
			usernameTxt = new Entry(20);
			table.Attach(usernameTxt, 1, 2, 1, 2);

			passwordLbl = new Label("Dial-up password:");
			table.Attach(passwordLbl, 0, 1, 2, 3);
			passwordTxt = new Entry(10);
			// Visibility false masks the typed characters.
			passwordTxt.Visibility = false;
			table.Attach(passwordTxt, 1, 2, 2, 3);

			frame.Add(table);
			VBox.PackStart(frame);

			okBtn = new Button("OK");
			okBtn.Clicked += new EventHandler(OkBtnClicked);
			// PackEnd puts the first packed button at the far end, so OK sits rightmost and Cancel
			// to its left.
			ActionArea.PackEnd(okBtn);

			cancelBtn = new Button("Cancel");
			cancelBtn.Clicked += new EventHandler(OnCancelBtnClicked);
			ActionArea.PackEnd(cancelBtn);
		}

		private void OkBtnClicked(object sender, EventArgs e)
		{
			String username = usernameTxt.Text.Trim();
			if (username.Length == 0)
			{
				DialogUtils.ShowErrorDialog(this, "Please specify dial-up username");
				return;
			}
		}

		private void OnCancelBtnClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Cancel);
		}
	}
}
