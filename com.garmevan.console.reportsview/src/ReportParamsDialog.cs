using System;
using System.ComponentModel;
using Gtk;
using ReportServerInterop;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview {
	/// <summary>
	/// Dialog that asks the user for the parameters of a report request.
	/// </summary>
	public class ReportParamsDialog : SaveLayoutDialog {
		#region Variables
		private readonly ReportRequestParamsPanel panel;
		#endregion

		#region Constructors
		public ReportParamsDialog (string title, Window parent, ReportParams reportParams)
			: base(title, parent) {

			string parameterPrompt = ResMan.GetString("ReportParametersPrompt");

			// The panel owns the inputs; GetValueFor reads from it while the dialog is alive.
			panel = new ReportRequestParamsPanel(parameterPrompt, reportParams);
			VBox.PackStart(panel);
			VBox.ShowAll();
			//setup buttons
			var okBtn = new Button(Stock.Ok) { CanDefault = true };
			var cancelBtn = new Button(Stock.Cancel);
			ActionArea.PackStart(okBtn);
			ActionArea.PackEnd(cancelBtn);
			ActionArea.ShowAll();
			// Pressing Enter responds Ok directly, which does not go through
			// OnParamsOkBtnClicked's validation.
			DefaultResponse = ResponseType.Ok;
			Default = okBtn;

			okBtn.Clicked += OnParamsOkBtnClicked;
			cancelBtn.Clicked += OnParamsCancelBtnClicked;
		}

		#endregion

		#region Event Handlers
		private void OnParamsOkBtnClicked(object sender, EventArgs e) {
			var okBtn = sender as Button;
			if (okBtn != null) {
				var args = new CancelEventArgs();
				// The panel sets Cancel when an input is invalid, which keeps the dialog open.
				panel.ValidateInputs(args);
				if (args.Cancel) {
					return;
				}
				var dlg = okBtn.Toplevel as Dialog;
				if (dlg != null) {
					dlg.Respond(ResponseType.Ok);
				}
			}
		}

		private static void OnParamsCancelBtnClicked(object sender, EventArgs e) {
			var btn = sender as Button;
			if (btn != null) {
				var dlg = btn.Toplevel as Dialog;
				if (dlg != null) {
					dlg.Respond(ResponseType.Cancel);
				}
			}
		}
		#endregion

		/// <summary>
		/// Gets the string value for the alias given i.e. the value that the user
		/// has selected for that alias.
		/// </summary>
		/// <param name="alias">The alias.</param>
		public string GetValueFor (string alias) {
			return panel.GetValueFor(alias);
		}
	}

}
