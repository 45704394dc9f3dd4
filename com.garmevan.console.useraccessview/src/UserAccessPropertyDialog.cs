/*
 * A user properties dialog with three tabs: General, Member Of and Deployment. Their pages are
 * public fields that callers fill and read, and the owner window is passed on to the general page.
 * The tabs are appended before base.Setup, and SaveProperties always returns true.
 */
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class UserAccessPropertyDialog : PropertiesDialog
{
    public UserGeneralPage generalPage;
    public MemberOfPage memberOfPage;
    public UserDeploymentPage deploymentPage;

    public UserAccessPropertyDialog(string title, Window owner)
        : base(title, owner)
    {
        this.generalPage = new UserGeneralPage(false, 5, owner) { BorderWidth = 5 };
        this.memberOfPage = new MemberOfPage { BorderWidth = 5 };
        this.deploymentPage = new UserDeploymentPage { BorderWidth = 5 };

        this.notebook.AppendPage(this.generalPage, new Label("General"));
        this.notebook.AppendPage(this.memberOfPage, new Label("Member Of"));
        this.notebook.AppendPage(this.deploymentPage, new Label("Deployment"));

        base.Setup();
    }

    public override bool SaveProperties()
    {
        return true;
    }
}
