/*
 * A dialog with a single "General" tab that holds a GroupGeneralPage; the page is appended before
 * base.Setup runs, and SaveProperties always returns true.
 */
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class GroupAccessPropertyDialog : PropertiesDialog
{
    public GroupGeneralPage generalPage;

    public GroupAccessPropertyDialog(string title, Window owner)
        : base(title, owner)
    {
        this.generalPage = new GroupGeneralPage { BorderWidth = 5 };

        this.notebook.AppendPage(this.generalPage, new Label("General"));

        base.Setup();
    }

    public override bool SaveProperties()
    {
        return true;
    }
}
