/*
 * Shows the first wizard page, where the user picks between a backup group and a backup collection
 * with two radio buttons. Every toggle works out the selected type, raises GroupingTypeChanged
 * only when that type differs from the last one seen, and enables the wizard's actions only once a
 * type is chosen.
 */
using System;
using com.garmevan.console.common;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
    public class SelectGroupingTypePage : WizardPage
    {
        private const string step = "SelectGroupingTypePage";
        private static readonly string stepName = ResMan.GetString("Select_Role");
        private static readonly string stepDescription = null;
        private RadioButton _groupingTypeGroup;
        private RadioButton _groupingTypeCollection;
        private Enums.GroupingType _defaultGroupingType;
        /// <summary>
        /// Starts at Default so that the first real selection always raises the event.
        /// </summary>
        private Enums.GroupingType _lastGroupingType = Enums.GroupingType.Default;

        public event EventHandler GroupingTypeChanged;
        
        public SelectGroupingTypePage(Wizard wizard, Enums.GroupingType DefaultGroupingType = Enums.GroupingType.Group)
            : base(step, stepName, stepDescription, wizard)
        {
            _defaultGroupingType = DefaultGroupingType;
        }
        protected virtual void OnGroupingTypeChanged(EventArgs e)
        {
            EventHandler handler = GroupingTypeChanged;
            if (handler != null) handler(this, e);
        }
        public Enums.GroupingType SelectedGroupType
        {
            get
            {
                // Before InitializeComponent creates the buttons, the page reports Group.
                if (_groupingTypeGroup == null) return Enums.GroupingType.Group;
                return _groupingTypeGroup.Active ? Enums.GroupingType.Group : _groupingTypeCollection.Active ? Enums.GroupingType.GroupOfCollections : Enums.GroupingType.Default;
            }
        }

        /// <summary>
        /// The preset in the closing switch runs after the Toggled handlers are attached, so
        /// choosing a default type here also raises GroupingTypeChanged; Default leaves both
        /// buttons as GTK sets them.
        /// </summary>
        public override void InitializeComponent()
        {
            var frame = new Gtk.Frame(ResMan.GetString("Add_New_Group_or_Collection")) { BorderWidth = 3 };

            var alignment = new Gtk.Alignment(0, 1, 1, 0);
            var hbox2 = new Gtk.HBox();
            hbox2.BorderWidth = 10;

            var detailsTable = new Table(7, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };
            hbox2.PackStart(detailsTable);

            var groupingTypeLabel = new Gtk.Label(ResMan.GetString("Role"));
            groupingTypeLabel.SetAlignment(0, 0);
            detailsTable.Attach(groupingTypeLabel, 0, 1, 0, 1);
            _groupingTypeGroup = new Gtk.RadioButton(ResMan.GetString("Backup_Group"));
            _groupingTypeGroup.Toggled += OnGroupingTypeGroupToggled;
            detailsTable.Attach(_groupingTypeGroup, 1, 2, 0, 1);
            _groupingTypeCollection = new Gtk.RadioButton(_groupingTypeGroup, ResMan.GetString("Backup_Collection"));
            _groupingTypeCollection.Toggled += OnGroupingTypeGroupToggled;
            detailsTable.Attach(_groupingTypeCollection, 1, 2, 1, 2);

            alignment.Add(hbox2);
            frame.Add(alignment);
            PackStart(frame, false, false, 0);
            switch (_defaultGroupingType)
            {
                case Enums.GroupingType.Group:
                    _groupingTypeGroup.Active = true;
                    break;
                case Enums.GroupingType.GroupOfCollections:
                    _groupingTypeCollection.Active = true;
                    break;
                case Enums.GroupingType.Default:
                    break;
            }

        }

        /// <summary>
        /// Both buttons share this handler, and a GTK radio switch toggles both of them, so the
        /// check against _lastGroupingType keeps the event to one per change.
        /// </summary>
        private void OnGroupingTypeGroupToggled(object sender, System.EventArgs e)
        {
            var selectedRadio = Enums.GroupingType.Default;
            if (_groupingTypeCollection.Active)
            {
                selectedRadio = Enums.GroupingType.GroupOfCollections;
            }
            else if (_groupingTypeGroup.Active)
            {
                selectedRadio = Enums.GroupingType.Group;
            }
            if (selectedRadio != _lastGroupingType)
            {
                _lastGroupingType = selectedRadio;
                OnGroupingTypeChanged(e);
            }
            // Runs on every toggle, even when the type did not change.
            SetActionAreaState(ValidatePage());
        }
        protected override bool ValidatePage()
        {
            return SelectedGroupType != Enums.GroupingType.Default;
        }


    }
}
