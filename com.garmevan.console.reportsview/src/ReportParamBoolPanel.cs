/*
 * Shows a boolean report parameter as one check button inside a horizontal box with 10-pixel
 * spacing. It exchanges the button's state with callers as text.
 */
using System;
using System.ComponentModel;
using Gtk;
using ReportServerInterop;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
	public class ReportParamBoolPanel : ReportParamWidget
	{
		private HBox widget;
		private CheckButton chkButton;

		public ReportParamBoolPanel() 
		{
            widget = new HBox();
            widget.Spacing = 10;
            chkButton = new CheckButton();
            
            widget.PackStart(chkButton);
			}

        public CheckButton BoolEntry
        {
            get { return chkButton; }
        }

        public ReportParam ReportParam
        {
            get; set;
        }

        public Widget GetWidget()
        {
            return widget;
        }

        public string ParamText
        {
            // Convert.ToString gives "True" or "False". bool.Parse accepts either word in any
            // letter case and throws on any other text.
            get { return Convert.ToString(chkButton.Active); }
            set { chkButton.Active = bool.Parse(value); }
        }

        /// <summary>
        /// This method never sets args.Cancel, so this panel never blocks submission.
        /// </summary>
        public void Validate(CancelEventArgs args)
        {
        }
	}
}
