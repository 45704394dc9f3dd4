/*
 * Backs a wizard page that asks for a collection name and a storage limit, either automatic or a
 * set number of GB. MaxTotal may be set before or after InitializeComponent builds the widgets, so
 * the getters and the setter fall back to fields or defaults while widgets are null. The
 * _isInitialised flag keeps value changes made by code from switching the radio choice to the
 * limited option.
 */
using System;

using com.garmevan.console.guiutil;

using Gtk;

namespace com.garmevan.console.accountsview
{
	public class AddCollectionDetailsPage : WizardPage
	{
		private const string step = "AddCollectionDetailsPage";
		private static readonly string stepDescription = ResMan.GetString("Add_New_Collection");
		private static readonly string stepName = ResMan.GetString("Add_Collection");

		/// <summary>
		/// Entry for text to be specified.
		/// </summary>
		private Entry _collectionName;
		private RadioButton _storageLimitAutomatic;
		private RadioButton _storageLimitNotAutomatic;
		private SpinButton _storageLimitSize;
		private int _maxTotal;
		/// <summary>
		/// Stays false while code, rather than the user, changes the spin button, so
		/// OnStorageLimitSizeChanged leaves the radio buttons alone.
		/// </summary>
		private bool _isInitialised;

		public int MaxTotal
		{
			// Before the widgets exist, this returns the stored field.
			get => _storageLimitSize?.ValueAsInt ?? _maxTotal;
			set
			{
				_maxTotal = value;
				// Clamps to at least 1; for example, 0 or -5 become 1, which also serves as the
				// spin button's upper bound.
				if (_maxTotal < 1)
					_maxTotal = 1;

				if (_storageLimitSize == null)
					return;

				// Saves and then restores the flag, so this change does not select the limited
				// option.
				bool wasInitialised = _isInitialised;
				_isInitialised = false;
				// Small maxima also move the current value to the maximum; for example, a value of
				// 4 sets both the value and the upper bound to 4.
				if (value < 10)
					_storageLimitSize.Value = _maxTotal;

				_storageLimitSize.SetRange(1, _maxTotal);
				_isInitialised = wasInitialised;
			}
		}

		public string CollectionName
		{
			get => _collectionName.Text;
		}

		public bool IsAutomatic
		{
			// Reports automatic until the widgets have been built.
			get => _storageLimitAutomatic?.Active ?? true;
		}

		public AddCollectionDetailsPage(Wizard wizard) : base(step, stepName, stepDescription, wizard)
		{

		}

		#region GuiWidget implementation

		/// <summary>
		/// The spin button's initial value of 10 is set while _isInitialised is still false, so
		/// building the page leaves the automatic option selected.
		/// </summary>
		public override void InitializeComponent()
		{
			// Main frame
			Frame mainHbox = new Frame(ResMan.GetString("Add_New_Collection"))
			{
				BorderWidth = 3
			};

			// Main HBox
			HBox mainInnerHbox = new HBox { BorderWidth = 10 };
			// Layout table
			Table table = new Table(8, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };

			#region Left-hand Column of widgets

			mainInnerHbox.PackStart(table, true, true, 0);

			//Name:
			Label label = new Label(ResMan.GetString("Name"));
			label.SetAlignment(0f, 0f);
			table.Attach(label, 0, 1, 0, 1);

			// Name Entry
			_collectionName = new Entry();
			_collectionName.Changed += OnCollectionNameEntryChanged;
			_collectionName.ActivatesDefault = true;
			_collectionName.Text = string.Empty;
			_collectionName.MaxLength = 100;
			table.Attach(_collectionName, 1, 2, 0, 1);

			//Storage_Limit
			label = new Label(ResMan.GetString("Storage_Limit"));
			label.SetAlignment(0f, 0f);
			table.Attach(label, 0, 1, 2, 3);

			// Storage_Limit - Automatic
			_storageLimitAutomatic = new RadioButton(ResMan.GetString("Automatic"));
			table.Attach(_storageLimitAutomatic, 1, 2, 2, 3);

			//Storage is limited by the SP Activation
			label = new Label(ResMan.GetString("Storage_is_limited_by_the_SP_Activation"));
			label.SetAlignment(0f, 0f);
			table.Attach(label, 1, 2, 3, 4);

			// Storage_Limit - Not Automatic
			_storageLimitNotAutomatic = new RadioButton(_storageLimitAutomatic, ResMan.GetString("Limited_to"));

			_storageLimitSize = new SpinButton(1, _maxTotal, 1);
			_storageLimitSize.ValueChanged += OnStorageLimitSizeChanged;
			_storageLimitSize.Value = 10;

			label = new Label("GB")
			{
				Justify = Justification.Center
			};
			label.SetAlignment(0.0f, 0.5f);

			HBox h = new HBox(false, 5);
			h.PackStart(_storageLimitNotAutomatic, false, false, 0);
			h.PackStart(_storageLimitSize, false, false, 0);
			h.PackEnd(label);
			table.Attach(h, 1, 2, 4, 5);

			#endregion Left-hand Column of widgets

			mainHbox.Add(mainInnerHbox);
			PackStart(mainHbox, false, false, 0);

			Shown += (sender, args) => _collectionName.GrabFocus();
			_isInitialised = true;
		}

		private void OnStorageLimitSizeChanged(object sender, EventArgs e)
		{
			// Keeps the field in step with the user's value, so MaxTotal tracks the spin button
			// from this point on.
			_maxTotal = _storageLimitSize.ValueAsInt;
			if (_isInitialised)
				_storageLimitNotAutomatic.Active = true;
		}

		private void OnCollectionNameEntryChanged(object sender, EventArgs e)
		{
			string s = AccountUtils.FilterAccountNameChars(_collectionName.Text);
			// Filtering only removes characters, so the strings differ only if something was
			// removed; assigning Text raises Changed again, and that second pass finds nothing to
			// remove and stops.
			if (!string.Equals(s, _collectionName.Text, StringComparison.InvariantCultureIgnoreCase))
				_collectionName.Text = s;
			
			// The action area is enabled only once the name holds a non-whitespace character.
			SetActionAreaState(ValidatePage());
		}

		#endregion

		#region WizardPage implementation

		protected override bool ValidatePage()
		{
			return _collectionName != null && !string.IsNullOrWhiteSpace(_collectionName.Text);
		}

		#endregion
	}
}
