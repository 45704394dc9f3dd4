/*
 * Wizard step that shows an input panel for the chosen template's parameters and turns the entered
 * values into a ReportParams list stored under PARAMS. The panel follows TEMPLATE: it is built at
 * setup if a template is already stored, and swapped whenever a different template is stored. The
 * step is left out for templates that have no parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using com.garmevan.console.guiutil;
using ReportServerInterop;
using Gtk;
using Object = System.Object;

namespace com.garmevan.console.reportsview
{
    public class ReportParametersPage : WizardPage
    {
        private static readonly string stepDescription = ResMan.GetString("ReportParamsStepDesc");
        private static readonly string stepName = ResMan.GetString("ReportParamsStepName");
        private const string step = "ReportParametersPage";        
        private ReportRequestParamsPanel panel;
        /// <summary>
        /// The template the current panel was built for, compared by reference in UpdateComponent.
        /// </summary>
        private ReportTemplate panelTemplate;
        private Alignment alignment;
        private ArrayList categories;

        public ReportParametersPage(Wizard wizard, ArrayList categories)
            : base(step, stepName, stepDescription, wizard)
        {
            this.categories = categories;
        }

        /// <summary>
        /// Passes straight through to the current panel.
        /// </summary>
        public string GetValueFor(string paramKey)
        {
            return panel.GetValueFor(paramKey);
        }

        /// <summary>
        /// A panel is built here only if TEMPLATE is already stored; otherwise UpdateComponent
        /// builds it once a template is chosen.
        /// </summary>
        public override void InitializeComponent()
        {
            var s = WizardSettings["TEMPLATE"];
            var template = s as ReportTemplate;
            if (null != template)
            {
                panel = new ReportRequestParamsPanel(template.Params);
                panelTemplate = template;
            }

            Frame categoryFrame = new Frame(" " + stepName + " ") { BorderWidth = 3 };
            alignment = new Alignment(0, 0, 1, 0);
            alignment.Add(panel);
            
            categoryFrame.Add(alignment);            
            PackStart(categoryFrame, false, false, 0);
        }

        public override void UpdateComponent()
        {
            // A template picked after the panel was built gets a panel of its own parameters.
            var template = WizardSettings["TEMPLATE"] as ReportTemplate;
            if (template != null && template != panelTemplate)
            {
                // The old panel is detached before the new one is added, because the alignment
                // holds a single child.
                if (alignment.Child != null)
                    alignment.Remove(alignment.Child);
                panel = new ReportRequestParamsPanel(template.Params);
                panelTemplate = template;
                alignment.Add(panel);
            }
            ReportParams rparams = WizardSettings["PARAMS"] as ReportParams;
            // Saved values are applied only when there is at least one.
            if (null != rparams && ((ArrayList)rparams).Count > 0)
            {
                panel.Update(rparams);
            }
        }

        public override bool ShouldBeShown()
        {
            ReportTemplate o = WizardSettings["TEMPLATE"] as ReportTemplate;
            // The step is hidden when no template is chosen or when the template has zero
            // parameters.
            if (o == null || ((ArrayList)o.Params).Count == 0)
            {
                return false;
            }
            return true;
        }

        public override void DoBeforeNext(CancelEventArgs args)
        {
            // The panel's checks may set Cancel, which stops the step before anything is stored.
            panel.ValidateInputs(args);
            if (args.Cancel)
            {
                return;
            }
            var p = WizardSettings["TEMPLATE"] as ReportTemplate;
            if (null != p)
            {
                ReportParams rparams = p.Params;
                // Fresh copies are built so that the template's own parameter definitions are not
                // written to. Each copy takes Alias, Description, ParamType and Name from the
                // template.
                ReportParams newParams = new ReportParams();
                foreach (ReportParam rp in (ArrayList)rparams)
                {
                    ReportParam rp2 = new ReportParam()
                    {
                        Alias = rp.Alias,
                        Description = rp.Description,
                        ParamType = rp.ParamType,
                        Name = rp.Name
                    };

                    // Values are looked up by upper-cased alias, so alias startDate reads key
                    // STARTDATE; a missing value becomes an empty string.
                    String val = panel.GetValueFor(rp.Alias.ToUpperInvariant()) ?? string.Empty;
                    rp2.Value = val;
                    ((ArrayList)newParams).Add(rp2);
                }

                // Replaces any earlier PARAMS with the new list.
                WizardSettings.Remove("PARAMS");
                WizardSettings.Add("PARAMS", newParams);
            }
        }

        public override void DoBeforeBack(CancelEventArgs args)
        {
        }
    }
}
