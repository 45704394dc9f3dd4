/*
 * Wizard step that lists the templates of the category stored under CATEGORY, and the chosen
 * ReportTemplate is stored under TEMPLATE. Each row keeps the template's name for display and the
 * template object itself, so the choice is read back without a name lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ReportServerInterop;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.reportsview
{
    public class ReportPage : WizardPage
    {
        private static readonly string stepDescription = ResMan.GetString("SelectReportStepDesc");
        private static readonly string stepName = ResMan.GetString("SelectReportStepName");
        private const string step = "ReportPage";
        /// <summary>
        /// Column 0 is the displayed name, and column 1 is the ReportTemplate it stands for.
        /// </summary>
        private ListStore entries;        
        private ComboBox reportCombo;

        public ReportPage(Wizard wizard)
            : base(step, stepName, stepDescription, wizard)
        {
        }

        public override void InitializeComponent()
        {
            Frame schFrame = new Frame(ResMan.GetString("ReportTemplateFrameTitle")) { BorderWidth = 3 };
            Alignment schAlign = new Alignment(0, 0, 0, 0);
            HBox schPanel = new HBox { BorderWidth = 10 };

            Label repLbl = new Label(ResMan.GetString("ReportTemplateLabel"));
            schPanel.PackStart(repLbl, false, false, 5);

            entries = new ListStore(typeof(string), typeof(ReportTemplate));
            reportCombo = new ComboBox(entries);

            CellRendererText text = new CellRendererText();
            reportCombo.PackStart(text, true);
            reportCombo.AddAttribute(text, "text", 0);

            schPanel.PackStart(reportCombo, true, false, 5);
            schAlign.Add(schPanel);
            schFrame.Add(schAlign);

            PackStart(schFrame, false, false, 0);
        }

        public override void UpdateComponent()
        {
            ReportCategory cat = WizardSettings["CATEGORY"] as ReportCategory;
            if (null != cat)
            {
                // The list is rebuilt on every visit, so going back and picking another category
                // shows that category's templates.
                entries.Clear();
                foreach (ReportTemplate template in cat.Templates)
                {
                    entries.AppendValues(template.Name, template);
                }
            }

            ReportTemplate retemplate = WizardSettings["TEMPLATE"] as ReportTemplate;
            if (null != retemplate)
            {
                // i counts rows to turn the matching name into the combo's Active index; the first
                // row whose name equals the stored template is selected.
                int i = 0;
                foreach (object[] o in entries)
                {
                    string t = o[0] as string;
                    if (null != t && t.Equals(retemplate.Name))
                    {
                        reportCombo.Active = i;
                        return;
                    }
                    i++;
                }
            }
        }

        public override void DoBeforeNext(CancelEventArgs args)
        {
            TreeIter activeIter;
            reportCombo.GetActiveIter(out activeIter);
            // An iterator equal to TreeIter.Zero is taken to mean that no row is active.
            if (activeIter.Equals(TreeIter.Zero))
            {
                DialogUtils.ShowErrorDialog(wizard, ResMan.GetString("ReportTemplatePrompt"));
                args.Cancel = true;
                return;
            }
            var template = reportCombo.Model.GetValue(activeIter, 1) as ReportTemplate;
            // TEMPLATE is replaced only when the row actually holds a template.
            if (null != template)
            {
                if (WizardSettings.ContainsKey("TEMPLATE"))
                {
                    WizardSettings.Remove("TEMPLATE");
                }
                WizardSettings.Add("TEMPLATE", template);
            }
        }

        public override void DoBeforeBack(CancelEventArgs args)
        {
        }
    }
}
