/*
 * Wizard step where the user picks a report category from a read-only drop-down of category names,
 * and the chosen ReportCategory is stored under CATEGORY. The names are listed in the same order
 * as the categories list, so the selected index maps straight back to its object. When a category
 * is already stored, the drop-down opens on it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using ReportServerInterop;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.reportsview
{
    public class ReportCategoryPage : WizardPage
    {
        private static readonly string stepDescription = ResMan.GetString("SelectCategoryStepDesc");
        private static readonly string stepName = ResMan.GetString("SelectCategoryStepName");
        private const string step = "ReportCategory";
        private readonly ArrayList categories;
        private readonly String[] entries;
        private ComboBoxEntry categoryCombo;

        public ReportCategoryPage(Wizard wizard, ArrayList categories)
            : base(step, stepName, stepDescription, wizard)
        {
            this.categories = categories;
            // entries[i] holds the name of categories[i]; DoBeforeNext relies on this matching
            // order.
            entries = new string[categories.Count];
            int i = 0;
            foreach (ReportCategory cat in categories)
            {
                entries[i] = cat.Name;
                i++;
            }
        }

        /// <summary>
        /// The combo's entry is made read-only, so only a listed name can be chosen.
        /// </summary>
        public override void InitializeComponent()
        {
            Frame schFrame = new Frame(ResMan.GetString("ReportCategoryFrameTitle")) {BorderWidth = 3};
            Alignment schAlign = new Alignment(0, 0, 0, 0);
            HBox schPanel = new HBox {BorderWidth = 10};

            Label repLbl = new Label(ResMan.GetString("ReportCategoryLabel"));
            schPanel.PackStart(repLbl, false, false, 5);

            categoryCombo = new ComboBoxEntry(entries);
            categoryCombo.Entry.IsEditable = false;
            CellRendererText text = new CellRendererText();
            categoryCombo.PackStart(text, false);
            categoryCombo.SetSizeRequest(150, -1);
            schPanel.PackStart(categoryCombo, true, false, 5);
            schAlign.Add(schPanel);
            schFrame.Add(schAlign);

            PackStart(schFrame, false, false, 0);
        }

        public override void UpdateComponent()
        {
            ReportCategory cat = WizardSettings["CATEGORY"] as ReportCategory;
            if (null == cat)
            {
                return;
            }
            // Walks the drop-down's rows and selects the first one whose name equals the stored
            // category; if nothing matches, the selection is left unchanged.
            var cboStore = categoryCombo.Model as ListStore;
            if (null != cboStore)
            {
                TreeIter iter;
                if (cboStore.GetIterFirst(out iter))
                {
                    do
                    {
                        string str = cboStore.GetValue(iter, 0) as string;
                        if (cat.Name.Equals(str))
                        {
                            categoryCombo.SetActiveIter(iter);
                            return;
                        }                        
                    }
                    while (cboStore.IterNext(ref iter));
                }
            }
        }

        public override void DoBeforeNext(CancelEventArgs args)
        {
            int activeIndex = categoryCombo.Active;
            // An index of -1 means nothing is selected, so the step is cancelled with a prompt.
            if (activeIndex == -1)
            {
                DialogUtils.ShowErrorDialog(wizard, ResMan.GetString("ReportCategoryPrompt"));
                args.Cancel = true;
                return;
            }
            // With categories A and B listed, choosing the second row gives index 1 and stores B.
            ReportCategory cat = categories[activeIndex] as ReportCategory;
            // An earlier choice is removed first so the new one replaces it.
            if (WizardSettings.ContainsKey("CATEGORY"))
            {
                WizardSettings.Remove("CATEGORY");
            }
            WizardSettings.Add("CATEGORY", cat);
        }

        public override void DoBeforeBack(CancelEventArgs args)
        {
        }
    }
}
