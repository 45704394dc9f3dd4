/*
 * Stacks two access lists: an editable one for the item's own users and groups, then a label and a
 * read-only one for permissions inherited from the collection. Both boxes are built once in the
 * constructor and handed out through read-only properties for callers to fill.
 */
using CookComputing.XmlRpc;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	public class PermissionsPage : PropertiesPage
	{
        public PermissionsPage() : this(false, 5)
        {
        }

        public PermissionsPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
		{
			_userGroupAccessVBox = new UserGroupAccessVBox(false);
			PackStart(_userGroupAccessVBox, true, true, 0);

			Label label = new Label("Permissions inherited from Collection");
			// Alignment (0, 1) puts the label at the left and bottom of its space, next to the
			// list it titles.
			label.SetAlignment(0f, 1f);
			PackStart(label, false, true, 0);

			_inheritAccessVBox = new UserGroupAccessVBox(true);
			PackStart(_inheritAccessVBox, true, true, 0);
		}

		public UserGroupAccessVBox userGroupAccessVBox
		{
			get
			{
				return _userGroupAccessVBox;
			}
		}

		public UserGroupAccessVBox inheritAccessVBox
		{
			get
			{
				return _inheritAccessVBox;
			}
		}

		public override void ValidateProperties()
		{
		}

		private readonly UserGroupAccessVBox _userGroupAccessVBox;
		private readonly UserGroupAccessVBox _inheritAccessVBox;
	}
}
