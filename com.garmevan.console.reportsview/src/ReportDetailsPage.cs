/*
 * Wizard step that takes the report's name and description from two text fields, prefilled from
 * NAME and DESCRIPTION. On moving forward it stores the trimmed values back under those keys.
 */
using System;
using System.ComponentModel;
using ReportServerInterop;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.reportsview
{
    public class ReportDetailsPage : WizardPage
    {
        private static readonly string stepDescription = ResMan.GetString("ReportDetailsStepDesc");
        private static readonly string stepName = ResMan.GetString("ReportDetailsStepName");
        private const string step = "ReportDetailsPage";
        private Entry reportDescTxt;
        private Entry reportNameTxt;

        public ReportDetailsPage(Wizard wizard)
            : base(step, stepName, stepDescription, wizard)
        {
        }

        /// <summary>
        /// Reads and writes the text field directly, so InitializeComponent must have created the
        /// field first.
        /// </summary>
        public string ReportName
        {
            set { reportNameTxt.Text = value; }
            get { return reportNameTxt.Text; }
        }

        public string ReportDescription
        {
            set { reportDescTxt.Text = value; }
            get { return reportDescTxt.Text; }
        }

        public override void InitializeComponent()
        {
            
            Frame configFrame = new Frame(ResMan.GetString("ReportDetailsFrameTitle")) { BorderWidth = 3 };
            Alignment alignment = new Alignment(0, 0, 1, 0);
            Table table = new Table(3, 2, false) { BorderWidth = 10, RowSpacing = 5, ColumnSpacing = 5 };
            Label label = new Label(ResMan.GetString("ReportDetailsNameLabel"));
            label.SetAlignment(0, 0.5f);
            table.Attach(label, 0, 1, 0, 1);
            reportNameTxt = new Entry();
            table.Attach(reportNameTxt, 1, 2, 0, 1);
            label = new Label(ResMan.GetString("ReportDetailsDescLabel"));
            label.SetAlignment(0, 0.5f);
            table.Attach(label, 0, 1, 1, 2);
            reportDescTxt = new Entry {WidthRequest = 250};
            table.Attach(reportDescTxt, 1, 2, 1, 2);
            alignment.Add(table);
            configFrame.Add(alignment);
            PackStart(configFrame, false, false, 0);
        }

        public override void UpdateComponent()
        {
            string name = WizardSettings["NAME"] as string;
            // An empty or missing saved value leaves whatever is already in the field.
            if (null != name && !name.Equals(String.Empty))
            {
                reportNameTxt.Text = name;
            }
            string descrp = WizardSettings["DESCRIPTION"] as string;
            if (null != descrp && !descrp.Equals(String.Empty))
            {
                reportDescTxt.Text = descrp;
            }
        }

        public override void DoBeforeNext(CancelEventArgs args)
        {
            // Both values are trimmed: "  Sales  " is stored as "Sales", and a name made only of
            // spaces is rejected.
            String name = reportNameTxt.Text.Trim();
            String descrp = reportDescTxt.Text.Trim();
            if (name.Equals(String.Empty))
            {
                DialogUtils.ShowErrorDialog(wizard, ResMan.GetString("ReportDetailsNamePrompt"));
                args.Cancel = true;
                return;
            }
            
            // The description may be empty. Both keys are replaced rather than stored beside old
            // values.
            WizardSettings.Remove("NAME");
            WizardSettings.Add("NAME", name);
            WizardSettings.Remove("DESCRIPTION");
            WizardSettings.Add("DESCRIPTION", descrp);
        }

        public override void DoBeforeBack(CancelEventArgs args)
        {
        }
    }
}
