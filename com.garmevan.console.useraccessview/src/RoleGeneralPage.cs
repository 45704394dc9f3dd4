/*
 * A rights editing page for a role. The name is an editable entry or a read-only header label,
 * followed by a description and a SelectionView listing each right with its description. The tree
 * shows a TreeModelFilter over the view's store, which hides the names in advancedRights until the
 * "Show Advanced Rights" toggle is on and always hides GetRights. A custom sort puts rights whose
 * text starts with group.SE_ after all others. A cell data function paints advanced rights red
 * while they are shown. Select All ticks advanced rights only when they are shown.
 */
using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class RoleGeneralPage : PropertiesPage
{
    /// <summary>
    /// These are matched against store column 1, the tidied right name. While advanced rights are
    /// shown, every one of them is visible except "GetRights".
    /// </summary>
    private static readonly string[] advancedRights =
    {
        "AddRemovePluginsForUsers", "CreateUser", "DeleteUser", "GetUserSettings", "IsUserPassword",
        "SetMaximumUsers", "UpdateUserSettings", "GetRights"
    };

    /// <summary>
    /// This prefix is tested against store column 3 in OnRightSort.
    /// </summary>
    private const string SE_PREFIX = "group.SE_";
    private readonly Entry entDescription;
    private readonly Entry entRoleName;
    private readonly TreeModelFilter filter;
    private readonly Label lblDescription;
    private readonly Label lblRoleName;
    internal readonly SelectionView selectionView;
    private readonly Gdk.Color seTextColor;
    /// <summary>
    /// Mirrors the toggle button; the filter, Select All and the cell draw function all read it.
    /// </summary>
    private bool showAdvanced;

    public RoleGeneralPage(SortedList<string, string> allRights, List<string> selectedRights, bool nameReadOnly)
        : this(allRights, selectedRights, nameReadOnly, false, 5)
    {
    }

    public RoleGeneralPage(SortedList<string, string> allRights, List<string> selectedRights, bool nameReadOnly,
        bool homogeneous, int spacing)
        : base(homogeneous, spacing)
    {
        Gdk.Color.Parse(AppSettings.Instance.seRightsColor, ref this.seTextColor);

        Table table = new(2, 2, false)
            { ColumnSpacing = (uint)spacing };

        // nameReadOnly decides which of lblRoleName and entRoleName is created; the other stays
        // null, and RoleName uses lblRoleName being null to choose between them.
        if (nameReadOnly)
        {
            HBox headbox = new();

            Image img = new(ImageStock.UserAccessRole.Name, IconSize.Dnd);
            headbox.PackStart(img, false, false, 0);
            this.PackStart(headbox, false, false, 0);

            HSeparator headSep = new();
            this.PackStart(headSep, false, false, 0);

            this.lblRoleName = new Label("<Name>");
            this.lblRoleName.SetAlignment(0.0f, 0.5f);
            headbox.PackStart(this.lblRoleName, false, false, (uint)spacing);
        }
        else
        {
            table.RowSpacing = (uint)spacing;

            Label nameLbl = new("Name:")
            {
                Xalign = 0f,
                Yalign = 1f
            };
            table.Attach(nameLbl, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

            this.entRoleName = new Entry();
            table.Attach(this.entRoleName, 1, 2, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
        }

        this.lblDescription = new Label("Description:")
        {
            Xalign = 0f,
            Yalign = 1f
        };
        table.Attach(this.lblDescription, 0, 1, 1, 2, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

        this.entDescription = new Entry();
        table.Attach(this.entDescription, 1, 2, 1, 2);

        this.PackStart(table, false, false, 0);

        HSeparator sep = new();
        this.PackStart(sep, false, false, 0);

        Label rightsLbl = new("Rights:")
        {
            Xalign = 0f,
            Yalign = 1f
        };
        this.PackStart(rightsLbl, false, false, 0);

        // The code below treats store column 0 as the tick flag, column 1 as the tidied right
        // name, and column 3 as the text that the sort compares.
        this.selectionView = new SelectionView(allRights.Keys, selectedRights, allRights.Values, TidyRight,
            "Right", "Description");

        // Column 1 is sorted with OnRightSort, which compares column 3 rather than column 1.
        this.selectionView.store.SetSortFunc(1, OnRightSort);
        this.selectionView.store.SetSortColumnId(1, SortType.Ascending);

        TreeCellDataFunc textDrawFunc = this.OnTreeCellDraw;

        // Find all cell renderers and add our draw function
        foreach (TreeViewColumn col in this.selectionView.tree.Columns)
        {
            foreach (CellRenderer renderer in col.CellRenderers)
            {
                if (renderer is CellRendererText)
                {
                    col.SetCellDataFunc(renderer, textDrawFunc);
                }
            }
        }

        // The tree now shows the filter, while Select All writes to the underlying store; an
        // iterator from one model must not be used on the other.
        this.filter = new TreeModelFilter(this.selectionView.store, null) { VisibleFunc = this.TreeFilterFunc };
        this.selectionView.tree.Model = this.filter;

        HButtonBox buttonBox = new()
        {
            Spacing = spacing,
            Layout = ButtonBoxStyle.Start
        };

        Button allBtn = new("Select All");
        allBtn.Clicked += this.OnBtnSelectAllClicked;

        Button noBtn = new("Select None");
        noBtn.Clicked += this.OnBtnSelectNoneClicked;

        ToggleButton advancedBtn = new("Show Advanced Rights") { Active = false };
        advancedBtn.Clicked += this.OnBtnShowAdvancedClicked;

        buttonBox.PackStart(allBtn);
        buttonBox.PackStart(noBtn);
        buttonBox.PackStart(advancedBtn);

        this.PackStart(this.selectionView);
        this.PackStart(buttonBox, false, false, 0);

        this.ShowAll();
    }

    public string RoleName
    {
        get
        {
            if (this.lblRoleName is null) return this.entRoleName.Text;
            return this.lblRoleName.Text;
        }

        set
        {
            if (this.lblRoleName is not null) this.lblRoleName.Text = value;
            else this.entRoleName.Text = value;
        }
    }

    public string Description
    {
        get => this.entDescription.Text;
        set => this.entDescription.Text = value;
    }

    private static string TidyRight(string rightName)
    {
        // Drops everything up to and including the first dot. For example, "group.CreateUser" has
        // its dot at index 5, so 6 characters go, leaving "CreateUser". With no dot, IndexOf gives
        // -1, Remove(0, 0) runs, and the name is unchanged. "a.b.c" becomes "b.c".
        return rightName.Remove(0, rightName.IndexOf('.') + 1);
    }

    public List<string> GetRights()
    {
        return this.selectionView.SelectedNames;
    }

    public void SetRights(List<string> rights)
    {
        this.selectionView.SelectedNames = rights;
    }

    /// <summary>
    /// Clears the renderers from each rights column; RoleAccessPropertyDialog.Destroy calls this
    /// before the base Destroy.
    /// </summary>
    public void unmapTree()
    {
        foreach (TreeViewColumn col in this.selectionView.tree.Columns)
        {
            col.Clear();
        }
    }

    private bool TreeFilterFunc(TreeModel model, TreeIter iter)
    {
        string r = (string)model.GetValue(iter, 1);

        // For example, "CreateUser" is hidden in normal mode and shown in advanced mode, while
        // "GetRights" is hidden in both.
        if (!this.showAdvanced) return Array.IndexOf(advancedRights, r) == -1;
        return !r.Equals("GetRights"); // Always hide
    }

    /// <summary>
    /// Example: "group.SE_X" against "group.Admin" returns 1, so the SE_ row sorts after. When both
    /// or neither carry the prefix, plain CompareTo decides.
    /// </summary>
    private static int OnRightSort(TreeModel model, TreeIter a, TreeIter b)
    {
        string aText = (string)model.GetValue(a, 3);
        string bText = (string)model.GetValue(b, 3);

        // Sorting SE prefix to the end of the list

        if (aText.StartsWith(SE_PREFIX))
        {
            if (!bText.StartsWith(SE_PREFIX)) return 1;
            return aText.CompareTo(bText);
        }

        if (bText.StartsWith(SE_PREFIX)) return -1;
        return aText.CompareTo(bText);
    }

    public override void ValidateProperties()
    {
    }

    private void OnBtnSelectAllClicked(object sender, EventArgs e)
    {
        // Walks the unfiltered store, so rows hidden by the filter are visited too; each one is
        // ticked unless it is an advanced right while advanced rights are hidden.
        for (this.selectionView.store.GetIterFirst(out TreeIter iter);
             this.selectionView.store.IterIsValid(iter);
             this.selectionView.store.IterNext(ref iter))
        {
            string name = (string)this.selectionView.store.GetValue(iter, 1);
            if (Array.IndexOf(advancedRights, name) == -1 || this.showAdvanced)
            {
                this.selectionView.store.SetValue(iter, 0, true);
            }
        }
    }

    private void OnBtnSelectNoneClicked(object sender, EventArgs e)
    {
        this.selectionView.SelectNone();
    }

    private void OnBtnShowAdvancedClicked(object sender, EventArgs e)
    {
        ToggleButton b = (ToggleButton)sender;
        if (b.Active)
        {
            // The info dialog appears only when the toggle is switched on. Refilter then reruns
            // TreeFilterFunc over every row, so the visible set matches the new showAdvanced
            // value.
            DialogUtils.ShowInfoDialog((Window)this.Toplevel, ResMan.GetString("AdvancedRights"), false);
        }

        this.showAdvanced = b.Active;
        this.filter.Refilter();
    }

    private void OnTreeCellDraw(TreeViewColumn sender, CellRenderer c, TreeModel m, TreeIter i)
    {
        CellRendererText tc = c as CellRendererText;
        if (tc is null) return;

        if (this.showAdvanced)
        {
            string value = (string)m.GetValue(i, 1);

            // Cell renderers are reused from row to row, so each branch sets a colour explicitly.
            // Advanced rights get red, and every other row is reset to the normal text colour so
            // no red carries over.
            if (Array.IndexOf(advancedRights, value) > -1) tc.Foreground = "#FF0000";
            else tc.ForegroundGdk = new Style().Text(StateType.Normal);
        }
        else tc.ForegroundGdk = new Style().Text(StateType.Normal);
    }
}
