/*
 * Builds the general tab of a user properties page: a table of identity fields, account flags, an
 * admin role with its collection group, and a password pair. Which rows exist depends on the
 * active server captured at construction. Its backwards-compatible add-user flag changes the email
 * row and the role layout, and its capabilities decide whether the disabled and locked rows
 * appear. Toggle handlers keep the role checkboxes and the collection entry consistent with each
 * other, a search dialog fills the collection entry, and ValidateProperties checks the form in a
 * fixed order.
 */
using System;
using System.Text.RegularExpressions;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview {
  public class UserGeneralPage : PropertiesPage {
    /// <summary>
    /// Length of the all-space placeholder written into both password entries; PasswordChanged
    /// treats exactly this text as unchanged.
    /// </summary>
    const int padTotal = 20;
    public readonly Gtk.Entry entConfPassword;
    public Gtk.Label lblPassword;
    public Gtk.Label lblChangePassword;
    public Gtk.Label lblConfirmPassword;
    public Gtk.Label lblTenant;
    public readonly Entry entPassword;
    /// <summary>
    /// Mirror of entPassword.Text, updated by OnEntryChanged on every edit and returned by
    /// Password.
    /// </summary>
    string _pass;

    public Gtk.CheckButton chkDisabled;
    public Gtk.CheckButton chkLocked;
    public Gtk.CheckButton chkAdmin;

    /// <summary>
    /// The original admin group when the user is added or last edit
    /// </summary>
    public string OriginalAdminGroup { get; set; } = string.Empty;

    public Gtk.CheckButton chkTopLevelAdmin;
    public Gtk.CheckButton chkReadOnly;
    public Gtk.CheckButton chkViewStorage;

    public Gtk.Button btnLoadAdminGroups;
    public Gtk.Entry entAdminGroup;
    public Gtk.Entry entDescription;
    public Gtk.Entry entFullName;
    public Gtk.Entry entUserName;
    public Gtk.Label lblUserName;
    public Gtk.Entry entEmail;
    public Gtk.Entry entTenant;
    public Gtk.Label lblAdminGroup;
    public Gtk.HSeparator bottomSeparator;
    /// <summary>
    /// Group path written into the collection entry when Top Level is checked; nothing on this page
    /// assigns it, so it must be set from outside.
    /// </summary>
    public string topLevelGroup;
    /// <summary>
    /// Active server read once in the constructor; the handlers and validation keep using this same
    /// instance.
    /// </summary>
    AccountServerInfo nsi;
    readonly Gtk.Window _mainWindow;
    /// <summary>
    /// Replaced on every picker press; kept as fields because the search callback reads them while
    /// the dialog runs.
    /// </summary>
    SearchObjectDialog collectionPicker;
    ListStore groupPickerStore;

    public UserGeneralPage (bool homogeneous, int spacing, Gtk.Window owner) : base (homogeneous, spacing) {
      _mainWindow = owner;

      nsi = AccountServerManager.Instance.ActiveServer;
      // When true there is no email row, Admin and Top Level are stacked beside Read Only on the
      // role row, the collection row has no picker button, and View Storage is never placed.
      bool addMethod = nsi.BackwardsCompatibleAddUserMethod;

      uint top = 0;
      uint bottom = 1;
      // Rows are counted with top and bottom, each ++ pair moving to the next row, so any skipped
      // row moves everything after it up. Gtk.Table grows when a widget is attached past its
      // declared four rows.
      Gtk.Table tlMain = new Gtk.Table (4, 2, false);
      tlMain.BorderWidth = 5;
      tlMain.RowSpacing = 5;
      tlMain.ColumnSpacing = 5;

      lblUserName = new Gtk.Label ("User name*:");
      lblUserName.SetAlignment (0f, 1f);
      tlMain.Attach (lblUserName, 0, 1, top, bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
      entUserName = new Gtk.Entry ();
      tlMain.Attach (entUserName, 1, 2, top, bottom);

      Gtk.Label lblFullName = new Gtk.Label ("Full name:");
      lblFullName.SetAlignment (0f, 1f);
      tlMain.Attach (lblFullName, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
      entFullName = new Gtk.Entry ();
      tlMain.Attach (entFullName, 1, 2, top, bottom);

      Gtk.Label lblEmail = new Gtk.Label ("Email*:");
      lblEmail.SetAlignment (0f, 1f);
      // Created even when its row is not shown, so the field is never null; validation only
      // requires it when the row is shown.
      entEmail = new Gtk.Entry();
      if (!addMethod) {
        tlMain.Attach(lblEmail, 0, 1, ++top, ++bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
        tlMain.Attach (entEmail, 1, 2, top, bottom);
      }

      lblTenant = new Gtk.Label("Tenant URL:");
      lblTenant.SetAlignment(0f, 1f);
      entTenant = new Gtk.Entry();
      tlMain.Attach(lblTenant, 0, 1, ++top, ++bottom,
           Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
      tlMain.Attach(entTenant, 1, 2, top, bottom);

      Gtk.Label lblDescription = new Gtk.Label ("Description:");
      lblDescription.SetAlignment (0f, 1f);
      tlMain.Attach (lblDescription, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
      entDescription = new Gtk.Entry ();
      tlMain.Attach (entDescription, 1, 2, top, bottom);

      // Created regardless of the capability so callers can always read Active; without the
      // capability it is never attached and stays unchecked.
      chkDisabled = new Gtk.CheckButton ();
      if (AccountServerManager.Instance.ActiveServer.HasCapability (Capabilities.AccessUserDisable)) {
        Gtk.Label lblDisabled = new Gtk.Label ("Disabled:");
        lblDisabled.SetAlignment (0f, 1f);
        tlMain.Attach (lblDisabled, 0, 1, ++top, ++bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);

        tlMain.Attach (chkDisabled, 1, 2, top, bottom);
      }

      chkLocked = new Gtk.CheckButton ();
      if (AccountServerManager.Instance.ActiveServer.HasCapability (Capabilities.AccessUserLocked)) {
        Gtk.Label lblLocked = new Gtk.Label ("Locked:");
        lblLocked.SetAlignment (0f, 1f);
        tlMain.Attach (lblLocked, 0, 1, ++top, ++bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);

        tlMain.Attach (chkLocked, 1, 2, top, bottom);
      }

      Gtk.Label lblRole = new Gtk.Label ("Role:");
      lblRole.SetAlignment (0f, 1f);
      tlMain.Attach (lblRole, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);

      chkAdmin = new Gtk.CheckButton ();
      chkAdmin.Label = "Admin";
      chkAdmin.Toggled += new EventHandler (chkAdmin_Toggled);

      chkTopLevelAdmin = new Gtk.CheckButton ();
      chkTopLevelAdmin.Label = "Top Level";
      chkTopLevelAdmin.Toggled += new EventHandler (chkTopLevelAdmin_Toggled);

      chkViewStorage = new Gtk.CheckButton ();
      chkViewStorage.Label = "View Storage";
      chkViewStorage.Toggled += new EventHandler (chkViewStorage_Toggled);
      // View Storage starts disabled; chkAdmin_Toggled and chkReadOnly_Toggled decide when it
      // becomes available.
      chkViewStorage.Sensitive = false;

      chkReadOnly = new Gtk.CheckButton ();
      chkReadOnly.Label = "Read Only";
      chkReadOnly.Toggled += new EventHandler (chkReadOnly_Toggled);

      lblAdminGroup = new Gtk.Label ("Collection:");
      lblAdminGroup.SetAlignment (0f, 1f);
      lblAdminGroup.Sensitive = false;

      entAdminGroup = new Gtk.Entry ();
      // Not typeable: its text comes from the picker, the Top Level handler or callers.
      entAdminGroup.IsEditable = false;
      entAdminGroup.SetSizeRequest (150, -1);

      btnLoadAdminGroups = new Gtk.Button ();
      btnLoadAdminGroups.Label = "...";
      btnLoadAdminGroups.Pressed += new EventHandler (btnPickAdminGroups_Pressed);

      Gtk.HBox hbxRoles = new HBox ();

      if (addMethod) {
        // The following checkboxes overlap on the enterprise version so move the
        // top admin to the bottom
        Gtk.VBox adminVbx = new Gtk.VBox ();
        adminVbx.PackStart (chkAdmin);
        adminVbx.PackEnd (chkTopLevelAdmin);

        hbxRoles.PackStart (adminVbx);
        hbxRoles.PackEnd (chkReadOnly);
        // Placed on the Role label's own row, since top is not advanced here.
        tlMain.Attach (hbxRoles, 1, 2, top, bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Shrink, 0, 0);

        tlMain.Attach (lblAdminGroup, 0, 1, ++top, ++bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
        tlMain.Attach (entAdminGroup, 1, 2, top, bottom);
      } else {
        Gtk.HBox hbxAdmin = new Gtk.HBox ();
        hbxAdmin.PackStart (chkAdmin);
        hbxAdmin.PackStart (chkTopLevelAdmin);

        tlMain.Attach (hbxAdmin, 1, 2, top, bottom);

        tlMain.Attach (lblAdminGroup, 0, 1, ++top, ++bottom,
            Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
        Gtk.HBox hbxCollection = new Gtk.HBox ();
        hbxCollection.PackStart (entAdminGroup, true, true, 0);
        hbxCollection.PackEnd (btnLoadAdminGroups, false, false, 1);
        tlMain.Attach (hbxCollection, 1, 2, top, bottom);

        hbxRoles.PackStart (chkViewStorage);
        hbxRoles.PackEnd (chkReadOnly);
        // The 18-pixel horizontal padding insets View Storage and Read Only within the value
        // column.
        tlMain.Attach (hbxRoles, 1, 2, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Shrink, 18, 0);
      }

      bottomSeparator = new Gtk.HSeparator ();
      tlMain.Attach (bottomSeparator, 0, 2, ++top, ++bottom);

      lblChangePassword = new Gtk.Label ("Change password");

      lblChangePassword.SetAlignment (0f, 1f);
      tlMain.Attach (lblChangePassword, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);

      lblPassword = new Gtk.Label ("Password*:");
      lblPassword.SetAlignment (0f, 1f);
      tlMain.Attach (lblPassword, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);
      entPassword = new Gtk.Entry ();
      // The Changed handler is hooked before the placeholder is written, so _pass also starts as
      // the padTotal spaces.
      entPassword.Changed += OnEntryChanged;
      // Text is empty at this point, so this yields exactly padTotal spaces.
      entPassword.Text = entPassword.Text.PadRight (padTotal);
      entPassword.Visibility = false;

      tlMain.Attach (entPassword, 1, 2, top, bottom);

      lblConfirmPassword = new Gtk.Label ("Confirm Password*:");
      lblConfirmPassword.SetAlignment (0f, 1f);
      tlMain.Attach (lblConfirmPassword, 0, 1, ++top, ++bottom,
          Gtk.AttachOptions.Shrink, Gtk.AttachOptions.Fill, 0, 0);

      //Padding to look like an obfuscated password
      entConfPassword = new Gtk.Entry () {
        Text = entPassword.Text.PadRight (padTotal),
        Visibility = false
      };

      tlMain.Attach (entConfPassword, 1, 2, top, bottom);



      PackStart (tlMain, false, false, 0);

      this.ShowAll ();
    }
    /// <summary>
    /// Checking Top Level puts topLevelGroup into the collection entry; unchecking restores
    /// OriginalAdminGroup rather than clearing it.
    /// </summary>
    public void chkTopLevelAdmin_Toggled (object sender, EventArgs e) {
      if (chkTopLevelAdmin.Active == true) {
        entAdminGroup.Text = topLevelGroup;
        chkTopLevelAdmin.Active = true;
      } else {
        entAdminGroup.Text = OriginalAdminGroup;
      }
    }

    public void chkAdmin_Toggled (object sender, EventArgs e) {
      bool isAdmin = chkAdmin.Active;
      chkTopLevelAdmin.Sensitive = isAdmin;

      lblAdminGroup.Sensitive = isAdmin;
      btnLoadAdminGroups.Sensitive = isAdmin;
      entAdminGroup.Sensitive = isAdmin;

      if (isAdmin) {
        chkReadOnly.Sensitive = true;
        // View Storage is offered only when the active server reports IsAdmin or IsStorageAdmin.
        chkViewStorage.Sensitive = nsi.IsAdmin || nsi.IsStorageAdmin;
      } else {
        // Order matters here. Clearing Read Only fires chkReadOnly_Toggled, which may re-enable
        // View Storage, so View Storage is switched off after it. Clearing Top Level fires its
        // handler, which writes OriginalAdminGroup, so the collection text is emptied last.
        chkReadOnly.Active = false;
        chkViewStorage.Active = false;
        chkViewStorage.Sensitive = false;
        chkReadOnly.Sensitive = false;
        chkTopLevelAdmin.Active = false;
        entAdminGroup.Text = string.Empty;
      }
    }

    public string Password {
      get { return _pass; }
    }
    bool PasswordsMatch () {
      return entPassword.Text == entConfPassword.Text;
    }

    public bool PasswordChanged () {
      // Any text other than exactly padTotal spaces counts as a new password, including an empty
      // or shorter all-space string.
      if (string.Empty.PadRight (padTotal) != entPassword.Text)
        return true;

      return false;
    }
    void OnEntryChanged (object sender, EventArgs e) {
      _pass = entPassword.Text;
    }
    /// <summary>
    /// Scores one point for each class found (lower case, upper case, digit, listed symbol), and
    /// three of the four pass. Example: "abcDEF123456" scores 3 and passes, while "abcdefghij12"
    /// scores 2 and fails.
    /// </summary>
    bool checkPasswordComplexity (string password) {
      int score = 0;

      if (Regex.Match (password, @"[a-z]+").Success)
        score++;
      if (Regex.Match (password, @"[A-Z]+").Success)
        score++;
      if (Regex.Match (password, @"[0-9]+").Success)
        score++;
      if (Regex.Match (password, @"[!£'~@#$%^&*()_+=\[{\]};:<>|./?,-]").Success)
        score++;

      if (score >= 3)
        return true;
      else
        return false;
    }

    void chkViewStorage_Toggled (object sender, EventArgs e) {
      var storageChecked = chkViewStorage.Active;
      if (storageChecked) {
        // Checking View Storage unchecks and locks Read Only; unchecking it unlocks Read Only but
        // leaves it unchecked.
        chkReadOnly.Active = false;
        chkReadOnly.Sensitive = false;
      } else {
        chkReadOnly.Sensitive = true;
      }
    }

    void btnPickAdminGroups_Pressed (object sender, EventArgs e) {
      // can be used for both remote admin and storage admin
      groupPickerStore = new ListStore (typeof (string));
      var groupApi =
        new REST.AsGroupsApi ((ServerInfo)AccountServerManager.Instance.ActiveServer);
      collectionPicker = new SearchObjectDialog ("Search", _mainWindow,
        groupPickerStore, new EventHandler ((object o, EventArgs args) => {
          // Runs on each search from the dialog. OK is enabled only when rows came back, the store
          // is refilled, and a result count equal to OdataPageSize is reported as possibly cut
          // short. A null result leaves the previous rows and OK state as they were, and any
          // exception is shown as a message instead of propagating.
          try {
            var searchResult = groupApi.GroupSearch (
                  collectionPicker.SearchText, nsi.OdataPageSize);
            if (searchResult != null) {
              collectionPicker.m_okBtn.Sensitive = searchResult.Length > 0;
              groupPickerStore.Clear ();
              foreach (dtoGroupPath item in searchResult) {
                groupPickerStore.AppendValues (item.GroupPath);
              }
              if (searchResult.Length == nsi.OdataPageSize) {
                DialogUtils.ShowInfoDialog (_mainWindow, $"Only the first {nsi.OdataPageSize} rows were returned", false);
              }
            }
          } catch (Exception ex) {
            DialogUtils.ShowInfoDialog (_mainWindow, ex.Message, false);
          }
        }), false);

      if (collectionPicker.Run () == (int)ResponseType.Ok) {
        collectionPicker.ListView.Selection.GetSelected (out TreeIter iter);
        // With no row selected the iterator is TreeIter.Zero, and the entry is left untouched.
        if (!iter.Equals (TreeIter.Zero)) {
          // Top Level is cleared first because its handler writes OriginalAdminGroup into the
          // entry; the picked path then overwrites it.
          chkTopLevelAdmin.Active = false;
          entAdminGroup.Text =
                (string)groupPickerStore.GetValue (iter, 0);
        }
      }

      // Destroyed on every outcome, not only on OK.
      collectionPicker.Destroy ();
    }

    void chkReadOnly_Toggled (object sender, EventArgs e) {
      bool readOnly = chkReadOnly.Active;
      // View Storage is available only to server admins and only while Read Only is off; if it was
      // checked, it is cleared and disabled.
      chkViewStorage.Sensitive =
          (nsi.IsAdmin || nsi.IsStorageAdmin) && !readOnly;
      if (chkViewStorage.Active) {
        chkViewStorage.Active = false;
        chkViewStorage.Sensitive = false;
      }
    }

    public override void ValidateProperties () {
      // Checks stop at the first failure, in this order: user name, email (only when its row is
      // shown), a collection for admins, matching passwords, a non-empty password, then length and
      // complexity.
      if (entUserName.Text == string.Empty) {
        throw new PropertyException ("Please enter a valid user name");
      }

      if (!nsi.BackwardsCompatibleAddUserMethod) {
        if (entEmail.Text == string.Empty) {
          throw new PropertyException ("Please enter a valid email address");
        }
      }

      if (chkAdmin.Active == true && entAdminGroup.Text == string.Empty) {
        throw new PropertyException ("Please select a collection group");
      }

      if (!PasswordsMatch ()) {
        throw new PropertyException ("The passwords do not match");
      }

      // A password left as the placeholder passes: both entries hold the same padTotal spaces, the
      // text is not empty and PasswordChanged is false, so length and complexity are not checked.
      if (entPassword.Text == string.Empty) {
        throw new PropertyException ("Please enter a valid password");
      } else {
        // Length and complexity are checked only for a changed password while the entry is
        // visible; a hidden entry skips both checks.
        if (entPassword.Visible == true && PasswordChanged ()) {
          if (entPassword.Text.Length < 12) {
            throw new PropertyException ("The passwords must be at least 12 characters");
          }

          if (!checkPasswordComplexity (entPassword.Text)) {
            throw new PropertyException ("The password must contains at least one character from three of: Lower case, Upper case, Number, Symbol");
          }
        }
      }
    }
  }
}
