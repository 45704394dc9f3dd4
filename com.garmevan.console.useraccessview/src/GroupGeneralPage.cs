/*
 * Builds a group properties page: a header with an icon and the group name label, a description
 * entry, and a members list with Add and Remove buttons. Members live in a two-column ListStore
 * holding a stock icon id and a user name, shown in one tree column with multiple selection.
 * AddUser appends a name unless an equal one is already there, GetUsers reads the names back in
 * store order, and Remove deletes every selected row. The Add button never changes the list
 * itself; it only forwards the click to OnBtnAddUsersClick, so rows are added only through
 * AddUser.
 */
using System;
using System.Collections;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class GroupGeneralPage : PropertiesPage
{
    private readonly TreeView _usersTree;

    public Entry entDescription;
    public Label lblGroupName;

    /// <summary>
    /// A public delegate raised by the Add button with the button's own sender and arguments; when
    /// it is null, the click does nothing.
    /// </summary>
    public EventHandler OnBtnAddUsersClick;

    public GroupGeneralPage() : this(false, 5)
    {
    }

    public GroupGeneralPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
    {
        HBox headbox = new(false, 10) { BorderWidth = 5 };
        PackStart(headbox, false, false, 0);

        Image img = new(ImageStock.UserAccessWorld.Name, IconSize.Dnd);
        headbox.PackStart(img, false, false, 0);

        lblGroupName = new Label("Name");
        headbox.PackStart(lblGroupName, false, false, 0);

        HSeparator headSep = new();
        PackStart(headSep, false, false, 0);

        Table table = new(1, 2, false)
        {
            BorderWidth = 5,
            RowSpacing = 5,
            ColumnSpacing = 5
        };

        Label descLbl = new("Description:")
        {
            Xalign = 0f,
            Yalign = 1f
        };
        table.Attach(descLbl, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

        entDescription = new Entry();
        table.Attach(entDescription, 1, 2, 0, 1);

        PackStart(table, false, false, 0);

        Label usersLbl = new("Members:")
        {
            Xalign = 0f,
            Yalign = 1f,
            Xpad = 5,
            Ypad = 5
        };
        PackStart(usersLbl, false, false, 0);

        // Column 0 holds a stock icon id and column 1 the user name; the column attributes,
        // GetUsers and AddUser all rely on this order.
        ListStore usersStore = new(typeof(string), typeof(string));
        _usersTree = new A5TreeView(usersStore)
        {
            EnableSearch = false,
            HeadersVisible = false
        };
        // Multiple selection lets one Remove click delete several members.
        _usersTree.Selection.Mode = SelectionMode.Multiple;

        CellRendererPixbuf imageRenderer = new();
        CellRendererText textRenderer = new();

        TreeViewColumn groupColumn = new();
        groupColumn.PackStart(imageRenderer, false);
        groupColumn.PackStart(textRenderer, true);
        groupColumn.SetAttributes(imageRenderer, "stock_id", 0);
        groupColumn.SetAttributes(textRenderer, "text", 1);

        _usersTree.AppendColumn(groupColumn);

        ScrolledWindow scrolledWindow = new();
        scrolledWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        scrolledWindow.ShadowType = ShadowType.EtchedIn;
        scrolledWindow.Add(_usersTree);

        Alignment alignment = new(0, 0, 1, 1)
        {
            LeftPadding = 5,
            RightPadding = 5
        };
        alignment.Add(scrolledWindow);
        PackStart(alignment);

        HButtonBox btnBox = new() { BorderWidth = 5 };

        Button btnAdd = new("Add");
        btnAdd.Clicked += OnBtnAddClicked;

        Button btnRemove = new("Remove");
        btnRemove.Clicked += OnBtnRemoveClicked;

        btnBox.PackStart(btnAdd);
        btnBox.PackStart(btnRemove);
        PackStart(btnBox, false, false, 5);
        ShowAll();
    }

    public string[] GetUsers()
    {
        ArrayList users = new();

        // Walks the rows from the first; an empty store skips the loop and yields an empty array.
        if (_usersTree.Model.GetIterFirst(out TreeIter iter))
        {
            do
            {
                users.Add(_usersTree.Model.GetValue(iter, 1));
            } while (_usersTree.Model.IterNext(ref iter));
        }

        // ToArray(typeof(string)) builds a string[] returned as Array, so this cast succeeds.
        return (string[])users.ToArray(typeof(string));
    }

    public void AddUser(string userName)
    {
        // A linear scan with string.Compare and no options, which is case-sensitive, so "Bob" and
        // "bob" count as different users; an exact match returns without adding a row.
        if (_usersTree.Model.GetIterFirst(out TreeIter iter))
        {
            do
            {
                if (string.Compare((string)_usersTree.Model.GetValue(iter, 1), userName) == 0) return;
            } while (_usersTree.Model.IterNext(ref iter));
        }

        ((ListStore)_usersTree.Model).AppendValues(ImageStock.UserAccessUser.Name, userName);
    }

    public override void ValidateProperties()
    {
    }

    private void OnBtnAddClicked(object sender, EventArgs e)
    {
        OnBtnAddUsersClick?.Invoke(sender, e);
    }

    private void OnBtnRemoveClicked(object sender, EventArgs e)
    {
        // An empty store has nothing to remove.
        if (!_usersTree.Model.GetIterFirst(out TreeIter iter)) return;

        do
        {
            // After each removal the walk restarts from the first row, so the iterator always
            // points into the current store. The loop ends when IterNext steps past the last row
            // or the store becomes empty, because the iterator is then no longer valid.
            if (_usersTree.Selection.IterIsSelected(iter))
            {
                ((ListStore)_usersTree.Model).Remove(ref iter);
                _usersTree.Model.GetIterFirst(out iter);
            }
            else _usersTree.Model.IterNext(ref iter);
        } while (((ListStore)_usersTree.Model).IterIsValid(iter));
    }
}
