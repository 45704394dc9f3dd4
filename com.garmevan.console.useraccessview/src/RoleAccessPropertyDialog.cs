/*
 * A role properties dialog with two tabs. A RoleGeneralPage holds the name, description and
 * rights, and an AllowedViewsPage holds the navigation-pane views. RoleName, Description and the
 * rights and views accessors simply forward to those pages. SaveProperties will not accept the
 * dialog until there is a non-blank name, at least one right and at least one view. It shows an
 * error for the first of these that is missing. Destroy clears the rights tree columns before the
 * base teardown.
 */
using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class RoleAccessPropertyDialog : PropertiesDialog
{
    protected AllowedViewsPage allowedViewsPage;
    protected RoleGeneralPage generalPage;

    public RoleAccessPropertyDialog(
        string title,
        bool nameReadOnly,
        bool allReadOnly,
        SortedList<string, string> allRights,
        List<string> selectedRights,
        SortedList<string, string> allViews,
        List<string> selectedViews,
        Window parent)
        : base(title, parent)
    {
        this.generalPage = new RoleGeneralPage(allRights, selectedRights, nameReadOnly, false, 10)
        {
            BorderWidth = 10,
            Sensitive = !allReadOnly
        };

        this.allowedViewsPage = new AllowedViewsPage(allViews, selectedViews, false, 10)
        {
            BorderWidth = 10,
            Sensitive = !allReadOnly
        };

        this.notebook.AppendPage(this.generalPage, new Label("General"));
        this.notebook.AppendPage(this.allowedViewsPage, new Label("Navigation Pane"));

        //Set size to be big enough so that the right page fits
        if (!AppSettings.IsLayoutStored(this))
        {
            // Only a dialog with no stored layout gets this 480x480 default size and is shown
            // here.
            this.SetDefaultSize(480, 480);
            this.ShowAll();
        }

        base.Setup();
    }

    public string RoleName
    {
        get => this.generalPage.RoleName;
        set => this.generalPage.RoleName = value;
    }

    public string Description
    {
        get => this.generalPage.Description;
        set => this.generalPage.Description = value;
    }

    public override bool SaveProperties()
    {
        // Trim makes a name of only spaces count as empty.
        if (this.RoleName.Trim().Length == 0)
        {
            DialogUtils.ShowErrorDialog(this, "Please provide a Role name");
            return false;
        }

        List<string> rights = this.GetRights();
        if (rights is null || rights.Count == 0)
        {
            DialogUtils.ShowErrorDialog(this, "A role requires at least one right");
            return false;
        }

        // The rights variable is reused here to hold the selected views.
        rights = this.GetViews();
        if (rights is null || rights.Count == 0)
        {
            DialogUtils.ShowErrorDialog(this, "A role requires at least one view");
            return false;
        }

        return true;
    }

    public List<string> GetRights()
    {
        return this.generalPage.GetRights();
    }

    public void SetRights(List<string> rights)
    {
        this.generalPage.SetRights(rights);
    }

    public List<string> GetViews()
    {
        return this.allowedViewsPage.GetViews();
    }

    public void SetViews(List<string> views)
    {
        this.allowedViewsPage.SetViews(views);
    }

    public override void Destroy()
    {
        //First to a detach of the columns, and then call base destroy.
        this.generalPage.unmapTree();
        base.Destroy();
    }
}
