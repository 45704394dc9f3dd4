/*
 * Implements a wizard step that collects report delivery instructions, together with the modal
 * dialogs used to create or edit each one. The page keeps a three-column ListStore (type name,
 * summary text, instruction object). UpdateComponent fills it from WizardSettings["DELIVERY"], and
 * the Add, Remove and Properties buttons change it through AddChangeDeliveryProperties.
 * DoBeforeNext refuses to advance with an empty list, then rebuilds a ReportDelivery from the rows
 * and stores it back under "DELIVERY". Each dialog first fills its fields with
 * InitializeDeliveryState, then Run blocks until OK passes ValidInputs or Cancel is pressed, and
 * on OK GetDeliveryInstruction writes the fields into the existing instruction or into a new one.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Gtk;
using Container = Gtk.Container;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
    public class ReportDeliveryPage : WizardPage
    {
        private const string step = "ReportDeliveryPage";

        /// <summary>
        /// Resolved once, when the type is first used, so a later change of resource strings does
        /// not reach this value.
        /// </summary>
        private static readonly string stepDescription =
            ResMan.GetString("ReportDeliveryStepDesc");

        private static readonly string stepName =
            ResMan.GetString("ReportDeliveryStepName");

        private Button addBtn;
        /// <summary>
        /// Null until UpdateComponent finds a ReportDelivery in the settings or DoBeforeNext
        /// creates one.
        /// </summary>
        private ReportDelivery delivery;
        /// <summary>
        /// Columns are 0 = enum member name, 1 = summary from ReportUtils.DeliveryText, 2 = the
        /// DeliveryInstruction itself; OnPropertiesBtnClicked parses column 0 back into the enum.
        /// </summary>
        private ListStore delivStore;
        private TreeView delivTree;

        public ReportDeliveryPage(Wizard wizard)
            : base(step, stepName, stepDescription, wizard)
        {
        }

        /// <summary>
        /// Must run before UpdateComponent or DoBeforeNext, because delivStore and delivTree are
        /// only created inside BuildListBox.
        /// </summary>
        public override void InitializeComponent()
        {
            // add heading description label
            var frame = new Frame(ResMan.GetString("ReportDeliveryFrameTitle")) {BorderWidth = 3};

            var alignment = new Alignment(0.0F, 0.0F, 1.0F, 0.0F);

            var hBox = new HBox(false, 5) {BorderWidth = 3};

            Container listBox = BuildListBox();
            hBox.PackStart(listBox, true, true, 0);

            Container buttonBox = BuildButtonBox();
            hBox.PackStart(buttonBox, false, false, 0);

            alignment.Add(hBox);
            frame.Add(alignment);

            PackStart(frame, false, false, 0);
        }

        public override void UpdateComponent()
        {
            // The as cast yields null when the key is missing or holds another type, and in that
            // case the current rows are left untouched.
            delivery = WizardSettings["DELIVERY"] as ReportDelivery;
            if (delivery != null)
            {
                // Clearing first keeps repeated calls from duplicating rows.
                delivStore.Clear();
                foreach (DeliveryInstruction di in delivery.Instructions)
                {
                    // Gives the member name, for example "EMAIL_DELIVERY", or null for a value
                    // that is not a defined member.
                    var delivName = Enum.GetName(typeof(ReportDeliveryEnum), di.DeliveryType);
                    var description = ReportUtils.DeliveryText(di);
                    delivStore.AppendValues(delivName, description, di);
                }
            }
        }

        public override void DoBeforeNext(CancelEventArgs args)
        {
            // With no rows, navigation is cancelled and a warning is shown, so the settings never
            // receive an empty delivery.
            if (delivStore.IterNChildren() == 0)
            {
                args.Cancel = true;
                DialogUtils.ShowErrorDialog(wizard, ResMan.GetString("ReportDeliveryWarning"));
                return;
            }

            // The key is removed first because Hashtable.Add throws when the key already exists.
            if (WizardSettings.ContainsKey("DELIVERY"))
                WizardSettings.Remove("DELIVERY");
            if (delivery == null)
                delivery = new ReportDelivery();
            // The store is authoritative: the delivery is emptied and rebuilt from the rows in
            // their displayed order, including instructions that were edited in place.
            delivery.Clear();

            // Each row is enumerated as its array of column values, so index 2 is the instruction
            // object.
            foreach (object[] row in delivStore)
            {
                delivery.AddInstruction(row[2] as DeliveryInstruction);
            }
            WizardSettings.Add("DELIVERY", delivery);
        }

        public override void DoBeforeBack(CancelEventArgs args)
        {
        }

        private Container BuildListBox()
        {
            var vBox = new VBox();
            delivStore = new ListStore(typeof(string), typeof(string), typeof(DeliveryInstruction));
            // Typing into the tree does not start an interactive search.
            delivTree = new A5TreeView(delivStore) {EnableSearch = false};
            var typeRenderer = new CellRendererText();
            var typeColumn = new TreeViewColumn(ResMan.GetString("DeliveryTypeColumn"),
                                                typeRenderer,
                                                "text", 0);
            delivTree.AppendColumn(typeColumn);

            var summaryRenderer = new CellRendererText();
            var summaryColumn = new TreeViewColumn(ResMan.GetString("DeliveryInstrSummaryColumn"),
                                                   summaryRenderer,
                                                   "text", 1);

            delivTree.AppendColumn(summaryColumn);
            vBox.PackStart(delivTree);

            var scroller = new ScrolledWindow() {ShadowType = ShadowType.In};
            scroller.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            // The VBox cannot scroll by itself, so it is wrapped in a viewport inside the scrolled
            // window.
            scroller.AddWithViewport(vBox);
            return scroller;
        }

        private Container BuildButtonBox()
        {
            var csAlignment = new Alignment(0.0F, 0.0F, 1.0F, 0.0F);
            var vBox = new VBox(false, 10);

            // Only the Add button is kept in a field; Remove and Properties stay reachable solely
            // through their handlers.
            addBtn = new Button(new Label(ResMan.GetString("DeliveryAddLabel")));
            var removeBtn = new Button(new Label(ResMan.GetString("DeliveryRemoveLabel")));
            var propertiesBtn = new Button(new Label(ResMan.GetString("DeliveryPropsLabel")));

            vBox.PackStart(addBtn, false, false, 0);
            vBox.PackStart(removeBtn, false, false, 0);
            vBox.PackStart(propertiesBtn, false, false, 0);

            addBtn.Clicked += OnAddBtnClicked;
            removeBtn.Clicked += OnRemoveBtnClicked;
            propertiesBtn.Clicked += OnPropertiesBtnClicked;

            csAlignment.Add(vBox);
            return csAlignment;
        }

        /// <summary>
        /// Opens the dialog that matches delivEnum and returns the dialog's instruction when the
        /// user confirms with OK; otherwise it returns the argument unchanged, which is null for a
        /// new entry that was cancelled. Types other than email and FTP throw
        /// InvalidOperationException.
        /// </summary>
        private DeliveryInstruction AddChangeDeliveryProperties(ReportDeliveryEnum delivEnum,
                                                                DeliveryInstruction instruction)
        {
            switch (delivEnum)
            {
                case ReportDeliveryEnum.EMAIL_DELIVERY:
                    using (ReportDeliveryDialog dialog = new EmailDeliveryDialog(ResMan.GetString("EmailReportDelivTitle"),
                                                                                  Toplevel as Window,
                                                                                  WizardSettings,
                                                                                  instruction))
                    {
                        // Fields are filled before Run, so the dialog opens with the existing or
                        // remembered values.
                        dialog.InitializeDeliveryState();
                        try
                        {
                            // Run blocks until Respond is called; Ok is only sent after
                            // ValidInputs succeeds.
                            int response = dialog.Run();
                            if (response == (int) ResponseType.Ok)
                                instruction = dialog.GetDeliveryInstruction();
                        }
                        finally
                        {
                            // Destroy runs in finally, so the window closes even if reading the
                            // instruction throws; the using block then disposes it.
                            dialog.Destroy();
                        }
                    }
                    break;
                case ReportDeliveryEnum.FTP_DELIVERY:
                    using (ReportDeliveryDialog dialog = new FTPDeliveryDialog(ResMan.GetString("FTPReportDelivTitle"),
                                                                               Toplevel as Window,
                                                                               WizardSettings,
                                                                               instruction))
                    {
                        dialog.InitializeDeliveryState();
                        try
                        {
                            int response = dialog.Run();
                            if (response == (int) ResponseType.Ok)
                                instruction = dialog.GetDeliveryInstruction();
                        }
                        finally
                        {
                            dialog.Destroy();
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException(ResMan.GetString("UnknownDeliveryType"));
            }
            return instruction;
        }

        private void OnAddBtnClicked(object sender, EventArgs e)
        {
            // get delivery type
            var delivEnum = ReportDeliveryEnum.EMAIL_DELIVERY; // email selected by default
            // Passing null makes the dialog create a new instruction; a cancelled dialog returns
            // null and no row is added.
            DeliveryInstruction instruction = AddChangeDeliveryProperties(delivEnum, null);
            if (instruction == null) return;

            var delivName = Enum.GetName(typeof(ReportDeliveryEnum), instruction.DeliveryType);
            var description = ReportUtils.DeliveryText(instruction);
            delivStore.AppendValues(delivName, description, instruction);
        }

        private void OnRemoveBtnClicked(object sender, EventArgs e)
        {
            TreeModel selModel;
            TreeIter iter;

            if (delivTree.Selection.GetSelected(out selModel, out iter))
            {
                // The instruction is also dropped from the cached delivery, although DoBeforeNext
                // rebuilds that list from the store in any case.
                var instruction = delivStore.GetValue(iter, 2) as DeliveryInstruction;
                if (instruction != null && delivery != null)
                    delivery.RemoveInstruction(instruction);
                delivStore.Remove(ref iter);
            }
        }

        private void OnPropertiesBtnClicked(object sender, EventArgs e)
        {
            TreeModel selModel;
            TreeIter iter;

            if (delivTree.Selection.GetSelected(out selModel, out iter))
            {
                var delivName = delivStore.GetValue(iter, 0) as string;
                if (delivName != null)
                {
                    // Converts the name stored in column 0 back into the enum value that picks the
                    // dialog.
                    var delivEnum = (ReportDeliveryEnum) Enum.Parse(typeof(ReportDeliveryEnum), delivName);
                    var instruction = delivStore.GetValue(iter, 2) as DeliveryInstruction;
                    // The return value is not needed: on OK the dialog writes into this same
                    // instruction object, and on Cancel the object stays unchanged, so the row is
                    // refreshed from it either way.
                    AddChangeDeliveryProperties(delivEnum, instruction);
                    // Holds back child-property notifications while the three columns of the row
                    // are rewritten.
                    delivTree.FreezeChildNotify();
                    if (instruction != null)
                    {
                        delivName = Enum.GetName(typeof(ReportDeliveryEnum), instruction.DeliveryType);
                        var description = ReportUtils.DeliveryText(instruction);
                        delivStore.SetValue(iter, 0, delivName);
                        delivStore.SetValue(iter, 1, description);
                        delivStore.SetValue(iter, 2, instruction);
                    }
                }
                delivTree.ThawChildNotify();
                delivTree.ShowAll();
            }
        }
    }

    #region ReportDeliveryDialog

    /// <summary>
    /// Shared base for the delivery dialogs: it adds the OK and Cancel buttons and leaves
    /// validation, field loading and result building to the subclasses.
    /// </summary>
    public abstract class ReportDeliveryDialog : SaveLayoutDialog
    {
        protected DeliveryInstruction instruction;
        protected Button okBtn;

        /// <summary>
        /// Lets subclasses read other wizard values; the email dialog takes its default subject
        /// from "DESCRIPTION".
        /// </summary>
        protected Hashtable wizardSettings;

        protected ReportDeliveryDialog(string title, Window parent, Hashtable wizardSettings, DeliveryInstruction instruction)
            : base(title, parent)
        {
            this.wizardSettings = wizardSettings;
            this.instruction = instruction;

            // CanDefault must be set for the button to become the dialog's default widget a few
            // lines below.
            okBtn = new Button(Stock.Ok) {CanDefault = true};
            okBtn.Clicked += OnOkButtonClicked;
            var cancelBtn = new Button(Stock.Cancel);
            cancelBtn.Clicked += OnCancelButtonClicked;

            // PackEnd fills from the right, so OK, packed first, sits at the far right with Cancel
            // to its left.
            ActionArea.PackEnd(okBtn);
            ActionArea.PackEnd(cancelBtn);

            DefaultResponse = ResponseType.Ok;
            Default = okBtn;
        }

        public abstract bool ValidInputs();

        public abstract void InitializeDeliveryState();

        public abstract DeliveryInstruction GetDeliveryInstruction();

        /// <summary>
        /// When validation fails the dialog stays open; ValidInputs shows any error message itself.
        /// </summary>
        private void OnOkButtonClicked(object sender, EventArgs e)
        {
            if (ValidInputs())
                Respond(ResponseType.Ok);
        }

        private void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Respond(ResponseType.Cancel);
        }
    }

    #endregion

    #region EmailDeliveryDialog

    /// <summary>
    /// Collects sender, recipients, Cc, subject and body for an EmailReportDelivery.
    /// </summary>
    public class EmailDeliveryDialog : ReportDeliveryDialog
    {
        private readonly TextView bodyTxt;
        private readonly Entry ccTxt;
        private readonly Entry fromTxt;
        private readonly Entry subjectTxt;
        private readonly Entry toTxt;

        public EmailDeliveryDialog(string title, Window parent, Hashtable wizardSettings,
                                   DeliveryInstruction instruction)
            : base(title, parent, wizardSettings, instruction)
        {
            // build controls controls
            var table = new Table(5, 2, false) {BorderWidth = 5, RowSpacing = 5, ColumnSpacing = 5};

            var label = new Label(ResMan.GetString("EmailFromLabel"));
            fromTxt = new Entry();
            table.Attach(label, 0, 1, 0, 1);
            table.Attach(fromTxt, 1, 2, 0, 1);

            label = new Label(ResMan.GetString("EmailToLabel"));
            toTxt = new Entry();
            table.Attach(label, 0, 1, 1, 2);
            table.Attach(toTxt, 1, 2, 1, 2);

            label = new Label(ResMan.GetString("EmailCcLabel"));
            ccTxt = new Entry();
            table.Attach(label, 0, 1, 2, 3);
            table.Attach(ccTxt, 1, 2, 2, 3);

            label = new Label(ResMan.GetString("EmailSubjectLabel"));
            subjectTxt = new Entry();
            table.Attach(label, 0, 1, 3, 4);
            table.Attach(subjectTxt, 1, 2, 3, 4);

            label = new Label(ResMan.GetString("EmailBodyLabel"));
            bodyTxt = new TextView();
            var scroller = new ScrolledWindow {ShadowType = ShadowType.In};
            scroller.Add(bodyTxt);
            table.Attach(label, 0, 1, 4, 5);
            table.Attach(scroller, 1, 2, 4, 5);

            var frame = new Frame(ResMan.GetString("EmailDeliveryOptionsLabel")) {BorderWidth = 10};
            frame.Add(table);
            // Expands with the dialog but does not fill the space, with 10 pixels of padding.
            VBox.PackStart(frame, true, false, 10);

            // user defaults set size
            if (!AppSettings.IsLayoutStored(this))
                SetDefaultSize(360, 180);
        }

        /// <summary>
        /// A new entry starts from the last saved addresses when that option is enabled, and takes
        /// the report description as its subject. An existing email instruction is copied into the
        /// fields as it is.
        /// </summary>
        public override void InitializeDeliveryState()
        {
            if (instruction == null)
            {
                if (AppSettings.Instance.reportLastEmailSave)
                {
                    if (AppSettings.Instance.reportLastEmailFrom != null)
                        fromTxt.Text = AppSettings.Instance.reportLastEmailFrom;
                    if (AppSettings.Instance.reportLastEmailTo != null)
                        toTxt.Text = FormatEmail(AppSettings.Instance.reportLastEmailTo);
                    if (AppSettings.Instance.reportLastEmailCc != null)
                        ccTxt.Text = FormatEmail(AppSettings.Instance.reportLastEmailCc);
                }

                // take report description as the default subject
                var description = wizardSettings["DESCRIPTION"] as string;
                subjectTxt.Text = description ?? String.Empty;
                bodyTxt.Buffer.Text = String.Empty;
                return;
            }

            // If the instruction is not an EmailReportDelivery, every field stays blank.
            var eInstruction = instruction as EmailReportDelivery;
            if (eInstruction != null)
            {
                fromTxt.Text = eInstruction.From;
                toTxt.Text = FormatEmail(eInstruction.To);
                ccTxt.Text = FormatEmail(eInstruction.Cc);
                subjectTxt.Text = eInstruction.Subject;
                bodyTxt.Buffer.Text = eInstruction.Body;
            }
        }

        /// <summary>
        /// Splits on EmailReportDelivery.EMAIL_TEXT_DELIMS, drops empty pieces and joins the rest
        /// with "; ". For example, the pieces "a", "" and "b" become "a; b".
        /// </summary>
        private static string FormatEmail(string addresses)
        {
            var buffer = new System.Text.StringBuilder();
            var recipients = addresses.Split(EmailReportDelivery.EMAIL_TEXT_DELIMS);
            var count = 0;
            foreach (var r in recipients)
                if (!r.Equals(String.Empty))
                {
                    // The post-increment adds a separator before every recipient except the first.
                    if (count++ > 0)
                        buffer.Append("; ");
                    buffer.Append(r);
                }
            return buffer.ToString();
        }

        public override bool ValidInputs()
        {
            if (fromTxt.Text.Trim().Equals(String.Empty))
            {
                DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailFromWarning"));
                return false;
            }

            // The same separators are used to split the From, To and Cc fields.
            var delims = new[] {',', ';', ':', ' '};
            var fCandidates = fromTxt.Text.Split(delims);
            // The split runs on the untrimmed text, so any separator character, including a
            // trailing space, produces more than one piece and the field is rejected.
            if (fCandidates.Length > 1)
            {
                DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailOnlyOneFromWarning"));
                return false;
            }
            foreach (var c in fCandidates)
            {
                if (!Utils.validEmail(c))
                {
                    DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailInvalidFromWarning"));
                    return false;
                }
            }

            if (toTxt.Text.Trim().Equals(String.Empty))
            {
                DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailToWarning"));
                return false;
            }

            var tCandidates = toTxt.Text.Split(delims);
            foreach (var tc in tCandidates)
                if (!tc.Equals(String.Empty) && !Utils.validEmail(tc))
                {
                    DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailInvalidToWarning"));
                    return false;
                }

            // Cc is optional and is only checked when it contains something other than whitespace.
            if (!ccTxt.Text.Trim().Equals(String.Empty))
            {
                var ccCandidates = ccTxt.Text.Split(delims);
                foreach (var cc in ccCandidates)
                    if (!cc.Equals(String.Empty) && !Utils.validEmail(cc))
                    {
                        DialogUtils.ShowErrorDialog(Toplevel as Window, ResMan.GetString("EmailInvalidCcWarning"));
                        return false;
                    }
            }

            return true;
        }

        /// <summary>
        /// Writes the trimmed field values into the existing instruction, or into a new
        /// EmailReportDelivery when there is none. When last-email saving is enabled, the From, To
        /// and Cc values are also stored in AppSettings, where InitializeDeliveryState picks them
        /// up for the next new entry.
        /// </summary>
        public override DeliveryInstruction GetDeliveryInstruction()
        {
            if (instruction == null)
                instruction = new EmailReportDelivery();

            // An instruction of another type is returned without being changed.
            var emailInstruction = instruction as EmailReportDelivery;
            if (emailInstruction != null)
            {
                emailInstruction.From = fromTxt.Text.Trim();
                emailInstruction.To = EmailReportDelivery.Clean(toTxt.Text.Trim());
                emailInstruction.Cc = EmailReportDelivery.Clean(ccTxt.Text.Trim());
                emailInstruction.Subject = subjectTxt.Text.Trim();
                emailInstruction.Body = bodyTxt.Buffer.Text.Trim();
                if (AppSettings.Instance.reportLastEmailSave)
                {
                    AppSettings.Instance.reportLastEmailFrom = emailInstruction.From;
                    AppSettings.Instance.reportLastEmailTo = emailInstruction.To;
                    AppSettings.Instance.reportLastEmailCc = emailInstruction.Cc;
                }
            }
            return instruction;
        }
    }

    #endregion

    #region FTPDeliveryDialog

    /// <summary>
    /// Collects the target location, user name and password for an FTPReportDelivery.
    /// </summary>
    public class FTPDeliveryDialog : ReportDeliveryDialog
    {
        private readonly Entry passwordTxt;
        private readonly Entry targetTxt;
        private readonly Entry usernameTxt;

        public FTPDeliveryDialog(string title, Window parent, Hashtable wizardSettings,
                                 DeliveryInstruction instruction)
            : base(title, parent, wizardSettings, instruction)
        {
            // build controls controls
            var table = new Table(3, 2, false) {BorderWidth = 5};

            var label = new Label(ResMan.GetString("FtpTargetLocationLabel"));
            targetTxt = new Entry();
            table.Attach(label, 0, 1, 0, 1);
            table.Attach(targetTxt, 1, 2, 0, 1);

            label = new Label(ResMan.GetString("FtpUsernameLabel"));
            usernameTxt = new Entry();
            table.Attach(label, 0, 1, 1, 2);
            table.Attach(usernameTxt, 1, 2, 1, 2);

            label = new Label(ResMan.GetString("FtpPasswordLabel"));
            // Visibility false masks the typed characters.
            passwordTxt = new Entry {Visibility = false};
            table.Attach(label, 0, 1, 2, 3);
            table.Attach(passwordTxt, 1, 2, 2, 3);

            var frame = new Frame(ResMan.GetString("FtpOptionsFrameTitle"));
            frame.Add(table);
            VBox.PackStart(frame, true, false, 10);
        }

        /// <summary>
        /// For a new entry all three fields stay empty.
        /// </summary>
        public override void InitializeDeliveryState()
        {
            if (instruction == null)
                return;

            var eInstruction = instruction as FTPReportDelivery;
            if (eInstruction != null)
            {
                targetTxt.Text = eInstruction.TargetLocation;
                usernameTxt.Text = eInstruction.Username;
                passwordTxt.Text = eInstruction.Password;
            }
        }

        /// <summary>
        /// Only the target is required. Returning false shows no message, so pressing OK with a
        /// blank target simply leaves the dialog open.
        /// </summary>
        public override bool ValidInputs()
        {
            if (targetTxt.Text.Trim().Equals(String.Empty))
                return false;

            return true;
        }

        /// <summary>
        /// Like the email version, it reuses an existing FTP instruction or creates one, and stores
        /// all three values trimmed, the password included.
        /// </summary>
        public override DeliveryInstruction GetDeliveryInstruction()
        {
            if (instruction == null)
                instruction = new FTPReportDelivery();

            var ftpDeliv = instruction as FTPReportDelivery;
            if (ftpDeliv != null)
            {
                ftpDeliv.TargetLocation = targetTxt.Text.Trim();
                ftpDeliv.Username = usernameTxt.Text.Trim();
                ftpDeliv.Password = passwordTxt.Text.Trim();
            }
            return instruction;
        }
    }

    #endregion
}
