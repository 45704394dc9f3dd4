/*
 * Lays out a licence page: a title, an instruction line, a sortable multi-select tree with
 * licence, total, assigned and remaining columns, a count label and a row with a spin button and
 * Add, Remove and Unlimited buttons. The widgets are public fields with no click handlers attached
 * here, and every button starts insensitive, so the owning code fills the tree, sets lblLics and
 * the spin range, and wires the buttons. Only a selection change is handled locally, and it
 * enables the spin button. int.MaxValue in the total column marks an unlimited licence.
 */
using CookComputing.XmlRpc;
using Gtk;
using System;
using System.Collections.Generic;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	public class GroupLicencesPage : PropertiesPage
	{
		public Button btnAdd;
		public HBox licsInstructionHBox;
		public TreeView licencesGroupTree;
		public Button btnRemove;
		public Button btnUnlimited;
		public HBox licsAvailHBox;
		public Label lblLics;
		public HBox licsAddHBox;
		public SpinButton spinAdd; 

		public GroupLicencesPage(List<XmlRpcStruct> features) : this(false, 5)
		{
		}

		public GroupLicencesPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
		{
			VBox contentBox = new VBox(false, 5);

		    WrapLabel titleLabel = new WrapLabel
		    {
		        Markup = "<b>Clients &amp; Plugins</b>"
		    };
		    contentBox.PackStart(titleLabel, false, false, 0);

		    licsInstructionHBox = new HBox(false, 5);
			Label label = new Label(@_("Lics_instructions"));
			licsInstructionHBox.PackStart(label, false, false, 0);
			contentBox.PackStart(licsInstructionHBox, false, false, 0);

			ScrolledWindow scrolledWindow = new ScrolledWindow
			{
				ShadowType = ShadowType.EtchedIn
			};

		    licencesGroupTree = new A5TreeView(new ListStore(typeof(string))) {EnableSearch = false};
		    licencesGroupTree.Selection.Changed += OnLicencesTreeActivated;
			// Each column sorts by the same model column it displays.
			licencesGroupTree.AppendColumn(@_("Licence"), new CellRendererText(), "text", 1).SortColumnId = 1;
			TreeViewColumn tvc = licencesGroupTree.AppendColumn( @_("Total"), new CellRendererText(), "text", 2);
			tvc.SortColumnId = 2;
			// The Total cell text is set by OnTotalLicsDraw on each draw, replacing the value from
			// the text attribute.
			tvc.SetCellDataFunc(tvc.CellRenderers[0], new Gtk.TreeCellDataFunc(OnTotalLicsDraw));
			licencesGroupTree.AppendColumn(@_("Assigned"), new CellRendererText(), "text", 3).SortColumnId = 3;
			tvc = licencesGroupTree.AppendColumn(@_("Remaining"), new CellRendererText(), "text", 4);
			tvc.SortColumnId = 4;
			tvc.SetCellDataFunc(tvc.CellRenderers[0], new Gtk.TreeCellDataFunc(OnRemainingLicsDraw));
            licencesGroupTree.Selection.Mode = SelectionMode.Multiple;
			scrolledWindow.Add(licencesGroupTree);
			contentBox.PackStart(scrolledWindow, true, true, 0);

		    Table table = new Table(3, 1, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};
		    lblLics = new Label("0");
			Label label2 = new Label( @_("Lics_are_available"));
			licsAvailHBox = new HBox(false, 5);
			licsAvailHBox.PackStart(lblLics, false, false, 0);
			licsAvailHBox.PackStart(label2, false, false, 0);

			
			// The size group gives the three buttons one common width.
			SizeGroup sizeGroup = new SizeGroup(SizeGroupMode.Horizontal);
            btnAdd = new Button(new Label("Add")) {Sensitive = false};
            sizeGroup.AddWidget(btnAdd);
            btnRemove = new Button(new Label("Remove")) {Sensitive = false};
            sizeGroup.AddWidget(btnRemove);
            btnUnlimited = new Button(new Label("Unlimited")) {Sensitive = false};
            sizeGroup.AddWidget(btnUnlimited);

            spinAdd = new SpinButton(0, 10000, 1);
		    spinAdd.PopulatePopup += PropertiesPage.PopulatePopupHandler;
		    spinAdd.Sensitive = false;
		    // This replaces the 0 to 10000 bounds just given, so the spin holds only 0 until the
		    // owner sets a real range.
		    spinAdd.SetRange(0, 0);
		    Label label4 = new Label("Number of Licences to add or remove");
			licsAddHBox = new HBox(false, 5);
            licsAddHBox.PackStart(label4, false, false, 0);
            licsAddHBox.PackStart(spinAdd, false, false, 0);
            licsAddHBox.PackStart(btnAdd, false, false, 0);
            licsAddHBox.PackStart(btnRemove, false, false, 0);
            licsAddHBox.PackStart(btnUnlimited, false, false, 0);

            table.Attach(licsAvailHBox,0,1,0,1);
		    table.Attach(licsAddHBox, 0, 1, 1, 2);

            contentBox.PackStart(table, false, false, 0);

			PackStart(contentBox);
		}

		/// <summary>
		/// Example: a total of 5 shows "5"; int.MaxValue shows the localized unlimited text instead
		/// of the number.
		/// </summary>
		private static void OnTotalLicsDraw(TreeViewColumn sender, CellRenderer c, TreeModel m, TreeIter i)
		{
			int num = (int)m.GetValue(i, 2);
			((CellRendererText)c).Text = ((num == int.MaxValue) ? @_("UnlimitedLics") : num.ToString());
		}

		/// <summary>
		/// Unlimited is judged from the total in column 2; only a finite total lets the remaining
		/// count from column 4 show, so an unlimited row never shows a remaining number.
		/// </summary>
		private static void OnRemainingLicsDraw(TreeViewColumn sender, CellRenderer c, TreeModel m, TreeIter i)
		{
			int num = (int)m.GetValue(i, 2);
			((CellRendererText)c).Text = ((num == int.MaxValue) ? @_("UnlimitedLics") : ((int)m.GetValue(i, 4)).ToString());
		}


        #region Event handlers
		/// <summary>
		/// Any selection change, even one that clears the selection, makes the spin button
		/// sensitive; nothing here disables it again.
		/// </summary>
		private void OnLicencesTreeActivated(object sender, EventArgs e)
		{
			spinAdd.Sensitive = true;
		}

        #endregion

        public override void ValidateProperties()
		{
		}

		/// <summary>
		/// Removes the renderers from every column, so the two draw functions no longer run; the
		/// columns stay but show nothing afterwards.
		/// </summary>
		public void UnmapTree()
		{
			foreach (TreeViewColumn tvc in licencesGroupTree.Columns)
			{
				tvc.Clear();
			}
		}
	}
}
