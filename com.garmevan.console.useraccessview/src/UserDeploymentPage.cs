/*
 * Lets the user choose which brands may be deployed: either the console default, or brands ticked
 * in a checkbox list built from the active account server's Brands table. The radio buttons only
 * enable or disable the list, so ticks stay in the store when switching modes. SetBrands ticks a
 * row by its display name and switches to specific mode, and GetBrands returns the ticked keys or
 * names, or a single default marker.
 */
using System;
using System.Collections;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview {
  public class UserDeploymentPage : PropertiesPage {
    readonly TreeView _brandsTree;
    RadioButton defaultBrandRd;
    RadioButton selectedBrandRd;
    ScrolledWindow brandWindow;

    public UserDeploymentPage () : this (false, 5) { }

    public UserDeploymentPage (bool homogeneous, int spacing) : base (homogeneous, spacing) {
      Label lbl = new Label ("Brands allowed to be deployed:");
      lbl.SetAlignment (0f, 1f);
      lbl.Xpad = 5;
      lbl.Ypad = 5;
      PackStart (lbl, false, false, 0);

      defaultBrandRd = new RadioButton ("Use the default console brand");
      defaultBrandRd.Clicked += defaultBrandRd_Clicked;
      PackStart (defaultBrandRd, false, false, 0);

      selectedBrandRd = new RadioButton (defaultBrandRd, "Select specific brands:");
      selectedBrandRd.Clicked += selectedBrandRd_Clicked;
      PackStart (selectedBrandRd, false, false, 0);

      // Column 0 is the brand key, column 1 its display name and column 2 the tick state.
      ListStore theList = new ListStore (typeof (string), typeof (string), typeof (bool));
      _brandsTree = new A5TreeView (theList) {};
      _brandsTree.EnableSearch = false;
      // Rows cannot be selected; the checkbox column is the only way to interact with the list.
      _brandsTree.Selection.Mode = Gtk.SelectionMode.None;
      _brandsTree.HeadersVisible = false;

      CellRendererText textCrt = new CellRendererText ();
      TreeViewColumn column = new TreeViewColumn ();
      column.PackStart (textCrt, true);
      column.SetAttributes (textCrt, new object[] { "text", 1 });
      _brandsTree.AppendColumn (column);

      CellRendererToggle crt = new CellRendererToggle { Activatable = true };
      crt.Toggled += OnCrtToggled;
      _brandsTree.AppendColumn ("checkboxcolumn", crt, "active", 2);

      brandWindow = new ScrolledWindow ();
      brandWindow.SetPolicy (Gtk.PolicyType.Automatic, Gtk.PolicyType.Automatic);
      brandWindow.ShadowType = Gtk.ShadowType.EtchedIn;
      brandWindow.Add (_brandsTree);

      Alignment align = new Alignment (0f, 0f, 1f, 1f);
      align.LeftPadding = 5;
      align.RightPadding = 5;
      align.Add (brandWindow);

      PackStart (align);

      AddBrands ();
      // Clicking the default radio after the list is filled runs its handler, so the page starts
      // in default mode with the list insensitive.
      defaultBrandRd.Click ();
    }

    void defaultBrandRd_Clicked (object src, EventArgs args) {
      brandWindow.Sensitive = false;
    }
    void selectedBrandRd_Clicked (object src, EventArgs args) {
      brandWindow.Sensitive = true;
    }
    void OnCrtToggled (object o, Gtk.ToggledArgs args) {
      TreeIter iter;
      Gtk.TreeModel model = _brandsTree.Model;
      // Flips the tick on the row at the path the toggle reports; a path that maps to no row is
      // ignored.
      if (model.GetIter (out iter, new TreePath (args.Path))) {
        bool value = (bool)model.GetValue (iter, 2);
        model.SetValue (iter, 2, !value);
      }
    }

    void AddBrands () {
      var nsi = AccountServerManager.Instance.ActiveServer;
      foreach (string key in nsi.Brands.Keys) {
        ((Gtk.ListStore)_brandsTree.Model).AppendValues (key, nsi.Brands[key], false);
      }
    }
    public void SetBrands (string brandName) {
      // Only spaces are trimmed, and brandName must not be null. The match is on the display name
      // in column 1, not the key. Only the first matching row is ticked, and a name with no match
      // changes nothing.
      brandName = brandName.Trim (new char[] { ' ' });
      TreeIter iter;
      if (_brandsTree.Model.GetIterFirst (out iter)) {
        do {
          string testValue = (string)_brandsTree.Model.GetValue (iter, 1);
          if (string.Compare (testValue, brandName) == 0) {
            selectedBrandRd.Click ();
            ((Gtk.ListStore)_brandsTree.Model).SetValue (iter, 2, true);
            break;
          }
        } while (_brandsTree.Model.IterNext (ref iter));
      }
    }
    /// <summary>
    /// With name true it returns display names, otherwise keys. Example: in specific mode, rows
    /// (k1, "Alpha", ticked) and (k2, "Beta", unticked) give ["k1"], or ["Alpha"] when name is
    /// true.
    /// </summary>
    public string[] GetBrands (bool name = false) {
      TreeIter iter;
      ArrayList brandList = new ArrayList ();
      ArrayList valueList = new ArrayList ();

      // In default mode the ticks are ignored and a one-element marker is returned: "Console
      // default" for names, or a single empty string for keys.
      if (!selectedBrandRd.Active) {
        if (name) {
          return new string[] { "Console default" };
        } else {
          return new string[] { "" };
        }
      }

      if (_brandsTree.Model.GetIterFirst (out iter)) {
        do {
          if ((bool)_brandsTree.Model.GetValue (iter, 2)) {
            valueList.Add (_brandsTree.Model.GetValue (iter, 0));
            brandList.Add (_brandsTree.Model.GetValue (iter, 1));
          }
        } while (_brandsTree.Model.IterNext (ref iter));
      }
      if (name) {
        return (string[])brandList.ToArray (typeof (string));
      }
      return (string[])valueList.ToArray (typeof (string));
    }
    public override void ValidateProperties () {
      string[] newBrands = GetBrands ();
      // Default mode always yields one element, so only specific mode with no ticked row fails
      // here.
      if (selectedBrandRd.Active && newBrands != null && newBrands.Length == 0) {
        throw new PropertyException ("Please select at least one brand.");
      }
    }
  }
}
