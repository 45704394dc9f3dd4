/*
 * Modal dialog that asks for one property. In add mode it shows a name entry and a value entry; in
 * edit mode it shows a fixed name label and a value entry. The mode is chosen by whether value is
 * null, so the one-argument constructor always gives add mode and PropertyName returns null in
 * edit mode. OK rejects an empty trimmed name only when the name entry exists.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Gtk;

using com.garmevan.rpc;
using com.garmevan.console.guiutil;
namespace backupagentsview
{
	public class PropertyDialog : SaveLayoutDialog
	{
		private readonly String name;
		private readonly String value;

		private Button cancelBtn;
		private Entry nameTxt;

		private Button okBtn;
		private Entry valueTxt;

		public PropertyDialog(Window owner, string name, string value) : base("Edit property", owner, DialogFlags.Modal)
		{
			this.name = name;
			this.value = value;
			InitDialog();
			ShowAll();
		}

		public PropertyDialog(Window owner) : base("Add property", owner, DialogFlags.Modal)
		{
			InitDialog();
			ShowAll();
		}

		public String PropertyName
		{
			get { return nameTxt == null ? null : nameTxt.Text.Trim(); }
		}

		public String PropertyValue
		{
			// Trimmed, so leading and trailing spaces typed in a value are never returned.
			get { return valueTxt.Text.Trim(); }
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
		private void InitDialog()
		{
			Table table = new Table(1, 2, false);
			table.RowSpacing = 5;
			table.BorderWidth = 5;

			if (value != null)
			{
				Label lbl = new Label(name + " = ");
				// Keeps underscores in the property name from being read as mnemonic markers.
				lbl.UseUnderline = false;
				table.Attach(lbl, 0, 1, 0, 1);
			}
			else
			{
				HBox box = new HBox(false, 0);
				nameTxt = new Entry(name);
				box.PackStart(nameTxt);
				box.PackStart(new Label(" = "));
				table.Attach(box, 0, 1, 0, 1);
			}

			valueTxt = new Entry();
			valueTxt.Text = value;
			table.Attach(valueTxt, 1, 2, 0, 1);

			VBox.PackStart(table);

			okBtn = new Button("OK");
			okBtn.Clicked += OkBtnClicked;
			ActionArea.PackEnd(okBtn);

			cancelBtn = new Button("Cancel");
			cancelBtn.Clicked += OnCancelBtnClicked;
			ActionArea.PackEnd(cancelBtn);
		}

		private void OkBtnClicked(object sender, EventArgs e)
		{
			if ((nameTxt != null) && nameTxt.Text.Trim().Equals(String.Empty))
			{
				DialogUtils.ShowErrorDialog(this, "Please enter a property name");
				return;
			}
			// Respond ends the caller's Run with Ok; the caller reads PropertyName and
			// PropertyValue before destroying the dialog.
			Respond(ResponseType.Ok);
		}

		private void OnCancelBtnClicked(object sender, EventArgs e)
		{
			Respond(ResponseType.Cancel);
		}
	}
}
