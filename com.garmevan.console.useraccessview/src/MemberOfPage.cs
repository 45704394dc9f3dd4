/*
 * Shows and edits a list of group names inside a properties page, each row drawn with the same
 * stock icon. Names enter through AddGroup, which skips names already listed. The Add button only
 * forwards its click to whatever handler the owner stored in OnBtnAddGroupsClick, while Remove
 * deletes the selected rows in place. GetGroups reads the names back in list order, and validation
 * never fails.
 */
using System;
using System.Collections;

using com.garmevan.console.common;
using Gtk;

using com.garmevan.console.guiutil;

namespace com.garmevan.console.useraccessview {
  public class MemberOfPage : PropertiesPage {
    readonly TreeView _groupsTree;

    /// <summary>
    /// Public delegate field rather than an event; while it is null, pressing Add does nothing.
    /// </summary>
    public EventHandler OnBtnAddGroupsClick;

    public MemberOfPage () : this (false, 5) { }
    public MemberOfPage (bool homogeneous, int spacing) : base (homogeneous, spacing) {
      Gtk.Label lbl = new Gtk.Label ("Member of:");
      lbl.SetAlignment (0f, 1f);
      lbl.Xpad = 5;
      lbl.Ypad = 5;
      PackStart (lbl, false, false, 0);

      // Column 0 holds a stock icon id and column 1 the group name; AddGroup, GetGroups and the
      // remove loop all rely on this layout.
      Gtk.ListStore theList = new Gtk.ListStore (typeof (string), typeof (string));
      _groupsTree = new A5TreeView (theList) {};
      _groupsTree.EnableSearch = false;

      // Multiple selection lets one Remove press delete several groups.
      _groupsTree.Selection.Mode = Gtk.SelectionMode.Multiple;
      _groupsTree.HeadersVisible = false;

      Gtk.CellRendererPixbuf iconCrt = new Gtk.CellRendererPixbuf ();
      Gtk.CellRendererText textCrt = new Gtk.CellRendererText ();
      Gtk.TreeViewColumn column = new Gtk.TreeViewColumn ();
      column.PackStart (iconCrt, false);
      column.PackStart (textCrt, true);
      column.SetAttributes (iconCrt, new object[] { "stock_id", 0 });
      column.SetAttributes (textCrt, new object[] { "text", 1 });

      _groupsTree.AppendColumn (column);

      Gtk.ScrolledWindow scrollWin = new Gtk.ScrolledWindow ();
      scrollWin.SetPolicy (Gtk.PolicyType.Automatic, Gtk.PolicyType.Automatic);
      scrollWin.ShadowType = Gtk.ShadowType.EtchedIn;
      scrollWin.Add (_groupsTree);

      Gtk.Alignment align = new Gtk.Alignment (0f, 0f, 1f, 1f);
      align.LeftPadding = 5;
      align.RightPadding = 5;
      align.Add (scrollWin);

      PackStart (align);

      Gtk.HButtonBox hbbButtons = new Gtk.HButtonBox ();
      hbbButtons.BorderWidth = 5;

      Gtk.Button btnAddGroup = new Gtk.Button ("Add");
      btnAddGroup.Clicked += OnBtnAddClicked;
      Gtk.Button btnRemoveGroup = new Gtk.Button ("Remove");
      btnRemoveGroup.Clicked += OnBtnRemoveClicked;

      hbbButtons.PackStart (btnAddGroup);
      hbbButtons.PackStart (btnRemoveGroup);

      PackStart (hbbButtons, false, false, 5);
    }
    public void AddGroup (string groupName) {
      TreeIter iter;
      bool doAdd = true;
      if (_groupsTree.Model.GetIterFirst (out iter)) {
        do {
          // string.Compare here is case- and culture-sensitive, so "Staff" and "staff" are kept as
          // two separate entries.
          if (string.Compare ((string)_groupsTree.Model.GetValue (iter, 1), groupName) == 0) {
            doAdd = false;
            break;
          }
        } while (_groupsTree.Model.IterNext (ref iter));
      }

      if (doAdd) {
        ((Gtk.ListStore)_groupsTree.Model).AppendValues (ImageStock.UserAccessWorld.Name, groupName);
      }
    }
    public string[] GetGroups () {
      TreeIter iter;
      ArrayList groupList = new ArrayList ();

      if (_groupsTree.Model.GetIterFirst (out iter)) {
        do {
          groupList.Add (_groupsTree.Model.GetValue (iter, 1));
        } while (_groupsTree.Model.IterNext (ref iter));
      }

      // An empty list yields an empty array, not null.
      return (string[])groupList.ToArray (typeof (string));
    }
    public override void ValidateProperties () {
    }
    void OnBtnAddClicked (object sender, EventArgs e) {
      if (OnBtnAddGroupsClick != null) {
        OnBtnAddGroupsClick (sender, e);
      }
    }
    void OnBtnRemoveClicked (object sender, EventArgs e) {
      TreeIter iter;

      // After each removal the scan restarts from the first row, so it always continues from a
      // freshly obtained iterator. The loop ends when stepping past the last row, or emptying the
      // list, leaves the iterator invalid. Example: with rows A, B (selected) and C (selected), B
      // is removed and the scan restarts, A is skipped, C is removed and the scan restarts, and
      // stepping past A ends it.
      if (_groupsTree.Model.GetIterFirst (out iter)) {
        do {
          if (_groupsTree.Selection.IterIsSelected (iter)) {
            ((Gtk.ListStore)_groupsTree.Model).Remove (ref iter);
            _groupsTree.Model.GetIterFirst (out iter);
          } else {
            _groupsTree.Model.IterNext (ref iter);
          }
        } while (((Gtk.ListStore)_groupsTree.Model).IterIsValid (iter));
      }
    }
  }
}
