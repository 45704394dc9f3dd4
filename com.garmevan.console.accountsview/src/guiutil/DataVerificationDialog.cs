/*
 * Collects options for a data verification run: four check boxes, a failure action picked from a
 * combo box, and a target server chosen with two radio buttons. The caller can preset or read the
 * bool properties around running the dialog, then reads FailureAction once it returns. Pressing
 * Start responds Ok.
 */
using Gdk;
using Gtk;
using com.garmevan.console.common;
using System;
using Action = System.Action;
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using AttributeUsageAttribute = System.AttributeUsageAttribute;
using Console = System.Console;
using DateTime = System.DateTime;
using EventArgs = System.EventArgs;
using IDisposable = System.IDisposable;
using Math = System.Math;
using Object = System.Object;
using String = System.String;

namespace com.garmevan.console.guiutil
{
	public class DataVerificationDialog : OkCancelHelpDialog
	{
		readonly CheckButton cbRunToCompletion;
		readonly CheckButton cbCheckPatches;
		readonly CheckButton cbCheckCloudFiles;
		readonly Frame settingsFrame;
		public readonly RadioButton cbRunOnMirror;
		readonly RadioButton cbRunOnSS;
		readonly ComboBox cboAction;
        readonly CheckButton cbCheckCloudFilesExist;

        /// <summary>
        /// Packs two framed tables into the dialog's VBox, Settings first and Target second, and
        /// relabels the OK button "_Start"; the underscore marks the mnemonic key.
        /// </summary>
        public DataVerificationDialog(string title, Gtk.Window parent): base(title, parent)
		{
			WidthRequest = 300;
			TypeHint = WindowTypeHint.Menu;
			m_okBtn.Label = "_Start";

			var table2 = new Table(1, 5, false)
			{
				BorderWidth = 5,
				ColumnSpacing = 10,
				RowSpacing = 5
			};

			var hbox = new HBox();
			cbCheckPatches = new CheckButton("Check Patches");

			hbox.PackStart(cbCheckPatches, false, true, 0);
			table2.Attach(hbox, 0, 1, 0, 1);

			hbox = new HBox();
			cbCheckCloudFiles = new CheckButton("Check Cloud Files");

			hbox.PackStart(cbCheckCloudFiles, false, true, 0);
			table2.Attach(hbox, 0, 1, 1, 2);

			hbox = new HBox();
			cbCheckCloudFilesExist = new CheckButton("Check Cloud Files Exist");

			hbox.PackStart(cbCheckCloudFilesExist, false, true, 0);
			table2.Attach(hbox, 0, 1, 2, 3);

			hbox = new HBox();
			cbRunToCompletion = new CheckButton("Run To Completion");

			hbox.PackStart(cbRunToCompletion, false, true, 0);
			table2.Attach(hbox, 0, 1, 3, 4);

			hbox = new HBox(false, 5);
			cboAction = ComboBox.NewText();
			cboAction.AppendText("None");
			cboAction.AppendText("Quick Integrity Check");
			cboAction.AppendText("Standard Integrity Check");
			cboAction.AppendText("Full Integrity Check");
			// Index 1 makes "Quick Integrity Check" the default failure action.
			cboAction.Active = 1;
			hbox.PackStart(new Label("Failure Action"), false, true, 0);
			hbox.PackStart(cboAction, false, true, 0);
			table2.Attach(hbox, 0, 1, 4, 5);

			settingsFrame = new Frame(" Settings ") { table2 };
			settingsFrame.BorderWidth = 5;
			VBox.PackStart(settingsFrame, false, false, 5);

			var table = new Table(1, 2, false)
			{
				BorderWidth = 5,
				ColumnSpacing = 10,
				RowSpacing = 5
			};

			// Because it is the first button in its group, StorageServer starts active, so
			// RunOnMirror reads false until the user or the caller changes it.
			cbRunOnSS = new RadioButton("StorageServer");

			hbox = new HBox();
			hbox.PackStart(cbRunOnSS, false, true, 0);
			table.Attach(hbox, 0, 1, 0, 1);

			cbRunOnMirror = new RadioButton(cbRunOnSS, "MirrorServer");
			hbox = new HBox();
			hbox.PackStart(cbRunOnMirror, false, true, 0);
			table.Attach(hbox, 0, 1, 1, 2);

			// Assigning the field again means that, after construction, settingsFrame refers to
			// the Target frame; the Settings frame stays packed in the VBox.
			settingsFrame = new Frame(" Target ") { table };
			settingsFrame.BorderWidth = 5;
			VBox.PackStart(settingsFrame, false, false, 5);
		}

		public bool RunToCompletion
		{
			get => cbRunToCompletion.Active;
			set => cbRunToCompletion.Active = value;
		}

		public bool RunOnMirror
		{
			get => cbRunOnMirror.Active;
			set => cbRunOnMirror.Active = value;
		}

		public bool CheckPatches
		{
			get => cbCheckPatches.Active;
			set => cbCheckPatches.Active = value;
		}

		public bool CheckCloudFiles
		{
			get => cbCheckCloudFiles.Active;
			set => cbCheckCloudFiles.Active = value;

		}

		public bool CheckCloudFilesExist
		{
			get => this.cbCheckCloudFilesExist.Active;
			set => this.cbCheckCloudFilesExist.Active = value;
		}

		/// <summary>
		/// Removes the spaces from the chosen label. For example, "Full Integrity Check" becomes
		/// "FullIntegrityCheck", and "None" stays "None".
		/// </summary>
		public string FailureAction => cboAction.ActiveText.Replace(" ", "");

        protected override void OnOkButtonClicked(object sender, EventArgs e)
        {
            // Responding Ok here makes the dialog's run loop return ResponseType.Ok when Start is
            // pressed.
            Respond(ResponseType.Ok);
        }
	}
}
